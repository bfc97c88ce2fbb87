/*
 * Builds a sitemaps.org 0.9 urlset with one url element per item, enumerating the items once while
 * the document is built. The caller gives delegates for each item's location and date. changefreq
 * is fixed at monthly and priority at 0.5 for every entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ZentaRia.SEO {
    public static class GoogleSitemapUtitlity {
        public static XDocument GetMap<T>(IEnumerable<T> items, Func<T, string> getUrl) {
            // Without a date delegate, every entry gets the current local date.
            Func<T, DateTime> getDate = (i) => DateTime.Now;
            return GetMap(items, getUrl, getDate);
        }
        public static XDocument GetMap<T>(IEnumerable<T> items, Func<T, string> getUrl, Func<T, DateTime> getDate) {
            XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";

            var map = new XDocument(
                                new XDeclaration("1.0", "utf-8", "yes"),
                                new XElement(ns + "urlset",
                                    from item in items
                                    select
                                        new XElement(ns + "url",
                                            new XElement(ns + "loc", getUrl(item)),
                                            new XElement(ns + "lastmod", string.Format("{0:yyyy-MM-dd}", getDate(item))),
                                            new XElement(ns + "changefreq", "monthly"),
                                            new XElement(ns + "priority", "0.5")
                                            )));

            return map;
        }
    }
}
