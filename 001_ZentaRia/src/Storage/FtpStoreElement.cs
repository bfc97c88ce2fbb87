/*
 * An element stored on FTP. It can only be read, deleted or copied to temp: CopyToMain and
 * OpenWrite throw InvalidOperationException. Reading first downloads the file into the local temp
 * path and then opens that local copy. Every FTP call builds a fresh client through
 * DefaultStoreProvider.GetFtpClient.
 */
using System;
using System.IO;

namespace ZentaRia.Storage {
    public class FtpStoreElement : StoreElement {
        /// <summary>
        /// Static, so downloads from all instances run one at a time.
        /// </summary>
        private static object _downloadLock = new object();
        public FtpStoreElement(string id)
            : base(id) {
        }

        public override bool Exists {
            get {
                var client = DefaultStoreProvider.GetFtpClient(this.Id);
                return client.FtpFileExists(this.Id);
            }
        }

        public override bool CopyToMain(string id = null) {
            throw new InvalidOperationException();
        }

        public override bool CopyToTemp(string id = null) {
            return DownloadCurrentFile(id ?? this.Id);
        }

        public override bool Delete() {
            var client = DefaultStoreProvider.GetFtpClient(this.Id);
            return client.FtpDelete(this.Id);
        }

        public override System.IO.Stream OpenRead() {
            // The download result is ignored; if no local file exists afterwards, opening it in
            // FileMode.Open throws.
            DownloadCurrentFile(this.Id);
            var tempElement = new TempPathStoreElement(this.Id);
            return tempElement.OpenRead();
        }

        public override System.IO.Stream OpenWrite() {
            throw new InvalidOperationException();
        }

        private bool DownloadCurrentFile(string id) {
            var tempPath = DefaultStoreProvider.GetTempPath(id);
            if (!File.Exists(tempPath)) {
                lock (_downloadLock) {
                    // Checked again inside the lock, so a thread that waited does not download a
                    // file another thread just saved.
                    if (!File.Exists(tempPath)) {
                        var client = DefaultStoreProvider.GetFtpClient(this.Id);
                        // This downloads this element's own id to the temp path of the given id,
                        // so CopyToTemp("b") stores this file's content under "b".
                        return client.Download(this.Id, tempPath);
                    }
                }
            }
            // A cached local file counts as success without contacting FTP.
            return true;
        }
    }
}
