/*
 * Option definitions are held as named bit masks in a dictionary that subclasses fill, and these
 * methods map between names, display names and masks. OR-ing masks together gives the base
 * hardware set and the set of options covered by other installed options. Every lookup walks
 * OptionDefs in enumeration order. A lookup that finds nothing raises a COMException.
 */
namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    internal class AbstractOptionDefines : IOptionDefines
    {
        /// <summary>
        /// One option: OptionName is matched case-insensitively by OptionMask, and CoveredOptions
        /// holds keys of OptionDefs.
        /// </summary>
        protected class Option
        {
            internal string OptionName;
            internal long Mask;
            internal string DisplayName;
            internal string[] CoveredOptions;
        }

        /// <summary>
        /// ORs the masks of every entry in BaseOptions, so masks 1 and 4 give 5. An empty list
        /// gives 0.
        /// </summary>
        public long BaseHardwareOptions
        {
            get
            {
                long options = 0;
                foreach (AbstractOptionDefines.Option option in BaseOptions)
                {
                    options |= option.Mask;
                }
                return options;
            }
        }

        public string SupportedOptions
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // Each key is followed by a comma, so "A", "B" builds "A,B," and the trailing
                // comma is then cut. With no keys, Remove gets -1 and throws.
                foreach (string optionName in OptionDefs.Keys)
                {
                    sb.Append(optionName);
                    sb.Append(",");
                }

                string result = sb.ToString();

                // Remove last comma.
                return result.Remove(result.Length - 1);
            }
        }

        protected Dictionary<string, AbstractOptionDefines.Option> OptionDefs = new Dictionary<string, AbstractOptionDefines.Option>();
        protected ArrayList BaseOptions = new ArrayList();

        public virtual long DuplicateOptionsMask(long options)
        {
            long mask = 0;
            // Only options present in the options argument and having a CoveredOptions list add to
            // the mask. A covered name that is not a key throws KeyNotFoundException.
            foreach (Option option in OptionDefs.Values)
            {
                if (((options & option.Mask) != 0) && (option.CoveredOptions != null))
                {
                    foreach (string dupOptName in option.CoveredOptions)
                    {
                        mask |= OptionDefs[dupOptName].Mask;
                    }
                }
            }
            return mask;
        }

        public virtual string OptionName(long mask)
        {
            foreach (Option option in OptionDefs.Values)
            {
                // The match is exact, so a mask that combines several options finds nothing and
                // throws.
                if (mask == option.Mask)
                {
                    return option.DisplayName;
                }
            }
            // Throw exception if not found
            throw new COMException("Invalid option mask", -2147205118);
        }

        public virtual long OptionMask(string name)
        {
            foreach (Option option in OptionDefs.Values)
            {
                // Compares against the Option's OptionName field, not the dictionary key. A null
                // name throws before any comparison.
                if (name.Equals(option.OptionName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return option.Mask;
                }
            }
            // Throw exception if not found
            throw new COMException("Invalid option name", -2147205118);
        }

    }
}
