/*
 * Checks the library's helpers that need no server: paging, enum titles from resources, size and
 * speed formatting, password encryption and generation, RSS and sitemap XML, image resizing, the
 * error log, registry-based MIME lookups and e-mail validation. Items and NewChannel build the RSS
 * input that the RSS and sitemap tests parse back with LINQ to XML. The class joins an xUnit
 * collection, so its tests don't run in parallel with other tests of that collection. The MIME
 * test writes keys into the registry, and the error log test reads a new file from a log folder
 * beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Resources;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using ZentaRia.Data;
using ZentaRia.Drawing;
using ZentaRia.Mapper;
using ZentaRia.Net;
using ZentaRia.RSS;
using ZentaRia.SEO;
using ZentaRia.Security.Cryptography;

namespace ZentaRia.Tests
{
    /// <summary>The utilities of 001_ZentaRia that need no server.</summary>
    [Collection(WebEncoderLast.Name)]
    public class UtilityTests
    {
        /// <summary>
        /// Plain source type that Mapper.Map turns into IRssItem instances inside Items.
        /// </summary>
        public class ItemSource
        {
            public string Title { get; set; }
            public Uri Link { get; set; }
            public string Description { get; set; }
            public DateTime? PubDate { get; set; }
        }

        internal static IRssItem[] Items(params string[] links)
        {
            // Makes one item per link, where the index sets the title suffix and the day of the
            // month. Each description holds "<", so the XML writers must escape it.
            var items = Mapper.Mapper.Map<ItemSource, IRssItem>(links.Select((l, i) => new ItemSource
            {
                Title = "Item " + i,
                Link = new Uri(l),
                Description = "a < b",
                PubDate = new DateTime(2026, 1, i + 1)
            })).ToArray();
            return items;
        }

        internal static IRssChannel NewChannel()
        {
            // Fills every channel field the RSS test reads back, and the "&" in the title must
            // survive escaping.
            var channel = InterfaceObjectFactory.New<IRssChannel>();
            channel.Title = "News & views";
            channel.Link = new Uri("http://example.org/news/index.html");
            channel.Description = "All the news";
            channel.Language = new CultureInfo("es-CO");
            channel.Ttl = 60;
            channel.Image = InterfaceObjectFactory.New<IRssImage>();
            channel.Image.Url = new Uri("http://example.org/logo.png");
            channel.Image.Title = "Logo";
            channel.Image.Link = new Uri("http://example.org/");
            channel.SkipHours = new[] { 1, 2 };
            channel.SkipDays = new[] { DayOfWeek.Sunday };
            return channel;
        }

        [Fact]
        public void ObjectPagerPagesFromOne()
        {
            var source = Enumerable.Range(1, 25).ToArray();
            // Pages start at one. Twenty-five items in pages of 10 give 1–10, 11–20 and 21–25, so
            // TotalPages is 3 and page 4 is empty.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, ObjectPager<int>.GetPage(source, 1, 10));
            var last = ObjectPager<int>.GetPage(source, 3, 10);
            Assert.Equal(new[] { 21, 22, 23, 24, 25 }, last.Result);
            // Count is the size of the whole source, not of the page.
            Assert.Equal(25, last.Count);
            Assert.Equal(3, last.TotalPages);
            Assert.Empty(ObjectPager<int>.GetPage(source, 4, 10));
            // TotalPages follows the count given to the constructor, not the empty source: 20
            // items at 10 per page give 2 pages, and 0 gives none.
            Assert.Equal(2, new ObjectPager<int>(new int[0], 20, 10).TotalPages);
            Assert.Equal(0, new ObjectPager<int>(new int[0], 0, 10).TotalPages);
        }

        [Fact]
        public void EnumItemTitlesComeFromTypedKeyThenValueThenName()
        {
            var resources = new ResourceManager("ZentaRia.Tests.EnumTitles", typeof(UtilityTests).Assembly);
            var items = EnumItem<Gender>.GetList(resources).ToList();
            Assert.Equal(new[] { "Male", "Female" }, items.Select(i => i.Value.ToString()));
            // Values keep their enum names while the titles come from the resources.
            Assert.Equal(new[] { "Man", "Woman" }, items.Select(i => i.Title));
            // This overload takes the values to list, and Tuesday's title is expected to be its
            // plain name.
            Assert.Equal("Tuesday", EnumItem<DayOfWeek>.GetList(new[] { DayOfWeek.Tuesday }, resources).Single().Title);
        }

        [Fact]
        public void SizesAndSpeedsPrintInUnitsAboveNineHundred()
        {
            // 900 bytes still print as bytes, while 901 switch to Kb: 901 / 1024 ≈ 0.88, shown
            // with the culture's N format.
            Assert.Equal(string.Format("{0:N} B", 900), new SizeSpan(900).ToString());
            Assert.Equal(string.Format("{0:N} Kb", 901 / 1024.0), new SizeSpan(901).ToString());
            // 1536 × 1024 bytes is 1.5 × 1024², so it prints as 1.5 Mb.
            Assert.Equal(string.Format("{0:N} Mb", 1.5), new SizeSpan(1536 * 1024).ToString());
            // Integers convert to SizeSpan and back through casts, and comparison goes by the byte
            // count.
            Assert.True(new SizeSpan(10).CompareTo((SizeSpan)20) < 0);
            Assert.Equal(new SizeSpan(5), (SizeSpan)5);
            Assert.Equal(2048L, (long)new SizeSpan(2048));
            Assert.Equal(string.Format("{0:N} B", 0), default(SizeSpan).ToString());
            Assert.EndsWith(" B/s", NetSpeed.Empty.ToString());

            // NetSpeed divides bytes by seconds and prints whole numbers with KB and MB, unlike
            // SizeSpan's Kb, Mb and N format. So 1800 / 2 = 900 stays in bytes, and 4096 / 2 =
            // 2048 gives 2 KB/s.
            Assert.Equal("900 B/s", new NetSpeed(1800L, TimeSpan.FromSeconds(2)).ToString());
            Assert.Equal("2 KB/s", new NetSpeed(4096L, TimeSpan.FromSeconds(2)).ToString());
            Assert.Equal("3 MB/s", new NetSpeed(new SizeSpan(3 * 1024 * 1024), TimeSpan.FromSeconds(1)).ToString());
            // Comparison and equality go by the rate, so 100 bytes in 1 s beats 100 in 2 s and
            // equals 200 in 2 s.
            Assert.True(new NetSpeed(100L, TimeSpan.FromSeconds(1)).CompareTo(new NetSpeed(100L, TimeSpan.FromSeconds(2))) > 0);
            Assert.True(new NetSpeed(100L, TimeSpan.FromSeconds(1)).Equals(new NetSpeed(200L, TimeSpan.FromSeconds(2))));
        }

        [Fact]
        public void EncryptionRoundTripsWithThePassword()
        {
            var cipher = Encryption.Encrypt("secret text", "pwd");
            Assert.NotEqual("secret text", cipher);
            Assert.Equal("secret text", Encryption.Decrypt(cipher, "pwd"));
            string wrong;
            // A wrong password may either throw CryptographicException or yield other text, and
            // both pass as long as the plain text isn't recovered.
            try { wrong = Encryption.Decrypt(cipher, "other"); }
            catch (System.Security.Cryptography.CryptographicException) { wrong = null; }
            Assert.NotEqual("secret text", wrong);

            var bytes = new byte[] { 1, 2, 3, 4, 5 };
            Assert.Equal(bytes, Encryption.Decrypt(Encryption.Encrypt(bytes, "pwd"), "pwd"));

            var clear = Path.GetTempFileName();
            var encrypted = clear + ".enc";
            var decrypted = clear + ".dec";
            File.WriteAllText(clear, "file content");
            // The targets are pre-filled with 100 characters. The decrypted file must then equal
            // the 12-character text exactly, which shows the output replaces the old content
            // instead of overwriting only its start.
            File.WriteAllText(encrypted, new string('x', 100));
            File.WriteAllText(decrypted, new string('x', 100));
            Encryption.Encrypt(clear, encrypted, "pwd");
            Encryption.Decrypt(encrypted, decrypted, "pwd");
            Assert.NotEqual(File.ReadAllBytes(clear), File.ReadAllBytes(encrypted));
            Assert.Equal("file content", File.ReadAllText(decrypted));
            // ThrowsAny also accepts subclasses of CryptographicException.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Encryption.Decrypt(encrypted, decrypted, "other"));
            // Opening with FileShare.None checks that the failed decryption left no handle open on
            // the file.
            new FileStream(decrypted, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            var generated = Encryption.GeneratePwd(20);
            Assert.Equal(20, generated.Length);
            // Characters are ASCII letters or digits, and none repeats.
            Assert.True(generated.All(char.IsLetterOrDigit) && generated.All(c => c < 128));
            Assert.Equal(20, generated.Distinct().Count());
            Assert.Equal(8, Encryption.GeneratePwd().Length);
            // Only 62 distinct ASCII letters and digits exist (26 + 26 + 10), so 70 characters
            // can't all differ. The ten-second wait checks that such a length still returns, with
            // all 70 characters.
            var longer = System.Threading.Tasks.Task.Run(() => Encryption.GeneratePwd(70));
            Assert.True(longer.Wait(10000));
            Assert.Equal(70, longer.Result.Length);
        }

        [Fact]
        public void RssParserWritesTheChannelItemsAndNestedElements()
        {
            var items = Items("http://example.org/news/a.html", "http://example.org/news/b.html");
            // Only the first item gets an enclosure, so the second shows the output without one.
            items[0].Enclosure = InterfaceObjectFactory.New<IRssEnclosure>();
            items[0].Enclosure.Url = new Uri("http://example.org/img/a.jpg");
            items[0].Enclosure.Type = "image/jpeg";

            // LINQ to XML unescapes values on reading, so the "&" and "<" come back as written.
            var plain = XDocument.Parse(RssParser.ParseXml(NewChannel(), items));
            var channel = plain.Root.Element("channel");
            Assert.Equal("News & views", channel.Element("title").Value);
            Assert.Equal("es-CO", channel.Element("language").Value);
            Assert.Equal("http://example.org/logo.png", channel.Element("image").Element("url").Value);
            // Each skip hour becomes its own hour element, and skip days print the DayOfWeek name.
            Assert.Equal(new[] { "1", "2" }, channel.Element("skipHours").Elements("hour").Select(h => h.Value));
            Assert.Equal("Sunday", channel.Element("skipDays").Element("day").Value);
            Assert.Equal(new[] { "a < b", "a < b" }, channel.Elements("item").Select(i => i.Element("description").Value));
            Assert.Equal("http://example.org/img/a.jpg", channel.Element("item").Element("enclosure").Attribute("url").Value);

            // With a size name, an item with an enclosure gets an img tag ahead of its text. The
            // tag's source has ".small" inserted before the file extension, and its alt is the
            // item title. The item without an enclosure keeps just its text.
            var withImage = XDocument.Parse(RssParser.ParseXml(NewChannel(), items, "small")).Root.Element("channel");
            var description = withImage.Element("item").Element("description").Value;
            Assert.Contains("<img src=\"http://example.org/img/a.small.jpg\" alt=\"Item 0\"", description);
            Assert.Contains("a < b", description);
            Assert.Equal("a < b", withImage.Elements("item").Last().Element("description").Value);
            // Passing true instead puts the enclosure's own URL into the img tag.
            Assert.Contains("src=\"http://example.org/img/a.jpg\"", XDocument.Parse(RssParser.ParseXml(NewChannel(), items, true)).Root.Element("channel").Element("item").Element("description").Value);

            items[1].Enclosure = InterfaceObjectFactory.New<IRssEnclosure>();
            // This URL has a query and no extension, so the size name is appended to the end of
            // the whole URL, query included.
            items[1].Enclosure.Url = new Uri("http://example.org/img/b?w=1&h=2");
            items[1].Enclosure.Type = "image/png";
            var cloudy = NewChannel();
            cloudy.Cloud = InterfaceObjectFactory.New<IRssCloud>();
            // The XmlRpc protocol is written as "xml-rpc".
            cloudy.Cloud.Protocol = RssCloudProtocols.XmlRpc;
            var photo = XDocument.Parse(RssParser.ParseXml(cloudy, items, "small")).Root.Element("channel");
            Assert.Equal("xml-rpc", photo.Element("cloud").Attribute("protocol").Value);
            Assert.Equal("http://example.org/img/b?w=1&h=2", photo.Elements("item").Last().Element("enclosure").Attribute("url").Value);
            Assert.Contains("src=\"http://example.org/img/b?w=1&h=2.small\"", photo.Elements("item").Last().Element("description").Value);
        }

        [Fact]
        public void SitemapsListTheChannelsLinksWithDates()
        {
            // Two links lie under the channel link's /news/ folder, one of them with a query, and
            // one lies outside it.
            var rss = RssParser.ParseXml(NewChannel(), Items("http://example.org/news/a.html?x=1&y=2", "http://example.org/other/b.html", "http://example.org/news/sub/c.html"));
            XNamespace old = "http://www.google.com/schemas/sitemap/0.84";
            // The RSS-based sitemap uses the 0.84 namespace and keeps only the links under the
            // channel's folder, subfolders included, in item order.
            var locs = XDocument.Parse(GoogleSitemapParser.ParseXml(rss)).Root.Elements(old + "url").Select(u => u.Element(old + "loc").Value);
            Assert.Equal(new[] { "http://example.org/news/a.html?x=1&y=2", "http://example.org/news/sub/c.html" }, locs);
            // Passing true puts the channel link itself first.
            locs = XDocument.Parse(GoogleSitemapParser.ParseXml(rss, true)).Root.Elements(old + "url").Select(u => u.Element(old + "loc").Value);
            Assert.Equal("http://example.org/news/index.html", locs.First());

            XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
            var items = Items("http://example.org/a", "http://example.org/b");
            items[1].PubDate = null;
            // The item map uses the 0.9 namespace, with lastmod set to the PubDate as yyyy-MM-dd.
            var map = RssGoogleSitemap.GetMap(items).Root.Elements(ns + "url").ToList();
            Assert.Equal("http://example.org/a", map[0].Element(ns + "loc").Value);
            Assert.Equal("2026-01-01", map[0].Element(ns + "lastmod").Value);
            // An item without a PubDate gets the current day, and its change frequency is monthly.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), map[1].Element(ns + "lastmod").Value);
            Assert.Equal("monthly", map[1].Element(ns + "changefreq").Value);
            // The selector turns each key into its location, and lastmod is the current day.
            var today = GoogleSitemapUtitlity.GetMap(new[] { "x" }, s => "http://example.org/" + s).Root.Element(ns + "url");
            Assert.Equal("http://example.org/x", today.Element(ns + "loc").Value);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), today.Element(ns + "lastmod").Value);
        }

        /// <summary>
        /// Solid red PNG of the given size, rewound to the start so the resizer reads from the
        /// first byte.
        /// </summary>
        private static Stream NewImage(int width, int height)
        {
            var stream = new MemoryStream();
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void ImagesAreCroppedOrFittedAndEncoded()
        {
            // Crop fills the exact 200×150 box from an 800×400 source, and without a format
            // argument the result is JPEG.
            using (var result = ImageUtility.ResizeImage("crop200x150", NewImage(800, 400)))
            using (var image = System.Drawing.Image.FromStream(result))
            {
                Assert.Equal(new Size(200, 150), image.Size);
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            }
            // No-crop fits inside the box and keeps the aspect ratio: 800×400 scales by 200 / 800
            // = 0.25 to 200×100.
            using (var result = ImageUtility.ResizeImage("nocrop200x200", NewImage(800, 400), ImageFormat.Png))
            using (var image = System.Drawing.Image.FromStream(result))
            {
                Assert.Equal(new Size(200, 100), image.Size);
                Assert.Equal(ImageFormat.Png, image.RawFormat);
            }
            // "original" keeps the source size.
            using (var result = ImageUtility.ResizeImage("original", NewImage(30, 40), ImageFormat.Png))
            using (var image = System.Drawing.Image.FromStream(result))
                Assert.Equal(new Size(30, 40), image.Size);

            Assert.Equal("image/jpeg", ImageUtility.MimeTypeFromImageFormat(ImageFormat.Jpeg));
            // PNG maps to image/x-png, and a format with no mapping, such as Icon, throws
            // ArgumentException.
            Assert.Equal("image/x-png", ImageUtility.MimeTypeFromImageFormat(ImageFormat.Png));
            Assert.Throws<ArgumentException>(() => ImageUtility.MimeTypeFromImageFormat(ImageFormat.Icon));
        }

        [Fact]
        public void ErrorLogWritesTheLinesAndTheInnerExceptions()
        {
            // The log folder sits beside the assembly that holds ErrorLog. Files already there are
            // noted first, so exactly one new file must appear.
            var folder = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ErrorLog).Assembly.CodeBase).LocalPath), "log");
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            var ex = new InvalidOperationException("outer", new ArgumentException("inner"));
            // Data entries are written as key, colon, tab, value.
            ex.Data["user"] = "bob";
            ErrorLog.SaveExceptionLog(ex, "first line", "second line");

            var written = Directory.GetFiles(folder).Except(before).Single();
            var text = File.ReadAllText(written);
            Assert.Contains("first line", text);
            Assert.Contains("second line", text);
            Assert.Contains("outer", text);
            Assert.Contains("user:\tbob", text);
            // The inner exception is written after the outer one.
            Assert.True(text.IndexOf("inner", StringComparison.Ordinal) > text.IndexOf("outer", StringComparison.Ordinal));
        }

        [Fact]
        public void MimeEntityReadsTypesFromTheRegistry()
        {
            // .zrpng gets a Content Type value, while .zrdoc is reachable only through a type name
            // and a MIME database entry.
            using (var png = Registry.ClassesRoot.CreateSubKey(".zrpng"))
                png.SetValue("Content Type", "image/zr-png");
            using (var ext = Registry.ClassesRoot.CreateSubKey(".zrdoc"))
                ext.SetValue("", "ZentaRia.Document");
            using (var type = Registry.ClassesRoot.CreateSubKey("ZentaRia.Document"))
                type.SetValue("", "ZentaRia document");
            // Mono's registry keeps a key per folder, so a "/" in a key name would make two keys.
            using (var mime = Registry.ClassesRoot.CreateSubKey(@"MIME\Database\Content Type\application-zr-doc"))
                mime.SetValue("Extension", ".zrdoc");

            // The extension lookup ignores case.
            Assert.Equal("image/zr-png", MimeEntity.GetMimeType("picture.ZRPNG"));
            // .zrdoc has no Content Type value, so its type comes from the MIME database key whose
            // Extension names it, and that key's name is returned.
            Assert.Equal("application-zr-doc", MimeEntity.GetMimeType("/a/file.zrdoc"));
            // An unknown extension gives application/octet-stream, or the supplied default.
            Assert.Equal("application/octet-stream", MimeEntity.GetMimeType("file.zrnone"));
            Assert.Equal("text/x-none", MimeEntity.GetMimeType("file.zrnothing", "text/x-none"));
            // The type name follows the extension's default value to the type key's default value.
            // .zrpng has no default value, so it counts as unknown.
            Assert.Equal("ZentaRia document", MimeEntity.GetFileTypeName("file.zrdoc"));
            Assert.Equal("Unknown file type", MimeEntity.GetFileTypeName("file.zrnone"));
            Assert.Equal("Unknown file type", MimeEntity.GetFileTypeName("picture.zrpng"));
        }

        [Fact]
        public void EmailValidatorRefusesMalformedAddresses()
        {
            // A string with spaces and no "@" is refused.
            Assert.False(EmailValidator.Validate("not an address", "localhost", "from@example.org"));
        }
    }
}
