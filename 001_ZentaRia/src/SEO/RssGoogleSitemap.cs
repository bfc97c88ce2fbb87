/*
 * Maps RSS items to a sitemap via GoogleSitemapUtitlity. loc is the item's absolute Link, and
 * lastmod is PubDate or the current time.
 */
using ZentaRia.RSS;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ZentaRia.SEO {
    public static class RssGoogleSitemap {
        public static XDocument GetMap(IEnumerable<IRssItem> items) {
            Func<IRssItem, string> getUrl = (item) => item.Link.AbsoluteUri;
            Func<IRssItem, DateTime> getDate = (item) => item.PubDate ?? DateTime.Now;
            return GoogleSitemapUtitlity.GetMap(items, getUrl, getDate);
        }
    }
}
