using System;
using System.ComponentModel.Composition;
using System.Text;
using System.Linq;

namespace ZentaRia.Data.ModuleManager
{
  /// <summary>
  /// Modulo principal que controla el versionamiento de los modulos
  /// </summary>
  [Export(typeof(IDataModule))]
  class ModuleManagerDataModule : IDataModule
  {
    /// <summary>
    /// Colección de las versiones del modulo
    /// </summary>
    Version[] _versions = 
    {
      /// <summary>
    /// Crea la versiòn 1.0.0, de modulos, la cual es especial, 
    /// ya que debe existir para poder lograr que el resto de los modulos se actualice
    /// </summary>
    new Version(1, 0), 
      new Version(2, 3, 14),
    };

    #region IDataModule Members

    /// <summary>
    /// Versión actual del modulo
    /// </summary>
    public Version CurrentVersion
    {
      // The last entry is the current version, so versions must stay in ascending order.
      get { return _versions.Last(); }
    }

    /// <summary>
    /// Nombre del modulo
    /// </summary>
    public string ModuleName
    {
      // This name identifies the module's row in the modules table.
      get { return "ModuleManager"; }
    }

    /// <summary>
    /// Obtiene el script para crear la base de datos del modulo desde cero
    /// </summary>
    /// <returns></returns>
    public string GetCompleteScript()
    {
      return Resources.Scripts.Modules_Complete;
    }

    /// <summary>
    /// Obtiene el script de actualizacion del modulo segun la version 
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public string GetUpgradeScript(Version version)
    {
      StringBuilder builder = new StringBuilder();

      foreach (Version ver in _versions.Where(ver => ver > version).ToArray())
      {
        // Resource names chain each step from the last version reached. For example, going from
        // 1.0 to 2.3.14 looks up "Modules_1_0_0to2_3_14". Math.Max turns an unset Build of -1 into
        // 0.
        string name = String.Format("Modules_{0}_{1}_{2}to{3}_{4}_{5}", version.Major, version.Minor, Math.Max(version.Build, 0), ver.Major, ver.Minor, Math.Max(ver.Build, 0));
        string script = Resources.Scripts.ResourceManager.GetString(name);
        if (!String.IsNullOrEmpty(script))
        {
          builder.AppendLine(script);
          // The start version moves forward only when a step script exists. A missing step is
          // bridged by the next resource, named from the same start.
          version = ver;
        }
      }

      // When no step script is found, the full creation script is returned instead.
      return builder.Length == 0 ? GetCompleteScript() : builder.ToString();  
    }

    #endregion
  }
}
