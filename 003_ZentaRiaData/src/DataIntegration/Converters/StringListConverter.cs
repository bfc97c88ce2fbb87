using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace ZentaRia.Data.DataIntegration.Converters
{
  /// <summary>
  /// Handles list of strings serialization/deserialization.
  /// </summary>
  public class StringListConverter : BaseConverter<List<string>>
  {
    /// <summary>
    /// Stored format is ";item1;item2;", where a ';' inside an item is written as "\;" and a '\'
    /// as "\\". For example, ["a;b","c\"] is stored as ";a\;b;c\\;".
    /// </summary>
    const string SEMICOLON = @"\;";
    const string TMPSEMICOLON = "$$SEMICOLON$$";
    const string BACKSLASH = @"\\";
    const string TMPBACKSLASH = "$$BACKSLASH$$";

    protected override List<string> Convert(string value, List<string> defaultValue)
    {
      if (value == null)
        return defaultValue;
      var list = new List<string>();
      // Text shorter than two characters cannot hold the framing semicolons, so it yields an empty
      // list, including "" from an empty list.
      if (value.Length < 2)
        return list;
      // Escaped semicolons are hidden before the split so they are not taken as separators. An
      // item that already contains the placeholder text would come back altered.
      value = value.Replace(BACKSLASH, TMPBACKSLASH).Replace(SEMICOLON, TMPSEMICOLON);
      // Strips the leading and trailing separator.
      value = value.Substring(1, value.Length - 2);
      foreach (string data in value.Split(';'))
      {
        list.Add(data.Replace(TMPSEMICOLON, ";").Replace(TMPBACKSLASH, @"\"));
      }
      return list;
    }

    protected override string ConvertBack(List<string> value)
    {
      if (value == null)
        return null;

      string result = "";
      // An empty list is stored as "", which reads back as an empty list, not null.
      if (value.Count == 0)
        return result;

      var escaped = new List<string>(value.Count);
      for(int i = 0; i < value.Count; i++)
      {
        escaped.Add(value[i].Replace(@"\", BACKSLASH).Replace(";", SEMICOLON));
      }

      return string.Format(";{0};", string.Join(";", escaped));
    }

  }
}
