/*
 * Finds transceivers, each a source module paired with a receiver module three slots higher in the
 * same chassis. Real modules come from a VISA scan of PXI resources, whose address-to-model map is
 * cached in mPXIDevices. Simulated modules are built from SimulateModelNumbers at fixed slots.
 * GetSupportedModelList pairs the scanned modules and caches the paired list together with its
 * status. Changing Simulated or passing forceRefresh drops the cached list.
 */
namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    using Agilent.ModularInstruments.Common.IO;
    using Agilent.Sa.SystemBase;
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class ModuleUtility
    {
        /// <summary>
        /// The receiver sits in the source slot plus this value, so source slot 2 pairs with
        /// receiver slot 5.
        /// </summary>
        private const int SRC_REC_SLOTOFFSET = 3;
        /// <summary>
        /// These are matched as substrings of a device's model name, so "M9430A Source" counts as
        /// supported.
        /// </summary>
        internal static List<string> SupportedModule = new List<string>() { @"M9430A", @"M9420A", @"M9421A" };
        /// <summary>
        /// At most four simulated transceivers exist; model numbers past the fourth are not
        /// simulated.
        /// </summary>
        private static short[] simulateSlots = new short[] { 2, 6, 11, 15 };
        /// <summary>
        /// Dictionary of PXIAddress - modelname.
        /// </summary>
        private static Dictionary<string, string> mPXIDevices = new Dictionary<string, string>();
        internal static Dictionary<string, string> PXIDevicesList
        {
            get
            {
                // The scan runs lazily on first use. If it found nothing, it runs again on every
                // access.
                if (mPXIDevices.Count == 0)
                {
                    FindPXIDevices();
                }
                return mPXIDevices;
            }
        }

        private static bool mGotTransceiverList = false;
        private static int mTransceiverListStatus = 0;
        private static List<Transceiver> TransceiverList = new List<Transceiver>();
        private static bool mSimulated = false;
        private static List<string> m_SimulateModelNumbers = SupportedModule;
        private static Transceiver[] SimulatedTransceivers;
        
        public static bool Simulated 
        {
            get
            {
                return mSimulated;
            }

            set
            {
                // The cache is dropped only on a real change, so setting the same value keeps the
                // cached list.
                if (mSimulated != value)
                {
                    mSimulated = value;
                    TransceiverList.Clear();
                    mGotTransceiverList = false;
                }
            }
        }

        public static List<string> SimulateModelNumbers
        {
            get
            {
                return m_SimulateModelNumbers;
            }

            set
            {
                // Setting this rebuilds the simulated array at once. A null or empty list leaves
                // the previous array in place.
                m_SimulateModelNumbers = value;
                CreateSimulatedTransceivers();
            }
        }

        private static void CreateSimulatedTransceivers()
        {
            if (SimulateModelNumbers == null || SimulateModelNumbers.Count == 0)
                return;
            
            // The count is capped by simulateSlots, so six model numbers give four transceivers.
            SimulatedTransceivers = new Transceiver[Math.Min(SimulateModelNumbers.Count, simulateSlots.Length)];
            for (int i = 0; i < SimulatedTransceivers.Length; i++)
            {
                Transceiver trans = new Transceiver();
                // For i = 0 the source gets slot, bus and device 2 and the address
                // "PXI2::0::0::INSTR". The receiver gets 5, "PXI5::0::0::INSTR" and the serial
                // "MY00000005". The serial is set only on the receiver.
                trans.SourceModule = new SimulatedSubModule()
                {
                    Slot = simulateSlots[i],
                    BusNum = simulateSlots[i],
                    DeviceNum = simulateSlots[i],
                    ModuleName = SimulateModelNumbers[i] + " Source",
                    PXIAddress = "PXI" + simulateSlots[i].ToString() + "::0::0::INSTR",
                };
                trans.ReceiverModule = new SimulatedSubModule()
                {
                    Slot = (short)(simulateSlots[i] + SRC_REC_SLOTOFFSET),
                    BusNum = (short)(simulateSlots[i] + SRC_REC_SLOTOFFSET),
                    DeviceNum = (short)(simulateSlots[i] + SRC_REC_SLOTOFFSET),
                    ModuleName = SimulateModelNumbers[i] + " Receiver",
                    PXIAddress = "PXI" + (simulateSlots[i] + SRC_REC_SLOTOFFSET).ToString() + "::0::0::INSTR",
                    TransceiverSerialNumber = "MY000000" + (simulateSlots[i] + SRC_REC_SLOTOFFSET).ToString("00"),
                };
                SimulatedTransceivers[i] = trans;
            }
        }

        public static string GetPXIAddress(string modelName)
        {
            // Returns the address of the first device whose model name contains modelName, in
            // dictionary order.
            foreach (KeyValuePair<string, string> device in PXIDevicesList)
            {
                if (device.Value.Contains(modelName))
                {
                    return device.Key;
                }
            }
            return "";
        }

        /// <summary>
        /// Return an empty list, if hardware is not found.
        /// </summary>
        public static List<Transceiver> GetSupportedModelList()
        {
            List<Transceiver> transceiverList;
            // The status code is discarded, so unpaired modules can't be told apart from a
            // complete result.
            GetSupportedModelList(out transceiverList);
            return transceiverList;
        }

        public static int GetSupportedModelList(out List<Transceiver> transceiverList, bool forceRefresh = false)
        {
            int status = 0;
            // The simulated path ignores forceRefresh and never touches the hardware cache or its
            // status.
            if (Simulated)
            {
                if (SimulatedTransceivers == null)
                {
                    CreateSimulatedTransceivers();
                }
                // The simulated list is rebuilt on every call; the caller gets a copy of it.
                TransceiverList.Clear();
                for (int i = 0; SimulatedTransceivers != null && i < SimulatedTransceivers.Length; i++)
                {
                    TransceiverList.Add(SimulatedTransceivers[i]);
                }
                // Callers get a new list, so changing it does not change the cached list.
                transceiverList = new List<Transceiver>(TransceiverList);
                return status;
            }

            if (forceRefresh)
            {
                mGotTransceiverList = false;
                TransceiverList.Clear();
                // Clearing the device map makes the next PXIDevicesList access rescan the
                // hardware.
                mPXIDevices.Clear(); // force a refresh here, framework should handle this and not the driver.
            }

            // A cached result returns the status stored with it, including -1.
            if (mGotTransceiverList)
            {
                transceiverList = new List<Transceiver>(TransceiverList);
                return mTransceiverListStatus;
            }

            List<Transceiver> unpairedTransceiver = new List<Transceiver>();          
            foreach (KeyValuePair<string, string> device in PXIDevicesList)
            {
                // Modules are paired in whichever order the scan returns them. A source first
                // waits in unpairedTransceiver until a receiver at its slot plus three arrives,
                // and the reverse also holds.
                if (IsSupportedModule(device.Value))
                {
                    SubModule module = new SubModule(device.Key);
                    Transceiver pairTrans;
                    //Source slot is First, then receiver slot;
                    if (device.Value.Contains("Source"))
                    {
                        pairTrans = unpairedTransceiver.Find((trans) =>
                        {
                            if (trans.ReceiverModule != null && trans.ReceiverModule.ChassisNum == module.ChassisNum && trans.ReceiverModule.Slot == (module.Slot + SRC_REC_SLOTOFFSET))
                            {
                                return true;
                            }
                            return false;
                        });
                        if (pairTrans == null)
                        {
                            pairTrans = new Transceiver();
                            pairTrans.SourceModule = module;
                            unpairedTransceiver.Add(pairTrans);
                        }
                        else
                            pairTrans.SourceModule = module;
                    }
                    else if (device.Value.Contains("Receiver"))
                    {
                        pairTrans = unpairedTransceiver.Find((trans) =>
                        {
                            if (trans.SourceModule != null && trans.SourceModule.ChassisNum == module.ChassisNum && trans.SourceModule.Slot == (module.Slot - SRC_REC_SLOTOFFSET))
                                return true;

                            return false;
                        });
                        if (pairTrans == null)
                        {
                            pairTrans = new Transceiver();
                            pairTrans.ReceiverModule = module;
                            unpairedTransceiver.Add(pairTrans);
                        }
                        else
                            pairTrans.ReceiverModule = module;
                    }
                    else
                    {
                        // A supported model name that contains neither "Source" nor "Receiver"
                        // aborts the whole scan, and nothing is cached.
                        throw new Exception("Supported Module Error!");
                    }
                }
            }

            // Marked as cached even when some modules stay unpaired; the cached list keeps the -1
            // status.
            mGotTransceiverList = true;
            foreach (Transceiver pairTrans in unpairedTransceiver)
            {
                // An incomplete pair is left out of the list and makes the status -1. Complete
                // pairs are still returned.
                if (pairTrans.SourceModule == null || pairTrans.ReceiverModule == null)
                {
                    status = -1; //TRx module must be paired.
                }
                else
                {
                    TransceiverList.Add(pairTrans);
                }
            }
            transceiverList = new List<Transceiver>(TransceiverList);
            mTransceiverListStatus = status;
            return status;
        }

        /// <summary>
        /// The addresses use slotNum for the source and slotNum + 3 for the receiver. Any failure
        /// to open a module is swallowed, so one or both modules may be null on return.
        /// </summary>
        public static Transceiver CreateTransceiver(int chassisNum, int slotNum)
        {
            Transceiver transceiver = new Transceiver();
            try
            {
                string sourceAddress = string.Format("PXI0::CHASSIS{0}::SLOT{1}::FUNC0::INSTR", chassisNum, slotNum);
                string receiverAddress = string.Format("PXI0::CHASSIS{0}::SLOT{1}::FUNC0::INSTR", chassisNum, slotNum + SRC_REC_SLOTOFFSET);

                transceiver.SourceModule = new SubModule(sourceAddress);
                transceiver.ReceiverModule = new SubModule(receiverAddress);
            }
            catch
            {
                ;
            }
            return transceiver;
        }
        
        #region private methods
        private static void FindPXIDevices()
        {
            int resourceManager;
            int findHandle, numFound;
            StringBuilder description = new StringBuilder(2048);

            // viFindRsrc gives the first match in description and the total count. viFindNext
            // reuses the same buffer for each later match.
            AgVisa32.viOpenDefaultRM(out resourceManager);
            AgVisa32.viFindRsrc(resourceManager, "PXI?*INSTR", out findHandle, out numFound, description);

            if (numFound == 0)
            {
                AgVisa32.viClose(findHandle);
                AgVisa32.viClose(resourceManager);
                return;
            }

            AddPXIDevice(description.ToString());

            for (int i = 1; i < numFound; i++)
            {
                AgVisa32.viFindNext(findHandle, description);
                AddPXIDevice(description.ToString());
            }

            AgVisa32.viClose(findHandle);
            AgVisa32.viClose(resourceManager);
        }

        private static void AddPXIDevice(string address)
        {
            try
            {
                VisaSession session = new VisaSession();
                // The session is opened with a 5000 timeout and without simulation. It is closed
                // in finally, even if reading the model name fails.
                session.Open(address, 5000, false, false);
                string name;
                try
                {
                    name = session.ModelName;
                }
                finally
                {
                    session.Close();
                }
                // Any failure, including a duplicate address, leaves that device out of the map
                // without error.
                mPXIDevices.Add(address, name);
            }
            catch (Exception)
            {
            }
        }

        private static bool IsSupportedModule(string moduleName)
        {
            // A module is supported if its name contains any entry of SupportedModule.
            if (SupportedModule.Find(module => moduleName.Contains(module)) == null)
            {
                return false;
            }
            return true;
        }
#endregion
    }
}
