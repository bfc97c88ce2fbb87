/*
 * Describes a named, versioned database module and the scripts that create or upgrade it.
 */
using System;

namespace ZentaRia.Data.ModuleManager
{
    public interface IDataModule
    {
        System.Version CurrentVersion { get; }

        string ModuleName { get; }

        string GetCompleteScript();

        string GetUpgradeScript(Version version);
    }
}
