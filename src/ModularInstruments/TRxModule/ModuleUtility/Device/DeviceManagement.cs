/*
 * Resolves a PXI address into a model name and bus number by querying the module over a VISA
 * session. Enable and disable requests then go to DeviceState using that pair rather than the
 * address. The constructor does the lookup once and caches the result, so DisableDevice and
 * EnableDevice act on whatever the constructor found. The static by-name methods skip the session
 * and pass only a name.
 */
using System;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;

namespace Agilent.ModularInstruments.TRxModule.ModuleUtility.Device
{
    /// <summary>
    /// use module name and bus number to address the module instead of address
    /// </summary>
    internal class DeviceManagement
    {
        string mAddress = "";
        string mModuleName = "";
        int mBusNumber = -1;

        internal string ModuleName
        {
            get { return mModuleName; }
        }

         internal int BusNumber
        {
            get { return mBusNumber; }
        }

         internal DeviceManagement(string PXIAddress)
         {
             mAddress = PXIAddress;
             // Throws if the module cannot be opened or queried, so no instance is created for an
             // unreachable address.
             GetModuleNameAndBusNumber(mAddress, out mModuleName, out mBusNumber);
         }

         internal bool DisableDevice()
         {             
             DeviceState.SetState(mModuleName, mBusNumber, false );
             return true;
         }

         internal bool EnableDevice()
         {
             DeviceState.SetState(mModuleName, mBusNumber, true);
             return true;
         }


         internal static bool GetModuleNameAndBusNumber(string address, out string moduleName, out int busNumber)
         {
             moduleName = "";
             busNumber = 0;
             try
             {
                 VisaSession session = new VisaSession ();
                 // Opens with a 5000 timeout. The finally block below closes and disposes the
                 // session even if reading the model name or the attribute throws.
                 session.Open(address, 5000, false, false);                 
                 try
                 {
                     moduleName = session.ModelName;
                     busNumber = session.GetSessionAttribute(1073676805);
                 }
                 finally
                 {
                     session.Close();
                     session.Dispose();
                 }
             }
             catch
             {
                 throw new Exception("Failed to connect to module!");                 
             }
             return true;
         }

        internal static bool  DisableDeviceByName(string name)         
         {
             DeviceState.SetState(name, false);
             return true;
        }

         internal static bool EnableDeviceByName(string name)
         {
             DeviceState.SetState(name, true);
             return true;
         }
    }
}
