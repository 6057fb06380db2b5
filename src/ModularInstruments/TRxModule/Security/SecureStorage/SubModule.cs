/*
 * Wraps one real PXI module through a ModuleFlashAccess opened on its address, exposing location,
 * header data and option storage. Identity properties are read from the flash access, and their
 * setters throw. The transceiver serial number also serves as the config name. That name keys both
 * the challenge code and the check of authorization codes before option writes. Each write changes
 * the module header and then calls AuthorizedWrite to store it.
 */
namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    using Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess;
    using Agilent.Sa.SystemBase;
    using System;
    using System.Collections.Generic;
    using System.Text;

    internal class SubModule : ISubModule
    {
        private ModuleFlashAccess mFlashAccess;

        /// <summary>
        /// The flash access is opened at construction, so a bad address fails here. That failure is
        /// what CreateTransceiver swallows.
        /// </summary>
        internal SubModule(string address)
        {
            mFlashAccess = new ModuleFlashAccess(address, false);
        }

        /// <summary>
        /// Slot is a read-only property on hardware
        /// </summary>
        public int Slot
        {
            get { return mFlashAccess.Slot; }
            // The setters exist to satisfy ISubModule. Only simulated modules accept values.
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public short ChassisNum
        {
            get { return mFlashAccess.ChassisNum; }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public short BusNum
        {
            get { return mFlashAccess.BusNum; }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public short DeviceNum
        {
            get { return mFlashAccess.DeviceNum; }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public string PXIAddress
        {
            get { return mFlashAccess.VISAAddress; }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public string Header
        {
            get { return mFlashAccess.CarrierBoardHeaderString; }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public string TransceiverSerialNumber
        {
            // The placeholder serials "MY00000000", "CN00000000" and "SN00000000" are replaced by
            // a slot-based serial, so a module in slot 5 reports "MY00000005". This matches the
            // form used for simulated receivers.
            get
            {
                //Treat CN and SN serial numbers as standard serial numbers are 
                //set to "MY00000000" and do not get updated.
                if (mFlashAccess.ModuleHeader.SerialNumber.Equals("MY00000000") ||
			            mFlashAccess.ModuleHeader.SerialNumber.Equals("CN00000000") ||
			            mFlashAccess.ModuleHeader.SerialNumber.Equals("SN00000000"))
                {
                    return "MY000000" + Slot.ToString("00");
                }
                else
                {
                    return mFlashAccess.ModuleHeader.SerialNumber;
                }
            }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public List<string> TransceiverOptionList
        {
            get { return mFlashAccess.ModuleHeader.OptionList; }
        }
        
        public string OptionSummary
        {
            get { return mFlashAccess.ModuleHeader.OptionSummary; }
        }

        public string ModuleName
        {
            get { return mFlashAccess.ModelName; }
            set { throw new Exception("It is a read only property on real hardware"); }
        }

        public string AssetNumber
        {
            get { return mFlashAccess.ModuleHeader.AssetNumber; }
        }

        public string ConfigName
        {
            // Because the config name is the serial number, challenge and authorization codes are
            // bound to the serial number.
            get { return TransceiverSerialNumber; }
        }

        public uint ChallengeCode
        {
            get
            {
                return AuthenticationService.Instance.GenerateChallengeCode(this.ConfigName);
            }
        }

        public bool WriteOption(string option, uint authCode)
        {
            // A code valid for either "RewriteUse" or "GeneralUse" is accepted. Unlike
            // WriteOptions, exceptions from the header write reach the caller.
            bool mAuthRewrite = SecureEncryption.Instance.ValidateAuthorizationCode(this.ConfigName, authCode, "RewriteUse");
            bool mAuthGeneral = SecureEncryption.Instance.ValidateAuthorizationCode(this.ConfigName, authCode, "GeneralUse");
            if (!mAuthRewrite && !mAuthGeneral)
            {
                return false;
            }
            mFlashAccess.ModuleHeader.AddOption(option);
            mFlashAccess.ModuleHeader.AuthorizedWrite();

            return true;
        }

        public bool WriteOptions(List<string> options, uint authCode)
        {
            // A null or empty list returns false before any authorization check.
            if (options == null || options.Count == 0)
            {
                return false;
            }

            bool mAuthRewrite = SecureEncryption.Instance.ValidateAuthorizationCode(this.ConfigName, authCode, "RewriteUse");
            bool mAuthGeneral = SecureEncryption.Instance.ValidateAuthorizationCode(this.ConfigName, authCode, "GeneralUse");
            if (!mAuthRewrite && !mAuthGeneral)
            {
                return false;
            }

            try
            {
                // The options are joined with commas, so ["A", "B"] becomes "A,B" and goes into a
                // single AddOptionList call.
                StringBuilder sb = new StringBuilder(options[0]);
                for (int i = 1; i < options.Count; i++)
                {
                    sb.Append(",");
                    sb.Append(options[i]);
                }

                mFlashAccess.ModuleHeader.AddOptionList(sb.ToString());
                mFlashAccess.ModuleHeader.AuthorizedWrite();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ClearAllOptions()
        {
            // Removes every option listed in the current summary and writes the header. No
            // authorization code is checked, and it returns true unless an exception escapes.
            mFlashAccess.ModuleHeader.RemoveOptionList(mFlashAccess.ModuleHeader.OptionSummary);
            mFlashAccess.ModuleHeader.AuthorizedWrite();
            return true;
        }
        public bool WriteAssetNumber(string assetNumber)
        {
            try
            {
                // The asset number is staged as pending and stored by AuthorizedWrite. Any failure
                // returns false.
                mFlashAccess.ModuleHeader.PendingAssetNumber = assetNumber;
                mFlashAccess.ModuleHeader.AuthorizedWrite();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SetLEDStatus(int status)
        {
            return mFlashAccess.SetLEDStatus(status);
        }

        public void Dispose()
        {
            mFlashAccess.Dispose();
        }
    }
}
