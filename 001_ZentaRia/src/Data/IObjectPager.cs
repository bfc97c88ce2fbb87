/*
 * Exposes only two read-only counts, Count and TotalPages, with no paging methods.
 */
using System.Security.Cryptography;

namespace ZentaRia.Data
{
    public interface IObjectPager
    {
        int Count { get; }
        int TotalPages { get; }
    }
}
