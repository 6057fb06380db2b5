/*
 * Declares two short-backed enums: four PXI address spaces and three event mechanism values.
 */
using System.Security;

namespace Agilent.ModularInstruments.Common.IO
{
    public enum AddressSpace : short
    {
        PxiBar0 = 0x0B,
        PxiBar1 = 0x0C,
        PxiBar2 = 0x0D,
        PxiBar3 = 0x0E,
    }

    public enum EventMechanism : short
    {
        QUEUE = 1,
        HNDLR = 2,
        SUSPEND_HNDLR = 4,
    }

}
