/*
 * Declares the option table for a third module family, loaded into OptionDefs with B40 as the base
 * option in the same way as the other tables. Its bit layout differs: 5WC takes 0x02, which moves
 * 506, B40, B85 and B1X each up one bit compared with the M9420A table.
 */
using System;

namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess
{
    /// <summary>
    /// This class defines the option and valid option combinations for a specific module's flash
    /// </summary>
    internal class M943xOptionDefs : AbstractOptionDefines
    {
        protected const Int64 OPTION_504_MASK = 0x1;
        protected const Int64 OPTION_5WC_MASK = 0x02;
        protected const Int64 OPTION_506_MASK = 0x04;
        protected const Int64 OPTION_B40_MASK = 0x08;
        protected const Int64 OPTION_B85_MASK = 0x10;
        protected const Int64 OPTION_B1X_MASK = 0x20;
        protected const Int64 OPTION_5FM_MASK = 0x40;

        /// <summary>
        /// Three keys share existing bits: BU5 uses the B1X mask, and 516 and 526 use the 506 mask
        /// with display name 506. Of the 506-mask keys, only 506 itself carries a covering list,
        /// naming 504 and 5WC.
        /// </summary>
        private Option[] mOptionDefs = new Option[]
        {
            new Option(){ OptionName = "504", Mask = OPTION_504_MASK, DisplayName = "504", CoveredOptions = null },
            new Option(){ OptionName = "5WC", Mask = OPTION_5WC_MASK, DisplayName = "5WC", CoveredOptions = null },
            new Option(){ OptionName = "506", Mask = OPTION_506_MASK, DisplayName = "506", CoveredOptions = new string [] { "504", "5WC" } },
            new Option(){ OptionName = "B40", Mask = OPTION_B40_MASK, DisplayName = "B40", CoveredOptions = null },
            new Option(){ OptionName = "B85", Mask = OPTION_B85_MASK, DisplayName = "B85", CoveredOptions = new string [] { "B40" } },
            new Option(){ OptionName = "B1X", Mask = OPTION_B1X_MASK, DisplayName = "B1X", CoveredOptions = new string [] { "B40", "B85"} },
            new Option(){ OptionName = "5FM", Mask = OPTION_5FM_MASK, DisplayName = "5FM", CoveredOptions = null },
            new Option(){ OptionName = "BU5", Mask = OPTION_B1X_MASK, DisplayName = "B1X", CoveredOptions = null },
            new Option(){ OptionName = "516", Mask = OPTION_506_MASK, DisplayName = "506", CoveredOptions = null },          
            new Option(){ OptionName = "526", Mask = OPTION_506_MASK, DisplayName = "506", CoveredOptions = null },
        };

        internal M943xOptionDefs ()
        {
            foreach( Option option in mOptionDefs )
                OptionDefs.Add(option.OptionName, option);

            // Runs after the loop so that the B40 entry exists when it is looked up.
            BaseOptions.Add ( OptionDefs["B40"] );
        }
    }
}
