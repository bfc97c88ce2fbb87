/*
 * Drives FtpClient against a live FTP server whose settings come from the test configuration,
 * working in a fresh GUID-named directory so runs do not collide. The tests parse connection
 * strings, create directories, upload from files and streams, and list, measure, download and
 * delete files. They also cover progress events, overwrite and retry behaviour, and how Unix and
 * DOS listing lines are parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;
using ZentaRia.Net;

namespace ZentaRia.Tests
{
    /// <summary>FtpClient against vsftpd on 127.0.0.1:2121 (test.sh), writable under /files.</summary>
    public class FtpTests
    {
        /// <summary>
        /// Returns at most 5 bytes per Read, so an upload has to keep reading until Read returns 0.
        /// The 26-byte text takes six reads.
        /// </summary>
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            /// <summary>
            /// Caps each read at 5 bytes, whatever count the caller asks for.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 5)); }
        }

        /// <summary>
        /// Writes the text to a uniquely named temp file and returns its path.
        /// </summary>
        private static string LocalFile(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void FromStringReadsKeysAndAliasesAndRejectsUnknownKeys()
        {
            var client = FtpClient.FromString("server=example.org;userid=bob;port=2100;directory=/x;retry=3");
            Assert.Equal("ftp://example.org:2100", client.Host);
            Assert.Equal("bob", client.Username);
            Assert.Equal("/x/", client.CurrentDirectory);
            Assert.Equal(3, client.Retries);
            Assert.Equal("ftp://127.0.0.1:2121", FtpClient.FromAppSettings().Host);
            Assert.Equal("/files/", FtpClient.FromAppSettings().CurrentDirectory);
            // With no user given, Username defaults to "anonymous".
            Assert.Equal("anonymous", FtpClient.FromString("host=h;retries=-1").Username);
            Assert.Throws<InvalidDataException>(() => FtpClient.FromString("host=h;colour=blue"));
            Assert.Throws<InvalidOperationException>(() => client.Retries = -1);
        }

        [Fact]
        public void UploadsListsMeasuresDownloadsAndDeletes()
        {
            var client = FtpClient.FromAppSettings();
            var dir = "/files/" + Guid.NewGuid().ToString("N");
            // One call creates both nested levels a and b.
            Assert.True(client.FtpCreateDirectory(dir + "/a/b"));
            client.CurrentDirectory = dir;

            var events = new List<FtpClient.FtpProgressEventAgrs.ProgressStatus>();
            // Distinct collapses the repeated Uploading events, leaving the three phases in the
            // order they first occurred.
            client.FtpProgress += (s, e) => events.Add(e.Status);
            var local = LocalFile("hello ftp");
            Assert.True(client.Upload(local));
            Assert.Equal(new[] { "Starting", "Uploading", "Finished" }, events.Distinct().Select(e => e.ToString()));
            Assert.True(client.Upload(local, dir + "/a/copy.txt"));

            // Upload(local) stores the file under its own name in CurrentDirectory, and "hello
            // ftp" is 9 bytes.
            Assert.Equal(9, client.GetFileSize(Path.GetFileName(local)));
            Assert.True(client.FtpFileExists(dir + "/a/copy.txt"));
            Assert.False(client.FtpFileExists(dir + "/a/missing.txt"));
            Assert.Equal(new[] { "a", Path.GetFileName(local) }.OrderBy(n => n, StringComparer.Ordinal), client.ListDirectory().OrderBy(n => n, StringComparer.Ordinal));

            // Each detail entry records the directory it was listed from.
            var detail = client.ListDirectoryDetail(dir + "/a");
            Assert.Equal(new[] { "b", "copy.txt" }, detail.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.All(detail, f => Assert.Equal(dir + "/a", f.Directory));
            Assert.Equal("copy.txt", client.ListFiles(dir + "/a").Single().Name);
            Assert.Equal("b", client.ListDirectories(dir + "/a").Single().Name);

            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            events.Clear();
            Assert.True(client.Download(dir + "/a/copy.txt", target));
            Assert.Equal("hello ftp", File.ReadAllText(target));
            Assert.Equal(new[] { "Starting", "Downloading", "Finished" }, events.Distinct().Select(e => e.ToString()));
            // With the last flag false, an existing target makes Download throw. With it true, the
            // target is replaced by the remote content.
            Assert.Throws<ApplicationException>(() => client.Download(dir + "/a/copy.txt", new FileInfo(target), false, false));
            File.WriteAllText(target, "hello");
            Assert.True(client.Download(dir + "/a/copy.txt", target, false, true));
            Assert.Equal("hello ftp", File.ReadAllText(target));
            // With one retry, downloading onto an existing file returns false and leaves the local
            // text untouched.
            client.Retries = 1;
            File.WriteAllText(target, "mine");
            Assert.False(client.Download(dir + "/a/copy.txt", new FileInfo(target)));
            Assert.Equal("mine", File.ReadAllText(target));
            client.Retries = 0;

            Assert.True(client.Upload(new TrickleStream(Encoding.ASCII.GetBytes("read a few bytes at a time")), dir + "/a/trickle.txt"));
            Assert.Equal(26, client.GetFileSize(dir + "/a/trickle.txt"));
            // A zero-length upload still creates the remote file, and downloading it still creates
            // a local file.
            Assert.True(client.Upload(new MemoryStream(), dir + "/a/empty.txt"));
            var empty = target + ".empty";
            Assert.True(client.Download(dir + "/a/empty.txt", empty));
            Assert.True(File.Exists(empty));

            Assert.True(client.FtpDelete(dir + "/a/copy.txt"));
            Assert.False(client.FtpFileExists(dir + "/a/copy.txt"));
            // Deleting a file that is already gone reports false instead of throwing.
            Assert.False(client.FtpDelete(dir + "/a/copy.txt"));
        }

        [Fact]
        public void ListingLinesOfUnixAndDosServersGiveNameAndType()
        {
            // In the Unix line the leading "d" marks a directory. In the DOS lines "<DIR>" does.
            // In both formats the name is everything after the fixed columns, spaces included.
            var unix = new FtpFileInfo("drwxr-xr-x    2 107      114          4096 Dec 13 10:31 my dir", "/d");
            Assert.Equal(FtpFileType.Directory, unix.Type);
            Assert.Equal("my dir", unix.Name);
            var dos = new FtpFileInfo("12-13-26  10:31AM                 1234 report 1.txt", "/d");
            Assert.Equal(FtpFileType.File, dos.Type);
            Assert.Equal("report 1.txt", dos.Name);
            Assert.Equal(FtpFileType.Directory, new FtpFileInfo("12-13-26  10:31AM       <DIR>          sub", "/d").Type);
        }

        [Fact]
        public void FailedDownloadIsRetriedThenReportsFalse()
        {
            // Retries is 1, so the missing file is tried twice before Download returns false. The
            // elapsed time of at least 2 seconds shows a wait between the attempts. GetFileSize
            // does not retry and throws with the server's 550 reply.
            var client = FtpClient.FromAppSettings();
            client.Retries = 1;
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var started = DateTime.Now;
            Assert.False(client.Download("/files/none/missing.txt", target));
            Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(2));
            var ex = Assert.Throws<WebException>(() => client.GetFileSize("/files/none/missing.txt"));
            Assert.Contains("550", ex.Message);
        }
    }
}
