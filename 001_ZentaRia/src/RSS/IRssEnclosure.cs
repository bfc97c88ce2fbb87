/*
 * Describes an attachment by its Url, a Type string and a long Length.
 */
using System;

namespace ZentaRia.RSS
{
    public interface IRssEnclosure
    {
        long Length { get; set; }
        string Type { get; set; }
        Uri Url { get; set; }
    }
}
