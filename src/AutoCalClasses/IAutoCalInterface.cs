using System.Collections.Generic;
using System.Diagnostics;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;

namespace CalroVex.Mercury.General.AutoCalClasses
{
    /// <summary>
    /// This interface is used to define the properties and methods of an auto calibration object.
    /// </summary>
    public interface IAutoCalInterface
    {
        /// <summary>
        /// List of ResultsFiles for each of the automatic calibration runs. If the auto calibration runs experiments using
        /// a modulated DSC mode, this list should contain multiple result files otherwise it should contain only one.
        /// </summary>
        List<ResultsFile> ResultsFiles { get; }
        /// <summary>
        /// GUID for the automatic calibration
        /// </summary>
        System.Guid Guid { get; }
        /// <summary>
        /// The Auto Calibration will continue or not if there is a failure.  if false (continue), the user should be notified with a proper message.
        /// </summary>
        bool CancelOnError { get; }
        /// <summary>
        /// Can this automatic calibration attempt to analyze the collected files.  special implementation of the calibrations may override this method
        /// </summary>
        bool IsReadyToAnalyze { get; }
        /// <summary>
        /// Is the validation ready to start
        /// </summary>
        bool IsReadyToValidate { get; }
        /// <summary>
        /// This will be true if the automation is currently analyzing
        /// </summary>
        bool IsCalibrating { get; }
        /// <summary>
        /// This check is to test if an ITest object is a validation test of this calibration
        /// </summary>
        [DebuggerHidden]
        bool IsValidationTest(ITest test);
        /// <summary>
        /// Interface to the instrument definition
        /// </summary>
        IMercuryInstrument Instrument { get; }
        /// <summary>
        /// Interface to the execution service
        /// </summary>
        IExecutionService ExecutionService { get; }
        /// <summary>
        /// Interface to the notification service - used to report status from a auto calibration object
        /// </summary>
        INotificationService NotificationService { get; }
        /// <summary>
        /// This flag is a convenient way to determine if the current test is a validation test.
        /// </summary>
        [DebuggerHidden]
        bool IsValidation { get; set; }
        /// <summary>
        /// This property is a convenience property to know the current test being performed in the current sequence
        /// </summary>
        ITest CurrentTest { get; }
        /// <summary>
        /// Before the routine that saves a file, this is called to fill set the properties of the file.
        /// Upon exit of this method, the file will be saved and AddResult will be called.
        /// </summary>
        bool ContinueSequence(ITest test);
        /// <summary>
        /// This is called right before AddResults() to determine if the data from the run is valid to be added to the calibration or validation
        /// </summary>
        bool ContinueCalibration(ResultsFile resultsFile);

        /// <summary>
        /// Derived calibration files should call this routine upon getting the results.  
        /// 
        /// If calibration results are pending resume the sequence and begins an analysis
        /// 
        /// If validation results are pending begin a validation
        /// 
        /// when analyzing/validating the sequence is stopped, calibration suspended, and when finished resume sequence is called.
        /// </summary>        
        /// <param name="resultsFile">result file with status</param>
        void AddResults(ResultsFile resultsFile, bool simulationMode = false);
        /// <summary>
        /// Analysis method - called from AddResult() from derived class.
        ///  
        /// This routine must set CalibrationSuccess = true if analysis completes without failure, other false
        /// </summary>
        void DoCalibration();
        /// <summary>
        /// Validation method - called from AddResult() from derived class
        /// 
        /// This routine must set CalibrationSuccess = true if calibration completes without failure, other false
        /// </summary>
        /// <returns></returns>
        bool DoValidation();
        /// <summary>
        /// Can the sequence be resumed after this auto calibration is finished.
        /// </summary>
        bool CanResume();
    }
}
