/*
 * Describes one feed entry. Source points back to an IRssChannel, and PubDate is nullable;
 * RssGoogleSitemap uses the current time when it is null.
 */
using System;
using System.Net.Mail;

namespace ZentaRia.RSS
{
    public interface IRssItem
    {
        MailAddress Author { get; set; }
        IRssCategory Category { get; set; }
        Uri Comments { get; set; }
        string Description { get; set; }
        IRssEnclosure Enclosure { get; set; }
        IRssGuid Guid { get; set; }
        Uri Link { get; set; }
        DateTime? PubDate { get; set; }
        IRssChannel Source { get; set; }
        string Title { get; set; }
    }
}
