using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZentaRia.Data.ContentObjects;
using ZentaRia.Data.ModuleManager;
using ZentaRia.Mapper;
using ZentaRia.RSS;
using ZentaRia.SEO;
using ZentaRia.Security;

namespace Example
{
    /// <summary>The three libraries joined as a back end uses them; example.sh starts the servers it talks to.</summary>
    public static class Program
    {
        public class Post
        {
            public string Title { get; set; }
            public Uri Link { get; set; }
            public string Description { get; set; }
            public DateTime? PubDate { get; set; }
        }

        public static void Main()
        {
            new Bootstrapper().Run();
            Console.WriteLine("Bootstrapper.Run: module and security schemas installed");

            var user = new GardeniaIdentity("ana@example.org", "s3cret") { Roles = new List<string> { "member" } };
            Console.WriteLine("Registered {0} as '{1}': saved {2}, id {3}", user.Email, user.Name, user.Save(), user.UserGuid);

            var signedIn = GardeniaIdentity.Validate("ana@example.org", "s3cret");
            Console.WriteLine("Log in with the right password: {0}, member: {1}", signedIn != null ? signedIn.Name : "refused",
                signedIn != null && new GardeniaPrincipal(signedIn).IsInRole("member"));
            Console.WriteLine("Log in with a wrong password: {0}", GardeniaIdentity.Validate("ana@example.org", "guess") != null ? "accepted" : "refused");

            user.SetContent("Hello from the back end", "hello.txt", "text/plain", Encoding.UTF8);
            Console.WriteLine("Stored {0} for the user: {1}", user.Filename, user.Save());
            var reloaded = new GardeniaIdentity(user.UserGuid.Value);
            Console.WriteLine("Read back after reloading the user: {0} ({1}, {2} bytes)", reloaded.GetString(), reloaded.ContentType, reloaded.ContentLength);

            var items = Mapper.Map<Post, IRssItem>(new[]
            {
                new Post { Title = "First post", Link = new Uri("http://example.org/blog/first.html"), Description = "Hello", PubDate = new DateTime(2026, 12, 1) },
                new Post { Title = "Second post", Link = new Uri("http://example.org/blog/second.html"), Description = "Again", PubDate = new DateTime(2026, 12, 13) }
            }).ToList();
            var channel = InterfaceObjectFactory.New<IRssChannel>();
            channel.Title = "Blog";
            channel.Link = new Uri("http://example.org/blog/");
            channel.Description = "The blog";
            channel.Language = new CultureInfo("en-US");
            var rss = RssParser.ParseXml(channel, items);
            Console.WriteLine("RSS feed:");
            Console.WriteLine(rss);
            Console.WriteLine("Sitemap:");
            Console.WriteLine(GoogleSitemapParser.ParseXml(rss, true));
        }
    }
}
