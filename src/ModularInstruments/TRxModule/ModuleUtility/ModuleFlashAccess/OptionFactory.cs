/*
 * Chooses the option definitions for a module from substrings of its name, checking M9420A, then
 * M9421A, and otherwise returning M943xOptionDefs.
 */
using System;
using System.Linq;
using Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess;

namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess
{
    internal class OptionFactory
    {
        internal static IOptionDefines CreateOptionDefinesByModuleName(string moduleName)
        {
            IOptionDefines ret = null;
            // A null name throws here. A name containing both strings gets M9420AOptionDefs
            // because that test runs first.
            if (moduleName.Contains("M9420A"))
                ret = new M9420AOptionDefs();
            else if (moduleName.Contains("M9421A"))
                ret = new M9421AOptionDefs();
            else
                ret = new M943xOptionDefs();

            return ret;
        }
    }
}
