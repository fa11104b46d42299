using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using RequestCenter;
using CalroVex.AppCommonContainer;
using CalroVex.CommonComponents.Analysis.Calculation;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.EventParameters;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.CommonComponents.Variables;
using CalroVex.CommunicationEvents;
using CalroVex.DataPackSupport;
using CalroVex.Global;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Controls.KCell;
using CalroVex.Mercury.Controls.StatusBarPanels;
using CalroVex.Mercury.DataMgmt;
using CalroVex.Mercury.DataMgmt.CalibrationSupport;
using CalroVex.Mercury.DataMgmt.CalibrationSupport.CalibrationSummary;
using CalroVex.Mercury.DataMgmt.CalibrationSupport.CalibrationSummary.DataPack;
using CalroVex.Mercury.DataMgmt.DataPackSupport;
using CalroVex.Mercury.DataMgmt.InstrumentSupport;
using CalroVex.Mercury.FileSupport;
using CalroVex.Mercury.FileSupport.ResultsFileDataPackWrappers;
using CalroVex.Mercury.Global;
using CalroVex.Mercury.Hardware;
using CalroVex.Mercury.PluginManagement;
using CalroVex.Mercury.PluginManagement.BoardPlugin;
using CalroVex.Mercury.PluginManagement.TestPlugin;
using CalroVex.Mercury.Types;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonPluginService;
using CalroVex.MercuryCommonTemperatureService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonVisualization;
using CalroVex.MercuryCommonVisualization.Descriptors;
using CalroVex.MercuryCommonVisualization.Enumerations;
using CalroVex.MercuryCommonVisualization.SampleEvent;
using CalroVex.MercuryCommonVisualization.TempData;
using CalroVex.MercuryDataDisplayContainer.Main.ResultsDocumentSupport;
using CalroVex.PrismUtility;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.PluginSupport.PluginManagement;
using CalroVex.ThermalCommon.Visualization;
using CalroVex.Types;
using CalroVex.Utils;
using TAResources.Control.TAButton;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// TriosMercuryCommonInstrument is the instrument for the Trios generic module. It inherits from TriosBaseInstrument.
    /// This implements all of the IInstrument methods for instrument.
    ///
    /// There are commands and electronic components which are generic to all TriosMercury instruments.
    /// </summary>
    public abstract partial class TriosMercuryCommonInstrument : AppCommonInstrument, INavigationProvider, IInstrumentDocumentSupport, IExecutionServiceErrorDelegate, IExecutionServiceInstrumentDelegate, ITestServiceTriosPluginDelegate, IApplicationServiceTriosPluginDelegate, IService, INotifyPropertyChanged, IDisposable, ICmdConsumer, ICalibrationSummaryManagement, IVeryFastSerializableObjectFactory, ISupportsInstrumentCalibration, IInstrumentDataSupport, IFileTokens, ICalibrationServiceTriosPluginDelegate, IInstrumentActivity, IInstrumentAutomation, IInstrControlProxy, IRequestHandler, ISupportEndOfResultFileAction, IImageProvider
    {
        #region Sub-Classes

        #endregion
        #region Private Fields
        private System.Collections.Generic.List<ICalibrationSummaryBase> _CoolingCalibrations = new System.Collections.Generic.List<ICalibrationSummaryBase>();
        private System.Collections.Generic.List<ICalibrationSummaryBase> _TempCalibrations = new System.Collections.Generic.List<ICalibrationSummaryBase>();
        #endregion
        #region Private Methods
        #region Cooling Calibratons
        /// <summary>
        /// Return the temp cal summary with this calibration type.
        /// </summary>
        /// <param name="calibration"></param>
        /// <returns></returns>
        private ICalibrationSummaryBase FindOtherTempCalibrationSummaryForCooling(ICalibrationSummaryBase calibration)
        {
            // check each cooling cal to see if it references the temp cal sent in 
            var tempCals = from x in _TempCalibrations where x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType && x.InstrumentResponse.GUID == calibration.InstrumentResponse.GUID select x;
            var tempCalSortedByDate = from x in tempCals orderby x.Date descending select x;
            // Cooling candidates are looked up only when a temperature calibration with the same
            // type and GUID as the given calibration exists; otherwise null is returned.
            if (tempCalSortedByDate.Count() > 0)
            {
                // Excludes the calibration being replaced by GUID, so the result is the newest
                // other cooling calibration of the same type.
                var result = from x in _CoolingCalibrations where x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType && x.InstrumentResponse.GUID != calibration.InstrumentResponse.GUID select x;

                var sortedResult = from x in result orderby x.Date descending select x;
                // Null when no other cooling calibration of the type remains, for example when the
                // type has only the replaced one.
                if (sortedResult.Count() > 0)
                {
                    return sortedResult.First();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Find the subsequent cooling calibration
        /// </summary>
        /// <param name="calibration"></param>
        /// <returns></returns>
        private ICalibrationSummaryBase FindOtherCoolingCalibrationSummary(ICalibrationSummaryBase calibration)
        {
            //get all cooling cals of the specified cal type sorted by date descending
            var result = from x in _CoolingCalibrations where x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType orderby x.Date descending select x;
            // Indexing below assumes at least three cooling calibrations of this type; with fewer,
            // index 1 or 2 throws IndexOutOfRangeException.
            ICalibrationSummaryBase[] coolingCalArray = result.ToArray();

            //Since there is only one temperature adjust cal, the first of three cooling cals must be the one excluded - return the second one;
            //otherwise return the third.
            if (coolingCalArray[0].InstrumentResponse.GUID == calibration.InstrumentResponse.GUID)
            {
                // The replaced calibration is the newest, so the second newest takes its place.
                return coolingCalArray[1];
            }
            else
            {
                // Any other position returns the third newest, even when the replaced calibration
                // is the second one.
                return coolingCalArray[2];
            }
        }
        #endregion
        #endregion
    }
}
