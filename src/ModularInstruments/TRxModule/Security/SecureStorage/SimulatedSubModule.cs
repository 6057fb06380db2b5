using System;
using System.Text;
using Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    class SimulatedSubModule : ISubModule
    {
        /// <summary>
        /// Location and identity fields start at fixed defaults and change only through their
        /// setters.
        /// </summary>
        int mSlot = 1;
        short mChassisNum = 1;
        short mBusNum = 1;
        short mDeviceNum= 1;
        string mPXIAddress = "PXI2::0::0::INSTR";
        string mHeader = "";
        string mTransceiverSerialNumber = "MY00000000";
        string mModuleName = "M9420A";
        string mAssetNumber = "CN1234567890";
        /// <summary>
        /// The constructor always overwrites this default with the M9420A SupportedOptions.
        /// </summary>
        string mOptionString = "B40";

        /// <summary>
        /// Seeds the option string so a fresh simulated module reports every option the M9420A
        /// defines as supported.
        /// </summary>
        public SimulatedSubModule()
        {
            var optDefines = OptionFactory.CreateOptionDefinesByModuleName("M9420A");
            mOptionString = optDefines.SupportedOptions;
        }

        public int Slot { get { return mSlot; } set { mSlot = value; } }

        public short ChassisNum { get { return mChassisNum; } set { mChassisNum = value; } }

        public short BusNum { get { return mBusNum; } set { mBusNum = value; } }

        public short DeviceNum { get { return mDeviceNum; } set { mDeviceNum = value; } }

        public string PXIAddress { get { return mPXIAddress; } set { mPXIAddress = value; } }

        public string Header { get { return mHeader; } set { mHeader = value; } }

        public string TransceiverSerialNumber { get { return mTransceiverSerialNumber; } set { mTransceiverSerialNumber = value; } }

        public System.Collections.Generic.List<string> TransceiverOptionList {
            // Splits the stored string on each read, so changes to the returned list do not reach
            // mOptionString.
            get
            {
                // RemoveEmptyEntries makes "" give an empty list and "A,,B" give two entries.
                var names = mOptionString.Split(',', StringSplitOptions.RemoveEmptyEntries);
                var options = new  System.Collections.Generic.List<string>();
                foreach (var name in names)
                {
                    options.Add(name);
                }
                return options; 
            }
        }

        public string OptionSummary { get { return mOptionString; } }

        public string ModuleName { get { return mModuleName; } set { mModuleName = value; } }

        public string AssetNumber { get { return mAssetNumber; } }

        /// <summary>
        /// Reuses the serial number as the configuration name passed to code validation.
        /// </summary>
        public string ConfigName { get { return mTransceiverSerialNumber; } }

        /// <summary>
        /// Fixed at zero, and WriteOption and WriteOptions ignore authCode.
        /// </summary>
        public uint ChallengeCode { get { return 0; } }

        public bool WriteOption(string option, uint authCode)
        {
            // The empty check avoids a leading comma: "" plus "X" gives "X", while "A" gives
            // "A,X"; duplicates are appended as-is.
            mOptionString = mOptionString == "" ? option : mOptionString + "," + option;
            return true;
        }

        public bool WriteOptions(System.Collections.Generic.List<string> options, uint authCode)
        {
            // A null or empty list returns false and leaves the option string unchanged.
            if (options == null || options.Count == 0)
                return false;
            try {
                StringBuilder sb = new StringBuilder(options[0]);
                for (int i = 1; i < options.Count; i++)
                {
                    sb.Append(",");
                    sb.Append(options[i]);
                }
                // With "A" stored and options [B, C] the result is "A,B,C".
                mOptionString = mOptionString == "" ? sb.ToString() : mOptionString + "," + sb;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Afterwards TransceiverOptionList is empty and the next write starts without a comma.
        /// </summary>
        public bool ClearAllOptions()
        {
            mOptionString = "";
            return true;
        }

        public bool WriteAssetNumber(string assetNumber)
        {
            try {
                mAssetNumber = assetNumber;
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Accepts any status and reports success without keeping it.
        /// </summary>
        public bool SetLEDStatus(int status)
        {
            return true;
        }

        public void Dispose()
        {
            return;
        }
    }
}
