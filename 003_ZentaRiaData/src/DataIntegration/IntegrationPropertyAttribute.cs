/*
 * Marks a property for storage by naming its field, its default, its storage mode and a converter
 * type. ValueConverter turns that type into a shared converter instance.
 */
using System;

namespace ZentaRia.Data.DataIntegration
{
  [AttributeUsage(AttributeTargets.Property)]
  public class IntegrationPropertyAttribute : Attribute
  {
    public IntegrationPropertyAttribute()
    {
      // New attributes store both ways unless Mode is set.
      Mode = StoreMode.TwoWays;
    }

    public Type Converter
    {
      get;
      set;
    }
    public object DefaultValue
    {
      get;
      set;
    }
    public string FieldName
    {
      get;
      set;
    }
    public StoreMode Mode
    {
      get;
      set;
    }

    internal IValueConverter ValueConverter
    {
      get
      {
        // A null Converter gives null. Instances are cached by type name, so every property naming
        // the same type shares one.
        return Utility.GetConverter(Converter);
      }
    }

  }



}
