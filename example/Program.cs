// The host's part of the example: the stand-in application, bootstrapper and services, the device at the configured
// address, the plug-in's instrument connected, one short run recorded, saved, loaded back and its parameters printed.
using System;
using System.Linq;

namespace CalroVex.Mercury.Example
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            bool offline = args.Contains("--offline");
            // Any "--offline" argument selects offline mode, and the first argument not starting
            // with "--" names the data folder; without one, a "mercury-example" folder under the
            // temp path is used.
            string folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mercury-example");

            var host = ExampleHost.Create(folder, offline);
            bool connected = host.Instrument.Connect();
            // Connect is still called when offline, but its result is ignored and only the model
            // and type name are printed before exiting with 0.
            if (offline)
            {
                Console.WriteLine("Offline: " + host.Instrument.Model + " (" + host.Instrument.InstrumentTypeName + ")");
                return 0;
            }
            // A failed online connection exits with code 1.
            if (!connected)
            {
                Console.Error.WriteLine("Connect to " + host.Access.dotIP + " failed");
                return 1;
            }
            Console.WriteLine("Connected to " + host.Instrument.Name + ", serial " + host.Instrument.SerialNumber);
            var camera = host.Instrument.ImageControlPanel;

            string file = host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            Console.WriteLine("Saved " + file);

            // The path returned by RecordRun is the file read back here.
            var loaded = host.LoadResults(file);
            Console.WriteLine("Loaded " + loaded.Count + " zones, " + loaded.Records.Count + " records");
            foreach (var row in loaded.GetListOfParameters(loaded.Doc))
            {
                Console.WriteLine(string.Join(" | ", row));
            }
            // CloseConnection is reached only on the full online path; both early returns above
            // skip it.
            host.Instrument.CloseConnection();
            return 0;
        }
    }
}
