// The host's part of the example: what the application does around the plug-in. It sets up the stand-in
// application, bootstrapper and services, the device at the configured address and the plug-in's instrument, and it
// drives a run through the execution service as the application does.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using CalroVex.AppCommonBootstrapper;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.General;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.ThermalCommon;
using CalroVex.Utils;

namespace CalroVex.Mercury.Example
{
    /// <summary>
    /// Holds everything Create sets up for one session. Create also replaces process-wide state:
    /// MainApp.App, RequestCenter.Manager and the segment factory singleton. Only the host made
    /// last is the one that MainApp.App and FinishRun's WaitForUI refer to.
    /// </summary>
    public sealed class ExampleHost
    {
        /// <summary>
        /// The device is built with this type, and the two signals are registered under it.
        /// ExampleResultsFile looks signals up under Dsc, so that lookup finds them only while this
        /// stays Dsc.
        /// </summary>
        public const MercuryInstrumentTypes DeviceType = MercuryInstrumentTypes.Dsc;

        public string Folder { get; private set; }
        public SimulatedMercuryInstrument Device { get; private set; }
        public Bootstrapper Bootstrapper { get; private set; }
        public UIHandler UI { get; private set; }
        public INST_ACCESS Access { get; private set; }
        public ExampleInstrument Instrument { get; private set; }

        /// <summary>
        /// These casts read the bootstrapper's services, so they work only after Create has run the
        /// bootstrapper. They throw InvalidCastException if a service is of another class.
        /// </summary>
        public CalroVex.MercuryCommonExecutionService.ExecutionService Execution => (CalroVex.MercuryCommonExecutionService.ExecutionService)Bootstrapper.ExecutionService;
        public TestService Tests => (TestService)Bootstrapper.TestService;
        public ApplicationService Application => (ApplicationService)Bootstrapper.ApplicationService;

        /// <summary>
        /// Reads the appSettings key and falls back to loopback when the key is absent. An address
        /// passed to Create changes only the access record; a new device is always made at this
        /// configured address.
        /// </summary>
        public static string ConfiguredAddress => ConfigurationManager.AppSettings["InstrumentAddress"] ?? "127.0.0.1";

        // device: the instrument that is already there (a previous session's), else a new one at the configured address.
        public static ExampleHost Create(string folder, bool offline = false, string address = null, SimulatedMercuryInstrument device = null)
        {
            // Folder is set before anything else so that the paths below can be built from it.
            var host = new ExampleHost { Folder = folder };
            Directory.CreateDirectory(folder);
            var app = new MainApplication();
            app.Prefs.DataRoot = Path.Combine(folder, "AppData");
            // The new application becomes the global one before any service or document is made. A
            // request center from a previous host is replaced too.
            MainApp.App = app;
            RequestCenter.RequestCenter.Manager = new RequestCenter.RequestCenter();

            // A device passed in keeps the state of a previous session; otherwise NewDevice makes
            // one.
            host.Device = device ?? NewDevice();
            InstrumentItemSegmentFactorySingleton.SegmentFactory = new MercuryInstrumentItemSegmentFactory();

            host.Bootstrapper = new Bootstrapper(host.Device);
            host.Bootstrapper.Run();

            var signals = (SignalsService)host.Bootstrapper.SignalsService;
            // Signal ids are those the simulated device puts in its records.
            // ExampleInstrument.AllKnownSignals and CalibrationProcedure list the same two.
            signals.Add(DeviceType, SimulatedMercuryInstrument.TimeSignal,
                new MercuryVariable(new Variable(VariableConstants.ExperimentTimeSeconds, "Time", "s", "Mercury"), "Time"));
            signals.Add(DeviceType, SimulatedMercuryInstrument.TemperatureSignal,
                new MercuryVariable(new Variable(VariableConstants.Temperature, "Temperature", "°C", "Mercury"), "Temperature"));

            ((CalroVex.AliasService.Classes.AliasTable)CalroVex.AliasService.Classes.Factory.Resolve<CalroVex.AliasService.Interfaces.IAliasService>()).AddSystem("mercury");

            host.UI = new UIHandler();
            // The UI handler's factory is an AppViewFactory. CreateViewSettings gives null for any
            // view type not registered here.
            var views = (AppViewFactory)host.UI.AppViewFactory;
            views.Register(AppViewType.AppViewMercuryExperiment, () => new MercuryExperimentsViewSettings());
            views.Register(AppViewType.AppViewMercuryCalibration, () => new MercuryCalibrationViewSettings());

            host.Access = new INST_ACCESS { dotIP = address ?? ConfiguredAddress, type = "MercuryDSC", name = "Example DSC", offline = offline };
            host.Instrument = new ExampleInstrument(host.UI, host.Access, host.Device);
            // The user level is copied once; a later change to app.UserLevel is not carried over
            // by this code.
            host.Instrument.UserLevel = app.UserLevel;
            app.Instrument = host.Instrument;

            var service = host.Application;
            // With folder C:\run this is C:\run\AppData\AllUsers\ followed by the instrument type
            // name, because GetApplicationDataPath joins DataRoot, the scope's enum name and the
            // subfolder.
            service.AllUsersInstrumentPath = app.Prefs.GetApplicationDataPath(ApplicationDataScope.AllUsers, host.Instrument.InstrumentTypeName);
            // The trailing separator is added explicitly; Path.Combine alone does not end with
            // one.
            service.FirmwareLogPath = Path.Combine(folder, "FirmwareLogs") + Path.DirectorySeparatorChar;
            ((CalroVex.MercuryCommonCalibrationService.CalibrationService)host.Bootstrapper.CalibrationService).CalibrationSetFolder = Path.Combine(service.AllUsersInstrumentPath, "CalibrationSets");
            service.DefaultSavePath = folder;
            service.Guardian = app.Guardian;

            // The application opens each new results file in a document, and reads results files back into documents.
            host.Instrument.NewResults += (sender, args) => new ResultsDoc(host.Instrument.Results, host.Instrument) { IsExperimentDoc = true };
            // A missing file gives null, so LoadFileSynchronous adds nothing. A file that is not a
            // results file makes ReadResults throw, and the exception passes to the caller.
            app.FileLoader = (type, file) => File.Exists(file) ? new ResultsDoc(host.ReadResults(file), host.Instrument) : null;
            return host;
        }

        // The device with its firmware logs (one per log file the Cortex keeps).
        private static SimulatedMercuryInstrument NewDevice()
        {
            var device = new SimulatedMercuryInstrument(ConfiguredAddress, "DSC250-0001", DeviceType, MercuryInstrumentModels.DSC250)
            {
                MaxPanNumber = 50,
                InstrumentProtocolVersion = 103,
                CommonIDDVersion = 7,
            };
            device.Cortex.Name = "Example DSC";
            device.Cortex.CurrentTemperature = 40;
            // Every MercuryKnownFileType member whose name ends in "Log" gets one stored UTF-8
            // file. Its text is the member's name, " of ", the serial number and a newline.
            foreach (MercuryKnownFileType log in Enum.GetValues(typeof(MercuryKnownFileType)))
            {
                if (log.ToString().EndsWith("Log"))
                    device.Cortex.StoreFile(log, System.Text.Encoding.UTF8.GetBytes(log + " of " + device.SerialNumber + Environment.NewLine));
            }
            return device;
        }

        // A ramp to 100 °C and a ramp through the indium melt, recording time and temperature.
        public static MercuryProcedure CalibrationProcedure()
        {
            var procedure = new MercuryProcedure { TemplateType = MercuryProcedureType.TempCalKCell, Name = "Temperature and cell constant" };
            procedure.AddSegment(new MercuryRampSegment(20, 100));
            procedure.AddSegment(new MercuryRampSegment(10, 180));
            // Only time and temperature are recorded: the two ids registered in Create.
            procedure.SignalSection.AddRange(new[] { SimulatedMercuryInstrument.TimeSignal, SimulatedMercuryInstrument.TemperatureSignal });
            return procedure;
        }

        public ITest CreateTest(MercuryProcedure procedure, string sampleName, string fileName)
        {
            // The test is created by the test service, then filled from the procedure and the
            // device before it is added.
            ITest test = Tests.CreateNew(null);
            test.FromInstrument(procedure, Device);
            test.TestType = procedure.TemplateType;
            test.ProcedureName = procedure.Name;
            test.SampleName = sampleName;
            // Takes the first default standard. List indexing throws ArgumentOutOfRangeException
            // if the defaults are empty.
            test.Standard = MercuryTemperatureKCellStandard.DefaultStandards[0];
            // With Folder C:\run and fileName "Indium", the run is saved as C:\run\Indium.tri.
            // RecordRun returns this path.
            test.AbsoluteFilePath = Path.Combine(Folder, fileName + ".tri");
            Tests.Add(test);
            // The test is added before it becomes current, so the current test is always one the
            // service holds.
            Tests.Current = test;
            return test;
        }

        // Runs the procedure as the application does: the test starts, the preamble goes to the instrument, the
        // instrument's records come in, and the final results close the run. Returns the saved file.
        // setUp: what the user sets on the test before starting it (standard, criteria, ...).
        public string RecordRun(MercuryProcedure procedure, string sampleName, string fileName, Action<ITest> setUp = null)
        {
            ITest test = CreateTest(procedure, sampleName, fileName);
            setUp?.Invoke(test);
            Execution.RaiseAboutToStartTest(test);
            Execution.RaiseProcedureStart(procedure, false);
            var preamble = (MercuryProcedurePreamble)Instrument.ProcedurePreambleFromTest(test);
            // The preamble is serialised in the device's own protocol version. The device answers
            // with its records for the whole run at once.
            var records = Device.Cortex.RunProcedure(procedure, PreambleBytes(preamble));
            foreach (var record in records)
            {
                // Records are raised one at a time in the order the device produced them, as they
                // would arrive during a live run.
                Execution.RaiseNewRecord(record);
            }
            FinishRun();
            return test.AbsoluteFilePath;
        }

        // The run ends as the application ends it: the final results come with the instrument's status.
        public void FinishRun()
        {
            // No final record is passed, only the status built from the device.
            Execution.RaiseFinalResults(null, CurrentStatus());
            ((MainApplication)MainApp.App).WaitForUI();
        }

        public MercuryProcedureStatus CurrentStatus()
        {
            // A device with no run or end status reports Idle and InProgress.
            return new MercuryProcedureStatus { ProcedureRunStatus = Device.Cortex.ProcedureRunStatus ?? MercuryProcedureRunStatus.Idle, ProcedureEndStatus = Device.Cortex.ProcedureEndStatus ?? MercuryProcedureEndStatus.InProgress };
        }

        public byte[] PreambleBytes(MercuryProcedurePreamble preamble)
        {
            var stream = new MemoryStream();
            // Uses the device's protocol version, the same one TriosInstrumentProtocolVersion
            // reports.
            preamble.WriteToBinary(new BinaryWriter(stream), Device.InstrumentProtocolVersion);
            return stream.ToArray();
        }

        public ExampleResultsFile ReadResults(string file)
        {
            var results = new ExampleResultsFile();
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                // FastRead returning false means the data is not a results file. The using block
                // closes the file on both paths.
                if (!results.FastRead(reader, new FastSerializationLog(), null))
                {
                    throw new InvalidDataException("Not a results file: " + file);
                }
            }
            return results;
        }

        public ExampleResultsFile LoadResults(string file)
        {
            var results = ReadResults(file);
            // The document is not added to the DocumentManager, unlike LoadFileSynchronous. Its
            // constructor still attaches it to the results as Doc.
            new ResultsDoc(results, Instrument);
            return results;
        }
    }
}
