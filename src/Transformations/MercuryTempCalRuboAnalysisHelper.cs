/*
 * Finds the temperature window used to locate the Curie point of a Rubo temperature calibration
 * run, then locates that point. CreateFileAnalysisObject picks the standard and seeds LeftTemp and
 * RightTemp from the standard temperature, the start temperature and the ramp rate.
 * GetEndsetTempForZone then resets the window from raw temperature against experiment time and
 * computes the Curie temperature. It re-centres the window around that result, computes again and
 * records the final window as a zone comment. The window lives in instance fields, so an instance
 * holds one window at a time.
 */
using System;
using System.Globalization;
using System.Linq;
using CalroVex.CommonComponents.Analysis;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.General.CalibrationSummary;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Analysis;
using CalroVex.Utils;

namespace CalroVex.Mercury.General.Transformations
{
    public partial class MercuryTempCalRuboAnalysisHelper
    {
        /// <summary>
        /// Degrees subtracted from and added to the standard's user temperature for the initial
        /// window.
        /// </summary>
        protected const double TempOnsetLeftDef = 14;
        protected const double TempOnsetRightDef = 16;
        /// <summary>
        /// The right offset used instead of TempOnsetRightDef when the instrument type is SDT.
        /// </summary>
        protected const double TempOnsetRightDefSdt = 36;
        /// <summary>
        /// In seconds; multiplied by the ramp rate in degrees per second it gives how far the
        /// temperature has risen since the start.
        /// </summary>
        protected const double MinTimeBeforeLowerOffset = 180;    // first 3 minutes
        protected const double MaxHeatingRateMinTime = 0.05;      // 3 deg/min, in deg/sec
        protected const int MinCalibrationPoints = 100;
        protected double StartTemp;

        /// <summary>
        /// Window bounds passed to CalculateCuriePtTemperature: lower bound, first upper bound and
        /// second upper bound.
        /// </summary>
        public double LeftTemp;
        public double RightTemp;
        public double RightTemp2;
        protected double RampRate;

        #region public interface methods

        public TempCalRuboAnalysis CreateFileAnalysisObject(ResultsFileMercury rf)
        {
            var toReturn = new TempCalRuboAnalysis();
            var test = rf.TestObject;
            if (test == null)
                return toReturn;     // can't set up until we know the temp standard

            if (test.Standard != null && test.Standard is MercuryRuboTemperatureStandard)
                toReturn.Standard = test.Standard as MercuryRuboTemperatureStandard;
            else
                toReturn.Standard = MercuryRuboTemperatureStandard.DefaultRuboTempCal.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Rubo);

            // Null here, whereas a missing test returns an empty analysis object.
            if (toReturn.Standard == null)
                return null;

            // The Guid constructor throws FormatException if the stored procedureGUID is not a
            // valid Guid string.
            toReturn.ResultFileProcedureGuid = new Guid(rf.Metadata["procedureGUID"]);
            toReturn.ApplyCurieOffset = true;

            StartTemp = GetStartTemp(rf);
            RampRate = GetRampRate(rf);

            // Example: start 30, rate 0.05 deg/s, user temperature 50, so lowerOffset is 39 and
            // LeftTemp is 36. Since 39 > 36 and the rate is not above 0.05, LeftTemp becomes 39.
            // Faster ramps keep the user temperature minus 14.
            var lowerOffset = StartTemp + (RampRate * MinTimeBeforeLowerOffset);
            LeftTemp = ((MercuryTemperatureKCellStandard)toReturn.Standard).UserTemperature - TempOnsetLeftDef;
            if (lowerOffset > LeftTemp && RampRate <= MaxHeatingRateMinTime)
                LeftTemp = lowerOffset;

            // Example: user temperature 50 gives RightTemp 86 on SDT and 66 otherwise. The casts
            // require a MercuryTemperatureKCellStandard and an IMercuryInstrumentBase service.
            RightTemp = ((MercuryTemperatureKCellStandard)toReturn.Standard).UserTemperature + ((((IMercuryInstrumentBase)test.InstrumentService).GetInstrumentType == MercuryInstrumentTypes.SDT) ? TempOnsetRightDefSdt : TempOnsetRightDef);

            var thSample = rf.Sample as SampleThermal;
            if (thSample != null)
                toReturn.SampleSize = (float)(thSample.SampleSize * 1000000);

            return toReturn;
        }

        #endregion

        #region public helper methods

        /// <summary>
        /// Converts the first Ramp segment's degrees per minute into degrees per second, so 3
        /// becomes 0.05. First throws if the procedure has no Ramp segment. Without a test the rate
        /// is 0, which passes the rate test in CreateFileAnalysisObject.
        /// </summary>
        public static double GetRampRate(ResultsFileMercury rf)
        {
            var test = rf.TestObject;
            if (test == null)
                return 0;

            var rampSegment = test.Procedure.Segments.First(x => x.Type == Enums.SegmentType.Ramp) as RampSegment;
            var rampDef = rampSegment.InstrumentItemSegment as CalroVex.InstrumentMercuryTypes.Segments.MercuryRampSegment;

            return rampDef.DegreesPerMinute / 60;
        }

        /// <summary>
        /// The temperature at which the ramp starts: the first point of the last zone, the ramp the
        /// analysis runs on; 0 when the file holds no data.
        /// </summary>
        public static double GetStartTemp(ResultsFileMercury rf)
        {
            // Both an empty file and an empty last zone are checked before point 0 is read.
            if (rf.Count == 0 || rf[rf.Count - 1].Matrix.PointCount == 0)
                return 0;

            return rf[rf.Count - 1].Matrix.GetDouble(VariableConstants.Temperature, 0);
        }

        /// <summary>
        /// Final temperature of the first Ramp segment, or 0 when the file has no test.
        /// </summary>
        public static double GetRampStopTemp(ResultsFileMercury rf)
        {
            var test = rf.TestObject;
            if (test == null)
                return 0;
            
            var rampSegment = test.Procedure.Segments.First(x => x.Type == Enums.SegmentType.Ramp) as RampSegment;
            var rampDef = rampSegment.InstrumentItemSegment as CalroVex.InstrumentMercuryTypes.Segments.MercuryRampSegment;

            return rampDef.FinalTemperature;
        }

        #endregion
        #region private helper methods

        /// <summary>
        /// Window searches always use raw temperature against experiment seconds, while the Curie
        /// calculation uses the passed variables. The first pass gives an approximate endset. The
        /// second pass re-centres the window within 180 s of it. Any exception in either pass
        /// yields NaN.
        /// </summary>
        public double GetEndsetTempForZone(ResultsFile rf, int zone, Guid yVariable, Guid xVariable, float standardTemp)
        {
            // find the endset temperature.  
            double endSetTemp;
            try
            {
                CalculateInitialEndpoints(VariableConstants.TemperatureRawSignal, VariableConstants.ExperimentTimeSeconds, rf[zone]);
                MainAppNotify.NotifyNoDialogDebug("Initial endset performing", null, false);
                endSetTemp = AnalysisUtils.CalculateCuriePtTemperature(rf[zone], yVariable, xVariable, LeftTemp, RightTemp, RightTemp2);
                MainAppNotify.NotifyNoDialogDebug("Endset found as " + endSetTemp.ToString(), null, false);
                CalculateEndpoints(VariableConstants.TemperatureRawSignal, VariableConstants.ExperimentTimeSeconds, (float)endSetTemp, rf[zone], 180);   // 60 + 120
                MainAppNotify.NotifyNoDialogDebug("Final endset performing", null, false);
                endSetTemp = AnalysisUtils.CalculateCuriePtTemperature(rf[zone], yVariable, xVariable, LeftTemp, RightTemp, RightTemp2);
                MainAppNotify.NotifyNoDialogDebug("Endset found as " + endSetTemp.ToString(), null, false);
                // this is a re-push, so remove first
                if (rf[zone].GetComments().Any(x => x.Contains("Curie")))
                    rf[zone].RemoveComment(rf[zone].GetComments().IndexOf(rf[zone].GetComments().FirstOrDefault(x => x.Contains("Curie"))));
                // Stored as Curie,left,right,right2 with invariant culture, so the decimal
                // separator does not depend on locale.
                rf[zone].AddComment(string.Format("{0},{1},{2},{3}", "Curie", LeftTemp.ToString(CultureInfo.InvariantCulture), RightTemp.ToString(CultureInfo.InvariantCulture), RightTemp2.ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception)
            {
                endSetTemp = double.NaN;
            }
            
            return endSetTemp;
        }

        /// <summary>
        /// Interpolates the time at which temperature reaches the mid-point. It sets LeftTemp from
        /// secondWindowAroundTemp seconds before that time, RightTemp from 30 s less than the
        /// window after it and RightTemp2 from the full window after it. Example: window 180 and
        /// mid time 1000 s give the temperatures at 820, 1150 and 1180 s.
        /// </summary>
        private void CalculateEndpoints(Guid yVariable, Guid xVariable, float rangeMidPointTemperature, ResultsZone rz, int secondWindowAroundTemp)
        {
            var analyzedMatrix = new TAMatrix(rz.Matrix, xVariable, yVariable);  //must be here for reversed signals

            double calculatedMidPointTimeValue = analyzedMatrix.LinearInterpolate(1, 0, rangeMidPointTemperature, true);
            var newMatrix = new TAMatrix(rz.Matrix, xVariable, yVariable);

            // look forwards in time for the first non-nan
            double firstTempValue = 0;
            // The first finite temperature is the fallback for a left bound that cannot be
            // interpolated.
            for (int index = 0; index < rz.Matrix.PointCount; index++)
                if (!double.IsNaN(rz.Matrix.GetDouble(yVariable, index)) && !double.IsInfinity(rz.Matrix.GetDouble(yVariable, index)))
                {
                    firstTempValue = rz.Matrix.GetDouble(yVariable, index);
                    break;
                }

            // look backwards in the matrix for the return of a non-nan
            double previousTempValue = 0;
            double previousTimePos = 0;
            // The last finite reading and its time anchor the fallbacks for the right bounds.
            for (int index = rz.Matrix.PointCount - 1; index >= 0; index--)
                if (!double.IsNaN(rz.Matrix.GetDouble(yVariable, index)) && !double.IsInfinity(rz.Matrix.GetDouble(yVariable, index)))
                {
                    previousTempValue = rz.Matrix.GetDouble(yVariable, index);
                    previousTimePos = rz.Matrix.GetDouble(xVariable, index);
                    break;
                }

            //Find the index and lower limit in time to start looking.
            var LeftValue = newMatrix.LinearInterpolate(0, 1, calculatedMidPointTimeValue - secondWindowAroundTemp, true);
            if (double.IsNaN(LeftValue) || double.IsInfinity(LeftValue))
                LeftValue = firstTempValue;
            // LeftTemp is updated even if one of the early returns below leaves the right bounds
            // as they were.
            LeftTemp = LeftValue;

            // find the right time index
            var RightValue = newMatrix.LinearInterpolate(0, 1, calculatedMidPointTimeValue + (secondWindowAroundTemp - 30), true);
            // if we have reverse data
            if (RightValue > RightTemp)
                return;

            // A value equal to the last finite temperature means the window ran past the data, so
            // the temperature 60 s before the last finite point is used instead.
            if (double.IsNaN(RightValue) || double.IsInfinity(RightValue) || RightValue == previousTempValue)
                RightValue = analyzedMatrix.LinearInterpolate(0, 1, previousTimePos - 60, true);

            //Find the index and upper limit in time to stop looking.
            var RightValue2 = newMatrix.LinearInterpolate(0, 1, calculatedMidPointTimeValue + secondWindowAroundTemp, true);
            if (RightValue2 > RightTemp2)
                return;
            
            if (double.IsNaN(RightValue2) || double.IsInfinity(RightValue2))
                RightValue2 = analyzedMatrix.LinearInterpolate(0, 1, previousTimePos - 50, true);

            // Both right bounds are assigned together, only after both checks have passed.
            RightTemp = RightValue;
            RightTemp2 = RightValue2;
        }

        /// <summary>
        /// Sets the first-pass window with no prior estimate. LeftTemp is the temperature 30 s
        /// after the first time point, but no lower than the first finite temperature. RightTemp
        /// and RightTemp2 are the temperatures 60 s and 50 s before the last finite point.
        /// </summary>
        private void CalculateInitialEndpoints(Guid yVariable, Guid xVariable, ResultsZone rz)
        {
            var newMatrix = new TAMatrix(rz.Matrix, xVariable, yVariable);

            //Find our 30c initial value
            var XStart2 = newMatrix.LinearInterpolate(0, 1, rz.Matrix.GetDouble(xVariable, 0) + 30, true);
            newMatrix.LinearInterpolate(0, 1, rz.Matrix.GetDouble(xVariable, rz.Matrix.PointCount - 1), true);
            
            // look forwards in time for the first non-nan
            double firstTempValue = 0;
            for (int index = 0; index < rz.Matrix.PointCount; index++)
                if (!double.IsNaN(rz.Matrix.GetDouble(yVariable, index)) && !double.IsInfinity(rz.Matrix.GetDouble(yVariable, index)))
                {
                    firstTempValue = rz.Matrix.GetDouble(yVariable, index);
                    break;
                }

            // look backwards in the matrix for the return of a non-nan
            double previousTimePos = 0;
            for (int index = rz.Matrix.PointCount - 1; index >= 0; index--)
                if (!double.IsNaN(rz.Matrix.GetDouble(yVariable, index)) && !double.IsInfinity(rz.Matrix.GetDouble(yVariable, index)))
                {
                    previousTimePos = rz.Matrix.GetDouble(xVariable, index);
                    break;
                }
            if (XStart2 < firstTempValue)    // time fails
                XStart2 = firstTempValue;


            // Example: last finite point at 2000 s gives RightTemp2 at the temperature of 1950 s
            // and RightTemp at that of 1940 s.
            var RightValue2 = newMatrix.LinearInterpolate(0, 1, previousTimePos - 50, true);
            var RightValue = newMatrix.LinearInterpolate(0, 1, previousTimePos - 60, true);

            //Find the index and lower limit in time to start looking.
            LeftTemp = XStart2;

            //Find the index and upper limit in time to stop looking.
            RightTemp2 = RightValue2;

            // set the total curie width
            RightTemp = RightValue;
        }
        #endregion
    }
}
