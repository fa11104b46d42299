using System.Collections.Generic;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;

namespace CalroVex.Mercury.General.AutoCalClasses
{
    /// <summary>
    /// A calibration that doesn't do anything - used for a place holder for TZero test (so it can allow a validation to happen after it)
    /// </summary>
    public class EmptyAutoCal : IAutoCalInterface
    {
        private readonly IExecutionService _executionService;
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executionService">Interface to the Execution Service - to start new tests</param>
        /// <param name="guid">guid of the empty auto calibration</param>
        public EmptyAutoCal(IExecutionService executionService, System.Guid guid)
        {
            _executionService = executionService;
            ExecutionService = executionService;
            Guid = guid;
            IsCalibrating = false;
            IsReadyToAnalyze = false;
            // The timer resumes the sequence after 120000 ms, i.e. two minutes. It is never
            // started here, so this only takes effect if something else starts it.
            _timer.Interval = 120000;
            _timer.Elapsed += (sender, args) =>
            {
                _executionService.ResumeSequence(false);
            };
        }

        public List<ResultsFile> ValidationFiles
        {
            get { return null; }
        }

        public bool IsValidationTest(ITest test)
        {
            return false;
        }

        public IMercuryInstrument Instrument
        {
            get { return null; }
        }

        public IExecutionService ExecutionService { get; private set; }

        public INotificationService NotificationService
        {
            get { return null; }
        }

        public bool CancelOnError
        {
            get { return true; }
        }

        /// <summary>
        /// Always true, so the sequence is never held by this calibration.
        /// </summary>
        public bool ContinueSequence(ITest test)
        {
            return true;
        }

        public bool ContinueCalibration(ResultsFile resultsFile)
        {
            return true;
        }

        public void DoCalibration()
        {

        }

        public bool DoValidation()
        {
            return false;
        }

        /// <summary>
        /// Can the sequence be resumed after this auto calibration is finished.
        /// </summary>
        public bool CanResume()
        {
            return true;
        }

        public void AddResults(ResultsFile resultsFile, bool simulationMode = false)
        {
        }

        public List<ResultsFile> ResultsFiles
        {
            get { return null; }
        }

        public System.Guid Guid { get; private set; }

        public bool IsCalibrating { get; private set; }

        /// <summary>
        /// Fixed at false in the constructor, so this calibration never triggers analysis.
        /// </summary>
        public bool IsReadyToAnalyze { get; private set; }

        public bool IsReadyToValidate
        {
            get { return false; }
        }

        public bool IsValidation
        {
            get;
            set;
        }

        public void AddValidation(ResultsFile resultsFile)
        {

        }

        public ITest CurrentTest { get; set; }

    }
}
