using System;

namespace ZentaRia.Data.DataIntegration
{
  /// <summary>
  /// Clase de configuración del objeto
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class IntegrationObjectAttribute : Attribute
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public IntegrationObjectAttribute()
    {
    }
    /// <summary>
    /// Nombre del procedimiento para eliminar
    /// </summary>
    public string DeleteProcedure
    {
      // Name of the stored procedure used to delete an entity of the marked class.
      get;
      set;
    }
    /// <summary>
    /// Nombre del procedimiento para obtener un objeto
    /// </summary>
    public string GetOneProcedure
    {
      // Name of the stored procedure used to read a single entity.
      get;
      set;
    }
    /// <summary>
    /// Nombre de procedimiento para guardar un objeto
    /// </summary>
    public string SaveProcedure
    {
      // Name of the stored procedure used to save an entity.
      get;
      set;
    }
  }
}
