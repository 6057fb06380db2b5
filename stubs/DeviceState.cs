// Stand-in for the operating system's device manager: it enables or disables modules of the simulated
// chassis (Chassis.cs). A disabled module is neither found nor opened.
namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.Device
{
    using Agilent.ModularInstruments.Common.IO;

    public static class DeviceState
    {
        public static void SetState(string name, int bus, bool enabled)
        {
            foreach (SimulatedModule module in Chassis.Modules.FindAll(m => m.ModelName == name && m.Bus == bus))
            {
                module.Enabled = enabled;
            }
        }

        public static void SetState(string name, bool enabled)
        {
            foreach (SimulatedModule module in Chassis.Modules.FindAll(m => m.ModelName == name))
            {
                module.Enabled = enabled;
            }
        }
    }
}
