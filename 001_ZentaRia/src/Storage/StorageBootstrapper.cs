/*
 * Composes storage providers once, in the static constructor, on first access to the class. The
 * catalog holds this assembly plus every *.StoreProvider.dll found in the application base
 * directory and its bin subfolder. All IStoreProvider exports are imported, and Provider is set to
 * the one with the lowest Relevance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZentaRia.Storage {
    public class StorageBootstrapper {
        public static StorageBootstrapper Instance { get; private set; }

        static StorageBootstrapper() {
            Instance = new StorageBootstrapper();
            // An exception thrown here surfaces as a TypeInitializationException, and the type
            // stays unusable afterwards.
            Instance.Run();
        }

        [ImportMany]
        private IEnumerable<IStoreProvider> StoreProviders;

        public IStoreProvider Provider { get; private set; }

        private void Run() {
            AggregateCatalog catalog = new AggregateCatalog();
            catalog.Catalogs.Add(new AssemblyCatalog(this.GetType().Assembly));
            string path = AppDomain.CurrentDomain.BaseDirectory;
            List<string> files = new List<string>(Directory.GetFiles(path, "*.StoreProvider.dll"));
            path = Path.Combine(path, "bin");
            if (Directory.Exists(path)) {
                files.AddRange(Directory.GetFiles(path, "*.StoreProvider.dll"));
            }
            foreach (string fileName in files) {
                var assembly = Assembly.LoadFrom(fileName);
                catalog.Catalogs.Add(new AssemblyCatalog(assembly));
            }
            var container = new CompositionContainer(catalog);
            container.ComposeParts(this);
            // For example, a plugin with Relevance 10 beats DefaultStoreProvider at int.MaxValue;
            // with no exports, Provider is null.
            Provider = StoreProviders.OrderBy(p => p.Relevance).FirstOrDefault();
        }
    }
}
