/*
 * A MEF-exported storage provider. Main elements live on FTP, and temporary elements are files
 * under the tmpPath setting. Its static helpers are shared by both element classes: they connect
 * to FTP in a directory derived from the id, and they map an id to a local file path.
 */
using ZentaRia.Net;
using System;
using System.ComponentModel.Composition;
using System.Configuration;

namespace ZentaRia.Storage {
    [Export(typeof(IStoreProvider))]
    public class DefaultStoreProvider : IStoreProvider {
        [ImportingConstructor]
        public DefaultStoreProvider() {
            // StorageBootstrapper takes the lowest Relevance, so int.MaxValue lets any other
            // provider with a smaller value win.
            this.Relevance = int.MaxValue;
        }

        public int Relevance { get; private set; }

        public StoreElement CreateMain(string id) {
            return new FtpStoreElement(id);
        }

        public StoreElement CreateTemp(string id) {
            return new TempPathStoreElement(id);
        }


        /// <summary>
        /// The directory comes from the id part before the first '-', split into two-character
        /// segments. For example, "ab12cd-x" gives "/ab/12/cd" and "abc-x" gives "/ab/c", prefixed by
        /// FtpBaseDir when that setting exists.
        /// </summary>
        internal static FtpClient GetFtpClient(string id) {
            FtpClient client = FtpClient.FromAppSettings("FtpConfig");
            string dir = "";
            // An id with no '-' uses the whole id; an empty id leaves dir empty.
            string sid = id.Split(new[] { '-' })[0];
            for (int i = 0; i < sid.Length; i += 2) {
                dir += "/" + sid.Substring(i, Math.Min(2, sid.Length - i));
            }
            if (ConfigurationManager.AppSettings["FtpBaseDir"] != null) {
                dir = ConfigurationManager.AppSettings["FtpBaseDir"] + dir;
            }
            // Any exception from creating the directory is swallowed, so the code still moves to
            // dir whether the call succeeded or failed.
            try {
                client.FtpCreateDirectory(dir);
            } catch {
            }
            client.CurrentDirectory = dir;
            return client;
        }

        internal static string GetTempPath(string id) {
            // If tmpPath is not configured, Path.Combine receives null and throws
            // ArgumentNullException.
            return System.IO.Path.Combine(ConfigurationManager.AppSettings["tmpPath"], id);
        }
    }
}
