/*
 * Looks up file-type information in the Windows registry under HKEY_CLASSES_ROOT, keyed by a
 * file's lower-cased extension. GetFileTypeName follows the extension key to its class key and
 * returns that key's description. When the description is an indirect "@library,id" string, it
 * loads the text from the library through LoadLibraryEx and LoadString. GetMimeType reads the
 * extension's Content Type value, searches the MIME database when that gives nothing, and caches
 * each answer in a shared dictionary so the registry is read once per extension.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace ZentaRia.Net
{
    public static class MimeEntity
    {
        #region LoadLibrary

        #region Types

        /// <summary>
        /// Of these flags only LOAD_LIBRARY_AS_DATAFILE is used below; it maps the library so its
        /// resources can be read without running its code.
        /// </summary>
        [Flags]
        public enum LoadLibraryExFlags
        {
            DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
            LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008
        }

        #endregion Types

        #region Methods

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, LoadLibraryExFlags dwFlags);

        [DllImport("kernel32.dll")]
        private static extern IntPtr FindResource(IntPtr hModule, int lpID, string lpType);

        [DllImport("User32.dll")]
        private static extern int LoadString(IntPtr hInstance, int uID, StringBuilder lpBuffer, int nBufferMax);

        #endregion Methods

        #endregion LoadLibrary

        #region Constants

        /// <summary>
        /// Returned by the one-argument GetMimeType when the registry knows no content type for an
        /// extension.
        /// </summary>
        public const string DEFAULT_TYPE = "application/octet-stream";

        #endregion Constants

        #region Variables

        /// <summary>
        /// Maps a lower-cased extension to its content type. Entries are only added, never changed
        /// or removed, so a hit can be read without the lock.
        /// </summary>
        static ConcurrentDictionary<string, string> _types = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Serializes cache misses so that only one thread at a time scans the registry for a
        /// missing extension.
        /// </summary>
        static object _typesLock = new object();

        #endregion Variables

        #region Methods

        public static string GetFileTypeName(string filePath)
        {
            // Extension keys in the registry include the dot, so a path ending in ".TXT" is looked
            // up as ".txt".
            var fileExtension = Path.GetExtension(filePath).ToLower();
            RegistryKey root = Registry.ClassesRoot;
            RegistryKey fileKey = root.OpenSubKey(fileExtension);
            object fileTypeValue;
            RegistryKey fileTypeKey;
            string fileType;
            if (fileKey == null)
                return Resources.Text.UnknownFileType;
            // The default value of the extension key names the class key that holds the readable
            // description.
            fileTypeValue = fileKey.GetValue("");
            if (fileTypeValue == null || !(fileTypeValue is string))
                return Resources.Text.UnknownFileType;
            fileTypeKey = root.OpenSubKey(fileTypeValue.ToString());
            if (fileTypeKey == null)
                return Resources.Text.UnknownFileType;
            fileTypeValue = fileTypeKey.GetValue("");
            // An indirect string such as "@%SystemRoot%\system32\shell32.dll,-10151" is loaded from the library.
            if (fileTypeValue == null || !(fileTypeValue is string) || fileTypeValue.ToString().StartsWith("@"))
            {
                // The block is also entered for a null or non-string value, and those cases end
                // here, so only strings starting with "@" reach the parsing below.
                if (fileTypeValue == null || !(fileTypeValue is string))
                    return Resources.Text.UnknownFileType;
                fileType = Environment.ExpandEnvironmentVariables(fileTypeValue.ToString());
                if (fileType.StartsWith("@"))
                    fileType = fileType.Substring(1);
                // Traced with the example above: after expansion and removing the "@", splitting
                // on commas gives a last part of "-10151", so resourceId becomes 10151 and the
                // library path is everything before that last comma. A string with no comma has no
                // id and counts as unknown.
                var fileTypes = fileType.Split(',');
                if (fileTypes.Length == 1)
                    return Resources.Text.UnknownFileType;
                int resourceId;
                if (!int.TryParse(fileTypes[fileTypes.Length - 1], out resourceId))
                    return Resources.Text.UnknownFileType;
                // LoadString is given the id without its sign.
                resourceId = Math.Abs(resourceId);
                fileType = fileType.Substring(0, fileType.Length - fileTypes[fileTypes.Length - 1].Length - 1);
                IntPtr lib = LoadLibraryEx(fileType, IntPtr.Zero, LoadLibraryExFlags.LOAD_LIBRARY_AS_DATAFILE);
                if (lib == IntPtr.Zero)
                    return Resources.Text.UnknownFileType;
                StringBuilder buffer = new StringBuilder();
                LoadString(lib, resourceId, buffer, 255);
                var fileTypeString = buffer.ToString();
                // An empty result means nothing was loaded and is reported as an unknown type.
                if (string.IsNullOrEmpty(fileTypeString))
                    return Resources.Text.UnknownFileType;
                return fileTypeString;
            }
            // A plain description that does not start with "@" is returned as it is.
            return fileTypeValue.ToString();
        }
        
        public static string GetMimeType(string filePath)
        {
            // Uses DEFAULT_TYPE as the fallback.
            return GetMimeType(filePath, DEFAULT_TYPE);
        }

        public static string GetMimeType(string filePath, string defaultType)
        {
            var fileExtension = Path.GetExtension(filePath).ToLower();
            // The key is checked once without the lock and again inside it, so cache hits never
            // wait and a second thread that was blocked on a miss finds the entry already filled.
            if (!_types.ContainsKey(fileExtension))
            {
                lock (_typesLock)
                {
                    if (!_types.ContainsKey(fileExtension))
                    {
                        RegistryKey extensionsKey = Registry.ClassesRoot;
                        string contentType = defaultType;
                        RegistryKey fileExtensionKey = extensionsKey.OpenSubKey(fileExtension);
                        if (fileExtensionKey != null)
                        {
                            // GetValue returns the passed default when the extension key has no
                            // Content Type value.
                            contentType = fileExtensionKey.GetValue(@"Content Type", contentType).ToString();
                        }
                        // Also reached when the registry itself names the default type. The MIME
                        // database is then scanned for the first content type whose Extension
                        // value matches.
                        if (contentType == defaultType)
                        {
                            RegistryKey extensionsMimeDataBaseKey = extensionsKey.OpenSubKey(@"MIME\Database\Content Type");

                            foreach (string mimeType in extensionsMimeDataBaseKey.GetSubKeyNames())
                            {
                                using (RegistryKey mimeTypeKey = extensionsKey.OpenSubKey(@"MIME\Database\Content Type\" + mimeType))
                                {
                                    if (mimeTypeKey.GetValue(@"Extension", "").ToString().ToLower() == fileExtension)
                                    {
                                        contentType = mimeType;
                                        break;
                                    }
                                }
                            }
                        }
                        // Extensions with no known type are cached too, with the default type of
                        // the call that first looked them up.
                        _types.TryAdd(fileExtension, contentType);
                    }
                }
            }
            return _types[fileExtension];
        }

        #endregion Methods
    }
}
