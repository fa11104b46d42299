using System.Collections.Generic;
using System.Diagnostics;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;

namespace CalroVex.Mercury.General.AutoCalClasses
{
    /// <summary>
    /// This is a base class for creating an auto calibration.
    /// All deriving classes should use the AddResults method when test results are returned.
    /// </summary>
    public abstract class AutoCal : IAutoCalInterface
    {
        /// <summary>
        /// Success of auto calibration
        /// </summary>
        protected bool CalibrationSuccess;

        /// <summary>
        /// Analysis method - called from AddResults()
        /// </summary>
        public abstract void DoCalibration();

        /// <summary>
        /// Validation method - called from AddResults()
        /// </summary>
        public abstract bool DoValidation();

        /// <summary>
        /// List of result files for the standard test
        /// </summary>
        private readonly List<ResultsFile> _resultFiles = new List<ResultsFile>();
        /// <summary>
        /// List of result files for validation tests (optional third file)
        /// </summary>
        private readonly List<ResultsFile> _validationFiles = new List<ResultsFile>();


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="instrument">Instrument interface</param>
        /// <param name="executionService">Execution Service</param>
        /// <param name="logger">Interface to notification service - to log messages and status</param>
        /// <param name="guid">guid of the auto calibration</param>
        public AutoCal(IMercuryInstrument instrument, IExecutionService executionService, System.Guid guid, INotificationService logger = null)
        {
            // The notification service is optional; every logging call below checks it for null.
            Guid = guid;
            ExecutionService = executionService;
            Instrument = instrument;
            NotificationService = logger;
        }

        /// <summary>
        /// Interface to the instrument
        /// </summary>
        public IMercuryInstrument Instrument { get; private set; }
        /// <summary>
        /// Interface to the Execution Service - to start new tests
        /// </summary>
        public IExecutionService ExecutionService { get; private set; }
        /// <summary>
        /// Interface to the Notification Service - to log messages and status
        /// </summary>
        public INotificationService NotificationService { get; private set; }

        /// <summary>
        /// The AutoCal will cancel a calibration or validation if the result is not a clean end.  Otherwise just log the message and continue
        /// </summary>
        public virtual bool CancelOnError { get { return true; } }

        /// <summary>
        /// Triggered by the execution service.  Used to determine if analysis should be performed now.
        /// Do not perform analysis in this routine
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public virtual bool ContinueSequence(ITest test)
        {
            // This is only recorded here; analysis runs later in AddResults. While an analysis is
            // in progress this returns false.
            CurrentTest = test;
            IsValidation = IsValidationTest(test);
            return !IsCalibrating;
        }

        /// <summary>
        /// Default implementation to check if a calibration or validation needs to cancelled due to a critical error.  
        /// Deriving classes may wish to continue sequence in the case of an error
        /// </summary>
        /// <returns></returns>
        public virtual bool ContinueCalibration(ResultsFile resultsFile)
        {
            // Only Mercury result files carry a status. Other file types are rejected.
            if (!(resultsFile is ResultsFileMercury resultsFileMercury)) return false;

            MercuryProcedureStatus status = resultsFileMercury.LastStatusInFile;
            // A file with no status yet holds no data, so it is dropped from the calibration files,
            // its document is released and false is returned.
            if (status == null)
            {
                // this is a new file and hasn't had status's updated - basically the file is empty.  We don't need to save this result
                if (resultsFile.Doc != null)
                    ((IAppDocMain)resultsFile.Doc).DeferDispose = false;
                _resultFiles.Remove(resultsFile);
                return false;
            }

            // A file that ended in error is removed from the calibration list either way;
            // CancelOnError only decides which message is logged.
            if (status.ErrorEndStatus)
            {
                if (CancelOnError)
                {
                    if (NotificationService != null)
                        NotificationService.LogInfoMessage(10835,
                            string.Format(Resources.AutoCal_Canceled, GetType().Name),
                            false);
                }
                else
                {
                    if (NotificationService != null)
                        NotificationService.LogInfoMessage(10836,
                            string.Format(Resources.AutoCal_TestEndedInError, GetType().Name),
                            false);
                }

                if (resultsFile.Doc != null)
                    ((IAppDocMain)resultsFile.Doc).DeferDispose = false;
                _resultFiles.Remove(resultsFile);
            }

            // With CancelOnError the result follows the error state; without it, an errored run
            // still lets the sequence continue.
            if (CancelOnError)
            {
                if (status.ErrorEndStatus && resultsFile.Doc != null)
                {
                    ((IAppDocMain)resultsFile.Doc).DeferDispose = false;
                }
                return !status.ErrorEndStatus;
            }

            return true;
        }

        /// <summary>
        /// Is the auto cal ready to resume the sequence. 
        /// </summary>
        public virtual bool CanResume()
        {
            return true;
        }

        /// <summary>
        /// Add Results from a calibration or validation.
        /// Must pass the generic analysis status infor.
        /// </summary>
        public void AddResults(ResultsFile resultsFile, bool simulationMode = false)
        {
            // Disposal of the document is deferred while the file may still be needed for
            // analysis. It is released again once analysis or validation finishes.
            if (resultsFile.Doc != null)
                (resultsFile.Doc as IAppDocMain).DeferDispose = true;

            // IsValidation was set by ContinueSequence for the current test, so it routes this
            // file to the validation or the calibration list.
            if (IsValidation)
            {
                _validationFiles.Add(resultsFile);
                if (!simulationMode)
                {
                    if (ContinueCalibration(resultsFile))
                    {
                        if (IsReadyToValidate)
                        {
                            // IsCalibrating is true during DoValidation so that ContinueSequence
                            // returns false and the sequence is held.
                            IsCalibrating = true;
                            DoValidation();
                            foreach (var item in _validationFiles)
                                ((IAppDocMain)item.Doc).DeferDispose = false;

                            IsCalibrating = false;
                            if (CanResume())
                            {
                                ExecutionService.ResumeSequence();
                            }
                            else
                            {
                                ExecutionService.StopSequence(true);
                            }
                        }
                    }
                    else if (CancelOnError)
                    {
                        // A rejected file stops the sequence only when errors cancel; otherwise
                        // the sequence is left as it is.
                        ExecutionService.StopSequence(true);
                    }
                }
            }
            else
            {
                _resultFiles.Add(resultsFile);
                if (!simulationMode)
                {
                    if (ContinueCalibration(resultsFile))
                    {
                        if (IsReadyToAnalyze)
                        {
                            // IsCalibrating is held true during DoCalibration so that
                            // ContinueSequence returns false and the sequence is held.
                            IsCalibrating = true;
                            DoCalibration();
                            foreach (var item in this._resultFiles)
                                (item.Doc as IAppDocMain).DeferDispose = false;

                            IsCalibrating = false;

                            if (CanResume())
                                ExecutionService.ResumeSequence();
                            else
                                ExecutionService.StopSequence(true);
                        }
                    }
                    else if (CancelOnError)
                    {
                        ExecutionService.StopSequence(true);
                    }
                }
            }


        }

        /// <summary>
        /// List of result files
        /// </summary>
        public List<ResultsFile> ResultsFiles => this._resultFiles;

        /// <summary>
        /// List of validation result files
        /// </summary>
        public List<ResultsFile> ValidationFiles => this._validationFiles;
        /// <summary>
        /// Guid of this auto calibration
        /// </summary>
        public System.Guid Guid { get; private set; }
        /// <summary>
        /// If the calibration is analyzing a file(s).  This will suspend all execution service functionality until false.
        /// </summary>
        public bool IsCalibrating { get; private set; }

        /// <summary>
        /// If the calibration has completed a sufficiently running transformation to be ready to analyze
        /// </summary>
        public virtual bool IsReadyToAnalyze
        {
            // Analysis waits until the next queued test no longer belongs to this calibration, or
            // is its validation, so all runs are collected first. Example: two runs are queued for
            // this guid; after the first run the next test is still ours, so analysis waits.
            get
            {
                ITest test = ExecutionService.PeekTest();
                if (test == null)
                {
                    // nothing is scheduled to be run yet.
                    return ResultsFiles.Count > 0;
                }

                if (test != null && test.AutoCalibrationGuid != Guid && _resultFiles.Count > 0)
                {
                    return true;
                }

                return IsValidationTest(test) && _resultFiles.Count > 0;
            }
        }

        /// <summary>
        /// If the validation has completed a sufficiently running transformation to be ready to analyze
        /// </summary>
        public virtual bool IsReadyToValidate => _validationFiles.Count > 0;

        /// <summary>
        /// Whether the current test is a validation test of this calibration
        /// </summary>
        public bool IsValidation { get; set; }
        public ITest CurrentTest { get; set; }

        /// <summary>
        /// Only tests with this calibration's guid and one of the eraser or mid-range validation
        /// types count as validation.
        /// </summary>
        [DebuggerHidden]
        public bool IsValidationTest(ITest test)
        {
            if (test.AutoCalibrationGuid != Guid) return false;

            if (test.TestType == MercuryProcedureType.DscEraser_Validation ||
                test.TestType == MercuryProcedureType.MdscEraser_Validation ||
                test.TestType == MercuryProcedureType.MidRangeDSC_Validation ||
                test.TestType == MercuryProcedureType.NaturalEraser_Validation ||
                test.TestType == MercuryProcedureType.NaturalTailEraser_Validation)
            {
                return true;

            }
            else
                return false;
        }
    }
}
