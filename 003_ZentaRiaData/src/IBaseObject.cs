/*
 * Exposes an object's data as a dictionary of named values.
 */
using System.Collections.Generic;

namespace ZentaRia.Data
{
    public interface IBaseObject
    {
        Dictionary<string, object> Fields { get; }
    }
}
