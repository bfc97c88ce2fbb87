/*
 * Describes a feed channel through settable properties typed by framework classes: Uri for links
 * and docs, MailAddress for editor and webmaster, CultureInfo for language, and nullable DateTime
 * and long for dates and Ttl. Nested parts reuse the other RSS interfaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;

namespace ZentaRia.RSS
{
    public interface IRssChannel
    {
        IRssCategory Category { get; set; }
        IRssCloud Cloud { get; set; }
        string Copyright { get; set; }
        string Description { get; set; }
        Uri Docs { get; set; }
        string Generator { get; set; }
        IRssImage Image { get; set; }
        CultureInfo Language { get; set; }
        DateTime? LastBuildDate { get; set; }
        Uri Link { get; set; }
        MailAddress ManagingEditor { get; set; }
        DateTime? PubDate { get; set; }
        IW3cPics Rating { get; set; }
        /// <summary>
        /// Skipped days and hours are sequences, so any number can be given, including none.
        /// </summary>
        IEnumerable<DayOfWeek> SkipDays { get; set; }
        IEnumerable<int> SkipHours { get; set; }
        IRssTextInput TextInput { get; set; }
        string Title { get; set; }
        long? Ttl { get; set; }
        MailAddress WebMaster { get; set; }
    }
}
