/*
 * Creates main or temp elements by id and ranks providers by Relevance.
 */
using System.ComponentModel.Composition;

namespace ZentaRia.Storage {
    public interface IStoreProvider {
        int Relevance { get; }
        StoreElement CreateMain(string id);
        StoreElement CreateTemp(string id);
    }
}
