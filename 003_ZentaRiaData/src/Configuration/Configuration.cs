/*
 * A single module setting, persisted through the integration layer. GetList loads every row of one
 * module through the get-by-module procedure.
 */
using ZentaRia.Data.DataIntegration;
using ZentaRia.Data.ModuleManager;

namespace ZentaRia.Data.Configuration
{
    [IntegrationObject(SaveProcedure = "mod_configuration_Save")]
    class Configuration : BaseModuleObject
    {
        // ConfigurationId
        [IntegrationProperty]
        public int? ConfigurationId { get; set; }

        // Module
        [IntegrationProperty]
        public string Module { get; set; }

        // Name
        [IntegrationProperty]
        public string Name { get; set; }

        // Value
        [IntegrationProperty]
        public string Value { get; set; }

        internal static Configuration[] GetList(string module)
        {
            return BaseIntegrationObject.FromTable<Configuration>
                (BaseModuleObject.StaticDataSource.GetTable("mod_configuration_GetByModule", module));
        }
    }
}
