/*
 * Sends mail through MailSender to a local SMTP server that writes each delivered message into a
 * mail directory, then finds a message by polling for its unique subject. The tests cover one and
 * several recipients, an unreachable server, and a body fetched from a URL whose response headers
 * set the sender and subject. They also query whois to tell a registered domain from a free one.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using Xunit;
using ZentaRia.Net;

namespace ZentaRia.Tests
{
    /// <summary>MailSender against aiosmtpd on 127.0.0.1:2525 and DomainUtility against the whois stand-in (test.sh).</summary>
    public class MailAndWhoisTests
    {
        /// <summary>The delivered message whose subject is the given one, as its raw text.</summary>
        private static string Delivered(string subject)
        {
            // Messages land in the "new" folder. Delivery is asynchronous, so the loop polls up to
            // 50 times at 100 ms, about 5 seconds, and then returns null.
            var dir = Path.Combine(ConfigurationManager.AppSettings["TestMailDir"], "new");
            for (var i = 0; i < 50; i++)
            {
                var found = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).FirstOrDefault(m => m.Contains("Subject: " + subject)) : null;
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            return null;
        }

        private static string Body(string message)
        {
            // Headers end at the first blank line, assuming "\n" line ends. A base64 body is
            // decoded as UTF-8 so the assertions can match the text.
            var body = message.Substring(message.IndexOf("\n\n", StringComparison.Ordinal) + 2).Trim();
            return message.Contains("Content-Transfer-Encoding: base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(body)) : body;
        }

        [Fact]
        public void SendsMailToOneAndToSeveralAddresses()
        {
            var sender = new MailSender();
            var subject = "one " + Guid.NewGuid().ToString("N");
            Assert.True(sender.SendMail(new MailAddress("from@example.org"), new MailAddress("to@example.org"), subject, "<b>hi</b>", true));
            var message = Delivered(subject);
            Assert.Contains("From: from@example.org", message);
            Assert.Contains("<b>hi</b>", Body(message));

            subject = "many " + Guid.NewGuid().ToString("N");
            Assert.True(sender.SendMail(new MailAddress("from@example.org"), new[] { new MailAddress("a@example.org"), new MailAddress("b@example.org") }, subject, "plain", false));
            message = Delivered(subject);
            Assert.Contains("a@example.org", message);
            Assert.Contains("b@example.org", message);

            // Nothing listens on port 1, and SendMail reports false instead of throwing.
            Assert.False(new MailSender("127.0.0.1:1", null, null).SendMail(new MailAddress("from@example.org"), new MailAddress("to@example.org"), "x", "x", false));
        }

        [Fact]
        public void SendsThePageAtAnUrlWithItsSenderAndSubjectHeaders()
        {
            // A random port lowers the chance of clashing with another listener. The handler
            // answers one request and sets MailSender and MailSubject headers, which are expected
            // to replace the sender and subject passed to SendMail.
            var port = 18080 + new Random().Next(1000);
            var prefix = string.Format("http://127.0.0.1:{0}/", port);
            var subject = "page " + Guid.NewGuid().ToString("N");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                listener.BeginGetContext(ar =>
                {
                    var context = listener.EndGetContext(ar);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.Headers.Add("MailSender", "news@example.org");
                    context.Response.Headers.Add("MailSubject", subject);
                    var page = Encoding.UTF8.GetBytes("<p>newsletter</p>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }, null);

                Assert.True(new MailSender().SendMail(new MailAddress("default@example.org"), new MailAddress("to@example.org"), "default", prefix + "news"));
            }
            var message = Delivered(subject);
            Assert.Contains("From: news@example.org", message);
            Assert.Contains("<p>newsletter</p>", Body(message));

            // Only one BeginGetContext was issued and the listener has been disposed, so this
            // request fails and SendMail returns false.
            Assert.False(new MailSender().SendMail(new MailAddress("default@example.org"), new MailAddress("to@example.org"), "default", prefix + "gone"));
        }

        [Fact]
        public void WhoisTellsRegisteredFromFreeDomains()
        {
            string response;
            // The registered domain's reply names it in upper case. A random free domain gets a
            // "No match" reply.
            Assert.False(DomainUtility.IsDomainAvaliable("taken-domain.com", out response));
            Assert.Contains("TAKEN-DOMAIN.COM", response);
            Assert.True(DomainUtility.IsDomainAvaliable("free-" + Guid.NewGuid().ToString("N") + ".com", out response));
            Assert.Contains("No match", response);
        }
    }
}
