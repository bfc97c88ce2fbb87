using System;
using ZentaRia.Data.DataIntegration;

namespace ZentaRia.Data.ModuleManager
{
  /// <summary>
  /// Objeto de datos que representa un modulo del sistema
  /// </summary>
  [IntegrationObject(GetOneProcedure = "modules_GetOne", SaveProcedure= "modules_Save")]
  internal class Module : BaseModuleObject
  {
    #region Constructor Methods

    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="moduleId">identificador de la actividad</param>
    public Module(int moduleId)
    {
      // Loads the stored row for this id.
      Reload(moduleId);
    }

    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="moduleName">identificador de la actividad</param>
    public Module(string moduleName)
    {
      // Loads by name through modules_GetByName. When no row exists, Version stays empty and
      // Bootstrapper treats the module as new.
      Reload(DataSource.GetRow("modules_GetByName", moduleName));
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Identificador del modulo
    /// </summary>
    [IntegrationProperty]
    public int? ModuleId { get; set; }

    /// <summary>
    /// Nombre del modulo
    /// </summary>
    [IntegrationProperty]
    public string ModuleName { get; set; }

    /// <summary>
    /// Version del modulo
    /// </summary>
    [IntegrationProperty]
    public string Version { get; set; }

    #endregion

  }




}
