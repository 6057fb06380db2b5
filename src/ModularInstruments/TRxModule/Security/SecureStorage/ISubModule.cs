using System.Collections.Generic;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
	/// <summary>
	/// Contract for a chassis sub-module addressed by slot, chassis, bus and device numbers.
	/// </summary>
	interface ISubModule
	{
		#region Properties

		int Slot { get; set; }
		short ChassisNum { get; set; }
		short BusNum { get; set; }
		short DeviceNum { get; set; }
		string PXIAddress { get; set; }
		string Header { get; set; }
		string TransceiverSerialNumber { get; set; }
		List<string> TransceiverOptionList { get; }
		string OptionSummary { get; }
		string ModuleName { get; set; }
		/// <summary>
		/// A character string that may be programmed to contain an asset 
		/// number or other inventory number for identification purposes. 
		/// Maximum length is 20 characters.
		/// </summary>
		string AssetNumber { get; }

		/// <summary>
		/// Configuration name (RFI, RF-MMICBB, RF-MMIC ...). Read to build a personalized user interface.
		/// </summary>
		string ConfigName { get; }

		/// <summary>
		/// Challenge value read from the module when requesting an option authorization code.
		/// </summary>
		uint ChallengeCode { get;}

		#endregion

		#region Methods
		/// <summary>
		/// Option writes return a success flag and take an authorization code.
		/// </summary>
		bool WriteOption(string option, uint authCode);
		bool WriteOptions(List<string> options, uint authCode);
		bool ClearAllOptions();
		bool SetLEDStatus(int status);
		/// <summary>
		/// Declared on the interface itself; the interface does not derive from IDisposable.
		/// </summary>
		void Dispose();

		#endregion
	}
}
