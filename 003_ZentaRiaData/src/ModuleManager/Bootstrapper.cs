using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using ZentaRia.Data.DataIntegration;
using ZentaRia.Data.Resources;
using ZentaRia.Data.MsSql;

namespace ZentaRia.Data.ModuleManager
{
  /// <summary>
  /// Clase que ejecuta el proceso de upgrade de módulos
  /// </summary>
  public class Bootstrapper
  {
    /// <summary>
    /// Ejecuta el proceso de upgrade de módulos
    /// </summary>
    public void Run()
    {
      // obtiene todos los modulos de la carpeta del proyecto que web api que terminen en DataModule.dll
      AggregateCatalog catalog = new AggregateCatalog();
      // This assembly is always included, so ModuleManagerDataModule is always among the imported
      // modules.
      catalog.Catalogs.Add(new AssemblyCatalog(this.GetType().Assembly));
      // carpeta del proyecto que hace el bootstrap
      var folder = AppDomain.CurrentDomain.BaseDirectory;

      // Looks for module assemblies in the base folder and in bin. A file present in both places
      // is loaded twice.
      List<string> moduleAssemblies = new List<string>(Directory.GetFiles(folder, "*.DataModule.dll"));
      // si existe la carpeta bin
      folder = Path.Combine(folder, "bin");
      // obtiene los ensambles que hayan en la carpeta BIN
      if (Directory.Exists(folder))
      {
        moduleAssemblies.AddRange(Directory.GetFiles(folder, "*.DataModule.dll"));
      }

      // por cada ensable obtiene la infromacion y lo agrega al catalogo
      foreach (string assemblyFile in moduleAssemblies)
      {
        // Loading a file that is not a valid assembly throws and stops the whole run.
        Assembly assembly = Assembly.LoadFrom(assemblyFile);
        catalog.Catalogs.Add(new AssemblyCatalog(assembly));
      }

      // crea un contexto con el catalogo de ensambles
      CompositionContainer container = new CompositionContainer(catalog);
      // Carga los modulos
      container.ComposeParts(this);

      // valida que exista el modulo principal
      ValidateModules();

      // por cada modulo cargado intenta actualizar la version
      foreach (var dataModule in RegisteredModules)
      {
        // The module's version is stored as text and compared by string, so any difference,
        // including a downgrade, triggers a script.
        Module module = new Module(dataModule.ModuleName);
        if (module.Version != dataModule.CurrentVersion.ToString())
          if (ExecuteScript(String.IsNullOrEmpty(module.Version) ?
            dataModule.GetCompleteScript() :
            dataModule.GetUpgradeScript(new Version(module.Version))))
          {
            // The version is recorded only when the script succeeds, so a failed module is retried
            // on the next run.
            module.ModuleName = dataModule.ModuleName;
            module.Version = dataModule.CurrentVersion.ToString();
            module.Save();
          }
      }
    }

    /// <summary>
    /// Obtiene los modulos registrados
    /// </summary>
    [ImportMany(AllowRecomposition = true)]
    public IEnumerable<IDataModule> RegisteredModules { get; set; }

    /// <summary>
    /// Verifica que exista el modulo principal
    /// </summary>
    /// <returns></returns>
    static bool CheckModuleManagerExists()
    {
      try
      {
        SqlDataLayer dl = new SqlDataLayer();
        // Any failure, including a missing database object or a non-int result, counts as "does
        // not exist".
        object result = dl.RunQuery(Scripts.ScriptValidation, true);

        return (int)result == 1;
      }
      catch
      {
      }

      return false;
    }
    /// <summary>
    /// Crea el modulo principal
    /// </summary>
    static void CreateModuleManager()
    {
      var manager = new ModuleManagerDataModule();
      // The result is ignored. If this fails, the later Module loads fail too.
      ExecuteScript(manager.GetCompleteScript());
    }

    /// <summary>
    /// Ejecuta un script de base de datos
    /// </summary>
    /// <param name="script"></param>
    /// <returns></returns>
    static bool ExecuteScript(string script)
    {
      try
      {
        SqlDataLayer dl = new SqlDataLayer();
        dl.RunDBScript(script);
        return true;
      }
      catch
      {
        // Script errors are swallowed and reported only as false.
        return false;
      }
    }

    /// <summary>
    /// Verifica que exista el modulo principal
    /// </summary>
    static void ValidateModules()
    {
      if (!Bootstrapper.CheckModuleManagerExists())
        Bootstrapper.CreateModuleManager();
    }
  }
}
