/*
 * Runs the transceiver jobs in ModuleUtility's simulated mode, where the model numbers are given
 * directly instead of being scanned from the chassis. Simulate leaves Simulated true, which the
 * ChassisTests constructor undoes, and the assembly-wide setting that turns off parallel runs
 * keeps the two classes from overlapping.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Xunit;

namespace TRxModule.Tests
{
    public class SimulatedTests
    {
        private static List<Transceiver> Simulate(params string[] modelNumbers)
        {
            ModuleUtility.Simulated = true;
            // Both statics are set before the list is requested; the model numbers keep the given
            // order.
            ModuleUtility.SimulateModelNumbers = modelNumbers.ToList();
            return ModuleUtility.GetSupportedModelList();
        }

        [Fact]
        public void SimulatedTransceiversAreListedWrittenAndCleared()
        {
            List<Transceiver> list = Simulate("M9430A", "M9421A");
            Assert.Equal(new[] { "M9430A", "M9421A" }, list.Select(t => t.ModelNumber));
            Assert.Equal(new[] { 2, 6 }, list.Select(t => t.Slot));
            Assert.Equal("MY00000005", list[0].SerialNumber);

            Transceiver transceiver = list[1];
            // Unlike on the chassis, code 0 is accepted here; an empty list is still refused.
            Assert.True(transceiver.WriteOption("MMO", 0));
            Assert.True(transceiver.WriteOptions(new List<string> { "MTS", "M05" }, 0));
            // New options follow the existing ones in write order, so only the last three are
            // checked.
            Assert.Equal(new[] { "MMO", "MTS", "M05" }, transceiver.Options.Skip(transceiver.Options.Count - 3));
            Assert.False(transceiver.WriteOptions(new List<string>(), 0));
            Assert.True(transceiver.ClearAllOptions());
            Assert.Empty(transceiver.Options);
        }

        [Fact]
        public void OptionsWrittenAfterClearHaveNoEmptyName()
        {
            Transceiver transceiver = Simulate("M9420A")[0];
            transceiver.ClearAllOptions();
            transceiver.WriteOption("B85", 0);
            // After a clear, a write must give exactly the new names, with no empty entry left
            // over from the cleared list.
            Assert.Equal(new[] { "B85" }, transceiver.Options);
            transceiver.ClearAllOptions();
            transceiver.WriteOptions(new List<string> { "M02", "M05" }, 0);
            Assert.Equal(new[] { "M02", "M05" }, transceiver.Options);
        }
    }
}
