/*
 * Pairs a source module with a receiver module and presents them as one instrument. Location data,
 * the model number and LED control come from the source. Serial, asset number, options, challenge
 * code and option writes go through the receiver. Both modules must be set before any property is
 * read.
 */
namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    using Agilent.Sa.SystemBase;
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class Transceiver
    {
        internal ISubModule SourceModule;
        internal ISubModule ReceiverModule;

        public string ModelNumber
        {
            // Takes the text before the first space of the source module name, so "M9430A Source"
            // gives "M9430A".
            get { return SourceModule.ModuleName.Split(' ')[0]; }
        }

        public string SerialNumber
        {
            get { return ReceiverModule.TransceiverSerialNumber; }
        }

        public string AssetNumber
        {
            get { return ReceiverModule.AssetNumber; }
        }

        public string PXIAddress
        {
            get { return SourceModule.PXIAddress; }
        }

        public short ChassisNum
        {
            get { return SourceModule.ChassisNum; }
        }

        public short BusNum
        {
            get { return SourceModule.BusNum; }
        }

        public short DeviceNum
        {
            get { return SourceModule.DeviceNum; }
        }

        public int Slot
        {
            get { return SourceModule.Slot; }
        }

        public List<string> Options
        {
            get { return ReceiverModule.TransceiverOptionList; }
        }

        public byte[] OptionsInBytes
        {
            // The receiver's option summary string is returned as ASCII bytes.
            get { return Encoding.ASCII.GetBytes(ReceiverModule.OptionSummary); }
        }

        public string ConfigName
        {
            get { return ReceiverModule.ConfigName; }
        }

        public uint ChallengeCode
        {
            get { return ReceiverModule.ChallengeCode; }
        }

        public bool WriteOption(string option, uint authCode)
        {
            return ReceiverModule.WriteOption(option, authCode);
        }

        public bool WriteOptions(List<string> options, uint authCode)
        {
            return ReceiverModule.WriteOptions(options, authCode);
        }

        public bool ClearAllOptions()
        {
            return ReceiverModule.ClearAllOptions();
        }

        public bool SetLEDStatus(int status)
        {
            return SourceModule.SetLEDStatus(status);
        }

        public void Dispose()
        {
            // The receiver is disposed only if disposing the source does not throw.
            SourceModule.Dispose();
            ReceiverModule.Dispose();
        }
    }
}
