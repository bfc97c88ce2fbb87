using System;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.ComponentModel;

namespace ZentaRia.Data.DataIntegration.Converters
{
  /// <summary>
  /// Base converter class
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class BaseConverter<T> : IValueConverter
    where T : class
  {
    /// <summary>
    /// One serializer is shared by every closed BaseConverter&lt;T&gt; type and by all converter
    /// instances of that type.
    /// </summary>
    private static JavaScriptSerializer _serializer = new JavaScriptSerializer();

    #region IValueConverter Interface

    /// <summary>
    /// Converts the string value to the original type T.
    /// </summary>
    /// <param name="value">String value to convert (must be of type string).</param>
    /// <param name="targetType">Target type.</param>
    /// <param name="defaultValue">Default object value (must be of type T).</param>
    /// <returns>Object of type T.</returns>
    public object Convert(object value, Type targetType, object defaultValue)
    {
      // A value that is not a string, or a default that is not a T, arrives as null. A null value
      // returns the default.
      return Convert(value as string, defaultValue as T);
    }

    /// <summary>
    /// Converts back from type T to string.
    /// </summary>
    /// <param name="value">Object of type T to serialize to string value (must be of type T).</param>
    /// <param name="targetType">Target type.</param>
    /// <returns>String representating the original data.</returns>
    public object ConvertBack(object value, Type targetType)
    {
      // A value that is not a T arrives as null, so the result is null.
      return ConvertBack(value as T);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Reverses ConvertBack. When T has a DefaultPropertyAttribute, the stored text is "key:json",
    /// so everything up to the first colon is dropped before the JSON is parsed.
    /// </summary>
    protected virtual T Convert(string value, T defaultValue)
    {
      if (value == null)
        return defaultValue;

      Type type = typeof(T);
      var attr = type.GetCustomAttributes(true).FirstOrDefault(a => a is DefaultPropertyAttribute) as DefaultPropertyAttribute;
      if (attr != null)
      {
        // Only the first colon is treated as the key separator. Colons inside the JSON are never
        // reached because the key comes first, but a key that itself contains a colon would break
        // the split.
        int firstColon = value.IndexOf(":");
        if (firstColon != -1)
        {
          value = value.Substring(firstColon + 1);
        }
      }

      return _serializer.Deserialize<T>(value);
    }

    /// <summary>
    /// Writes the JSON of the value. When T names a default property, that property's value comes
    /// first with a colon, so the stored text can be searched or sorted by it. For example, a
    /// Location with codes CO, DC, BOG gives "CODCBOG:{...}".
    /// </summary>
    protected virtual string ConvertBack(T value)
    {
      if (value == null)
        return null;

      Type type = typeof(T);
      var attr = type.GetCustomAttributes(true).FirstOrDefault(a => a is DefaultPropertyAttribute) as DefaultPropertyAttribute;
      if (attr != null)
      {
        PropertyInfo propInfo = type.GetProperty(attr.Name);
        object defProp = propInfo.GetValue(value, null);
        return string.Format("{0}:{1}", defProp, _serializer.Serialize(value));
      }

      return _serializer.Serialize(value);
    }

    #endregion

  }
}
