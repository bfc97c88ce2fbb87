/*
 * Exercises the storage layer end to end. Elements are written to a local temp store, copied to
 * the main store and back, and looked up on the remote side under a folder path built from their
 * id. Content objects and FileSpec then go through their whole life: setting content, saving,
 * reading after the local copy is removed, replacing and deleting. Each test takes its ids from
 * new Guids, so the tests don't share stored files.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using ZentaRia.Data.ContentObjects;
using ZentaRia.Data.DataIntegration;
using ZentaRia.Net;
using ZentaRia.Storage;

namespace ZentaRia.Tests
{
    /// <summary>File storage, content objects and FileSpec on the FTP server that test.sh starts.</summary>
    public class StorageTests
    {
        /// <summary>
        /// Bare IContentObject with settable properties only, so SetContent, SaveCurrentFile,
        /// GetString and the delete calls below reach it as extension methods on the interface.
        /// </summary>
        public class Document : IContentObject
        {
            public bool ContentChanged { get; set; }
            public Encoding ContentEncoding { get; set; }
            public long? ContentLength { get; set; }
            public string ContentType { get; set; }
            public Guid? FileId { get; set; }
            public string Filename { get; set; }
            public Guid? LastFileId { get; set; }
        }

        /// <summary>
        /// Builds the remote folder from the first eight characters of the id, two per level. An id
        /// starting "1a2b3c4d" maps to /files/1a/2b/3c/4d/, and an id shorter than eight characters
        /// makes Substring throw.
        /// </summary>
        private static string RemoteDir(string id)
        {
            var sid = id.Substring(0, 8);
            return string.Format("/files/{0}/{1}/{2}/{3}/", sid.Substring(0, 2), sid.Substring(2, 2), sid.Substring(4, 2), sid.Substring(6, 2));
        }

        /// <summary>
        /// Disposing the reader also closes the stream that OpenRead returned.
        /// </summary>
        private static string ReadAll(StoreElement element)
        {
            using (var reader = new StreamReader(element.OpenRead()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void TempElementsGoToTheMainStoreAndBack()
        {
            var provider = StorageBootstrapper.Instance.Provider;
            Assert.IsType<DefaultStoreProvider>(provider);

            var id = Guid.NewGuid().ToString();
            var temp = provider.CreateTemp(id);
            using (var writer = new StreamWriter(temp.OpenWrite()))
                writer.Write("stored text");
            Assert.True(temp.Exists);
            Assert.Equal("stored text", ReadAll(temp));
            var copyId = Guid.NewGuid().ToString();
            Assert.True(temp.CopyToTemp(copyId));
            // The target differs from the element's own id only by case, because Guid.ToString
            // gives lower-case hex, and the store is expected to refuse it.
            Assert.False(temp.CopyToTemp(id.ToUpper()));
            // A fresh temp element for the copy's id sees the copied file, and that is how the
            // copy gets removed.
            Assert.True(provider.CreateTemp(copyId).Delete());

            Assert.True(temp.CopyToMain());
            // The main copy must sit at the path RemoteDir builds, with the id itself as the file
            // name.
            Assert.True(FtpClient.FromAppSettings().FtpFileExists(RemoteDir(id) + id));
            Assert.True(temp.Delete());
            Assert.False(temp.Exists);

            var main = provider.CreateMain(id);
            Assert.True(main.Exists);
            Assert.Throws<InvalidOperationException>(() => main.OpenWrite());
            Assert.Equal("stored text", ReadAll(main));
            Assert.True(temp.Delete());
            // CopyToTemp with no id brings the main file back under the same id, so the temp
            // element exists again.
            Assert.True(main.CopyToTemp());
            Assert.True(temp.Exists);
            Assert.True(main.Delete());
            Assert.False(main.Exists);

            // Here the first eight characters are "abc-" plus four hex digits, so the folder path
            // holds a hyphen, yet the main copy must still be found by the same id.
            var odd = provider.CreateTemp("abc-" + id);
            using (var writer = new StreamWriter(odd.OpenWrite()))
                writer.Write("odd id");
            Assert.True(odd.CopyToMain());
            Assert.True(provider.CreateMain("abc-" + id).Exists);
        }

        [Fact]
        public void ContentIsSetSavedReadBackAndReplaced()
        {
            var doc = new Document();
            // Encoding.UTF8 writes a three-byte preamble, so the five characters of "first" give a
            // ContentLength of 8.
            doc.SetContent("first", "a.txt", "text/plain", Encoding.UTF8);
            Assert.True(doc.ContentChanged);
            Assert.Equal(8, doc.ContentLength);
            Assert.Null(doc.LastFileId);
            var first = doc.FileId.Value;
            Assert.True(doc.SaveCurrentFile());
            Assert.False(doc.ContentChanged);

            // With the local temp file for this id gone, the reads below can't come from it.
            File.Delete(Path.Combine("/tmp/zentaria/tmp", first.ToString()));
            Assert.Equal("first", doc.GetString());
            Assert.Equal("first", ReadAll(doc.GetElement()));

            var source = StorageBootstrapper.Instance.Provider.CreateTemp(Guid.NewGuid().ToString());
            using (var writer = new StreamWriter(source.OpenWrite()))
                writer.Write("second");
            // Replacing content moves the current FileId into LastFileId. The writer above used
            // StreamWriter's default UTF-8 without a preamble, so "second" is 6 bytes.
            doc.SetContent(source, "b.txt", "text/plain");
            Assert.Equal(first, doc.LastFileId);
            Assert.Equal(6, doc.ContentLength);
            Assert.True(doc.SaveCurrentFile());
            // Deleting the last file clears LastFileId and removes its main copy, while the
            // current content stays readable.
            Assert.True(doc.DeleteLastFile());
            Assert.Null(doc.LastFileId);
            Assert.False(StorageBootstrapper.Instance.Provider.CreateMain(first.ToString()).Exists);
            Assert.Equal("second", doc.GetString());
            Assert.True(doc.DeleteCurrentFile());
            Assert.False(doc.GetElement().Exists);
            // A document that never got content has no file to delete, so the call returns false.
            Assert.False(new Document().DeleteCurrentFile());
        }

        [Fact]
        public void FileSpecUploadsCopiesAndDeletes()
        {
            // A null filename falls back to the generated FileId's string.
            var spec = new FileSpec("spec text", null, "text/plain") { Prefix = "files" };
            Assert.Equal(spec.FileId.ToString(), spec.Filename);
            Assert.True(spec.Upload());
            var remote = RemoteDir(spec.FileId.ToString()) + spec.FileId;
            Assert.True(FtpClient.FromAppSettings().FtpFileExists(remote));

            // Once the local upload copy is removed, the destination content checked below can't
            // come from that file.
            File.Delete(Path.Combine("/tmp/zentaria/uploads", spec.FileId.ToString()));
            var destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.True(spec.Copy(destination));
            Assert.Equal("spec text", File.ReadAllText(destination));

            // The path constructor takes the file name from the path and measures the file, so its
            // length matches the uploaded text. A missing path throws FileNotFoundException.
            var fromFile = new FileSpec(destination, "text/plain");
            Assert.Equal(Path.GetFileName(destination), fromFile.Filename);
            Assert.Equal(spec.ContentLenght, fromFile.ContentLenght);
            Assert.Throws<FileNotFoundException>(() => new FileSpec(destination + ".none", "text/plain"));

            Assert.True(spec.Delete());
            Assert.False(FtpClient.FromAppSettings().FtpFileExists(remote));
        }
    }
}
