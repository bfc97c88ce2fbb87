using System;
using ZentaRia.Data.DataIntegration;

namespace ZentaRia.Security
{
	/// <summary>
	/// Encapsulates a Permission.
	/// </summary>
    [IntegrationObject(GetOneProcedure = "sec_permissions_GetOne", SaveProcedure = "sec_permissions_Save", DeleteProcedure = "sec_permissions_Delete")]
    public class Permission : SecurityBaseObject
    {
		#region Properties

		/// <summary>
		/// Gets or sets the name of the module.
		/// </summary>
        [IntegrationProperty]
        public string Module { get; set; }

		/// <summary>
		/// Gets or sets the unique identifier of a permission.
		/// </summary>
        [IntegrationProperty]
        public int? PermissionId { get; set; }

		/// <summary>
		/// Gets or sets the name of the role.
		/// </summary>
        [IntegrationProperty]
        public string Role { get; set; }

		/// <summary>
		/// Gets or sets the name of the section.
		/// </summary>
        [IntegrationProperty]
        public string Section { get; set; }

		/// <summary>
		/// Gets or sets the type of the permission.
		/// </summary>
        [IntegrationProperty]
        public string Type { get; set; }

		/// <summary>
		/// Gets or sets the user unique identifier.
		/// </summary>
        [IntegrationProperty]
        public Guid? UserGuid { get; set; }
        #endregion

		#region Constructors
        /// <summary>
        /// Initializes a new instance of <see cref="Permission"/> class.
        /// </summary>

        public Permission()
        {
        }
        #endregion

		#region Private Methods
        /// <summary>
        /// Gets an array with all the permissions stored in the data source.
        /// </summary>
        /// <returns></returns>
        public static Permission[] GetPermissions()
        {
            // Loads every stored permission in one call; nothing is filtered by role, user, module
            // or section here.
            var table = StaticDataSource.GetTable("sec_permissions_GetAll");

            // Each row of the table becomes one Permission, so an empty table gives an empty
            // array.
            return FromTable<Permission>(table);
        }
		#endregion
	}
}
