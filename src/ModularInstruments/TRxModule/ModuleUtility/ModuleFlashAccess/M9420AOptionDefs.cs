/*
 * Declares the option table for one module family's flash. Each option has a single-bit mask, a
 * display name and the names of the options it covers. The constructor loads the table into the
 * inherited OptionDefs, keyed by option name, and registers B40 as the base option. An option name
 * can sit on a different bit in another family's table, as 506 does in M943xOptionDefs.
 */
using System;

namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess
{
    /// <summary>
    /// This class defines the option and valid option combinations for a specific module's flash
    /// </summary>
    internal class M9420AOptionDefs : AbstractOptionDefines
    {
        /// <summary>
        /// Each mask is a distinct single bit from 0x1 up to 0x800, so ORing them never collides;
        /// for example, B40 | B85 = 0x04 | 0x08 = 0x0C.
        /// </summary>
        protected const Int64 OPTION_504_MASK = 0x1;
        protected const Int64 OPTION_506_MASK = 0x02;
        protected const Int64 OPTION_B40_MASK = 0x04;
        protected const Int64 OPTION_B85_MASK = 0x08;
        protected const Int64 OPTION_B1X_MASK = 0x10;
        protected const Int64 OPTION_FP3_MASK = 0x20;
        protected const Int64 OPTION_PS1_MASK = 0x40;
        protected const Int64 OPTION_M02_MASK = 0x80;
        protected const Int64 OPTION_M05_MASK = 0x100;
        protected const Int64 OPTION_1EA_MASK = 0x200;
        protected const Int64 OPTION_FDX_MASK = 0x400;
        protected const Int64 OPTION_HDX_MASK = 0x800;

        /// <summary>
        /// BU5, the last entry, reuses the B1X mask and display name, so two keys map to the same
        /// bit and both show as B1X.
        /// </summary>
        private Option[] mOptionDefs = new Option[]
        {
            new Option(){ OptionName = "504", Mask = OPTION_504_MASK, DisplayName = "504", CoveredOptions = null },
            new Option(){ OptionName = "506", Mask = OPTION_506_MASK, DisplayName = "506", CoveredOptions = new string [] { "504"} },
            new Option(){ OptionName = "B40", Mask = OPTION_B40_MASK, DisplayName = "B40", CoveredOptions = null },
            new Option(){ OptionName = "B85", Mask = OPTION_B85_MASK, DisplayName = "B85", CoveredOptions = new string [] { "B40"} },
            new Option(){ OptionName = "B1X", Mask = OPTION_B1X_MASK, DisplayName = "B1X", CoveredOptions = new string [] { "B40", "B85"} },
            new Option(){ OptionName = "FP3", Mask = OPTION_FP3_MASK, DisplayName = "FP3", CoveredOptions = null },
            new Option(){ OptionName = "PS1", Mask = OPTION_PS1_MASK, DisplayName = "PS1", CoveredOptions = null },
            new Option(){ OptionName = "M02", Mask = OPTION_M02_MASK, DisplayName = "M02", CoveredOptions = null },
            new Option(){ OptionName = "M05", Mask = OPTION_M05_MASK, DisplayName = "M05", CoveredOptions = new string [] { "M02" } },
            new Option(){ OptionName = "1EA", Mask = OPTION_1EA_MASK, DisplayName = "1EA", CoveredOptions = null },
            new Option(){ OptionName = "FDX", Mask = OPTION_FDX_MASK, DisplayName = "FDX", CoveredOptions = null },
            new Option(){ OptionName = "HDX", Mask = OPTION_HDX_MASK, DisplayName = "HDX", CoveredOptions = null },
            new Option(){ OptionName = "BU5", Mask = OPTION_B1X_MASK, DisplayName = "B1X", CoveredOptions = null }
        };

        internal M9420AOptionDefs ()
        {
            // mOptionDefs is an instance field initializer, so it is already populated when this
            // loop runs.
            foreach( Option option in mOptionDefs )
                OptionDefs.Add(option.OptionName, option);

            // This lookup needs B40 to have been added by the loop above, so it must stay after
            // the loop.
            BaseOptions.Add(OptionDefs["B40"]);
        }
    }
}
