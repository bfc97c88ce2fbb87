using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using ZentaRia.Data.DataIntegration.Converters;

namespace ZentaRia.Data.DataIntegration
{
  internal static class Utility
  {
    /// <summary>
    /// Keyed by full type name and never cleared. A type without a parameterless constructor is
    /// cached as null. Threads that resolve the same type at once keep the first converter.
    /// </summary>
    static ConcurrentDictionary<string, IValueConverter> _converters = new ConcurrentDictionary<string, IValueConverter>();

    public static IValueConverter GetConverter(Type type)
    {
      if (type == null)
        return null;
      if (!_converters.ContainsKey(type.FullName))
      {
        BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Non-public constructors are accepted as well.
        ConstructorInfo ctorInfo = type.GetConstructor(flags, null, new Type[0], null);
        if (ctorInfo == null)
        {
          _converters.TryAdd(type.FullName, null);
        }
        else
        {
          object converter = ctorInfo.Invoke(new object[] { });
          // The cast throws if the type does not implement IValueConverter, and in that case
          // nothing is cached.
          _converters.TryAdd(type.FullName, (IValueConverter)converter);
        }
      }

      return _converters[type.FullName];
    }
  }

}
