/*
 * Base class for module objects. Every data access reads DataSource, which creates a new
 * SqlDataLayer on each read. Every such object also maps the Created and Modified columns.
 */
using System;
using ZentaRia.Data.DataIntegration;
using ZentaRia.Data.MsSql;

namespace ZentaRia.Data.ModuleManager
{
    public abstract class BaseModuleObject : BaseIntegrationObject
    {
        protected static SqlDataLayer StaticDataSource
        {
            get
            {
                return new SqlDataLayer();
            }
        }

        protected override DataLayerBase DataSource
        {
            get
            {
                return BaseModuleObject.StaticDataSource;
            }
        }

        /// <summary>
        /// Without a FieldName, these map to the columns "created" and "modified".
        /// </summary>
        [IntegrationProperty]
        public DateTime? Created { get; set; }

        [IntegrationProperty]
        public DateTime? Modified { get; set; }
    }
}
