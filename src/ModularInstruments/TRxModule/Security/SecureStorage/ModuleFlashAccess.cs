using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Agilent.ModularInstruments.TRxModule.ModuleUtility;
using Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess;
using System.Collections;
using Agilent.ModularInstruments.Common.IO;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    /// <summary>
    /// Register-level access to the carrier flash and, through the RF board registers, a separate
    /// RF flash. mAccessingRFFlash selects which register set every helper uses, so each public
    /// operation sets it before touching the hardware.
    /// </summary>
    internal class ModuleFlashAccess
    {
        #region definitions

        /// <summary>
        /// One step of a polling schedule: once the summed sleep time passes totalDelay_mS, the
        /// loop switches to sleeps of sleepDelay_ms.
        /// </summary>
        struct DelayTime
        {
            internal DelayTime(int total, int delay)
            {
                totalDelay_mS = total;
                sleepDelay_ms = delay;
            }
            internal int totalDelay_mS;
            internal int sleepDelay_ms;
        }

       
        /// <summary>
        /// Carrier flash command codes, placed in bits 28-30 by WriteFlashCmdReg. ReadDataToBuf and
        /// ReadDeviceIDReg share values 1 and 6 with RfFlashCmd, so read paths that pass these
        /// codes in RF mode send the same values.
        /// </summary>
        private enum FlashCmd  
        {
            ReadDataToBuf = 1,
            WriteDataFromBuf = 2,
            BlockErase = 3,
            BlockLock = 4,
            BlockUnLock = 5,
            ReadDeviceIDReg = 6,
        }


        /// <summary>
        /// Only the low three bits survive the mask in WriteFlashCmdReg, so every value here must
        /// stay below 8.
        /// </summary>
        protected enum RfFlashCmd
        {
            SetStandardPageSize = 0,
            ReadPageOfData = 1, 	
            WritePageOfData = 2, 	
            ErasePageOfData = 3,
            EraseSectorOfData = 4,
            SetLockRegister = 5,
            ReadDeviceRegisters = 6,
            RefreshEntireFlash = 7,
        }
        private VisaSession mSession = new VisaSession();

        #endregion

        #region implementation

        /// <summary>
        /// Opens the session and picks the model-specific bit fields. It then reads the flash
        /// unique ID and the module header, so any flash access failure surfaces as an exception
        /// from the constructor.
        /// </summary>
        internal ModuleFlashAccess(string tVISAAddress, bool readSlugBoardHeader = true)
        {
            if (tVISAAddress == "")
            {
                throw new Exception("Empty VISA Address");
            }
            mSession.Open(tVISAAddress, 5000, false, false);
            // Must be set before any RegRead or RegWrite, because every register access passes
            // mAddressSpace. The setter also queries session attributes.
            AddressSpace = Agilent.ModularInstruments.Common.IO.AddressSpace.PxiBar0;

            ModelCode = mSession.ModelCode;
            ModelName = mSession.ModelName;
            #region calculate the correct model string
            // Known product IDs map to an enum name; any other ID keeps the session's model name.
            Model = GetModelName(ModelCode, ModelName);
             #endregion
            Slot = mSession.SlotNumber;
            ChassisNum = (short)mSession.GetSessionAttribute(0x3FFF0206);
            BusNum = (short)mSession.GetSessionAttribute(0x3FFF0205);
            DeviceNum = (short)mSession.GetSessionAttribute(0x3FFF0201);
            VISAAddress = tVISAAddress;

            ControlRegAddr = 0x04;
            LEDRedBF = 0x04000000;
            LEDGreenBF =  0x02000000;
            LEDBlinkRegAddr = 0x260;
            LEDBlinkEnableBF = 0x00000001;
            LEDBlinkDurationBF = 0xFFFFFFFE;

            FlashCmdRegAddr = 0x14c;
            FlashLenRegAddr = 0x148;
            FlashBufferRegAddr = 0x1000;
            ErrorRegAddr = 0x458;                //ErrorRegAddr is 1112, same for all PXIe-M933x models

            //  Read if this board is busy 
            //  1 == busy      /    0 == not busy
            StatusRegAddr = 0x450;              //StatusRegAddr is 1104, same for all PXIe-M933x models
            FlashBusyBF = 0x04000000;

            ModuleHeaderOffset = 0xFE0000;
            BoardHeaderOffset = 0xFE8000;
            LicenseStoreOffset = 0xFF0000;

            // These registers are specifically for accessing the sector US-1 as if it were a separate flash device on the RF board
            
            RFFlashAddrControlRegAddr = 0x234;               
            RfFlashLockRegAddr = 0x140;
            RfFlashCmdRegAddr = 0x144;          //  RfFlashCmdRegAddr is 324, the same for all PXIe-M933x models
            RfFlashBufferRegAddr = 0x800;       //  RfFlashBufferRegAddr is 2048, the same for all PXIe-M933x models

            // The following registers and bit fields are shared for both the RF and carrier board
            RfErrorRegAddr = 0x458;            //RfErrorRegAddr is 1112, same for all PXIe-M933x models
            RfStatusRegAddr = 0x450;           //RfStatusRegAddr is 1104, same for all PXIe-M933x models
            RfFlashErrorBF = 0x00020000;      //RfFlashErrorBF is same for all PXIe-M933x models
            RfFlashBusyBF = 0x00400000;       //RfFlashBusyBF is same for all PXIe-M933x models

            RfBoardHeaderOffset = 0x7C0000;   //same for PXIe-M933x

            // Bit positions differ between Source and Receiver boards. The test uses the session's
            // ModelName rather than Model, and any other name aborts construction.
            try
            {
                if (ModelName.Contains("Source"))
                {
                    RfFpgaHardResetBF = 0x40000000;   
                    FlashErrorBF = 0x00000800;       //Source 
                    RFFlashPageSizeBF = 0x00000200;
                }
                else if (ModelName.Contains("Receiver"))
                {
                    RfFpgaHardResetBF = 0x00000100;
                    FlashErrorBF = 0x00002000;       //Receiver 
                    RFFlashPageSizeBF = 0x02000000;
                }
                else
                {
                    throw new Exception("Not a correct module");
                }
                #region module header

                // read the device ID just to validate the flash
                UInt64 devUID;
                // Runs while mAccessingRFFlash is still false, so the ID comes from the carrier flash.
                // It must come before ModuleHeader is built, because that takes devUID.
                UniqueFlashID(out devUID);

                ModuleHeader = new Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleHeaderAuthorizedAccess(devUID, WriteModuleHeader, ModelName);
            
                // Needs ModuleHeader to exist, because the bytes read are handed to its
                // ParseHeaderBytes.
                ReadModuleHeader();
                #endregion
            }
            catch
            {
                // The session was opened above, so it is released before the failure is passed on.
                mSession.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Releases the RF FPGA from hard reset. Both RF board header paths call this before their
        /// first RF flash command.
        /// </summary>
        private void StartRfFPGA()
        {
            // get the current control constant
            int ctrlReg = RegRead(ControlRegAddr);

            // start the RF FPGA if it is not running
            if ((ctrlReg & RfFpgaHardResetBF) == 0)
            {
                // Read-modify-write keeps the LED and page-size bits of the control register.
                ctrlReg |= RfFpgaHardResetBF;
                RegWrite(ControlRegAddr, ctrlReg);
                // Gives the RF FPGA 200 ms after leaving reset before the first RF register
                // access.
                System.Threading.Thread.Sleep(200);
            }
            // Set even when the FPGA was already running, so later calls skip the control register
            // read.
            mRfFPGAStarted = true;
        }

        private bool mRfFPGAStarted = false;
        #region IModularInstr Implementation
              
        internal int ModelCode { get; private set; }
        internal string ModelName { get; private set; }
        internal int Slot { get; private set; }
        internal short ChassisNum { get; private set; }
        internal short BusNum { get; private set; }
        internal short DeviceNum { get; private set; }
        internal string Model { get; private set; }
        internal string VISAAddress { get; private set; }
        private bool mEraseBeforeWrite = true;
        private bool mVerify = true;
        internal int ControlRegAddr { get; set; }
        internal int LEDBlinkRegAddr { get; set; }
        internal UInt32 LEDBlinkDurationBF { get; set; }
        internal int LEDBlinkEnableBF { get; set; }
        internal int LEDRedBF { get; set; }
        internal int LEDGreenBF { get; set; }
        internal int RFFlashPageSizeBF { get; set; }
        internal int RfFpgaHardResetBF { get; set; }

        internal int FlashCmdRegAddr { get; set; }
        internal int FlashLenRegAddr { get; set; }
        internal int FlashBufferRegAddr { get; set; }
        internal int ErrorRegAddr { get; set; }
        internal int StatusRegAddr { get; set; }
        internal int FlashErrorBF { get; set; }
        internal int FlashBusyBF { get; set; }

        internal int RFFlashAddrControlRegAddr { get; set; }
        internal int RfFlashLockRegAddr { get; set; }
        internal int RfFlashCmdRegAddr { get; set; }
        internal int RfFlashBufferRegAddr { get; set; }
        internal int RfErrorRegAddr { get; set; }
        internal int RfStatusRegAddr { get; set; }
        internal int RfFlashErrorBF { get; set; }
        internal int RfFlashBusyBF { get; set; }
        internal int ModuleHeaderOffset { get; set; }
        internal int BoardHeaderOffset { get; set; }
        internal int RfBoardHeaderOffset { get; set; }
        internal int LicenseStoreOffset { get; set; }

        internal string ModuleHeaderString { get; private set; }
        internal string CarrierBoardHeaderString { get; private set; }
        internal string RfBoardHeaderString { get; private set; }

        internal Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleHeaderAuthorizedAccess ModuleHeader { get; private set; }
        internal HeaderInfo CarrierBoardHeader { get; private set; }
        internal HeaderInfo RfBoardHeader { get; private set; }

        #endregion

        #region public members and properties
        /// <summary>
        /// Decoded 64-byte board header. Field order and widths follow mBoardHeaderFieldSize.
        /// </summary>
        internal struct HeaderInfo
        {
            internal int HardwareID;
            internal int BoardRevision;
            internal string PartNumber;
            internal string SerialNumber;
            internal string HWRevision;
            internal string OFRevision;
            internal string Name;
            internal int OptionFlags;
            internal int Extra;
        }


        #endregion
        internal Agilent.ModularInstruments.Common.IO.AddressSpace AddressSpace
        {
            get
            {
                return (Agilent.ModularInstruments.Common.IO.AddressSpace)mAddressSpace;
            }
            set
            {
                // Kept as a short because the session I/O calls take mAddressSpace directly.
                mAddressSpace = (short)value;
                InternalBAR = mSession.GetSessionAttribute(0x3FFF0221);
                mSession.GetSessionAttribute(0x3FFF0211);
                mSession.GetSessionAttribute(0x3FFF0231);
            }
        }
        internal int InternalBAR {get; set;}           //set in AddressSpace, deliberately copied for ease of use

        private short mAddressSpace;
        private bool mAccessingRFFlash = false;
        /// <summary>
        /// Largest transfer through the on-chip buffer. Longer reads and writes are split into
        /// 1024-byte pieces, each a multiple of 1024 past the first address, so 32-bit alignment is
        /// kept.
        /// </summary>
        private int BUFF_SIZE_bytes = 1024;   //used by read and write flash buffer
        /// <summary>
        /// 62 bytes of fields (2+12+12+5+1+26+2+2) plus the 2-byte checksum.
        /// </summary>
        private const int HEADER_SIZE = 64;
        
        // FlashCmdRegAddr = 0x14c
        // FlashLenRegAddr = 0x148
        // ErrorRegAddr = 0x458
        //
        // flash read
        //   1. program the register    FlashLenRegAddr 
        //     the byte address for the start of the flash read
        //   2. program the register    FlashCmdRegAddr
        //     flash_cmd_reg[31:28] = 4'b0001 (Read)
        //     flash_cmd_reg[23:0]  = Starting flash address for done for read
		//
        // flash write
        //   1. program the register    FlashLenRegAddr 
        //     number of bytes that will be written in
        //     the byte address for the start of the flash write   
        //   2. program the register    FlashCmdRegAddr
        //     flash_cmd_reg[31:28]= read (0x01), program (0x02), erase (0x03), lock (0x04), unlock (0x05)
        //     flash_cmd_reg[23:0] = Starting flash address for done for read
        //


        private int BLOCK_SIZE_bytes = 32768;
        /// <summary>
        /// Seconds per blink clock tick (5 ns); 0.5 s / 5e-9 gives 100,000,000 ticks.
        /// </summary>
        private double LEDBLINK_INCREMENT = 0.000000005;

        #endregion
                
        #region PUBLIC METHODS
        internal double LEDBlinkDuration
        {
            get { return mLedBlinkDuration;}
            set { mLedBlinkDuration = value;}
        }

        /// <summary>
        /// Read only by status 4 of SetLEDStatus, so set it before that call.
        /// </summary>
        private double mLedBlinkDuration = 0.5;                   //unit in seconds

        internal void Dispose()
        {
            mSession.Dispose();
        }
        #endregion PUBLIC METHODS

        /// <summary>
        /// Product IDs whose enum name, with '_' turned into a space, becomes Model; 0x12dd gives
        /// "M9420AR Receiver".
        /// </summary>
        private enum ModuleNameDeviceID
        {
            M943xR_Receiver = 0x12c8,
            M943xS_Source = 0x12c9,
            M9420AR_Receiver = 0x12dd,
            M9420AS_Source = 0x12de,
            M9421AR_Receiver = 0x1307,
            M9421AS_Source = 0x1308,
        }

        /// <summary>
        /// Erase polling schedule, ordered by falling threshold because PollingDelayLoop takes the
        /// first entry crossed. Starting from 100 ms sleeps, it sleeps 50 ms once past 400 ms in
        /// total, 25 ms past 575 ms and 10 ms past 700 ms.
        /// </summary>
        private DelayTime[] mWriteDelayTimes = { new DelayTime(700, 10), new DelayTime(575, 25), new DelayTime(400, 50) };
        /// <summary>
        /// Reads the length-prefixed module header from the carrier flash, at most
        /// BLOCK_SIZE_bytes. A blank or oversized length yields an empty array, which is still
        /// passed to ParseHeaderBytes.
        /// </summary>
        internal void ReadModuleHeader()
        {
            mAccessingRFFlash = false;
            byte[] readBinary = ReadFlashFileAsBinary((uint)ModuleHeaderOffset, (uint)BLOCK_SIZE_bytes);
            ModuleHeader.ParseHeaderBytes(readBinary);
        }

        /// <summary>
        /// readRfBoard selects the RF flash, starting the RF FPGA first, or else the carrier board
        /// header. Only HEADER_SIZE bytes are read.
        /// </summary>
        internal void ReadBoardHeader(bool readRfBoard = false)
        {
            mAccessingRFFlash = readRfBoard;   
  
            if (readRfBoard)
            {
                if (!mRfFPGAStarted)
                {
                    StartRfFPGA();
                }
                byte[] readBinary = ReadFlashBuffer((uint)RfBoardHeaderOffset, (uint)HEADER_SIZE);
                string boardString = "";
                RfBoardHeader = ParseBoardHeader(readBinary, out boardString);
                RfBoardHeaderString = boardString;
            }
            else
            {
                byte[] readBinary = ReadFlashBuffer((uint)BoardHeaderOffset, (uint)HEADER_SIZE);
                string boardString = "";
                CarrierBoardHeader = ParseBoardHeader(readBinary, out boardString);
                CarrierBoardHeaderString = boardString;
            }
        }

        /// <summary>
        /// Widths in bytes of the ID/revision word, part number, serial number, HW revision, option
        /// revision, name, option flags and extra, 62 in total. Changing any width moves every
        /// later field and the checksum range.
        /// </summary>
        private int[] mBoardHeaderFieldSize = { 2, 12, 12, 5, 1, 26, 2, 2 };



        /// <summary>
        /// boardHeader holds nine comma-separated fields in the order ParseBoardHeader produces.
        /// Fewer fields throw IndexOutOfRangeException, and a comma inside a field shifts the rest.
        /// WriteFlash erases the unit holding the address before writing.
        /// </summary>
        internal void WriteBoardHeader(string boardHeader, bool writeRfBoard = false)
        {
            //Hardware ID,Board Revision,Agilent Part Number,Serial Number,Hardware Revision Number,Option Revision Number,Name,Option Flags,extra
            byte[] header;
            string[] strHeader = boardHeader.Split(',');
            ArrayList headerBytes = new ArrayList();

            UInt16 hardwareId = Convert.ToUInt16(strHeader[0]);
            // Stored as the big-endian word hardwareId << 5 | revision; ID 100 with revision 3
            // gives bytes 0x0C, 0x83. Only 11 bits of the ID and 5 bits of the revision are kept.
            byte data = (byte)(hardwareId >> 3);
            headerBytes.Add(data);
            data = (byte)((Convert.ToByte(strHeader[1]) & 0x1F) | (hardwareId & 0x0007) << 5);
            headerBytes.Add(data);

            // Text fields 2-6 are ASCII, truncated or zero-padded to their width. A character
            // above 255 makes Convert.ToByte throw.
            for (int i = 2; i < 7; i++)
            {
                header = new byte[mBoardHeaderFieldSize[i - 1]];
                for (int j = 0; j < header.Length; j++)
                {
                    if (j < strHeader[i].Length)
                    {
                        data = Convert.ToByte(strHeader[i][j]);
                    }
                    else
                    {
                        data = 0;
                    }
                    headerBytes.Add(data);
                }
            }

            // Option flags and extra are 16-bit values in BitConverter byte order (little-endian
            // on x86). Values outside 0-65535 throw.
            for (int i = 7; i < 9; i++)
            {
                header = BitConverter.GetBytes(Convert.ToUInt16(strHeader[i]));
                for (int j = 0; j < header.Length; j++)
                {
                    headerBytes.Add(header[j]);
                }
            }

            //For the checksum what was calculated was
            // 2 bytes hardware ID + RevisionNumber(8bit total)
            // all the ASCII fileds in words
            // the 2 bytes we add after are arranged like the lower field (header[1]) is in the lower address, higher field (header[0]) in the upper address
            
            byte[] boardHeaderBytes = new byte[headerBytes.Count + 2];
            for (int i = 0; i < headerBytes.Count; i++)
            {
                boardHeaderBytes[i] = (byte)headerBytes[i];
            }
            UInt16 calCheckSum = 0;
            // Sums the 62 field bytes as 31 big-endian words. Storing the two's complement after
            // them makes all 32 words sum to zero modulo 65536.
            for (int i = 0; i < 0x3e; i = i + 2) //62 bytes CHEKCSUM
            {
                calCheckSum = (UInt16)(calCheckSum + ((boardHeaderBytes[i] << 8) | boardHeaderBytes[i + 1] ));
            }
            calCheckSum = (UInt16)(~calCheckSum + 1);
            header = BitConverter.GetBytes(calCheckSum);
            // On a little-endian machine header[1] is the high byte, so the checksum is stored
            // big-endian like the summed words.
            boardHeaderBytes[boardHeaderBytes.Length - 2] = header[1];
            boardHeaderBytes[boardHeaderBytes.Length - 1] = header[0];
            // Set right before WriteFlash, which relies on it for every register choice.
            mAccessingRFFlash = writeRfBoard;
            if (writeRfBoard)
            {
                if (!mRfFPGAStarted)
                {
                    StartRfFPGA();
                }
                WriteFlash(boardHeaderBytes, (uint)RfBoardHeaderOffset, false); // noLengthPrepended, the data is whole in a block
            }
            else
            {
                WriteFlash(boardHeaderBytes, (uint)BoardHeaderOffset, false); // noLengthPrepended, the data is whole in a block
            }
        }

        /// <summary>
        /// 0 off, 1 green, 2 red, 3 orange, 4 blink at LEDBlinkDuration; any other value leaves the
        /// registers untouched and returns false.
        /// </summary>
        internal bool SetLEDStatus(int status)
        {
            int regValue = RegRead(ControlRegAddr);
            int blinkRegValue = RegRead(LEDBlinkRegAddr);

            switch (status)
            {
                case 0:                            // turn off the LED
                        regValue &= ~(LEDGreenBF|LEDRedBF);
                        blinkRegValue &= ~LEDBlinkEnableBF;
                break;
                case 1:                            // green on
                    regValue = (regValue & ~LEDRedBF) | LEDGreenBF;
                    blinkRegValue &= ~LEDBlinkEnableBF;
                break;
                case 2:                            // red on
                     regValue = (regValue & ~LEDGreenBF) | LEDRedBF;
                    blinkRegValue &= ~LEDBlinkEnableBF;
               break;
                case 3:                            // orange on
                   regValue |= (LEDGreenBF | LEDRedBF);
                   blinkRegValue &= ~LEDBlinkEnableBF;
               break;
                // Leaves the color bits of the control register as they are.
                case 4:                            // green blink on default half-second
                    blinkRegValue |= LEDBlinkEnableBF;
                    // Shifted left one bit to keep bit 0 for the enable; 0.5 s gives 100,000,000,
                    // written as 200,000,001 together with the enable. Durations above about 5.37
                    // s do not fit the shifted field.
                    int blinkValue = (int)(mLedBlinkDuration / LEDBLINK_INCREMENT);                      // how many clocks the signal is on
                    blinkRegValue &= ~(int)LEDBlinkDurationBF;
                    blinkRegValue |= blinkValue << 1; 
                break;
                default:
                 return(false);                           // not a valid selection
            }
            RegWrite(ControlRegAddr, regValue);
            RegWrite(LEDBlinkRegAddr, blinkRegValue);
            return (true);
        }

        /// <summary>
        /// Read-modify-write that sets only RFFlashPageSizeBF, so the LED and RF reset bits
        /// survive. Called before every RF flash command.
        /// </summary>
        internal void WriteRFFlashPageSize(int value)
        {
            int regValue;
            regValue = RegRead(ControlRegAddr);
            regValue |= RFFlashPageSizeBF;
            RegWrite(ControlRegAddr, regValue);
        }
        #region private members and properties

        #region model utility
        /// <summary>
        /// IDs not in ModuleNameDeviceID fall back to the session name.
        /// </summary>
        private string GetModelName(int pid, string name)
        {
            if (Enum.IsDefined(typeof(ModuleNameDeviceID), pid) == true)
            {

                string fullname = Enum.ToObject(typeof(ModuleNameDeviceID), pid).ToString();
                return fullname.Replace('_', ' ');
            }
            else
            {
                return name;
            }

        }
        #endregion
        #region read flash methods
        // be careful to about mixing units. The header addresses are all words (16b). The data is output in byte widths (8b). The buffer in 32b 
        // etc. This is generally handled by passing 8b/16b widths and then internally converting to 32b widths as needed.

        private byte[] ReadFlashBuffer (uint offset, uint numBytesToRead)
        {
            //  buffer and length must be 32-bit aligned
            //  length is in bytes, starts at 0 (0 = 1, 1023 byte = 1024 byte)

            if (numBytesToRead > BUFF_SIZE_bytes)
            {
                string strError = String.Format("Max Buffer Size for flash read is {0} bytes.", BUFF_SIZE_bytes);
                throw new ArgumentOutOfRangeException(strError);
            }
            // Holds the exact count. The buffer transfer rounds up to whole 32-bit words, but only
            // this many bytes are returned.
            byte[] data8 = new byte[numBytesToRead];
            InitiateFlashBufferRead((int)offset, (int)numBytesToRead);
            PollingDelayLoop(0, 2000, "Flash Block Read Timeout", null);
            MoveInFlashBuffer(data8, (int)numBytesToRead);
            return (data8);
        }

        /// <summary>
        /// Pulls numBytes from the RF or carrier buffer window. For example, 62 bytes are moved as
        /// 16 words (64 bytes) and the last 2 are dropped.
        /// </summary>
        private void MoveInFlashBuffer(byte[] data8, int numBytes)
        {
            // there is a buffer on chip that will need to be pulled out
            // when this operation is done, the data has already been transferred
            // using 32 bit accesses (through mAddress space), if the length isnt an even 32 bits as in this case, numBytes / 4
            // there is an extra 32 in it

            int numMoveWords = BytesTo32BitWords(numBytes);
            int registerIn;
            if (mAccessingRFFlash)
                 registerIn = RfFlashBufferRegAddr;
            else
                 registerIn = FlashBufferRegAddr;
            int[] tBuffer = mSession.MoveIn32(mAddressSpace, registerIn, numMoveWords);  // go grab the data and get out 
            
            // now move it into the byte buffer
            Buffer.BlockCopy(tBuffer, 0, data8, 0, numBytes);                      //go move the data into the output buffer
        }
        /// <summary>
        /// Rounds up the same way as MoveInFlashBuffer. The tail of the last word is zero-filled,
        /// while the carrier length register gets the exact byte count.
        /// </summary>
        private void MoveOutFlashBuffer(byte[] data8, int numBytes)
        {
            // like the above but in reverse and without a result to verify

            int numMoveWords = BytesTo32BitWords(numBytes);

            int[] tBuffer = new int[numMoveWords];                              //the temp moveout buffer (32-bits)

            //convert it into 32-bit chunks
            //get the data into an int vector

            Buffer.BlockCopy(data8, 0, tBuffer, 0, numBytes);                      

            int registerOut;
            if (mAccessingRFFlash)
                registerOut = RfFlashBufferRegAddr;
            else 
                registerOut = FlashBufferRegAddr;

            mSession.MoveOut32(mAddressSpace, registerOut, numMoveWords, tBuffer);                    //the right size to handle the end zones...
        }

        /// <summary>
        /// Rounds up: 5 bytes gives 2 words, 8 gives 2, 0 gives 0.
        /// </summary>
        private int BytesTo32BitWords(int numBytes)
        {
            int numWords = numBytes >> 2;                                           //divide by 4
            if ( (numBytes % 4) != 0)                                          //add another if we're rounding up
                numWords++;
            return(numWords);
        }

        private void InitiateFlashBufferRead(int byteAddr, int numBytesToRead)
        {
            // load the byte length register
            // then write the command register
            if (mAccessingRFFlash)
            {
                WriteFlashCmdReg((int)FlashCmd.ReadDataToBuf, byteAddr);
            }
            else
            {
                // The length register holds count minus one (1024 bytes → 1023) and must be
                // written before the command register. RF reads send only the command.
                WriteFlashLenReg(numBytesToRead - 1);                                
                WriteFlashCmdReg((int)FlashCmd.ReadDataToBuf, byteAddr);
            }
        }

        #endregion


        #region semaphone handling methods

  
        /// <summary>
        /// Polls the busy and error bits of whichever flash mAccessingRFFlash selects; a set error
        /// bit, before or after the wait, throws.
        /// </summary>
        private void PollingDelayLoop(int sleepDelay_mS, int maxDelay_mS, string exceptionString, DelayTime[] sleepArrayTimes)
        {
            PollingDelayLoop("Busy", new PollStatusDelegate(GetBusy), new PollStatusDelegate(GetError), sleepDelay_mS, maxDelay_mS, exceptionString, sleepArrayTimes);
        }
        /// <summary>
        /// A sleepDelay_mS of 0 checks busy at once and returns without sleeping if the flash is
        /// idle. Otherwise it spins on wall-clock time, or switches to 1 ms sleeps when a schedule
        /// is given. A nonzero start makes the first check come after one sleep. In the sleep loop,
        /// the timeout counts requested sleep time rather than elapsed time.
        /// </summary>
        private void PollingDelayLoop(string busyName, PollStatusDelegate getBusy, PollStatusDelegate getError, int sleepDelay_mS, int maxDelay_mS, string exceptionString, DelayTime[] sleepArrayTimes)     
        {

            if (getError() == 1)
                throw new Exception("Flash Error");
            if (sleepDelay_mS == 0)                       // on the first time through, somtimes the fast running instructions make the first test of busy pass when it shouldnt
            {                                            // so do a test once, if really not busy, then just get out
                if (getBusy() == 0)
 	            {
  		            return;
	            }
                else
                {
                    // this means do a short sleep for 1 ms on the first time through
                    // it sets the rest of the commands to be run async off the flash memory circuit which is ok
                    // but this changes the behavior on the different periods of time required for the flash erase, write, etc
                    // it would make it fail on 16t for the header erase if left alone (10, 25, 50)
                    if (sleepArrayTimes != null)
                        sleepDelay_mS = 1;
                    else
                    {
                        // this version is a selective wait on the first time through the loop
                        // it will exit as soon as the first piece of data turns available
                        // if a timeout message occurs, which is a delayed timeout, a much geater time has expired
                        long startTime = HiPerfTimer.TimeStamp;
                        while (getBusy() == 1)
                        {
                            double secondsElapsed = HiPerfTimer.ElapsedTime(startTime);
                            if (secondsElapsed * 1E3 > maxDelay_mS)
                            {
                                string strError = string.Format("{0}: {1} Elapsed time: {2} sec",busyName, exceptionString, (float)secondsElapsed);
                                throw new Exception(strError);
                            }
                            System.Threading.Thread.Sleep(0);                               //we're here now, move along 
                        }
                    }
                }
            }


            int totalDelay = 0;
            do
            {
                System.Threading.Thread.Sleep(sleepDelay_mS);

                totalDelay += sleepDelay_mS;
                if (totalDelay > maxDelay_mS)
                {
                    string strException = string.Format("{0}: {1} Elapsed time: {2} sec", busyName, exceptionString, totalDelay / 1000.0);
                    throw new Exception(strException);
                }

                //if we have an array of different sleep time and timeouts, look to see if we cross those boundaries
                if (sleepArrayTimes != null)
                {
                    // The first entry whose threshold is exceeded wins, so the array must be
                    // ordered by falling totalDelay_mS.
                    foreach (DelayTime dt in sleepArrayTimes)
                    {
                        if (totalDelay > dt.totalDelay_mS)
                        {
                            sleepDelay_mS = dt.sleepDelay_ms;
                            break;
                        }
                    }
                }
            } while (getBusy() == 1);

            if (getError() == 1)
                throw new Exception("Flash Error");
        }

        private delegate int PollStatusDelegate();

        /// <summary>
        /// Returns 1 while the selected flash is busy, else 0. RF and carrier read the same status
        /// address but test different bits.
        /// </summary>
        private int GetBusy()
        {
            if(mAccessingRFFlash)
            {
                int statusRegValue = RegRead(RfStatusRegAddr);
                if ((statusRegValue & RfFlashBusyBF) != 0)
                {
                    return (1);			                       // block is still busy
                }
            }
            else
            {
                int statusRegisterValue = RegRead(StatusRegAddr);
                if ((statusRegisterValue & FlashBusyBF) != 0)
                {
                    return (1);			                       // block is still busy
                }
            }
            return (0);			                               // not busy
        }


        /// <summary>
        /// Same register address for both flashes; the error bit differs between RF and carrier and
        /// between Source and Receiver.
        /// </summary>
        private int GetError()
        {
            if (mAccessingRFFlash)
            {
                int errorRegValue = RegRead(RfErrorRegAddr);   // looking for 131072 for flash error
                if ((errorRegValue & RfFlashErrorBF) != 0)
                {
                    return (1);			                       // error detected
                }
            }
            else
            {
                int errorRegValue = RegRead(ErrorRegAddr);
                if ((errorRegValue & FlashErrorBF) != 0)         // width is different on Source and Receiver boards
                {
                    return (1);			                       // error detected
                }
            }
            return (0);			                               // no error
        }

        int mFlashLenRegValue = 0; 
        /// <summary>
        /// Caches the last value written so an unchanged length skips the bus write. Anything
        /// writing FlashLenRegAddr must go through here, or the cache no longer matches the
        /// register.
        /// </summary>
        private void WriteFlashLenReg(int lenValue)
        {
            if (mFlashLenRegValue != lenValue)                      // only write if it really changed
            {
                RegWrite(FlashLenRegAddr, lenValue);
            }
            mFlashLenRegValue = lenValue; 
        }



        /// <summary>
        /// The command goes in bits 28-30 and the address in the low bits; a read at 0xFE0000 gives
        /// 0x10FE0000. RF mode sets RF addressing and page size before every command and limits
        /// addresses to 23 bits (0x7FFFFF), which holds RfBoardHeaderOffset 0x7C0000.
        /// </summary>
        private void WriteFlashCmdReg(int cmdValue, int BAValue)
        {
            //  cmdValue, see table 3 in spec
            //  BAValue,  the byte address to start the operation at
            int regValue = 0;   
            cmdValue = cmdValue & 0x0007;  
            regValue = regValue | (cmdValue << 28);
            if (mAccessingRFFlash)
            {
                RegWrite(RFFlashAddrControlRegAddr, 1);
                WriteRFFlashPageSize(1);
                regValue = regValue | ((BAValue & 0x007fffff));      // 23-bit mask, it doesn't wipe out the lower byte but is ok                                    
                RegWrite(RfFlashCmdRegAddr, regValue);
            }
            else
            {
                regValue = regValue | ((BAValue & 0x00ffffff));      // 24-bit mask, it doesn't wipe out the lower byte but is ok                                    
                RegWrite(FlashCmdRegAddr, regValue);
            }
        }

        #region register read / write methods

        private int RegRead(int regAddr)
        {
            return mSession.In32(mAddressSpace,regAddr);
        }

        private void RegWrite(int  regAddr,int  regValue)
        {
            mSession.Out32(mAddressSpace, regAddr, regValue);
        }


        #endregion
        #endregion
        #region module header methods

            /// <summary>
            /// Inverse of the WriteBoardHeader layout. NULs are stripped from text fields, the last
            /// two fields are read little-endian, and headerBuf must hold at least 62 bytes.
            /// headerString lists fields in WriteBoardHeader's input order.
            /// </summary>
            private HeaderInfo ParseBoardHeader(byte[] headerBuf, out string headerString)
            {
                HeaderInfo header = new HeaderInfo();
                int index= 0;

                UInt16 idAndRevision = (UInt16)((headerBuf[1]) | (headerBuf[0] << 8));
                header.HardwareID = idAndRevision >> 5;                   
                header.BoardRevision = idAndRevision & 0x1F;                
                index= index + mBoardHeaderFieldSize[0];
                header.PartNumber = Encoding.ASCII.GetString(headerBuf, index, mBoardHeaderFieldSize[1]).Replace('\0'.ToString(), "");
                index= index + mBoardHeaderFieldSize[1];
                header.SerialNumber = Encoding.ASCII.GetString(headerBuf, index,mBoardHeaderFieldSize[2]).Replace('\0'.ToString(), "");
                index= index + mBoardHeaderFieldSize[2];
                header.HWRevision = Encoding.ASCII.GetString(headerBuf, index, mBoardHeaderFieldSize[3]).Replace('\0'.ToString(), "");
                index= index + mBoardHeaderFieldSize[3];
                header.OFRevision = Encoding.ASCII.GetString(headerBuf, index,mBoardHeaderFieldSize[4]).Replace('\0'.ToString(), "");
                index= index + mBoardHeaderFieldSize[4];
                header.Name = Encoding.ASCII.GetString(headerBuf, index, mBoardHeaderFieldSize[5]).Replace('\0'.ToString(), "");
                index= index + mBoardHeaderFieldSize[5];
                header.OptionFlags = BitConverter.ToInt16(headerBuf, index);
                index = index + mBoardHeaderFieldSize[6];
                header.Extra = BitConverter.ToInt16(headerBuf, index);
                index = index + mBoardHeaderFieldSize[7];

                headerString = header.HardwareID.ToString() + "," + header.BoardRevision.ToString() + "," + header.PartNumber + "," + header.SerialNumber + "," + header.HWRevision + "," +
                    header.OFRevision + "," + header.Name + "," + header.OptionFlags.ToString() + "," + header.Extra.ToString();
 
                return header;
            }

            /// <summary>
            /// Keeps bytes 32 through 127 and drops the rest, so the result may be shorter than
            /// buf.
            /// </summary>
            private string GetValidStringFromBytes(byte[] buf)
            {
                 StringBuilder sb = new StringBuilder();
                 for (int i = 0; i < buf.Length; i++)
                 {
                  if (buf[i] >= 32 && buf[i] <= 127) // 127 is a delete character
                  {
                    char c = Convert.ToChar(buf[i]);
                    sb.Append(c);
                  }
              }
              return sb.ToString();
            }


        #endregion

        #region read module flash attributes
        /// <summary>
        /// Layout is a 4-byte little-endian length followed by that many data bytes. A length of
        /// zero, or above numberOfBytes - 4, counts as blank and returns an empty array.
        /// </summary>
        private byte[] ReadFlashFileAsBinary(uint startingAddr, uint numberOfBytes)
        {
            int savedFlashLen = RegRead(FlashLenRegAddr);

            // The first 8 bytes hold the length word and the first data word.
            byte[] firstBytes = ReadFlashBuffer(startingAddr, 8);
            UInt32 bytesToRead = BitConverter.ToUInt32(firstBytes, 0);
            if((bytesToRead == 0)||(bytesToRead > numberOfBytes - 4))
            {
                WriteFlashLenReg(savedFlashLen);
                return new byte[0];
            }
            byte[] file = new byte[bytesToRead];
            Array.Copy(firstBytes, 4,file, 0, 4);

            if (bytesToRead > 4)
            {
                uint startNum = 0;
                // The rest is read in 1024-byte pieces at startingAddr + 4 + startNum; a 2500-byte
                // file takes pieces of 1024, 1024 and 452.
                while (bytesToRead > (uint)BUFF_SIZE_bytes)                          //1k blocks please
                {
                    byte[] piece = ReadFlashBuffer(startingAddr + 4 + startNum, (uint)BUFF_SIZE_bytes);
                    Array.Copy(piece, 0, file, startNum, piece.Length);
                    startNum = startNum + (uint)BUFF_SIZE_bytes;  
                    bytesToRead = bytesToRead - (uint)BUFF_SIZE_bytes;
                }
                if (bytesToRead > 0)            // do the remainder that didnt divide out nicely by 1024
                {
                    byte[] piece = ReadFlashBuffer(startingAddr + 4 + startNum, bytesToRead);
                    Array.Copy(piece, 0, file, startNum, piece.Length);
                }
            }

            return (file); 
        }

        /// <summary>
        /// IdCode travels in the command's address field. The answer is a 16-bit little-endian
        /// value in the buffer window.
        /// </summary>
        private void ReadDeviceIDInfo(int IdCode, out int data)
        {
            WriteFlashCmdReg((int)FlashCmd.ReadDeviceIDReg, IdCode);
            PollingDelayLoop(0, 1000, "Flash Device ID Read Timeout", null);

            byte[] data8 = new byte[2];
            MoveInFlashBuffer(data8, 2);                // the code moves 32-bit chunks at a time
            data = (data8[1] << 8) | (data8[0]);
            data = (data & 0x0000ffff);
        }


        /// <summary>
        /// Four 16-bit ID words at 0x102, 0x104, 0x106 and 0x108, first word highest; 0x1111,
        /// 0x2222, 0x3333, 0x4444 give 0x1111222233334444. Each word is masked to 16 bits, so the
        /// casts cannot sign-extend.
        /// </summary>
        private void UniqueFlashID(out UInt64 id)
        {
            // multiple ID codes are in the device itself

            int[] idWords = new int[4];                  //device 0 - 3

            int offset = 0x102;
            for (int i = 0; i < 4; i++)
            {
                 ReadDeviceIDInfo(offset, out idWords[i]);
                offset = offset + 2;
            }
            id = (UInt64)idWords[0] << 48;
            id |= (UInt64)idWords[1] << 32;
            id |= (UInt64)idWords[2] << 16;
            id |= (UInt64)idWords[3];
        }

        #endregion
        /// <summary>
        /// Given as a delegate to ModuleHeaderAuthorizedAccess. It always targets the carrier flash
        /// and prepends the length that ReadFlashFileAsBinary expects.
        /// </summary>
        private void WriteModuleHeader(byte[] header)
        {
            mAccessingRFFlash = false;
            WriteFlash(header, (uint) ModuleHeaderOffset, true);

        }
        #region write flash methods
        /// <summary>
        /// The RF flash is unlocked as a whole by writing 0 to its lock register, ignoring the
        /// address. The carrier unlocks the block holding addressInBlock. Times out after 100 ms,
        /// polling in 1 ms steps.
        /// </summary>
        private void UnLockBlock(int addressInBlock)
        {
            int controlDelayTime = 1;                    // 1ms
            int sleepDelay = 1;
            if (mAccessingRFFlash)
            {
                RegWrite(RfFlashLockRegAddr, 0);
                WriteFlashCmdReg((int)RfFlashCmd.SetLockRegister, 0);
            }
            else
            {
                WriteFlashCmdReg((int)FlashCmd.BlockUnLock, addressInBlock); 
            }
            PollingDelayLoop(sleepDelay, controlDelayTime * 100, "Un-Locking Block", null);
        }

        /// <summary>
        /// Mirror of UnLockBlock, writing 0xFFFF to the RF lock register.
        /// </summary>
        private void LockBlock(int addressInBlock)
        {
            int controlDelayTime = 1;                   // 1ms
            int sleepDelay = 1;

            if (mAccessingRFFlash)
            {
                RegWrite(RfFlashLockRegAddr, 0xFFFF);
                WriteFlashCmdReg((int)RfFlashCmd.SetLockRegister, 0);
            }
            else
            {
                WriteFlashCmdReg((int)FlashCmd.BlockLock, addressInBlock); 
            }

            PollingDelayLoop(sleepDelay, controlDelayTime * 100, "Un-Locking Block", null);
        }

        /// <summary>
        /// Only starts the erase; the caller polls for completion.
        /// </summary>
        private void EraseBlock(int  addressInBlock)
        {

            if (mAccessingRFFlash)
            {
                WriteFlashCmdReg((int)RfFlashCmd.EraseSectorOfData, addressInBlock);
            }
            else
            {
                WriteFlashCmdReg((int)FlashCmd.BlockErase, addressInBlock);
            }
        }

        /// <summary>
        /// As on the read path, only carrier writes program the length register (count - 1).
        /// </summary>
        private void InitiateFlashWrite(int numBytesToWrite, int startingFlashAddr)
        {

            if (mAccessingRFFlash)
            {
                WriteFlashCmdReg((int)RfFlashCmd.WritePageOfData, startingFlashAddr);
            }
            else
            {
                WriteFlashLenReg(numBytesToWrite - 1);
                WriteFlashCmdReg((int)FlashCmd.WriteDataFromBuf, startingFlashAddr);  
            }
        }




        /// <summary>
        /// Unlocks, erases, then polls on mWriteDelayTimes for up to 5 s. The first busy check
        /// comes after a 100 ms sleep.
        /// </summary>
        private void EraseFlashBlockAndWait(int flashAddressInBlock, bool bReLock)
        {
            UnLockBlock(flashAddressInBlock);
            EraseBlock(flashAddressInBlock);

            PollingDelayLoop(100, 5000, "Flash Block Erase Timeout", mWriteDelayTimes); 

            if (bReLock)
            {
                LockBlock(flashAddressInBlock);
            }
        }



        /// <summary>
        /// Erases the unit holding flashAddress first, so data plus any length prefix must fit in
        /// BLOCK_SIZE_bytes. The header offsets 0xFE0000, 0xFE8000 and 0xFF0000 are 0x8000 (32768)
        /// bytes apart.
        /// </summary>
        private void WriteFlash(byte[] data, uint flashAddress, bool addLengthBeforeBuffer)
        {
            // data buffer - must be no more than BLOCK_SIZE_bytes
            // address must be 32-bit aligned
            //

            Verify32BitAlignment(flashAddress);
            byte[] fullBuffer;                                                  // copy of the data buffer passed, the length will get prepended to this if needed
            // The prefix stores data.Length, not the padded size. A 61-byte header becomes 4 + 61
            // = 65 bytes, is padded to 66 with 0xFF, and reads back as 61.
            if(addLengthBeforeBuffer == true)
            {
                fullBuffer = new byte[4 + data.Length];
                byte[] bytes = BitConverter.GetBytes((uint)data.Length);
                bytes.CopyTo(fullBuffer, 0);
                data.CopyTo(fullBuffer, 4);
                fullBuffer = PadToEven(fullBuffer);
            }
            else
            {
                fullBuffer = new byte[data.Length];
                data.CopyTo(fullBuffer, 0);                                     // this just copies the data from the passed array into the local array
            }

            int bytesToWrite = fullBuffer.Length;

            if (bytesToWrite > BLOCK_SIZE_bytes)
            {
                string strError = String.Format("Max Block Size for flash write is {0} bytes.", BLOCK_SIZE_bytes);
                throw new ArgumentOutOfRangeException(strError);
            }
            uint startNum = 0;
            // The block is left unlocked after the erase.
            if(mEraseBeforeWrite)
                EraseFlashBlockAndWait((int) (flashAddress), false); //dont relock

            while (bytesToWrite > BUFF_SIZE_bytes)
            {  
                byte[] buff = new byte[BUFF_SIZE_bytes];
                Array.Copy(fullBuffer, startNum, buff, 0, BUFF_SIZE_bytes);

                WriteFlashBuffer(buff, flashAddress + startNum);
                startNum = (uint)(startNum + BUFF_SIZE_bytes);
                bytesToWrite = bytesToWrite - BUFF_SIZE_bytes;
            }

            if (bytesToWrite > 0)
            {  
                byte[] buff = new byte[bytesToWrite];
                Array.Copy(fullBuffer, startNum, buff, 0, bytesToWrite);

                WriteFlashBuffer(buff, flashAddress + startNum);
            }
        }
    
        /// <summary>
        /// Each piece is copied to the buffer window, programmed and polled. When mVerify is set it
        /// is also read back and compared, and a mismatch throws.
        /// </summary>
        private void WriteFlashBuffer(byte[] data, uint flashAddress)
        {
            // data buffer - max size is BUFF_SIZE_bytes
            // flash address must be 32-bit aligned
            //

            int bytesToWrite = data.Length;

            if (bytesToWrite > BUFF_SIZE_bytes)
            {
                string strError = String.Format("Max Buffer Size for flash write is {0} bytes.", BUFF_SIZE_bytes);
                throw new ArgumentOutOfRangeException(strError);
            }

            MoveOutFlashBuffer(data, bytesToWrite);   
            InitiateFlashWrite(bytesToWrite, (int)flashAddress);
 
            PollingDelayLoop(0, 2000, "Flash Block Program Timeout", null);


            if (mVerify)
            {

                byte[] checkData = ReadFlashBuffer(flashAddress, (uint)bytesToWrite);

                for (int i = 0; i < bytesToWrite; i++)
                {
                    if (checkData[i] != data[i])
                    {
                        throw new Exception("FLASH verify error");
                    }
                }
            }
        }


        private void Verify32BitAlignment(uint flashAddress)
        {
            if ((flashAddress & 0x3) != 0)
                throw new ApplicationException("starting read/write address to Flash memory must always be 32bit aligned");        
        }


        /// <summary>
        /// Appends one 0xFF byte to an odd-length buffer; an even-length buffer is returned as the
        /// same array.
        /// </summary>
        private static byte[] PadToEven(byte[] b)
        {
            if ((b.Length & 0x1) == 1)
            {
                byte[] b2 = new byte[b.Length + 1];
                Buffer.BlockCopy(b, 0, b2, 0, b.Length);
                b2[b.Length] = 0xFF;
                return b2;
            }
            return b;
        }

        #endregion

        #endregion
    }
}
