/*
 * Connects to an instrument at the address in the first argument, or at loopback when none is
 * given, and waits up to about five seconds for it to report Ready. It prints the status, firmware
 * and hardware versions, and goes on only when Ready. It then downloads the Headspace method with
 * three parameters and the script read from Headspace.xml, starts vials 1 to 3 and polls RunFinish
 * until it answers true. The exit code is 0 only when that run ends with an empty error, and the
 * manager is disconnected and shut down before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Instrument;

namespace Brimerel.TriPlusII.Example
{
    /// <summary>
    /// Does the host's part: links to the instrument, reads its status, runs three vials with
    /// the Headspace method beside this program and prints what RunFinish answered.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            TriPlusIIInstrumentManager manager = new TriPlusIIInstrumentManager();
            manager.Startup();
            manager.Connect(address, manager.RouterPort);
            manager.Initialize();

            VirInstStatus status = manager.GetStatus();
            // At most 50 reads 100 ms apart, so about 5 s; status keeps the last value read, which
            // decides the branch below.
            for (int i = 0; (i < 50) && (status != VirInstStatus.Ready); i++)
            {
                Thread.Sleep(100);
                status = manager.GetStatus();
            }

            TriPlusIIVirInstData data = manager.TriPlusIIVirInstData;
            Console.WriteLine("Status: " + status + " - " + data.StatusMessage);
            Console.WriteLine("Firmware: " + data.Version.FWVersion + ", hardware: " + data.Version.HWVersion);

            int exitCode = 1;
            if (status == VirInstStatus.Ready)
            {
                Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
                // A reference-type parameter carries the module's address text as its Value, here
                // that of the first syringe the manager lists.
                parameters["syringe"] = new DataValue { Value = manager.GetModules().Syringes[0].Address, IsReferenceType = true };
                parameters["incubationTime"] = new DataValue { Value = 5.0, Unit = "min" };
                parameters["sampleVolume"] = new DataValue { Value = 1.0, Unit = "mL" };
                string script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Headspace.xml"));

                // The && means the run is started only after the method download returned true.
                if (manager.DownloadMethod("Headspace", parameters, script) && manager.StartRunWithVials(1, 3, 1))
                {
                    Console.WriteLine("Running vials 1 to 3");
                    string error = "";
                    SampleResultInfo[] results = null;
                    do
                    {
                        Thread.Sleep(100);
                        // The status read here is discarded; only RunFinish decides when the loop
                        // ends.
                        manager.GetStatus();
                    }
                    while (manager.RunFinish(ref error, ref results) == false);

                    Console.WriteLine("RunFinish: error = \"" + error + "\", results = " + results.Length + ", status = " + manager.GetStatus());
                    // Every other path leaves exitCode at 1: not Ready, a failed download or
                    // start, or a non-empty error.
                    exitCode = string.IsNullOrEmpty(error) ? 0 : 1;
                }
            }

            manager.Disconnect();
            manager.Shutdown();
            return exitCode;
        }
    }
}
