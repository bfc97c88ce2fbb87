namespace ZentaRia.Data.ContentObjects
{
    using System;
    using System.IO;
    using System.Text;
    using ZentaRia.Storage;

    /// <summary>
    /// Helper that extends <see cref="IContentObject"/>.
    /// </summary>
    public static class ContentExtensions
    {
        /// <summary>
        /// The string overload of SetContent uses this cached provider. The other methods read
        /// StorageBootstrapper.Instance.Provider on every call.
        /// </summary>
        private static IStoreProvider StoreProvider { get; set; }

        /// <summary>
        /// Initializes the <see cref="ContentExtensions"/> class.
        /// </summary>
        static ContentExtensions()
        {
            // Runs once, before the first member of this class is used.
            StoreProvider = StorageBootstrapper.Instance.Provider;
        }

        /// <summary>
        /// Deletes the file corresponding to current content.
        /// </summary>
        /// <param name="contentObj">The content object to delete the current content's file.</param>
        /// <returns>Return <c>true</c> if delete file succeed; otherwise, <c>false</c>.</returns>
        public static bool DeleteCurrentFile(this IContentObject contentObj)
        {
            // With no current file there is nothing to delete, so the result is false.
            if (contentObj.FileId == null)
                return false;

            // FileId is left as it is even when the delete succeeds.
            return DeleteFile(contentObj.FileId.Value);
        }

        /// <summary>
        /// Deletes the last file from the <paramref name="contentObj"/>, using method delete from <see cref="IStoreProvider"/>.
        /// </summary>
        /// <param name="contentObj">The content object to delete the last content's file.</param>
        /// <returns><c>true</c> if the file was deleted; otherwise, <c>false</c>.</returns>
        public static bool DeleteLastFile(this IContentObject contentObj)
        {
            if (contentObj.LastFileId == null)
                return false;

            // LastFileId is cleared only after a successful delete, so a failed delete keeps the
            // id in place.
            if (DeleteFile(contentObj.LastFileId.Value))
            {
                contentObj.LastFileId = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the <see cref="StoreElement"/> corresponding to the current file.
        /// </summary>
        /// <param name="contentObj">The content object to get the current <see cref="StoreElement"/>.</param>
        /// <returns>Return a <see cref="StoreElement"/> if get it with the current FileId value; otherwise <c>null</c>.</returns>
        public static StoreElement GetElement(this IContentObject contentObj)
        {
            // Always reads from the main store. Content set but not yet saved sits in the temp
            // store under the same id.
            if (contentObj.FileId != null)
                return StorageBootstrapper.Instance.Provider.CreateMain(contentObj.FileId.ToString());

            return null;
        }

        /// <summary>
        /// Gets the content as a string.
        /// </summary>
        /// <param name="contentObj">The content object to get its string.</param>
        /// <returns>Return current string content from the corresponding file of <see cref="IContentObject.FileId"/> if not <c>null</c>; otherwise <c>null</c>.</returns>
        public static string GetString(this IContentObject contentObj)
        {
            if (contentObj.FileId != null)
            {
                var element = GetElement(contentObj);

                string text;
                // Uses ContentEncoding when it is set. Otherwise StreamReader falls back to UTF-8
                // and detects a byte order mark.
                using (var txtReader = contentObj.ContentEncoding != null ? new StreamReader(element.OpenRead(), contentObj.ContentEncoding) : new StreamReader(element.OpenRead()))
                {
                    text = txtReader.ReadToEnd();
                    txtReader.Close();
                }

                return text;
            }

            return null;
        }

        /// <summary>
        /// Saves the current file.
        /// </summary>
        /// <param name="contentObj">The content object to save its file.</param>
        /// <returns>If success, return <c>true</c>; otherwise, <c>false</c>.</returns>
        public static bool SaveCurrentFile(this IContentObject contentObj)
        {
            // Nothing is pending, so success is reported without touching storage.
            if (!contentObj.ContentChanged)
                return true;

            if (contentObj.FileId != null)
            {
                // SetContent wrote the new data to the temp store under FileId, and copying it to
                // the main store commits it.
                var element = StorageBootstrapper.Instance.Provider.CreateTemp(contentObj.FileId.ToString());
                var saved = element.CopyToMain(null);
                // The flag is cleared only on success, so a failed copy leaves the content marked
                // as changed.
                if (saved)
                {
                    contentObj.ContentChanged = false;
                }
                return saved;
            }

            // Without a FileId there is nothing to copy. The flag is still cleared and false is
            // returned.
            contentObj.ContentChanged = false;
            return false;
        }

        /// <summary>
        /// Sets a string as current content.
        /// </summary>
        /// <param name="contentObj">The content object to set its content.</param>
        /// <param name="content">The string to save as the current content.</param>
        /// <param name="fileName">The file name to save.</param>
        /// <param name="contentType">The content's type.</param>
        /// <param name="contentEncoding">Encoding of the content to save.</param>
        public static void SetContent(this IContentObject contentObj, string content, string fileName, string contentType, Encoding contentEncoding)
        {
            // Each call gets a fresh id, so the file of the previous FileId is never overwritten.
            var fileId = Guid.NewGuid();

            var element = StoreProvider.CreateTemp(fileId.ToString());
            using (var stream = element.OpenWrite())
            {
                long length;
                using (var writer = new StreamWriter(stream, contentEncoding))
                {
                    writer.Write(content);
                    writer.Flush();
                    length = stream.Length;
                    writer.Close();
                }

                stream.Close();

                SetContent(contentObj, fileId, length, fileName, contentType, contentEncoding);
            }
        }

        /// <summary>
        /// Sets a string as current content.
        /// </summary>
        /// <param name="contentObj">The content object to set its content.</param>
        /// <param name="element">The element of <see cref="StoreElement"/> to save as the current content.</param>
        /// <param name="fileName">The file name to save.</param>
        /// <param name="contentType">The content's type.</param>
        public static void SetContent(this IContentObject contentObj, StoreElement element, string fileName, string contentType)
        {
            var fileId = Guid.NewGuid();

            // The source is copied into the temp store under the new id, and SaveCurrentFile later
            // moves it to the main store. The length is read from the source element.
            element.CopyToTemp(fileId.ToString());
            using (var stream = element.OpenRead())
            {
                SetContent(contentObj, fileId, stream.Length, fileName, contentType, null);
            }
        }

        /// <summary>
        /// Deletes a file indetified by its Guid.
        /// </summary>
        /// <param name="fileId">
        /// The Guid referent of the file to delete.
        /// </param>
        /// <returns>
        /// Return true if delete succed; otherwise, false.
        /// </returns>
        private static bool DeleteFile(Guid fileId)
        {
            // Any exception from the provider becomes false, so a failed delete never propagates
            // to the caller.
            try
            {
                var element = StorageBootstrapper.Instance.Provider.CreateMain(fileId.ToString());
                return element.Delete();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the content's file.
        /// </summary>
        /// <param name="contentObj">The content object to set its content.</param>
        /// <param name="fileId">The id of the new content (<see cref="Guid"/>).</param>
        /// <param name="lenght">The length, in bytes, of the new content's file.</param>
        /// <param name="fileName">The file name with extension.</param>
        /// <param name="contentType">The content's type (MIME).</param>
        /// <param name="contentEncoding">The content encoding.</param>
        /// <returns>
        /// Return true if save succed; otherwise, false.
        /// </returns>
        private static bool SetContent(this IContentObject contentObj, Guid fileId, long lenght, string fileName, string contentType, Encoding contentEncoding)
        {
            if (contentObj.FileId.HasValue)
                contentObj.LastFileId = contentObj.FileId;

            contentObj.FileId = fileId;
            contentObj.Filename = fileName;
            contentObj.ContentType = contentType;
            contentObj.ContentLength = lenght;
            contentObj.ContentEncoding = contentEncoding;

            // Marks the object as unsaved so that SaveCurrentFile will copy the temp file to the
            // main store.
            contentObj.ContentChanged = true;

            return true;
        }
    }
}
