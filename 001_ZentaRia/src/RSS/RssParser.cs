/*
 * Renders a channel and its items as an RSS 2.0 document held in a string, without an XML library.
 * The private ParseXml writes the fixed header, the channel elements and then one item block per
 * row, calling a ParseLine overload for each field. Each overload turns its kind of value into an
 * ElementParser, and ParseElement formats that as one indented element. A missing value makes
 * ParseLine return null, which StringBuilder.Append ignores, so optional elements drop out. Nested
 * elements are built by ParseLine calls two spaces deeper, whose output becomes the outer
 * element's raw content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.IO;

namespace ZentaRia.RSS
{
    public static class RssParser
    {
        #region Structs

        /// <summary>
        /// Describes one element for ParseElement: optional attributes, plus text content that is
        /// HTML-encoded unless IsXml is set.
        /// </summary>
        internal struct ElementParser
        {
            public Dictionary<string, string> Attributes;

            public Dictionary<string, string> SubElements;

            public string Value;

            /// <summary>
            /// Value is already XML (nested elements or CDATA) and is written as it is.
            /// </summary>
            public bool IsXml;
        }

        #endregion Structs

        #region Static Methods

        /// <summary>
        /// Items get their plain description, with no image.
        /// </summary>
        public static string ParseXml<T>(IRssChannel channel, IEnumerable<T> items) where T : IRssItem
        {
            return ParseXml(channel, items, false, null);
        }

        /// <summary>
        /// Turns on the image description and inserts imageSufix into each image URL.
        /// </summary>
        public static string ParseXml<T>(IRssChannel channel, IEnumerable<T> items, string imageSufix) where T : IRssItem
        {
            return ParseXml(channel, items, true, imageSufix);
        }

        /// <summary>
        /// The image URL is used unchanged.
        /// </summary>
        public static string ParseXml<T>(IRssChannel channel, IEnumerable<T> items, bool includeImage) where T : IRssItem
        {
            return ParseXml(channel, items, includeImage, null);
        }

        /// <summary>
        /// Every element starts with a line break and the given number of spaces, so pieces can be
        /// appended one after another and each lands on its own line. For example, "title" with
        /// Value "A&amp;B" at 4 spaces gives a line break, four spaces and
        /// "&lt;title&gt;A&amp;amp;B&lt;/title&gt;".
        /// </summary>
        static string ParseElement(string elementName, ElementParser parser, int spaces)
        {
            // Without attributes the element always gets an opening and closing tag, even for an
            // empty or null value, as in "<skipHours></skipHours>" for an empty list.
            if (parser.Attributes == null || parser.Attributes.Count == 0)
            {
                return string.Format("\r\n{0}<{1}>{2}</{1}>", "".PadLeft(spaces), elementName, parser.IsXml ? parser.Value : HttpUtility.HtmlEncode(parser.Value));
            }
            var attribs = "";
            foreach (var key in parser.Attributes.Keys)
            {
                // Attribute values are attribute-encoded, so a quote or ampersand in a value is
                // written as an entity.
                attribs += string.Format(" {0}=\"{1}\"", key, HttpUtility.HtmlAttributeEncode(parser.Attributes[key]));
            }
            // With attributes but no value, the element closes itself, which is how cloud and
            // enclosure are written.
            if (string.IsNullOrEmpty(parser.Value))
            {
                return string.Format("\r\n{0}<{1} {2}/>", "".PadLeft(spaces), elementName, attribs.Trim());
            }
            return string.Format("\r\n{0}<{1} {2}>{3}</{1}>", "".PadLeft(spaces), elementName, attribs.Trim(), parser.IsXml ? parser.Value : HttpUtility.HtmlEncode(parser.Value));
        }

        static string ParseLine(string elementName, string element, int spaces)
        {
            // Null or empty text writes nothing.
            if (string.IsNullOrEmpty(element))
                return null;
            var parser = new ElementParser() { Value = element };
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, Uri element, int spaces)
        {
            if (element == null)
                return null;
            // Written as the absolute URI.
            var parser = new ElementParser() { Value = element.AbsoluteUri };
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, CultureInfo element, int spaces)
        {
            if (element == null)
                return null;
            // Written as the culture name, such as "en-US".
            var parser = new ElementParser() { Value = element.Name };
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, MailAddress element, int spaces)
        {
            if (element == null)
                return null;
            // Only the address is written; any display name is dropped.
            var parser = new ElementParser() { Value = element.Address };
            return ParseElement(elementName, parser, spaces);
        }

        /// <summary>
        /// Writes the RFC 1123 form; a value of unspecified kind is written as if it were already
        /// UTC.
        /// </summary>
        static string ParseLine(string elementName, DateTime? element, int spaces)
        {
            if (!element.HasValue)
                return null;
            // "R" writes the time as it is and labels it GMT, so a local time is turned to UTC first.
            var parser = new ElementParser() { Value = (element.Value.Kind == DateTimeKind.Local ? element.Value.ToUniversalTime() : element.Value).ToString("R") };
            return ParseElement(elementName, parser, spaces);
        }

        /// <summary>
        /// Also writes each int in skipHours, because an int converts to long? and picks this
        /// overload.
        /// </summary>
        static string ParseLine(string elementName, long? element, int spaces)
        {
            if (!element.HasValue)
                return null;
            var parser = new ElementParser() { Value = element.Value.ToString() };
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssCategory element, int spaces)
        {
            if (element == null)
                return null;
            // Category names are joined with slashes, so "News" and "Tech" give "News/Tech". The
            // domain attribute is added only when a domain is set.
            var cats = string.Join("/", element.Categories.ToArray());
            var parser = new ElementParser() { Value = cats, Attributes = new Dictionary<string, string>() };
            if (element.Domain != null)
                parser.Attributes.Add("domain", element.Domain.AbsoluteUri);
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssImage element, int spaces)
        {
            if (element == null)
                return null;
            // IsXml keeps the child markup from being encoded. The children sit two spaces deeper,
            // and the closing tag follows the last child on the same line.
            var parser = new ElementParser() { Value = "", IsXml = true };
            parser.Value += ParseLine("url", element.Url, spaces + 2);
            parser.Value += ParseLine("title", element.Title, spaces + 2);
            parser.Value += ParseLine("link", element.Link, spaces + 2);
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssTextInput element, int spaces)
        {
            if (element == null)
                return null;
            // Children are written in this order, and absent ones are skipped.
            var parser = new ElementParser() { Value = "", IsXml = true };
            parser.Value += ParseLine("title", element.Title, spaces + 2);
            parser.Value += ParseLine("description", element.Description, spaces + 2);
            parser.Value += ParseLine("name", element.Name, spaces + 2);
            parser.Value += ParseLine("link", element.Link, spaces + 2);
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssCloud element, int spaces)
        {
            if (element == null)
                return null;
            // Value stays null, so the cloud element closes itself and carries only attributes.
            var parser = new ElementParser() { Attributes = new Dictionary<string, string>() };
            parser.Attributes.Add("domain", element.Domain);
            parser.Attributes.Add("port", element.Port.ToString());
            parser.Attributes.Add("path", element.Path);
            parser.Attributes.Add("registerProcedure", element.RegisterProcedure);
            // The protocol names that RSS 2.0 defines, in the order of RssCloudProtocols.
            parser.Attributes.Add("protocol", new[] { "http-post", "xml-rpc", "soap" }[(int)element.Protocol]);
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssEnclosure element, int spaces)
        {
            if (element == null)
                return null;
            // Written as a self-closing element with url, length and type attributes.
            var parser = new ElementParser() { Attributes = new Dictionary<string, string>() };
            parser.Attributes.Add("url", element.Url.AbsoluteUri);
            parser.Attributes.Add("length", element.Length.ToString());
            parser.Attributes.Add("type", element.Type);
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssChannel element, int spaces)
        {
            if (element == null)
                return null;
            // Writes the channel's title as the text and its link as a url attribute.
            var parser = new ElementParser() { Value = element.Title, Attributes = new Dictionary<string, string>() };
            parser.Attributes.Add("url", element.Link.AbsoluteUri);
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IRssGuid element, int spaces)
        {
            if (element == null)
                return null;
            var parser = new ElementParser() { Value = element.Value, Attributes = new Dictionary<string, string>() };
            // isPermaLink is written only when the guid sets it; otherwise the guid has no
            // attributes and gets plain open and close tags.
            if (element.IsPermaLink != null)
                parser.Attributes.Add("isPermaLink", element.IsPermaLink.Value ? "true" : "false");
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IEnumerable<int> element, int spaces)
        {
            if (element == null)
                return null;
            // An empty list still writes the element, with no children.
            var parser = new ElementParser() { Value = "", IsXml = true };
            foreach (var item in element)
            {
                parser.Value += ParseLine("hour", item, spaces + 2);
            }
            return ParseElement(elementName, parser, spaces);
        }

        static string ParseLine(string elementName, IEnumerable<DayOfWeek> element, int spaces)
        {
            if (element == null)
                return null;
            var parser = new ElementParser() { Value = "", IsXml = true };
            foreach (var item in element)
            {
                // Days are written by enum name, such as "Monday".
                parser.Value += ParseLine("day", item.ToString(), spaces + 2);
            }
            return ParseElement(elementName, parser, spaces);
        }

        private static string ParseXml<T>(IRssChannel channel, IEnumerable<T> items, bool includeImage, string imageSufix) where T : IRssItem
        {
            // Channel elements use an indent of 4 and item elements an indent of 6, so they nest
            // inside the hand-written channel and item lines.
            var file = new StringBuilder();
            file.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
            file.AppendLine(@"<rss version=""2.0"">");
            file.AppendLine(@"  <channel>");
            file.Append(ParseLine("title", channel.Title, 4));
            file.Append(ParseLine("link", channel.Link, 4));
            file.Append(ParseLine("description", channel.Description, 4));
            file.Append(ParseLine("language", channel.Language, 4));
            file.Append(ParseLine("copyright", channel.Copyright, 4));
            file.Append(ParseLine("managingEditor", channel.ManagingEditor, 4));
            file.Append(ParseLine("webMaster", channel.WebMaster, 4));
            file.Append(ParseLine("pubDate", channel.PubDate, 4));
            file.Append(ParseLine("lastBuildDate", channel.LastBuildDate, 4));
            file.Append(ParseLine("generator", channel.Generator, 4));
            file.Append(ParseLine("docs", channel.Docs, 4));
            file.Append(ParseLine("cloud", channel.Cloud, 4));
            file.Append(ParseLine("ttl", channel.Ttl, 4));
            file.Append(ParseLine("image", channel.Image, 4));
            file.Append(ParseLine("textInput", channel.TextInput, 4));
            file.Append(ParseLine("skipHours", channel.SkipHours, 4));
            file.Append(ParseLine("skipDays", channel.SkipDays, 4));
            // Ends the line of the last channel element, since every element begins with a line
            // break rather than ending with one.
            file.AppendLine();
            foreach (var row in items)
            {
                file.AppendLine(@"    <item>");
                file.Append(ParseLine("title", row.Title, 6));
                file.Append(ParseLine("link", row.Link, 6));
                // The image description is used only when images are requested and the enclosure
                // has a URL and a type starting with "image/" in any letter case. Otherwise the
                // plain description is written.
                if (includeImage && row.Enclosure != null && row.Enclosure.Url != null && row.Enclosure.Type != null && row.Enclosure.Type.StartsWith("image/", StringComparison.InvariantCultureIgnoreCase))
                {
                    var srcImage = row.Enclosure.Url.AbsoluteUri;
                    // For example, ".../a.jpg" with suffix "thumb" becomes ".../a.thumb.jpg". The
                    // dot is added once and kept in imageSufix for the items that follow.
                    if (!string.IsNullOrEmpty(imageSufix))
                    {
                        var extension = Path.GetExtension(srcImage);
                        if (!imageSufix.StartsWith("."))
                            imageSufix = "." + imageSufix;
                        srcImage = srcImage.Substring(0, srcImage.Length - extension.Length) + imageSufix + extension;
                    }
                    // The description is wrapped in CDATA and written unencoded because IsXml is
                    // set. The image is placed left of the text, and the item title becomes its
                    // alt text.
                    file.Append(ParseElement("description", new ElementParser() { Value = string.Format("<![CDATA[<img src=\"{1}\" alt=\"{2}\" align=\"left\" /> {0}<br clear=\"all\" /> ]]>", row.Description, srcImage, row.Title), IsXml = true }, 6));
                }
                else
                {
                    file.Append(ParseLine("description", row.Description, 6));
                }
                file.Append(ParseLine("author", row.Author, 6));
                file.Append(ParseLine("category", row.Category, 6));
                file.Append(ParseLine("comments", row.Comments, 6));
                // The enclosure is written as its own element whether or not it was also used for
                // the image.
                file.Append(ParseLine("enclosure", row.Enclosure, 6));
                file.Append(ParseLine("guid", row.Guid, 6));
                file.Append(ParseLine("pubDate", row.PubDate, 6));
                file.Append(ParseLine("source", row.Source, 6));
                file.AppendLine(@"    </item>");
                // A blank line separates items.
                file.AppendLine("");
            }
            file.AppendLine(@"  </channel>");
            file.AppendLine(@"</rss>");
            return file.ToString();
        }

        #endregion Static Methods
    }
}
