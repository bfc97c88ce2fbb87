/*
 * Describes a channel image by its Url, Title and Link.
 */
using System;

namespace ZentaRia.RSS
{
    public interface IRssImage
    {
        Uri Link { get; set; }
        string Title { get; set; }
        Uri Url { get; set; }
    }
}
