using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using ZentaRia.Data.ModuleManager;
using ZentaRia.Security.Resources;

namespace ZentaRia.Security.DataModule
{
	/// <summary>
	/// Clase que implementa el componente DataModule de ZentaRia.Security.
	/// </summary>
    [Export(typeof(IDataModule))]
	public class SecurityDataModule : IDataModule
	{
		/// <summary>
		/// Keep in ascending order: CurrentVersion takes the last entry and upgrade steps run in
		/// array order.
		/// </summary>
		private Version[] _versions = {
			new Version(1,0,1),
			new Version(1,1,1),
			new Version(1,1,4),
			new Version(1,1,6),
			new Version(1,1,7),
			new Version(1,2,0)
        };
		
		#region Properties

		/// <summary>
		/// Gets the current version of the DataModule.
		/// </summary>
		public Version CurrentVersion
		{
			get { return _versions.Last(); }
		}

		/// <summary>
		/// Gets the name of the module.
		/// </summary>
		public string ModuleName { get { return "ZentaRia.Security"; } }

		#endregion

		#region Methods

		/// <summary>
		/// Gets the script to build a database from scratch using the DataModule.
		/// </summary>
		public string GetCompleteScript()
		{
			return Scripts.Security;
		}

		/// <summary>
		/// Gets the script to upgrade a database entirely using DataModule.
		/// </summary>
		public string GetUpgradeScript(Version version)
		{
            var sb = new StringBuilder();

			foreach(Version ver in _versions.Where(ver=>ver>version).ToArray())
			{
				// Key example: upgrading from 1.1.4 to 1.1.6 looks up "Security114to116"; version
				// parts are joined without separators.
				String rname = String.Format("Security{0}{1}{2}to{3}{4}{5}",version.Major,version.Minor,version.Build, ver.Major,ver.Minor,ver.Build);
				string script = Scripts.ResourceManager.GetString(rname);

				if (!String.IsNullOrEmpty(script))
				{
					sb.AppendLine(script);
					// The start version moves only when a step script exists, so a missing step is
					// covered by a later script named from the last reached version.
					version = ver;
				}
			}

            if (sb.Length > 0)
                return sb.ToString();

			// When no step script applies, including when the version is already current, the full
			// build script is returned.
			return GetCompleteScript();
		}
		#endregion
	}
}
