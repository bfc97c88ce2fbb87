/*
 * Holds location names and codes. Because of the DefaultProperty attribute, BaseConverter stores a
 * location as its LocationCode, a colon, and then its JSON, and on read drops everything up to the
 * first colon.
 */
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace ZentaRia.Data.DataIntegration.DataTypes
{
  [DefaultProperty("LocationCode")]
  public class Location
  {
    public string City
    {
      get;
      set;
    }
    public string CityCode
    {
      get;
      set;
    }
    public string Country
    {
      get;
      set;
    }
    public string CountryCode
    {
      get;
      set;
    }
    /// <summary>
    /// ScriptIgnore keeps this derived code out of the JSON, so it appears only before the colon.
    /// Empty parts are skipped and there is no separator: CountryCode "CL", no RegionCode and
    /// CityCode "13" give "CL13".
    /// </summary>
    [ScriptIgnore]
    public string LocationCode
    {
      get
      {
        StringBuilder builder = new StringBuilder();
        if (!string.IsNullOrEmpty(CountryCode))
          builder.Append(CountryCode);
        if (!string.IsNullOrEmpty(RegionCode))
          builder.Append(RegionCode);
        if (!string.IsNullOrEmpty(CityCode))
          builder.Append(CityCode);
        return builder.ToString();
      }
    }
    public string Region
    {
      get;
      set;
    }
    public string RegionCode
    {
      get;
      set;
    }
  }
}
