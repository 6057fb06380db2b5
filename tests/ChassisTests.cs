/*
 * Tests the module jobs against the in-memory chassis described below, whose registers and flash
 * last for the whole process. Because that state is shared, tests run one at a time, and tests
 * that change it (the error register, disabled devices) put it back before they finish. Each test
 * gets a fresh scan through Find or a GetSupportedModelList call with true. The constructor clears
 * the simulation flag that SimulatedTests leaves set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Agilent.ModularInstruments.TRxModule.ModuleUtility.Device;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Agilent.Sa.SystemBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TRxModule.Tests
{
    /// <summary>
    /// The jobs on the chassis of the stand-in driver (stubs/chassis.txt): M9420A source and receiver in
    /// slots 2 and 5, M9430A in slots 7 and 10, and an M9421A source in slot 13 with no partner.
    /// </summary>
    public class ChassisTests
    {
        public ChassisTests()
        {
            // xUnit makes a new instance for every test, so this runs before each one;
            // ModuleUtility is static and SimulatedTests leaves Simulated true.
            ModuleUtility.Simulated = false;
        }

        internal static string Slot(int slot)
        {
            // Builds the VISA address of a slot in chassis 1, e.g. Slot(13) gives
            // PXI0::CHASSIS1::SLOT13::FUNC0::INSTR, the form the chassis reads its chassis and
            // slot numbers from.
            return string.Format("PXI0::CHASSIS1::SLOT{0}::FUNC0::INSTR", slot);
        }

        private static Transceiver Find(string modelNumber)
        {
            List<Transceiver> list;
            ModuleUtility.GetSupportedModelList(out list, true);
            // Single throws unless exactly one transceiver has the model number, so a disabled or
            // doubled module fails the calling test here.
            return list.Single(t => t.ModelNumber == modelNumber);
        }

        [Fact]
        public void FindsAndPairsTheChassisModules()
        {
            List<Transceiver> list;
            // The status is -1 because of the lone M9421A in slot 13, yet the list still holds
            // both paired transceivers.
            Assert.Equal(-1, ModuleUtility.GetSupportedModelList(out list, true));
            Assert.Equal(new[] { "M9420A", "M9430A" }, list.Select(t => t.ModelNumber));
            Transceiver first = list[0];
            Assert.Equal(Slot(2), first.PXIAddress);
            Assert.Equal(1, first.ChassisNum);
            Assert.Equal(2, first.Slot);
            Assert.Equal(5, first.ReceiverModule.Slot);
            Assert.Equal("MY00000005", first.SerialNumber);

            // The cached list comes back with the unpaired status.
            List<Transceiver> cached;
            Assert.Equal(-1, ModuleUtility.GetSupportedModelList(out cached));
            Assert.Equal(list, cached);

            // GetPXIAddress still finds the unpaired source, and gives an empty string rather than
            // null for a model with no module.
            Assert.Equal(Slot(13), ModuleUtility.GetPXIAddress("M9421A"));
            Assert.Equal("", ModuleUtility.GetPXIAddress("M9999A"));

            Transceiver created = ModuleUtility.CreateTransceiver(1, 7);
            Assert.Equal("M9430A", created.ModelNumber);
            Assert.Equal(10, created.ReceiverModule.Slot);
            // An unpaired source can still be created by chassis and slot; it just has no
            // ReceiverModule.
            Transceiver unpaired = ModuleUtility.CreateTransceiver(1, 13);
            Assert.Equal(13, unpaired.Slot);
            Assert.Null(unpaired.ReceiverModule);
        }

        [Fact]
        public void ReadsIdentityAndOptionsFromTheModuleHeader()
        {
            SubModule blank = new SubModule(Slot(2));
            Assert.Equal("M9420A Source", blank.ModuleName);
            Assert.Equal("MY00000002", blank.TransceiverSerialNumber);
            Assert.Equal("", blank.AssetNumber);
            Assert.Equal("B40", blank.OptionSummary);
            Assert.Equal(2, blank.BusNum);

            ModuleFlashAccess flash = new ModuleFlashAccess(Slot(13));
            // The empty name between the commas is dropped by AddOptionList's split, so only B85
            // and M02 are staged on top of the base option.
            flash.ModuleHeader.AddOptionList("B85,,M02");
            flash.ModuleHeader.PendingAssetNumber = "CN4321";
            // Nothing reaches the flash until this call; the new SubModule below then reads the
            // header back from the same in-memory flash.
            flash.ModuleHeader.AuthorizedWrite();

            SubModule written = new SubModule(Slot(13));
            Assert.Equal("CN4321", written.AssetNumber);
            Assert.Equal("B40,B85,M02", written.OptionSummary);
            Assert.Equal(new[] { "B40", "B85", "M02" }, written.TransceiverOptionList);
            Assert.Equal("MY00000013", written.TransceiverSerialNumber);

            // WriteAssetNumber writes through to flash: a fresh SubModule sees the new number.
            Assert.True(written.WriteAssetNumber("CN9999"));
            Assert.Equal("CN9999", new SubModule(Slot(13)).AssetNumber);

            // The source's flash error bit in the error register.
            VisaSession session = new VisaSession();
            session.Open(Slot(13), 5000, false, false);
            session.Out32((short)Agilent.ModularInstruments.Common.IO.AddressSpace.PxiBar0, 0x458, 0x800);
            // Record.Exception catches the failure, so the register is cleared before the
            // assertion runs and a failed assert can't leave the error bit set for later tests.
            Exception error = Record.Exception(() => new SubModule(Slot(13)));
            session.Out32((short)Agilent.ModularInstruments.Common.IO.AddressSpace.PxiBar0, 0x458, 0);
            Assert.Equal("Flash Error", error?.Message);
        }

        [Fact]
        public void OptionWritesNeedAValidAuthorizationCode()
        {
            Transceiver transceiver = Find("M9420A");
            Assert.NotEqual(0u, transceiver.ChallengeCode);

            // Code 0 is not a valid authorization on the chassis, so both writes fail; an empty
            // list fails as well.
            Assert.False(transceiver.WriteOption("B85", 0));
            Assert.False(transceiver.WriteOptions(new List<string> { "B85" }, 0));
            Assert.False(transceiver.WriteOptions(new List<string>(), 0));
            Assert.False(SecureEncryption.Instance.ValidateAuthorizationCode("never challenged", 0, "GeneralUse"));
            // A fresh scan shows the failed writes changed nothing: only the base option B40
            // remains.
            Assert.Equal(new[] { "B40" }, Find("M9420A").Options);
        }

        [Fact]
        public void ClearAllOptionsIsReadBackAfterAFreshScan()
        {
            // Slot 10 holds the M9430A receiver; options written to its header show up on the
            // paired transceiver, in an order other than the one written.
            ModuleFlashAccess flash = new ModuleFlashAccess(Slot(10));
            flash.ModuleHeader.AddOptionList("506,504");
            flash.ModuleHeader.AuthorizedWrite();
            Assert.Equal(new[] { "504", "506", "B40" }, Find("M9430A").Options);
            // Each Find is a fresh scan, so the empty list below is read back from flash, not from
            // this object.
            Assert.True(Find("M9430A").ClearAllOptions());
            Transceiver cleared = Find("M9430A");
            Assert.Empty(cleared.Options);
            // Clearing options that are already empty still reports success.
            Assert.True(cleared.ClearAllOptions());
        }

        [Fact]
        public void SetLEDStatusTakesTheStatusesZeroToFour()
        {
            Transceiver transceiver = Find("M9420A");
            for (int status = 0; status <= 4; status++)
            {
                // Every status from 0 to 4 is accepted; 5 and -1, just outside that range, return
                // false rather than throw.
                Assert.True(transceiver.SetLEDStatus(status));
            }
            Assert.False(transceiver.SetLEDStatus(5));
            Assert.False(transceiver.SetLEDStatus(-1));
        }

        [Fact]
        public void SetLEDStatusSetsExactlyItsOwnColour()
        {
            Transceiver transceiver = Find("M9430A");
            VisaSession session = new VisaSession();
            session.Open(Slot(7), 5000, false, false);
            // This second session on slot 7 reaches the same module object, since the chassis
            // keeps one per address, so it sees the transceiver's register writes.
            Func<int> colour = () => session.In32((short)Agilent.ModularInstruments.Common.IO.AddressSpace.PxiBar0, 0x04) & 0x06000000;

            transceiver.SetLEDStatus(1);
            // Status 2 right after status 1 must clear status 1's bit, leaving only 0x04000000;
            // status 3 sets both bits.
            transceiver.SetLEDStatus(2);
            Assert.Equal(0x04000000, colour());
            transceiver.SetLEDStatus(1);
            Assert.Equal(0x02000000, colour());
            transceiver.SetLEDStatus(3);
            Assert.Equal(0x06000000, colour());
        }

        [Fact]
        public void EmptyOrMissingVisaAddressesAreRefused()
        {
            Exception e = Assert.Throws<Exception>(() => new ModuleFlashAccess(""));
            Assert.Equal("Empty VISA Address", e.Message);
            // No module sits in slot 3, so opening it fails.
            Assert.Throws<TargetInvocationException>(() => new VisaSession().Open(Slot(3), 5000, false));
        }

        [Fact]
        public void DeviceManagementDisablesAndEnablesAModule()
        {
            List<Transceiver> list;
            DeviceManagement device = new DeviceManagement(Slot(5));
            Assert.Equal("M9420A Receiver", device.ModuleName);
            // BusNumber equals the slot, since each slot is its own bus in the chassis model.
            Assert.Equal(5, device.BusNumber);

            // Disabling the receiver in slot 5 drops the whole M9420A from a fresh scan, and the
            // module can no longer be opened.
            Assert.True(device.DisableDevice());
            ModuleUtility.GetSupportedModelList(out list, true);
            Assert.Equal(new[] { "M9430A" }, list.Select(t => t.ModelNumber));
            Assert.Throws<Exception>(() => new DeviceManagement(Slot(5)));
            // Re-enabling matters: the chassis state outlives this test, and later tests expect
            // both transceivers.
            Assert.True(device.EnableDevice());
            ModuleUtility.GetSupportedModelList(out list, true);
            Assert.Equal(2, list.Count);

            // DisableDeviceByName takes a module name, not an address; disabling the M9430A source
            // drops the M9430A from the scan until it is enabled again.
            Assert.True(DeviceManagement.DisableDeviceByName("M9430A Source"));
            ModuleUtility.GetSupportedModelList(out list, true);
            Assert.Equal(new[] { "M9420A" }, list.Select(t => t.ModelNumber));
            Assert.True(DeviceManagement.EnableDeviceByName("M9430A Source"));
            ModuleUtility.GetSupportedModelList(out list, true);
            Assert.Equal(2, list.Count);
        }
    }
}
