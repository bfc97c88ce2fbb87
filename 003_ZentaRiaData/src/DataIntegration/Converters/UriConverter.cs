/*
 * Stores a Uri as the string it was built from and rebuilds it from that string, instead of using
 * the base class's JSON.
 */
using System;
using System.Web.Script.Serialization;

namespace ZentaRia.Data.DataIntegration.Converters
{
  /// <summary>
  /// Handles uri serialization/deserialization.
  /// </summary>
  public class UriConverter : BaseConverter<Uri>
  {

    protected override Uri Convert(string value, Uri defaultValue)
    {
      // RelativeOrAbsolute lets relative values such as "/a/b" round-trip, because OriginalString
      // keeps them as given.
      if (value != null)
        return new Uri(value, UriKind.RelativeOrAbsolute);

      return defaultValue;
    }


    protected override string ConvertBack(Uri value)
    {
      if (value != null)
        return value.OriginalString;

      return null;
    }

  }
}
