// Stand-in for the PXI chassis and the module hardware in it, which can't be had here. The modules are
// listed in chassis.txt beside this DLL, one a line: VISA address, model code, model name. Each module's
// registers and carrier flash are held in memory for the life of the process, keyed by address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Agilent.ModularInstruments.Common.IO
{
    internal static class Chassis
    {
        internal static readonly List<SimulatedModule> Modules = Load();

        private static List<SimulatedModule> Load()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(Chassis).Assembly.Location), "chassis.txt");
            var modules = new List<SimulatedModule>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && !line.StartsWith("#"))
                {
                    modules.Add(new SimulatedModule(modules.Count, fields[0], Convert.ToInt16(fields[1], 16), fields[2].Trim()));
                }
            }
            return modules;
        }

        internal static SimulatedModule Find(string address)
        {
            return Modules.Find(module => module.Address == address);
        }
    }

    /// <summary>
    /// One module: plain stored registers, and a 16 MiB carrier flash (erased to 0xFF) driven through
    /// the flash command, length and buffer registers. The flash is never busy and never reports errors.
    /// </summary>
    internal class SimulatedModule
    {
        private const int FlashCmdRegAddr = 0x14c;
        private const int FlashLenRegAddr = 0x148;
        private const int FlashBufferAddr = 0x1000;
        private const int BlockSize = 0x8000;

        private readonly Dictionary<long, int> mRegisters = new Dictionary<long, int>();
        private readonly byte[] mBuffer = new byte[1024];
        private readonly byte[] mFlash = new byte[1 << 24];

        internal SimulatedModule(int index, string address, short modelCode, string modelName)
        {
            Index = index;
            Address = address;
            ModelCode = modelCode;
            ModelName = modelName;
            Match location = Regex.Match(address, @"CHASSIS(\d+)::SLOT(\d+)");
            ChassisNum = short.Parse(location.Groups[1].Value);
            Slot = short.Parse(location.Groups[2].Value);
            Array.Fill(mFlash, (byte)0xFF);
        }

        internal int Index { get; }
        internal string Address { get; }
        internal short ModelCode { get; }
        internal string ModelName { get; }
        internal short ChassisNum { get; }
        internal short Slot { get; }
        // A PXIe slot is a bus of its own, with the module as device 0.
        internal short Bus { get { return Slot; } }
        internal bool Enabled { get; set; } = true;

        internal int Read(long offset)
        {
            int value;
            mRegisters.TryGetValue(offset, out value);
            return value;
        }

        internal void Write(long offset, int value)
        {
            mRegisters[offset] = value;
            if (offset == FlashCmdRegAddr)
            {
                RunFlashCommand(value);
            }
        }

        internal int[] MoveIn(long offset, int words)
        {
            int[] data = new int[words];
            Buffer.BlockCopy(mBuffer, (int)(offset - FlashBufferAddr), data, 0, words * 4);
            return data;
        }

        internal void MoveOut(long offset, int words, int[] data)
        {
            Buffer.BlockCopy(data, 0, mBuffer, (int)(offset - FlashBufferAddr), words * 4);
        }

        /// <summary>
        /// Command in bits 28-30, byte address in bits 0-23; the length register holds count - 1.
        /// </summary>
        private void RunFlashCommand(int value)
        {
            int address = value & 0xFFFFFF;
            int length = Read(FlashLenRegAddr) + 1;
            switch ((value >> 28) & 0x7)
            {
                case 1:         // read into the buffer
                    Array.Copy(mFlash, address, mBuffer, 0, length);
                    break;
                case 2:         // program from the buffer
                    Array.Copy(mBuffer, 0, mFlash, address, length);
                    break;
                case 3:         // erase the block holding the address
                    Array.Fill(mFlash, (byte)0xFF, address & ~(BlockSize - 1), BlockSize);
                    break;
                case 6:         // ID word for ID address 0x102-0x108, different for each module
                    BitConverter.GetBytes((ushort)(((Index + 1) << 12) | address)).CopyTo(mBuffer, 0);
                    break;
            }
        }
    }
}
