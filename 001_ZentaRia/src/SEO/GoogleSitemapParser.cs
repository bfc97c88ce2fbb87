/*
 * Turns an RSS XML document into a sitemap string in the 0.84 schema. The string and stream
 * overloads load the input into a DataSet (a string is first encoded as UTF-8) and pass it on, so
 * all work happens in the DataSet overload. That overload takes the base URL from the channel
 * link. It then writes a url entry for each item link that parses as a Uri and lies under that
 * base, optionally putting the channel link first.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace ZentaRia.SEO {
    public static class GoogleSitemapParser {
        public static string ParseXml(string source, bool includeChannelLink) {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(source))) {
                return ParseXml(ms, includeChannelLink);
            }
        }
        public static string ParseXml(string source) {
            return ParseXml(source, false);
        }

        public static string ParseXml(Stream source) {
            return ParseXml(source, false);
        }

        public static string ParseXml(Stream source, bool includeChannelLink) {
            using (DataSet dsSource = new DataSet()) {
                dsSource.ReadXml(source);
                return ParseXml(dsSource, includeChannelLink);
            }
        }

        public static string ParseXml(DataSet source) {
            return ParseXml(source, false);
        }

        public static string ParseXml(DataSet source, bool includeChannelLink) {
            // The copy takes the inserted channel row below, so the caller's DataSet keeps its
            // item rows unchanged.
            DataSet ds = source.Copy();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
            sb.AppendLine(@"<urlset xmlns=""http://www.google.com/schemas/sitemap/0.84"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:schemaLocation=""http://www.google.com/schemas/sitemap/0.84 http://www.google.com/schemas/sitemap/0.84/sitemap.xsd"">");


            string baseUrl = "";
            string link = "";
            using (DataTable dtChannel = source.Tables["channel"]) {
                // This needs a channel table with at least one row and a link in it; otherwise
                // indexing or the Uri constructor throws.
                DataRow dr = dtChannel.Rows[0];
                link = dr["link"] as string;
                baseUrl = new Uri(new Uri(link), "./").AbsoluteUri;
            }
            if (includeChannelLink) {
                DataTable dtItems = ds.Tables["item"];
                DataRow drR = dtItems.NewRow();
                // Inserting at index 0 makes the channel link the first url in the output.
                dtItems.Rows.InsertAt(drR, 0);
                drR["link"] = link;
            }
            foreach (DataRow dr in ds.Tables["item"].Rows) {
                Uri uri;
                try {
                    uri = new Uri(dr["link"].ToString());
                }
                catch { continue; }
                // A link must start with the base URL, ignoring case, and be longer than it. So a
                // link equal to the base URL itself is listed only as the channel link asked for.
                if ((includeChannelLink && dr["link"].ToString() == link) || (uri.AbsoluteUri.Length > baseUrl.Length && uri.AbsoluteUri.Substring(0, baseUrl.Length).Equals(baseUrl, StringComparison.InvariantCultureIgnoreCase))) {
                    sb.AppendLine("  <url>");
                    // Escape turns characters such as & and < into XML entities, so query strings
                    // stay well formed.
                    sb.AppendLine(string.Format("    <loc>{0}</loc>", System.Security.SecurityElement.Escape(uri.AbsoluteUri)));
                    sb.AppendLine("  </url>");
                }
            }

            sb.AppendLine("</urlset>");


            return sb.ToString();
        }
    }
}
