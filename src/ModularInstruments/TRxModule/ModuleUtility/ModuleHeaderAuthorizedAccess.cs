using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;

namespace Agilent.ModularInstruments.TRxModule.ModuleUtility
{
    /// <summary>
    /// The module's secure storage: serial number, asset number and hardware option mask, read from
    /// the carrier flash module header and written back through the delegate given by
    /// ModuleFlashAccess. The header is encrypted under a key made from the flash unique ID, so it is
    /// bound to its flash, and sealed with a checksum. Changes are staged as pending values and reach
    /// the flash only through AuthorizedWrite.
    /// </summary>
    internal class ModuleHeaderAuthorizedAccess
    {
        /// <summary>
        /// Serial number of a blank module header.
        /// </summary>
        private const string BlankSerialNumber = "MY00000000";
        private const char FieldSeparator = '\n';

        private readonly byte[] mKey;
        private readonly Action<byte[]> mWriteHeader;
        private readonly IOptionDefines mOptionDefines;
        private long mHardwareOptions;
        private long mPendingHardwareOptions;

        internal ModuleHeaderAuthorizedAccess(UInt64 flashUniqueID, Action<byte[]> writeHeader, string modelName)
        {
            mKey = SHA256.HashData(BitConverter.GetBytes(flashUniqueID));
            mWriteHeader = writeHeader;
            mOptionDefines = OptionFactory.CreateOptionDefinesByModuleName(modelName);
        }

        internal string SerialNumber { get; private set; }

        internal string AssetNumber { get; private set; }

        /// <summary>
        /// Staged value; AssetNumber keeps the stored value until AuthorizedWrite is called.
        /// </summary>
        internal string PendingAssetNumber { get; set; }

        /// <summary>
        /// Comma delimited names of every stored option.
        /// </summary>
        internal string OptionSummary
        {
            get { return string.Join(",", OptionList); }
        }

        internal List<string> OptionList
        {
            get
            {
                List<string> names = new List<string>();
                for (int bit = 0; bit < 63; bit++)
                {
                    if ((mHardwareOptions & (1L << bit)) != 0)
                    {
                        names.Add(mOptionDefines.OptionName(1L << bit));
                    }
                }
                return names;
            }
        }

        /// <summary>
        /// Stages an option; an unknown name throws the COMException of OptionMask.
        /// </summary>
        internal void AddOption(string name)
        {
            mPendingHardwareOptions |= mOptionDefines.OptionMask(name);
        }

        /// <summary>
        /// Stages each option of a comma delimited list; empty names are skipped.
        /// </summary>
        internal void AddOptionList(string names)
        {
            foreach (string name in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                AddOption(name);
            }
        }

        /// <summary>
        /// Stages the removal of each option of a comma delimited list; empty names are skipped.
        /// </summary>
        internal void RemoveOptionList(string names)
        {
            foreach (string name in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                mPendingHardwareOptions &= ~mOptionDefines.OptionMask(name);
            }
        }

        /// <summary>
        /// Writes the pending values to the flash, then takes them as the stored values.
        /// </summary>
        internal void AuthorizedWrite()
        {
            string plainText = string.Join(FieldSeparator, SerialNumber, PendingAssetNumber, mPendingHardwareOptions);
            mWriteHeader(Encryption.EmbedChecksum(Encryption.EncryptString(plainText, mKey)));
            AssetNumber = PendingAssetNumber;
            mHardwareOptions = mPendingHardwareOptions;
        }

        /// <summary>
        /// An empty array (blank flash) gives the blank header with the base hardware options. Any
        /// other header must pass its checksum and decrypt under this flash's key.
        /// </summary>
        internal void ParseHeaderBytes(byte[] header)
        {
            if (header.Length == 0)
            {
                SerialNumber = BlankSerialNumber;
                AssetNumber = "";
                mHardwareOptions = mOptionDefines.BaseHardwareOptions;
            }
            else
            {
                if (!Encryption.VerifyChecksum(header))
                {
                    throw new Exception("Module header checksum error");
                }
                byte[] encrypted = new byte[header.Length - Encryption.ChecksumSize];
                Array.Copy(header, encrypted, encrypted.Length);
                string[] fields = Encryption.DecryptString(encrypted, mKey).Split(FieldSeparator);
                SerialNumber = fields[0];
                AssetNumber = fields[1];
                mHardwareOptions = long.Parse(fields[2]);
            }
            PendingAssetNumber = AssetNumber;
            mPendingHardwareOptions = mHardwareOptions;
        }
    }
}
