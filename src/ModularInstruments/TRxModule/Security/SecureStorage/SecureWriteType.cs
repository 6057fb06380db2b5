/*
 * Names the nonvolatile write modes that the secure-storage Write call takes along with an
 * authorization string, and gives each mode a readable Description label.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
	[ComVisible(true), Obfuscation(Exclude = true)]
	enum SecureWriteType
	{
		/// <summary>
		/// Numbering starts at zero and each later member adds one, so UserMode is 5.
		/// </summary>
		[Description("R&D Nonvolatile Write")]
		LabMode = 0,
		[Description("Production Nonvolatile Write")]
		ProductionMode,
		[Description("Service Nonvolatile Write")]
		ServiceMode,
		[Description("Authorized User Nonvolatile Write")]
		AuthorizedUserMode,
		[Description("Self-Maintainer Nonvolatile Write")]
		SelfMaintainerMode, //Year Date Shift    
		[Description("Normal User Nonvolatile Write")]
		UserMode, //Calibration Passphrase Required
	}
}
