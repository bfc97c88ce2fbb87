/*
 * Sends e-mail through SmtpClient, either with a body the caller supplies or with an HTML body
 * downloaded from a URL. The URL overloads fetch the page and let its response headers replace the
 * default sender and subject. They then pass the body to the address-array SendMail, which builds
 * the message, applies the host and credentials stored by the constructor, and sends it. Every
 * overload reports failure by returning false rather than throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace ZentaRia.Net
{
    public class MailSender
    {
        #region Local Variables

        /// <summary>
        /// Each value is applied to the SmtpClient only when it is non-empty, so an instance from
        /// the parameterless constructor leaves every SMTP setting to SmtpClient's own defaults,
        /// which come from the application configuration.
        /// </summary>
        private string _host, _username, _password;

        #endregion Local Variables

        #region Constructor

        public MailSender()
        {
        }

        public MailSender(string host, string username, string password)
        {
            _host = host;
            _username = username;
            _password = password;
        }

        #endregion Constructor

        #region Public Methods

        public bool SendMail(MailAddress defaultSender, MailAddress to, string defaultSubject, string url)
        {
            return SendMail(defaultSender, new[] { to }, defaultSubject, url);
        }

        public bool SendMail(MailAddress defaultSender, MailAddress[] to, string defaultSubject, string url)
        {
            MailAddress sender = defaultSender;
            var subject = defaultSubject;
            string body;
            try
            {
                // A failure anywhere in this block goes to the catch and returns false before any
                // mail is sent. That includes the request, the charset lookup, header parsing and
                // reading the body.
                var webRequest = WebRequest.Create(url) as HttpWebRequest;
                var response = webRequest.GetResponse() as HttpWebResponse;
                var encoding = Encoding.GetEncoding(response.CharacterSet);
                // ToByteArray writes the headers as "Name: value" lines followed by a blank line,
                // so the loop below ends at that blank line.
                var headerBytes = response.Headers.ToByteArray();
                var headers = encoding.GetString(headerBytes);
                using (var headersReader = new StringReader(headers))
                {
                    while (true)
                    {
                        var line = headersReader.ReadLine();
                        if (string.IsNullOrEmpty(line))
                            break;
                        // A MailSender or MailSubject header on the page overrides the default
                        // sender or subject; if one appears more than once, the last one wins.
                        if (line.StartsWith("MailSender:"))
                            sender = new MailAddress(line.Substring("MailSender: ".Length));
                        if (line.StartsWith("MailSubject:"))
                            subject = line.Substring("MailSubject: ".Length);
                    }
                }
                using (var sr = new StreamReader(response.GetResponseStream(), encoding))
                {
                    body = sr.ReadToEnd();
                    sr.Close();
                    response.Close();
                }
            }
            catch
            {
                return false;
            }
            // The downloaded page is always sent as HTML.
            return SendMail(sender, to, subject, body, true);
        }

        public bool SendMail(MailAddress from, MailAddress to, string subject, string body, bool isHtml)
        {
            return SendMail(from, new[] { to }, subject, body, isHtml);
        }

        public bool SendMail(MailAddress from, MailAddress[] to, string subject, string body, bool isHtml)
        {
            var message = new MailMessage();
            message.From = from;
            foreach (var address in to)
            {
                message.To.Add(address);
            }
            message.Subject = subject;
            message.Body = body;
            message.BodyEncoding = Encoding.UTF8;
            message.IsBodyHtml = isHtml;
            // A host is set only when one was given. Credentials, together with network delivery,
            // are set only when a user name was given.
            var smtp = new SmtpClient();
            if (!(string.IsNullOrEmpty(_host)))
            {
                smtp.Host = _host;
            }
            if (!(string.IsNullOrEmpty(_username)))
            {
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.Credentials = new NetworkCredential(_username, _password);
            }
            // Any exception from Send becomes false, and the finally disposes the message and the
            // client whether or not sending succeeded.
            try
            {
                smtp.Send(message);
            }
            catch
            {
                return false;
            }
            finally
            {
                message.Dispose();
                smtp.Dispose();
            }
            return true;
        }

        #endregion Public Methods
    }
}
