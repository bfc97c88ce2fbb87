/*
 * Stores a CultureInfo as its culture name and rebuilds it from that name on read, instead of
 * using the base class's JSON form.
 */
using System;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ZentaRia.Data.DataIntegration.Converters
{
  /// <summary>
  /// Handles culture serialization/deserialization.
  /// </summary>
  public class CultureConverter : BaseConverter<CultureInfo>
  {

    protected override CultureInfo Convert(string value, CultureInfo defaultValue)
    {
      // Only null falls back to the default; an empty string reaches the constructor and yields
      // the invariant culture.
      if (value != null)
        return new CultureInfo(value);

      return defaultValue;
    }


    protected override string ConvertBack(CultureInfo value)
    {
      if (value != null)
        return value.Name;

      return null;
    }

  }
}
