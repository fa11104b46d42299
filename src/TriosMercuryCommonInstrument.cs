/*
 * Serves as the abstract shared base for Mercury instruments in the application. The constructor
 * links the UI handler back to this instance, creates the run proxy, hooks AppDomain-wide
 * exception logging and registers with the request center for pause and resume commands. Service
 * properties resolve through the bootstrapper on each access. Tray configuration is stored as an
 * Int32 pan count followed by each pan's FastWrite data, held on the instrument or in a local
 * file. The test-service hooks build a preamble from a test, show the initial-temperature prompt,
 * and decide whether a sequence may continue by checking the run file location and a pending pause
 * flag that HandleRequest or RequestPauseSequence sets and ContinueSequence clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;

using CalroVex;
using CalroVex.AppCommonContainer;
using CalroVex.CommonComponents.Analysis;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.BarCodeReader.Dispatcher;
using CalroVex.General;
using CalroVex.General.DataStructures;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.Interrupt;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.CalibrationProceduresBase;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonHistoryService;
using CalroVex.MercuryCommonSchedulingService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.MercuryDeviceSupport.Commands;
using CalroVex.PrismUtility;
using CalroVex.PublicInterfaces.Utils;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.CommonComponents.General;
using CalroVex.Utils;
using CalroVex.VideoCapture;
using System.Threading;
using RequestCenter;
using CalroVex.General.Interfaces;
using CalroVex.MercuryCommonTestService.Calibrations;
using CalroVex.MercuryRawData;
using CalroVex.MercuryCommonCalibrationService.Summaries;
using CalroVex.MercuryResults;
using System.Runtime.CompilerServices;
using CalroVex.MercuryCommonTestService.Procedures;
using CalroVex.Mercury.ThermalPans;
using CalroVex.Mercury.General.AutoCalClasses;
using CalroVex.CommonComponents.General.Regression;
using CalroVex.MercuryCommonUnitsService.Converters;
using CalroVex.CommonComponents.Analysis.MTSegmentKineticsAnalysis;
using CalroVex.MercuryCommonCalibrationService.Dialogs;
using CalroVex.Excess;
using CalroVex.CommonComponents.Analysis.MTTGAStandardAnalysis;
using CalroVex.MercuryCommonUnitsService.VariableHelpers;
using CalroVex.CommonComponents.Variables;
using System.ComponentModel;
using CalroVex.Mercury.General.Views.ReportGeneratorComponents;
using CalroVex.CommonComponents.Analysis.TTATimeModulatedStandardAnalysis;
using CalroVex.MercuryCommonApplicationService.DropdownSelections;
using CalroVex.Mercury.General.DropdownSelections;
using CalroVex.CommonComponents.Analysis.MTTemperatureModulatedStandardAnalysis;
using CalroVex.MercuryCommonCalibrationService.Dialogs.HeatCapacity;
using System.Xml.Serialization;
using CalroVex.MercuryCommonTestService.XMLModel;
using CalroVex.Mercury.General.Converters;
using CalroVex.ThermalResources.Properties;
using CalroVex.Mercury.General.Test;
using CalroVex.UIComponents.Theming;
using CalroVex.CommonComponents.Analysis.MTUniversalAnalysis;
using CalroVex.CommonComponents.Analysis.MTEventsAnalysis;

namespace CalroVex.Mercury.General
{
    #region class TriosMercuryCommonInstrument
    public abstract partial class TriosMercuryCommonInstrument : AppCommonInstrument, INavigationProvider, IInstrumentDocumentSupport,
        IExecutionServiceErrorDelegate, IExecutionServiceInstrumentDelegate, ITestServiceTriosPluginDelegate, IApplicationServiceTriosPluginDelegate, IService,
        INotifyPropertyChanged, IDisposable, ICmdConsumer, ICalibrationSummaryManagement, IVeryFastSerializableObjectFactory, ISupportsInstrumentCalibration,
        IInstrumentDataSupport, IFileTokens, ICalibrationServiceTriosPluginDelegate, IInstrumentActivity, IInstrumentAutomation, IInstrControlProxy, IRequestHandler, ISupportEndOfResultFileAction, IImageProvider
    {
        #region Fields and Members

        /// <summary>
        /// Receives the first-chance exception traces and the tray pan-count mismatch message.
        /// </summary>
        protected MercuryLogger _logger = new MercuryLogger();
        protected bool _initialFileSave = true;

        /// <summary>
        /// The capture control and panel are created together the first time ImageControlPanel is
        /// read; CaptureImage depends on that having already happened.
        /// </summary>
        protected VideoCaptureControlEx _videoCaptureControlEx;
        protected CameraPanel _cameraForm;


        protected IMercuryInstrument _theMercuryInstrument;
        protected ISignalsService _theSignalsService;
        protected ResultsFileMercury _resultsFile;
        protected IAutoCalInterface _autoCal;

        private object _resultsFileEventLock = new object();
        /// <summary>
        /// Kept in a field so the exact delegate subscribed in the constructor stays reachable,
        /// since removing an event handler requires the same delegate instance.
        /// </summary>
        protected EventHandler<FirstChanceExceptionEventArgs> _firstChanceExceptionHandler;
        private Action<InstrumentConnectionState> _connectionStateChangedHandler;
        protected Dictionary<ResultsZone, uint> _zoneToUniqueTag = new Dictionary<ResultsZone, uint>();
        protected bool disposed = false;

        private MercuryExperimentsDoc _experimentsDoc;
        protected IInstrRunProxy _command_proxy;

        /// <summary>
        /// Set by RequestPauseSequence, which a "PauseSequence" request also reaches, and read then
        /// cleared by ContinueSequence, so one request blocks at most one continuation.
        /// </summary>
        private bool _pauseSequenceRequest = false;

        private Stack<MercuryEventRecord> _eventRecordStack = new Stack<MercuryEventRecord>();

        private INST_ACCESS _instAccess;

        #region Execution Variables
        protected IMercuryProcedure _procedure;
        protected MercuryProcedureEpilogue _procedureEpilogue;
        protected MercuryProcedurePreamble _procedurePreamble;

        protected int _offset;
        protected int _dataCount;
        protected ResultsZone _zone;
        /// <summary>
        /// Assigned as a side effect of ProcedurePreambleFromTest, from the test's absolute file
        /// path.
        /// </summary>
        protected string _filename;
        protected bool NewResultsEventRaised = false;
        #endregion

        #region Application State

        private RunState _runState = RunState.Idle;
        #endregion

        #region Threading Variables
        private bool _firstInitialized = false;
        private bool _seenSecondTime = false;
        /// <summary>
        /// Ready reports this flag directly.
        /// </summary>
        private bool _resumed = false;
        private bool _resuming = false;
        private bool _previousVideoCaptureOn = false;
        private bool _savingFrames = false;
        private BlockingCollection<IMercuryRecord> _records;
        private ManualResetEvent _doneProcessingRecordsEvent;
        #endregion

        #region Status Bar Items
        private List<KeyValuePair<IMercuryNode, IStatusBarLabel>> _nodeStatusBarItemMap = new List<KeyValuePair<IMercuryNode, IStatusBarLabel>>();
        private Dictionary<string, IStatusBarLabel> _propertyStatusBarItemMap = new Dictionary<string, IStatusBarLabel>();
        #endregion

        #endregion

        #region Abstract Properties

        public abstract List<MercuryTemperatureKCellStandard> TemperatureStandardsList { get; set; }
        public abstract List<MercuryTemperatureKCellStandard> DefaultTemperatureKCellStandards { get; }

        public abstract List<MercuryCTEStandard> CTEStandardList { get; set; }
        public abstract List<MercuryCTEStandard> DefaultCTEStandards { get; }
        
        #endregion
        /// <summary>
        /// UIHandler is assigned before base.UIHandler is dereferenced to point back at this
        /// instance, and the run proxy receives this object before the exception hooks and request
        /// registration are set up.
        /// </summary>
        public TriosMercuryCommonInstrument(IUIHandler uiHandler, INST_ACCESS instAccess)
        {
            InstAccess = instAccess;
            UIHandler = uiHandler;
            _command_proxy = new MercuryInstrRunProxy(this);
            base.UIHandler.Instrument = this;

            #region Exception Handling Events
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
            };

            // Runs for every exception thrown anywhere in the AppDomain, including ones that are
            // caught later, so it only logs at debug level; an exception whose message is exactly
            // "Invalid window handle" is dropped without logging.
            _firstChanceExceptionHandler = (sender, args) =>
            {
                if (args.Exception.Message == "Invalid window handle")
                {
                    return;
                }

                _logger.Debug("FIRST CHANCE EXCEPTION: " + args.Exception.StackTrace, false, args.Exception);
            };

            // The subscription is process-wide, not limited to code in this class.
            AppDomain.CurrentDomain.FirstChanceException += _firstChanceExceptionHandler;
            #endregion

            // Register for pause sequence events
            RequestCenter.RequestCenter.Manager.RegisterHandler(this);
        }

        
        /// <summary>
        /// Passes disposing: false, the standard signal that the call comes from the finalizer
        /// rather than from an explicit Dispose().
        /// </summary>
        ~TriosMercuryCommonInstrument()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Recognises two commands and returns true only for them. "PauseSequence" only raises the
        /// flag, which takes effect the next time ContinueSequence runs, while "ResumeSequence"
        /// calls the execution service immediately with true. Any other command returns false.
        /// </summary>
        public bool HandleRequest(IRequest request)
        {
            bool handled = false;

            if (request.Command == "PauseSequence")
            {
                handled = true;
                this.RequestPauseSequence();
            }

            if (request.Command == "ResumeSequence")
            {
                handled = true;
                TheExecutionService.ResumeSequence(true);
            }

            return handled;
        }

        #region IInstrRunProxy

        public IInstrRunProxy command_proxy
        {
            get { return _command_proxy; }
        }

        /// <summary>
        /// Forwards through the run proxy created in the constructor rather than holding its own
        /// reference.
        /// </summary>
        public IInstrControlLimits limits_proxy
        {
            get { return command_proxy.limits_proxy; }
        }

        #endregion
        #region abstract methods
        public abstract int TriosInstrumentProtocolVersion { get; }
        public abstract List<int> AllKnownSignals();
        public abstract Dictionary<int, string> ExtraSignalList(bool modulated);
        public abstract List<MercuryTemperatureKCellStandard> GetTemperatureStandardTable();
        public abstract List<KeyValuePair<MercuryProcedureType, string>> GetTestList(MercuryTestMode testMode, ApplicationUserLevel userLevel = ApplicationUserLevel.Operator);
        public abstract List<KeyValuePair<MercuryProcedureType, string>> GetTestList();
        public abstract List<KeyValuePair<MercuryTestMode, string>> GetModeList(ApplicationUserLevel userLevel = ApplicationUserLevel.Operator);
        public abstract string GetTestTypeName(MercuryProcedureType testType);
        public abstract List<int> GetUserLevelSignals(ApplicationUserLevel userLevel);
        
        #region Procedure Abstract Methods

        public abstract ResultsFileMercury CreateNewResultsFile();
        protected abstract ResultsZone InitializeZone(IMercuryProcedure procedure, ResultsFile resultsFile);

        protected abstract List<Guid> VariablesToHideFromUser { get; set; }
        protected abstract void LoadInInstrumentSpecificUserViews();
        #endregion

        #region Calibration Abstract Methods

        public abstract ICalibrationSummaryBase CreateSpecificCalSummary(CalibrationTypes type, ResultsFile analysisFile);

        public abstract ICalibrationSummaryBase CreateCalSummaryFromInstrument(CalibrationTypes type);
        public abstract ICalibrationSummaryBase ReadDerivedCalSummary(CalibrationTypes type, BinaryReader reader, ITestService testService = null);
        #endregion

        #region Test Service Abstract Methods
        protected abstract void ClearTestsSampleInfo(ITest test);
        #endregion

        #region Execution Service Abstract Methods
        /// <summary>
        /// LoadTray falls back to GetDefaultTray when the instrument is disconnected or a pan fails
        /// to read, and it calls CreateThermalPan once per stored pan to get an empty pan for
        /// FastRead to fill.
        /// </summary>
        public abstract List<IThermalPan> GetDefaultTray();
        public abstract IThermalPan CreateThermalPan();
        #endregion

        #region Auto Cal abstract methods
        protected abstract IAutoCalInterface CreateAutoCalFromProcedureType(MercuryProcedureType procedureType, Guid guid);
        #endregion

        #endregion
        #region IImageProvider

        /// <summary>
        /// Lazily creates the capture control and panel on first access; later reads return the
        /// same panel's control.
        /// </summary>
        public Panel ImageControlPanel
        {
            get
            {
                if (_cameraForm == null)
                {
                    // The cast to string picks the constructor overload that takes a string when a
                    // null argument is passed.
                    _videoCaptureControlEx = new VideoCaptureControlEx((string)null);
                    _cameraForm = new CameraPanel(_videoCaptureControlEx);
                }

                return _cameraForm.ImageControlPanel;
            }
        }

        /// <summary>
        /// Delegates to the panel created by ImageControlPanel and creates nothing itself.
        /// </summary>
        public Image CaptureImage
        {
            get
            {
                return _cameraForm.CaptureImage;
            }
        }

        /// <summary>
        /// Starts false and is only stored here; nothing in this class reads it.
        /// </summary>
        public bool CaptureEnabled { get; set; } = false;

        #endregion

        #region ISupportsEndOfResultFile

        /// <summary>
        /// Gets whether or not the instrument is ready to perform the EoRF action
        /// </summary>
        public bool Ready()
        {
            // Equivalent to returning _resumed directly.
            return _resumed ? true : false;
        }

        #endregion

        #region Properties

        #region Mercury Properties
        /// <summary>
        /// This and the following service getters read through the bootstrapper on every access
        /// without caching, and the null-conditional makes them return null while no bootstrapper
        /// exists.
        /// </summary>
        public IExecutionService TheExecutionService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.ExecutionService;
            }
        }

        public ISchedulingService TheSchedulingService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.SchedulingService;
            }
        }

        public ITestService TheTestService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.TestService;
            }
        }

        public ICalibrationService TheCalibrationService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.CalibrationService;
            }
        }

        public IUnitsService TheUnitsService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.UnitsService;
            }
        }

        public CalroVex.MercuryCommonNotificationService.INotificationService TheNotificationService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.NotificationService;
            }
        }

        public IApplicationService TheApplicationService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.ApplicationService;
            }
        }

        public IHistoryService TheHistoryService
        {
            get
            {
                return BootstrapperSingleton.TheBootstrapper?.HistoryService;
            }
        }

        public ISignalsService TheSignalsService
        {
            get { return _theSignalsService; }
        }

        public IMercuryInstrument TheMercuryInstrument
        {
            get { return _theMercuryInstrument; }
        }

        #endregion

        #endregion

        #region Data Handling and History Management
        
        /// <summary>
        /// Maps each of the four run states to its localized display text.
        /// </summary>
        private Dictionary<MercuryProcedureRunStatus, string> _procedureRunStatusToString = new Dictionary<MercuryProcedureRunStatus, string>()
        {
            {MercuryProcedureRunStatus.Idle, Resources.Idle},
            {MercuryProcedureRunStatus.PostTest, Resources.PostTest},
            {MercuryProcedureRunStatus.PreTest, Resources.PreTest},
            {MercuryProcedureRunStatus.Test, Resources.Test}
        };

        /// <summary>
        /// Status names and text do not always match: InProgress shows as Running, Inconclusive as
        /// NotRun, and Completed as Complete.
        /// </summary>
        private Dictionary<MercuryProcedureEndStatus, string> _procedureEndStatusToString = new Dictionary<MercuryProcedureEndStatus, string>()
        {
            {MercuryProcedureEndStatus.Completed, Resources.Complete},
            {MercuryProcedureEndStatus.ErrorInPostTest, Resources.ErrorInPostTest},
            {MercuryProcedureEndStatus.ErrorInPreTest, Resources.ErrorInPreTest},
            {MercuryProcedureEndStatus.ErrorInTest, Resources.ErrorInTest},
            {MercuryProcedureEndStatus.InProgress, Resources.Running},
            {MercuryProcedureEndStatus.Inconclusive, Resources.NotRun},
            {MercuryProcedureEndStatus.UserStoppedInPostTest, Resources.UserStoppedInPostTest},
            {MercuryProcedureEndStatus.UserStoppedInPreTest, Resources.UserStoppedInPreTest},
            {MercuryProcedureEndStatus.UserStoppedInTest, Resources.UserStoppedInTest}
        };

        private Dictionary<int, Image> _images = new Dictionary<int, Image>();

        /// <summary>
        /// Base instruments have no heat-capacity standards and return null; derived instruments
        /// can override to supply a list.
        /// </summary>
        public virtual List<MercuryHeatCpStandard> GetHeatCpStandards()
        {
            return null;
        }

        /// <summary>
        /// Reads the "runNumber" preference from the application settings and returns its string
        /// form.
        /// </summary>
        public string GetRunNumberToken()
        {
            return ((MainApp.App as IDocViewApp).Settings.GetPreferenceValue("runNumber")).ToString();
        }

        /// <summary>
        /// Returns a new list holding only the calibrations whose IsApplied flag is set.
        /// </summary>
        public List<ICalibrationSummaryBase> GetAppliedCalibrations()
        {
            return TheCalibrationService.AllCalibrations.Where(x => x.IsApplied).ToList();
        }

        #endregion

        #region Load and Save Tray

        /// <summary>
        /// An empty path reads the tray from the instrument and any other path reads a local file.
        /// Success requires every pan to deserialize and the pan count to match the instrument's
        /// expected count. While disconnected, an empty path returns the default tray with true
        /// without reading anything.
        /// </summary>
        public bool LoadTray(out List<IThermalPan> tray, string path = "")
        {

            tray = new List<IThermalPan>();
            BinaryReader reader = null;
            FileStream fileStream = null;
            MemoryStream memoryStream = null;

            if (string.IsNullOrEmpty(path))
            {
                // Disconnected with no path is treated as success using the derived class's
                // default tray.
                if(!TheMercuryInstrument.IsConnected)
                {
                    tray = GetDefaultTray();
                    return true;
                }

                // The file object is bound to the instrument and typed as the tray file; a failed
                // Cortex read ends the load with an error notification and false.
                MercuryFile trayConfigfile = new MercuryFile(TheMercuryInstrument, MercuryKnownFileType.CTSTrayFile);
                if (!TheMercuryInstrument.Cortex.ReadFile(trayConfigfile))
                {
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed loading tray configuration from the instrument: No tray file found on instrument", null, false);
                    return false;
                }
                // Copies the downloaded bytes into a memory stream so both sources are parsed by
                // the same reader code.
                memoryStream = new MemoryStream(trayConfigfile.Data.ToArray()); // Create the stream and reader
                reader = new BinaryReader(memoryStream);
            }
            else
            {
                // A missing local file is logged at debug level only, with no user notification.
                if(!File.Exists(path))
                {
                    TheNotificationService.LogDebugMessage("No tray configuration file found", false, null);
                    return false;
                }
                fileStream = new FileStream(path, FileMode.Open);
                reader = new BinaryReader(fileStream);
            }

            try
            {
                // A fresh lock object and log are created for each load and shared by every pan
                // read in it.
                object locker = new object();
                FastSerializationLog log = new FastSerializationLog();

                // The leading Int32 says how many pan records follow, matching what SaveTray
                // writes first.
                Int32 numPans = reader.ReadInt32();
                for (int i = 0; i < numPans; i++)
                {
                    IThermalPan pan = CreateThermalPan();
                    // If any pan reports a failed read, the whole tray is replaced with the
                    // default tray, both streams are closed, and false is returned.
                    if (!pan.FastRead(reader, log, locker))
                    {
                        tray = GetDefaultTray();
                        if (memoryStream != null)
                        {
                            memoryStream.Close();
                        }
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                        return false;
                    }
                    tray.Add(pan);
                }
                TheNotificationService.LogDebugMessage("Successfully loaded tray configuration file", false, null);
            }
            catch (Exception e)
            {
                // After an exception the tray is emptied, so the count check below fails and the
                // method returns false.
                TheNotificationService.LogDebugMessage("Failed to load tray configuration, loaded empty list. " + e.ToString(), false, null);
                tray = new List<IThermalPan>();
            }
            // Close and clean up the reader
            if (memoryStream != null)
            {
                memoryStream.Close();
            }
            if (fileStream != null)
            {
                fileStream.Close();
            }
            // Expected count is MaxPanNumber plus 1 for powder instruments and plus 2 otherwise;
            // with MaxPanNumber 50 that is 51 or 52. On a mismatch the method returns false and
            // the tray keeps whatever pans were read.
            int expectedPans = TheMercuryInstrument.MaxPanNumber + (TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Powder ? 1 : 2);
            if (tray.Count == expectedPans)
                return true;
            else
            {
                _logger.Debug("Failed to read " + expectedPans.ToString() + " Pans from the tray file.  Loading defualt tray.  Number of pans found: " + tray.Count.ToString(), false, null);
                return false;
            }
        }

        /// <summary>
        /// Serializes the tray as an Int32 count followed by each pan's FastWrite data, the same
        /// layout LoadTray reads. Without a local path it returns false while the instrument is
        /// disconnected.
        /// </summary>
        public bool SaveTray(List<IThermalPan> tray, string path = "")
        {
            if (string.IsNullOrEmpty(path) && !TheMercuryInstrument.IsConnected)
            {
                return false;
            }

            try
            {
                _logger.Debug("Saving Tray to instrument", false, null);
                // The whole tray is serialized into memory first, so the same bytes go to either
                // the instrument or the local file.
                using (var stream = new MemoryStream())
                {
                    BinaryWriter writer = new BinaryWriter(stream);
                    // The count must come before the pans, because LoadTray reads it first to know
                    // how many records to parse.
                    writer.Write(tray.Count);
                    foreach (IThermalPan pan in tray)
                    {
                        // Pans are written with no serialization log, unlike the read path, which
                        // passes one.
                        pan.FastWrite(writer, null);
                    }

                    if (string.IsNullOrEmpty(path))
                    {
                        // Unlike LoadTray, the file object here is created without the instrument,
                        // and the instrument's Cortex performs the write.
                        MercuryFile trayConfigfile = new MercuryFile(MercuryKnownFileType.CTSTrayFile);
                        trayConfigfile.Data.AddRange(stream.ToArray());
                        if (!TheMercuryInstrument.Cortex.WriteFile(trayConfigfile))
                        {
                            MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed saving tray configuration file to the instrument", null, false);
                            return false;
                        }
                    }
                    else
                    {
                        // Creates the target directory when it is missing so the file stream can
                        // be opened.
                        if (!Directory.Exists(Path.GetDirectoryName(path)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                        }

                        // Local write failures are only logged at debug level and return false,
                        // while other failures reach the outer catch, which raises an error
                        // notification.
                        try
                        {
                            // FileMode.Create replaces any existing file, so an older tray file is
                            // overwritten rather than appended to.
                            using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                                fileStream.Write(stream.ToArray(), 0, (Int32)stream.Length);
                        }
                        catch (Exception e)
                        {
                            TheNotificationService.LogDebugMessage("Failed to save the tray configuration file locally: " + e.ToString(), false, null);
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed saving tray configuraiton file due to exception: " + e.ToString(), null, false);
                return false;
            }
        }

        #endregion

        #region IExecutionServiceErrorDelegate

        /// <summary>
        /// The base implementation ignores execution errors; derived instruments can override it to
        /// react.
        /// </summary>
        public virtual void ExecutionServiceError(Exception e)
        {

        }

        #endregion

        #region IExecutionServiceInstrumentDelegate
        /// <summary>
        /// Not virtual, so this no-op cannot be changed by derived instruments.
        /// </summary>
        public void SegmentStart(ISegment uiSegment)
        {

        }

        /// <summary>
        /// Base sequence start and end hooks do nothing; derived instruments override them for
        /// per-sequence work.
        /// </summary>
        public virtual void SequenceStart(ITest test)
        {

        }
        public virtual void SequenceEnd(ITest test)
        {
        }

#endregion

        #region TheTestService Plugin Delegate

        /// <summary>
        /// Base instruments supply no standalone preamble or epilogue item.
        /// </summary>
        public virtual IInstrumentItem ProcedurePreamble => null;

        public virtual IInstrumentItem ProcedureEpilogue => null;

        /// <summary>
        /// Build the preamble procedure from the test
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public virtual IInstrumentItem ProcedurePreambleFromTest(ITest test)
        {
            // Copies the test's identity, options and standard into the preamble. The pan type
            // stays Undefined and the name is a fixed placeholder. Test_TemperatureStandard is
            // null unless the standard is a temperature K-cell standard, because of the "as" cast.
            MercuryProcedurePreamble retVal = new MercuryProcedurePreamble(false)
            {
                CheckBox1 = test.CheckBox1,
                CheckBox2 = test.CheckBox2,
                CheckBox3 = test.CheckBox3,
                Test_PanType = MercuryPanTypesEnum.Undefined,
                Test_TestType = test.TestType,
                Test_TestMode = test.TestMode,
                Test_Standard = test.Standard,
                Test_Name = "PLACEHOLDER_NAME",
                Test_SampleName = test.SampleName,
                Test_ProcedureName = test.ProcedureName,
                Test_Id = test.Id,
                Test_TemperatureStandard = (test.Standard as MercuryTemperatureKCellStandard),
            };

            // Serializes the whole test into memory, rewinds to the start, and reads every written
            // byte back, so the preamble carries a full binary copy of the test.
            BinaryWriter test_writer = new BinaryWriter(new MemoryStream());
            test.FastWrite(test_writer, null);
            test_writer.BaseStream.Position = 0;
            BinaryReader reader = new BinaryReader(test_writer.BaseStream);
            retVal.Test_TestBytes = reader.ReadBytes((Int32)test_writer.BaseStream.Length).ToList();
            // ToList makes a separate list, so later changes to Test_TestBytes leave this original
            // copy unchanged.
            retVal.OriginalTest_TestBytes = retVal.Test_TestBytes.ToList();
            // Records the file path on the instrument as well as on the preamble.
            _filename = test.AbsoluteFilePath;
            retVal.AbsoluteFilePath = test.AbsoluteFilePath;
            return retVal;
        }

        /// <summary>
        /// Only raises the flag; the pause happens at the next ContinueSequence call.
        /// </summary>
        public void RequestPauseSequence()
        {
            _pauseSequenceRequest = true;
        }

        /// <summary>
        /// Displays the continue sequence dialog if the run number should be updated. Also checks if a quick 
        /// pause sequence request was made.
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public virtual bool ContinueSequence(ITest test)
        {
            // Check that the run number is up to date
            ushort notificationNumber;
            string prompt;
            // Both out values are used only when the location check fails, to build the dialog.
            bool runFileLocationValid = FileUtils.CheckRunFileLocation(test.AbsoluteFilePath, out notificationNumber, out prompt);
            if (!runFileLocationValid)
            {
                // The dialog runs on a background task, so ContinueSequence returns false
                // immediately. The task then marks the test Incomplete, waits one second and calls
                // ResumeSequence(false).
                Task.Factory.StartNew(() =>
                {
                    MainAppNotify.NotifyDialog(NotificationLevel.Info, notificationNumber, prompt, null, false);
                    test.Status = MercuryTestStatus.Incomplete;
                    TheNotificationService.LogDebugMessage("Test Status changed to Incomplete from Trios Common Instrument: ContinueSequence ", false, null);
                    Thread.Sleep(1000);
                    TheExecutionService.ResumeSequence(false);
                });
            }

            // The pause flag is read and cleared on every call, even when the location check
            // fails. For example, a valid location with a pending pause returns false, and the
            // next call returns true unless another request arrives.
            bool pauseSequenceStatus = _pauseSequenceRequest;
            _pauseSequenceRequest = false;

            return runFileLocationValid && !pauseSequenceStatus;
        }

        /// <summary>
        /// Returns at once; the work runs on a background task. The main form is disabled on the UI
        /// thread, the modal message box blocks the task until the user closes it, and only then is
        /// the form re-enabled and the execution service told that the prompt was dismissed.
        /// </summary>
        public void InitialTemperatureSegmentEncountered(ITest test)
        {
            Task.Factory.StartNew(() =>
            {
                // Disable the app's main form, show the dialog, on close reenable the form and resume the test
                MainApp.App.InvokeForUI(new MethodInvoker(() => MainApp.App.MainForm.Enabled = false));

                // When the current segment is an autosampler segment, it is marked paused while
                // the prompt is shown.
                if (TheExecutionService.CurrentSegment.Type == CalroVex.MercuryCommonTestService.Enums.SegmentType.Autosampler)
                {
                    (TheExecutionService.CurrentSegment as IPausableSegment).IsPaused = true;
                }

                // Refreshes the remaining-time estimate before the prompt blocks.
                test.Procedure.ForceRemainingTimeRefresh();

                TAMessageBox.Show(MainApp.App.MainForm,
                    Resources.InitialTemperatureSegmentTitle,
                    Resources.InitialTemperatureSegmentPrompt,
                    MessageBoxButtons.OK, MessageBoxIcon.Information, null);
                
                MainApp.App.InvokeForUI(new MethodInvoker(() => MainApp.App.MainForm.Enabled = true));
                TheExecutionService.InitialTemperatureSegmentDismissed(test);
            });
        }

        #endregion
    }

    #endregion
}
