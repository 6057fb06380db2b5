// Stand-in for the module driver's VISA session, which the library loads by reflection from this DLL:
// it opens a module of the simulated chassis (Chassis.cs) and reads and writes its registers.
using System;

namespace Agilent.ModularInstruments.Common.IO
{
    public class VisaSession
    {
        private SimulatedModule mModule;

        public short ModelCode
        {
            get { return mModule.ModelCode; }
        }

        public string ModelName
        {
            get { return mModule.ModelName; }
        }

        public short SlotNumber
        {
            get { return mModule.Slot; }
        }

        public void Open(string resource, int timeout, bool simulated)
        {
            Open(resource, timeout, simulated, false);
        }

        public void Open(string resource, int timeout, bool simulated, bool exclusive)
        {
            SimulatedModule module = Chassis.Find(resource);
            if (module == null || !module.Enabled)
            {
                throw new InvalidOperationException("VISA resource not found: " + resource);
            }
            mModule = module;
        }

        /// <summary>
        /// Chassis (0x3FFF0206) and bus (0x3FFF0205) numbers; the device number (0x3FFF0201) is 0, as
        /// are the others.
        /// </summary>
        public int GetSessionAttribute(int attribute)
        {
            switch (attribute)
            {
                case 0x3FFF0206:
                    return mModule.ChassisNum;
                case 0x3FFF0205:
                    return mModule.Bus;
                default:
                    return 0;
            }
        }

        public void Close()
        {
            mModule = null;
        }

        public void Dispose()
        {
            Close();
        }

        public int[] MoveIn32(short bar, long barOffset, int numToRead)
        {
            return mModule.MoveIn(barOffset, numToRead);
        }

        public void MoveOut32(short bar, long barOffset, int length, int[] dataArray)
        {
            mModule.MoveOut(barOffset, length, dataArray);
        }

        public int In32(short bar, int offset)
        {
            return mModule.Read(offset);
        }

        public void Out32(short bar, int offset, int value)
        {
            mModule.Write(offset, value);
        }
    }
}
