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
    /// BodyName is what gets stored, and it is read back through Encoding.GetEncoding.
    /// </summary>
    protected override string ConvertBack(Encoding value)
    {
      if (value != null)
        return value.BodyName;

      return null;
    }

  }
}
