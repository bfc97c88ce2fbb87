/*
 * An element kept as a local file at tmpPath combined with its id. It can be uploaded to FTP,
 * copied to another id's temp file, deleted, or opened for reading or writing. All paths come from
 * DefaultStoreProvider.GetTempPath.
 */
using System;
using System.IO;

namespace ZentaRia.Storage {
    public class TempPathStoreElement : StoreElement {
        public TempPathStoreElement(string id)
            : base(id) {
        }

        public override bool Exists {
            get {
                var path = DefaultStoreProvider.GetTempPath(this.Id);
                return File.Exists(path);
            }
        }

        public override bool CopyToMain(string id = null) {
            var client = DefaultStoreProvider.GetFtpClient(id ?? this.Id);
            // The FTP directory and the remote name both come from the target id, while the
            // uploaded file is always this element's local file.
            return client.Upload(DefaultStoreProvider.GetTempPath(this.Id), id ?? this.Id);
        }

        public override bool CopyToTemp(string id = null) {
            // An empty id, or one equal to this id ignoring case, returns false without copying.
            if (string.IsNullOrEmpty(id) || id.Equals(this.Id, StringComparison.InvariantCultureIgnoreCase))
                return false;
            // File.Copy here does not overwrite, so an existing target file makes it throw.
            File.Copy(DefaultStoreProvider.GetTempPath(this.Id), DefaultStoreProvider.GetTempPath(id));
            return true;
        }

        public override bool Delete() {
            try {
                if (File.Exists(DefaultStoreProvider.GetTempPath(this.Id))) {
                    File.Delete(DefaultStoreProvider.GetTempPath(this.Id));
                }
                // A missing file still counts as deleted; only an exception returns false.
                return true;
            } catch {
                return false;
            }

        }

        public override System.IO.Stream OpenRead() {
            return new FileStream(DefaultStoreProvider.GetTempPath(this.Id), FileMode.Open, FileAccess.Read);
        }

        public override System.IO.Stream OpenWrite() {
            // FileMode.Create truncates an existing file or creates a new one.
            return new FileStream(DefaultStoreProvider.GetTempPath(this.Id), FileMode.Create, FileAccess.Write);
        }
    }
}
