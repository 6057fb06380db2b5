// Lists the transceivers and, given an option name and an authorization code, writes that option to the
// first one. Usage: Example [--simulated] [option authorizationCode]
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;

class Program
{
    static void Main(string[] args)
    {
        // The flag may appear anywhere among the arguments; it is set before the scan below, and
        // every other argument keeps its order for the write.
        ModuleUtility.Simulated = args.Contains("--simulated");
        string[] write = args.Where(arg => arg != "--simulated").ToArray();

        List<Transceiver> transceivers;
        // The status is printed but not checked, so the listing runs even when the scan reports a
        // problem.
        int status = ModuleUtility.GetSupportedModelList(out transceivers);
        Console.WriteLine("GetSupportedModelList status: {0}", status);
        foreach (Transceiver transceiver in transceivers)
        {
            Console.WriteLine("{0}  serial {1}  asset '{2}'  chassis {3} slot {4}  {5}", transceiver.ModelNumber,
                transceiver.SerialNumber, transceiver.AssetNumber, transceiver.ChassisNum, transceiver.Slot, transceiver.PXIAddress);
            Console.WriteLine("    options: {0}", string.Join(",", transceiver.Options));
            Console.WriteLine("    challenge code: {0}", transceiver.ChallengeCode);
        }

        // Anything but exactly two remaining arguments, or an empty transceiver list, only lists
        // and writes nothing.
        if (write.Length == 2 && transceivers.Count > 0)
        {
            // uint.Parse throws on a code that is not a whole number from 0 to 4294967295, which
            // ends the program before any write.
            bool written = transceivers[0].WriteOption(write[0], uint.Parse(write[1]));
            Console.WriteLine("WriteOption {0} on {1}: {2}", write[0], transceivers[0].ModelNumber, written);
        }
    }
}
