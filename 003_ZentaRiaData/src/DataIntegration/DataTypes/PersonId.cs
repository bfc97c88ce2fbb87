using System;
using System.Web.Script.Serialization;

namespace ZentaRia.Data.DataIntegration.DataTypes
{
  /// <summary>
  /// Clase de datos para almacenar el documento de identidad de una persona
  /// </summary>
  [System.ComponentModel.DefaultProperty("FullDoc")]
  public class PersonId
  {
    /// <summary>
    /// Dígito verificador
    /// </summary>
    public string DV
    {
      get;
      set;
    }
    /// <summary>
    /// Obtiene el documento de identidad concatenado con el dígito verificador
    /// </summary>
    [ScriptIgnore]
    public string FullDoc
    {
      // Used as the converter's key prefix and kept out of the JSON. Without a check digit the
      // result is the bare number, for example "123" or "123-4".
      get
      {
        if (string.IsNullOrEmpty(DV))
          return Number;
        else
          return Number + "-" + DV;
      }
    }
    /// <summary>
    /// Número de la identificación
    /// </summary>
    public string Number
    {
      get;
      set;
    }
    /// <summary>
    /// Tipo de identificación
    /// </summary>
    public IdType Type
    {
      get;
      set;
    }
  }
}
