/*
 * Abstract base for a stored item addressed by an id that is fixed at construction; subclasses
 * define existence checks, copying between main and temp storage, deletion and streams.
 */
using System.IO;

namespace ZentaRia.Storage {
    public abstract class StoreElement {
        public StoreElement(string id) {
            this.Id = id;
        }

        public string Id { get; private set; }

        public abstract bool Exists { get; }

        public abstract bool CopyToMain(string id = null);

        public abstract bool CopyToTemp(string id = null);

        public abstract bool Delete();

        public abstract Stream OpenRead();

        public abstract Stream OpenWrite();
    }
}
