using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
	/// <summary>
	/// Contract for protected non-volatile module settings. Each stored value has a read-only form
	/// and a Pending form; pending values are staged and only reach storage through Write.
	/// </summary>
	[ComVisible(true), Obfuscation(Exclude = true)]
	interface ISecureSettings
	{
		#region New Read Only Properties

		//These are Read Only Overall
		//These are data and version related and are implemented higher in the hierarchy
		long WriteCount{ get; }
		/// <summary>
		/// Data and version related values are read only here and implemented higher in the
		/// hierarchy.
		/// </summary>
		string Version { get; }
		string Seed { get; }

		//New - Only Used During TemporaryMode
		//Clear Secure Storage and reset write count to 0
		void Clear();

		//This is a function to call when writing to the card
		//This handles incrementing the hashing count as well
		void Write(SecureWriteType Type, string Authorization);
		#endregion

		#region Asset Number Property
		/// <summary>
		/// A character string that may be programmed to contain an asset 
		/// number or other inventory number for identification purposes. 
		/// Maximum length is 20 characters.
		/// </summary>
		string AssetNumber { get; }
		/// <summary>
		/// Staged value; AssetNumber keeps the stored value until Write is called.
		/// </summary>
		string PendingAssetNumber { get; set; }
		#endregion

		#region Passphrase Property
		/// <summary>
		/// A character string that may be needed before performing any module calibration process. 
		/// This is also the password needed to use any other non-volatile write function.
		/// Maximum length is 10 characters.
		/// </summary>
		string SystemIdentification { get; }
		/// <summary>
		/// Stored and pending values for system identification and for the passphrase that gates
		/// other non-volatile writes.
		/// </summary>
		string PendingSystemIdentification { get; set; }
		string Passphrase { get; }
		string PendingPassphrase { get; set; }
		#endregion

		#region Calibration Interval Property
		/// <summary>
		/// Calibration Interval
		/// </summary>
		int ModuleCalInterval{ get; }
		/// <summary>
		/// Each interval, reminder and enable flag is staged through its Pending counterpart and
		/// committed together on Write.
		/// </summary>
		int PendingModuleCalInterval { get; set; }
		int InstrumentCalInterval { get; }
		int PendingInstrumentCalInterval { get; set; }
		int CalDueReminder { get; }
		int PendingCalDueReminder { get; set; }
		bool EnablePeriodicCal { get; }
		bool PendingEnablePeriodicCal { get; set; }
		bool EnableModuleCalWarnings { get; }
		bool PendingEnableModuleCalWarnings { get; set; }
		bool EnableInstrumentCalWarnings { get; }
		bool PendingEnableInstrumentCalWarnings { get; set; }
		#endregion

		#region Manufacturing Number Property
		/// <summary>
		/// A Manufacturing Order Number.
		/// </summary>
		string ManufacturingNumber { get; }
		/// <summary>
		/// Staged manufacturing order number, committed on Write.
		/// </summary>
		string PendingManufacturingNumber { get; set; }
		#endregion

		#region Serial Number Property
		/// <summary>
		/// Last 6 digits of the serial number, unique within a given device model.
		/// </summary>
		string SerialNumber { get; }
		/// <summary>
		/// Reports whether the stored serial number is valid, separately from the string itself.
		/// </summary>
		bool SerialNumberValid { get; }
		string PendingSerialNumber { get; set; }
		#endregion

		#region Hardware Options Property
		/// <summary>
		/// A 32 bit value denoting hardware options.
		/// LSB denoting option 001, LSB+1 option 002 ...
        /// Will be deprecated. Use AddOption, RemoveOption and HasOption
		/// </summary>
		long HardwareOptions { get; }
        /// <summary>
        /// Name-based option edits, meant to replace direct use of the HardwareOptions bit mask.
        /// </summary>
        void AddOption(string Name);
        void RemoveOption(string Name);
        long PendingHardwareOptions { get; set; }
        /// <summary>
        /// Resets the staged option mask.
        /// </summary>
        void PendingHardwareOptionsReset();
		/// <summary>
		/// Convenience member for checking hardware options.
		/// </summary>
		bool Option099 { get; }
		/// <summary>
		/// Staged counterpart of Option099, taking effect on Write.
		/// </summary>
		bool PendingOption099 { get; set; }
		#endregion

		#region Verification Calibration Process

		/// <summary>
		/// A 256 character pool containing verification calibration information string.
		/// </summary>
		string VerificationInformation { get; }
		/// <summary>
		/// Staged add and delete on the verification information pool.
		/// </summary>
		void AddPendingVerificationInformation(string Value);
		void DeletePendingVerificationInformation(string Value);

		#endregion

		#region Adjustment Calibration Process

		/// <summary>
		/// A 256 character pool containing adjustment calibration information string.
		/// </summary>
		string AdjustmentInformation { get; }
		/// <summary>
		/// Staged add and delete on the adjustment information pool.
		/// </summary>
		void AddPendingAdjustmentInformation(string Value);
		void DeletePendingAdjustmentInformation(string Value);

		#endregion

		#region Calibration Entries Date

		/// <summary>
		/// One full yearday date identifying when module adjustments were last made.
		/// </summary>
		string ModuleAdjustDate { get; }
		/// <summary>
		/// Staged adjustment date, committed on Write.
		/// </summary>
		string PendingModuleAdjustDate { get; set; }

		/// <summary>
		/// One full yearday date identifying when module verification was last made.
		/// </summary>
		string ModuleVerifyDate { get; }
		/// <summary>
		/// Staged verification date, committed on Write.
		/// </summary>
		string PendingModuleVerifyDate { get; set; }
		#endregion

        #region Option Summary
        /// <summary>
        /// A 1024 character pool containing a comma delimited option summary.
        /// </summary>
        string OptionSummary { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Tests the stored option mask against the given mask bits.
        /// </summary>
        bool HasOption(long Mask);
        bool VerifyCapability(string Name);

        #region Read Only Overall
        /// <summary>
        /// Whether the storage is read only overall.
        /// </summary>
        bool ReadOnly { get; }
        #endregion
        #endregion
        #region Methods
        void DowngradeOptions(string value);
        #endregion

    }
}
