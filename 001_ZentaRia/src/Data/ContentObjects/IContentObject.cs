/*
 * Declares settable metadata for a file's content: encoding, nullable length, content type,
 * filename, a changed flag and two optional file identifiers.
 */
using System;
using System.Text;

namespace ZentaRia.Data.ContentObjects
{
    public interface IContentObject
    {
        bool ContentChanged { get; set; }
        Encoding ContentEncoding { get; set; }
        long? ContentLength { get; set; }
        string ContentType { get; set; }
        Guid? FileId { get; set; }
        string Filename { get; set; }
        Guid? LastFileId { get; set; }
    }
}
