using System;
using System.Text;
using System.Web.Script.Serialization;

namespace ZentaRia.Data.DataIntegration.Converters
{
  /// <summary>
  /// Handles encoding serialization/deserialization.
  /// </summary>
  public class EncodingConverter : BaseConverter<Encoding>
  {

    /// <summary>
    /// Unlike the other converters, an empty string also yields the default. An unknown name
    /// throws.
    /// </summary>
    protected override Encoding Convert(string value, Encoding defaultValue)
    {
      if (string.IsNullOrEmpty(value))
        return defaultValue;

      return Encoding.GetEncoding(value);
    }


    /// <summary>
    /// WebName is what gets stored, and it is read back through Encoding.GetEncoding. (BodyName
    /// would name ISO-8859-1 for Windows-1252.)
    /// </summary>
    protected override string ConvertBack(Encoding value)
    {
      if (value != null)
        return value.WebName;

      return null;
    }

  }
}
