using System;
using System.ComponentModel;

namespace ZentaRia.Data.DataIntegration
{
  /// <summary>
  /// Clase de configuración de las propiedades para los diccionarios
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class DictionaryPropertyAttribute : Attribute
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public DictionaryPropertyAttribute()
    {
    }
    /// <summary>
    /// Tipo del convertidor a utilizar cuando se lee o se escribe el objeto en la base de datos
    /// </summary>
    public Type Converter
    {
      get;
      set;
    }
    /// <summary>
    /// Valor por defecto para cuando el valor sea nulo
    /// </summary>
    public object DefaultValue
    {
      get;
      set;
    }
    /// <summary>
    /// Nombre del campo en la base de datos
    /// </summary>
    public string FieldName
    {
      get;
      set;
    }
    /// <summary>
    /// Modo de almacenamiento (solo lectura, o solo escritura, o lectura y escritura)
    /// </summary>
    public StoreMode Mode
    {
      // No default is set, so Mode is the enum's zero value unless one is assigned.
      get;
      set;
    }

    internal IValueConverter ValueConverter
    {
      get
      {
        // Shares the cache used by IntegrationPropertyAttribute. Null when Converter is not set.
        return Utility.GetConverter(Converter);
      }
    }

  }


}
