/*
 * Declares a contract that converts between option names and long mask values and reports
 * supported options.
 */
namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess
{
    public interface IOptionDefines
    {
        long BaseHardwareOptions { get; }
        string SupportedOptions { get; }
        long DuplicateOptionsMask(long options);
        string OptionName(long mask);
        long OptionMask(string name);
    }
}
