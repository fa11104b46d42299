using System.Collections.Generic;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// used by the temperature calibration to create calibration summaries for the different environments
    /// </summary>
    public interface ICalibrationSummaryManagement
    {
        /// <summary>
        /// create a calibration summary - usually done from a temp cal + kcell calibration on sync
        /// </summary>
        /// <param name="type"></param>
        /// <param name="analysisFile"></param>
        /// <returns></returns>
        ICalibrationSummaryBase CreateSpecificCalSummary(CalibrationTypes type, ResultsFile analysisFile);
        /// <summary>
        /// Builds a summary from the calibration currently held by the instrument instead of from
        /// an analysis file.
        /// </summary>
        ICalibrationSummaryBase CreateCalSummaryFromInstrument(CalibrationTypes type);

        /// <summary>
        /// update the summary file on disk
        /// </summary>
        /// <param name="calibration"></param>
        void UpdateCalSummaries(ICalibrationSummaryBase calibration);
    }


    /// <summary>
    /// an interface to object that can apply their contained calibration data to an instrument
    /// </summary>
    public interface ISupportsInstrumentCalibration
    {
        /// <summary>
        /// Apply whole list of supplied calibration data.  
        /// </summary>
        /// <param name="summary"></param>
        /// <param name="displayError"></param>
        /// <returns></returns>
        bool ApplyCalibration(List<ICalibrationSummaryBase> summary, bool displayError = true);
        /// <summary>
        /// Applies a single type of cal data
        /// </summary>
        /// <param name="summary"></param>
        /// <param name="displayError"></param>
        /// <returns></returns>
        bool ApplyCalibration(ICalibrationSummaryBase summary, bool displayError = true);
    }

    /// <summary>
    /// UDTs (only) can have custom sample text of their own.
    /// </summary>
    public interface IPrintSampleText
    {
        /// <summary>
        /// Gets the sample text asoociated with this.
        /// </summary>
        /// <returns></returns>
        string GetSampleText();
    }

}
