using System;
using System.Collections.Generic;
using System.Linq;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.Analysis;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.Helpers;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Analysis;
using CalroVex.Utils;
using CalroVex.PublicInterfaces.Utils.Enums;
using System.Globalization;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.Mercury.General.CalibrationSummary;

namespace CalroVex.Mercury.General.Transformations
{
    public partial class MercuryTempCalKCellAnalysisHelper
    {

        /// <summary>
        /// Window limits in degrees around the standard's user temperature: the analysis runs from
        /// 14 below to 16 above, or 36 above on an SDT.
        /// </summary>
        protected const double TempOnsetLeftDef = 14;
        protected const double TempOnsetRightDef = 16;
        protected const double TempOnsetRightDefSdt = 36;

        /// <summary>
        /// Seconds of ramp to skip after the start temperature before the left limit may begin,
        /// because the start of a ramp is not yet steady.
        /// </summary>
        protected const double MinTimeBeforeLowerOffset = 180;
        protected const double MaxHeatingRateMinTime = 0.05;

        /// <summary>
        /// Smallest number of points a zone must hold before it is used for calibration.
        /// </summary>
        protected const int MinCalibrationPoints = 100;

        protected double StartTemp;

        public double LeftTemp;
        public double RightTemp;
        public double RightTemp2;
        protected double RampRate;

        /// <summary>
        /// Builds the analysis settings for one run and also sets LeftTemp and RightTemp on this
        /// helper, so it must be called before the GetTempOnset or GetEnthalpyAndTempOnset methods.
        /// Returns null when the test's standard is not a KCell standard, and a default object when
        /// the file has no test.
        /// </summary>
        public TempCalKCellAnalysis CreateFileAnalysisObject(ResultsFileMercury rf)
        {
            TempCalKCellAnalysis aao = new TempCalKCellAnalysis();
            ITest test = rf.TestObject;
            if(test != null)
            {
                aao.Standard = test.Standard as MercuryTemperatureKCellStandard;
                if (aao.Standard == null)
                {
                    return null;
                }

                // Throws if the metadata has no "procedureGUID" or its value is not a GUID string.
                aao.ResultFileProcedureGuid = new Guid(rf.Metadata["procedureGUID"]);

                aao.ApplyTempOffset = true;
                if (test.TestType == MercuryProcedureType.TempCalKCell)
                {
                    aao.ApplyKCell = true;
                    // For SDT tests the K cell is still applied but the temperature offset is not.
                    if (test is ISdtTest)
                    {
                        aao.ApplyTempOffset = false;
                    }
                    
                }

                StartTemp = GetStartTemp(rf);
                RampRate = GetRampRate(rf);

                // Rate is in degrees per second, so at 0.05 the minimum left temp is StartTemp +
                // 0.05 * 180 = StartTemp + 9.
                double minLeftTemp = StartTemp + RampRate * MinTimeBeforeLowerOffset;
                LeftTemp = aao.Standard.UserTemperature - TempOnsetLeftDef;
                // The window is moved right only for slow ramps of at most 0.05 degrees per second
                // (3 per minute). Faster ramps keep UserTemperature - 14 even if it is closer to
                // the start.
                if (minLeftTemp > LeftTemp && RampRate <= MaxHeatingRateMinTime)
                {
                    LeftTemp = minLeftTemp;
                }
                MainAppNotify.NotifyDialogDebug("Auto Analysis Left Temp = " + LeftTemp, null, false);
                // The cast throws if the instrument service is not an IMercuryInstrumentBase.
                RightTemp = aao.Standard.UserTemperature + (((IMercuryInstrumentBase)test.InstrumentService).GetInstrumentType == MercuryInstrumentTypes.SDT ? TempOnsetRightDefSdt : TempOnsetRightDef);
                MainAppNotify.NotifyDialogDebug("Auto Analysis Right Temp = " + RightTemp, null, false);
                
                if (rf.Sample is SampleThermal) {
                    // Multiplies SampleSize by 1e6 before storing it as the analysis sample size.
                    aao.SampleSize = (float)((rf.Sample as SampleThermal).SampleSize * 1e6);
                }
                

            }
            return aao;
        }

        /// <summary>
        /// calculates the ramp rate from a resultsFileMercury
        /// </summary>
        /// <param name="rf"> results file that will be tooken from</param>
        /// <returns></returns>
        public static double GetRampRate(ResultsFileMercury rf)
        {
           ITest test = rf.TestObject;
            if (test != null ){
                // Uses the first Ramp segment only. First throws when the procedure has none, and
                // a non-Mercury segment gives a null reference on the next line.
                RampSegment rampSeg = test.Procedure.Segments.First(x => x.Type == SegmentType.Ramp) as RampSegment;
                MercuryRampSegment mRampSeg = rampSeg.InstrumentItemSegment as MercuryRampSegment;
              // Converts degrees per minute to degrees per second, for example 10/60 = 0.1667.
              return mRampSeg.DegreesPerMinute/60.0;

           }
           return 0.0;
        }

        /// <summary>
        /// gets the stop temp from the results file
        /// </summary>
        /// <param name="rf"> results file that will be tooken from</param>
        /// <returns></returns>
        public static double GetRampStopTemp(ResultsFileMercury rf)
        {
            ITest test = rf.TestObject;
            if (test != null)
            {
                RampSegment rampSeg = test.Procedure.Segments.First(x => x.Type == SegmentType.Ramp) as RampSegment;
                MercuryRampSegment mRampSeg = rampSeg.InstrumentItemSegment as MercuryRampSegment;
                return mRampSeg.FinalTemperature;

            }
            return 0.0;
        }

        /// <summary>
        /// gets the temperature at which the ramp starts: the first point of the last zone, the
        /// ramp that the analysis runs on
        /// </summary>
        /// <param name="rf"> results file that will be tooken from</param>
        /// <returns></returns>
        public static double GetStartTemp(ResultsFileMercury rf)
        {
            if (rf.Count == 0 || rf[rf.Count - 1].Matrix.PointCount == 0)
            {
                return 0.0;
            }
            return rf[rf.Count - 1].Matrix.GetDouble(VariableConstants.Temperature, 0);
        }

        /// <summary>
        /// does the analysis to get the Tonset value
        /// uses the results file when fitting to the file
        /// </summary>
        /// <param name="rf">file of the used results</param>
        /// <param name="yVariable"> the [Y] variable for the analysis </param>
        /// <param name="xVariable"> the [X] variable for the analysis </param>
        /// <returns> returns the TOnset from that calibration</returns>
        public float GetTempOnset(ResultsFile rf, Guid yVariable, Guid xVariable, bool usePeakMin = false)
        {
            // Any failure in the analysis comes back as NaN rather than an exception, so callers
            // must check for NaN.
            try
            {
                // Only the last zone of the file is analysed.
                double calTemp = AnalysisUtils.CalculateSdtMeltPtTemperature(rf[rf.Count - 1], yVariable, xVariable, LeftTemp, RightTemp, usePeakMin);
                return (float)(calTemp);
            }
            catch(Exception)
            {
                return float.NaN;
            }
        }


        /// <summary>
        /// Gets the enthalpy value and Tonset using the transformation methods from thermalCommon analysis
        /// </summary>
        /// <param name="rf">file of used results</param>
        /// <param name="yVariable">the [Y] variable for enthalpy </param>
        /// <param name="xVariable"></param>
        /// <returns></returns>
        public TempKcellAnalysisResult GetEnthalpyAndTempOnset(ResultsFile rf, Guid yVariable, Guid xVariable)
        {
            try
            {
                double calEnthalpy = AnalysisUtils.CalculateEnthalpy(rf[rf.Count - 1], yVariable, xVariable, LeftTemp, RightTemp);
                // The value is read back from the zone's scalar pool after CalculateEnthalpy has
                // run there. The return value of that call is not used. The sign is dropped, and
                // the text round trip through the current culture keeps the parse consistent with
                // the formatting.
                float enthalpy = float.Parse(Math.Abs(rf[rf.Count - 1].ScalarPool[ScalarIds.EnthalpyNormalized].GetNumericValue()).ToString(CultureInfo.CurrentCulture));

                float tzero = float.Parse(rf[rf.Count - 1].ScalarPool[AnalysisScalarIds.OnsetX].GetNumericValue().ToString(CultureInfo.CurrentCulture));
                float onsetCalSlope = float.Parse(rf[rf.Count - 1].ScalarPool[ScalarIds.OnsetCalSlope].GetNumericValue().ToString(CultureInfo.CurrentCulture));
                // The enthalpy is divided by 1000 before it is stored, for example 28450 becomes
                // 28.45.
                return new TempKcellAnalysisResult(tzero, enthalpy / 1000, onsetCalSlope);

            }

            catch (Exception)
            {
                // On any failure all three fields are NaN.
                return new TempKcellAnalysisResult(float.NaN, float.NaN, float.NaN);
            }


        }

        /// <summary>
        /// Returns the cal value from curie point computation code
        /// </summary>
        /// <param name="rf">The result file </param>
        /// <param name="yVariable">The y variable of the analysis</param>
        /// <param name="xVariable">THe x variable of the analysis</param>
        /// <param name="standardTemp">The standard temperature </param>
        /// <returns>The result of the analysis</returns>
        public double GetEndsetTemp(ResultsFile rf, Guid yVariable, Guid xVariable, float standardTemp, bool invertDerivative = true)
        {
            // This replaces LeftTemp, RightTemp and RightTemp2 with limits found from the data,
            // which overwrites the window set by CreateFileAnalysisObject.
            try
            {
                CalculateEndpoints(yVariable, xVariable, standardTemp, rf[rf.Count - 1], invertDerivative);
                double calTemp = AnalysisUtils.CalculateCuriePtTemperature(rf[rf.Count - 1], yVariable, xVariable, LeftTemp, RightTemp, RightTemp2);
                return calTemp;
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        ///  Gets the Tonset result out of the file for the tga melt point calibration
        /// </summary>
        /// <param name="rf">the results file </param>
        /// <param name="yVariable">The Y variable of the anlaysis</param>
        /// <param name="xVariable">the x variable of the analysis</param>
        /// <param name="standardTemp">the standards temperature</param>
        /// <returns></returns>
        public double GetTgaMeltOnsetTemp(ResultsFile rf, Guid yVariable, Guid xVariable, float standardTemp)
        {
            try
            {
                // This sets LeftTemp and RightTemp again before the melt analysis uses them.
                CalculateEndpointsOnset(yVariable, xVariable, standardTemp, rf[rf.Count - 1]);
                double calTemp = AnalysisUtils.CalculateTgaMeltPtTemperature(rf[rf.Count - 1], yVariable, xVariable, LeftTemp, RightTemp);
                return calTemp;
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Does a curie point calculation on the Zone to get the right end point and second end point
        /// </summary>
        /// <param name="yVariable"> Y variable </param>
        /// <param name="xVariable">x variable</param>
        /// <param name="standardTemp"> The standards temperature </param>
        /// <param name="rz"> the zone the calculations are done upon</param>
        private void CalculateEndpoints(Guid yVariable, Guid xVariable, float standardTemp, ResultsZone rz, bool invertDerivative = true)
        {
            double curieTemp = standardTemp;
            List<Guid> variableList = new List<Guid>();
            variableList.Add(VariableConstants.ExperimentTimeSeconds);
            variableList.Add(xVariable);
            variableList.Add(yVariable);
            // The two empty entries hold index positions, because CuriePtMatrix reads its columns
            // by position in this list.
            variableList.Add(Guid.Empty);//dumby to keep index spaces.
            variableList.Add(Guid.Empty);//dumby to keep index spaces.
            CuriePtMatrix cpm = new CuriePtMatrix(rz.Matrix, variableList, curieTemp, invertDerivative);
            double rightEnd;
            double curieOffset;
            // If no limit is found, the fallback offset is the standard temperature + 10 and the
            // right end is that + 10, for example 358 gives 368 and 378.
            if (!cpm.GetTempLimitSlopeLimit(out curieOffset, out rightEnd))
            {
                curieOffset = curieTemp + 10;
                rightEnd = curieOffset + 10;
            }
            LeftTemp = cpm.GetTempStart();
            RightTemp = curieOffset;
            RightTemp2 = rightEnd;
        }

        /// <summary>
        /// Sets the melt onset window around the standard's temperature: from the start found in the
        /// zone, but not before 14 degrees below the standard, to 16 degrees above it
        /// </summary>
        /// <param name="yVariable"> Y variable </param>
        /// <param name="xVariable">x variable</param>
        /// <param name="standardTemp"> The standards temperature </param>
        /// <param name="rz"> the zone the calculations are done upon</param>
        private void CalculateEndpointsOnset(Guid yVariable, Guid xVariable, float standardTemp, ResultsZone rz)
        {
            List<Guid> variableList = new List<Guid>();
            variableList.Add(VariableConstants.ExperimentTimeSeconds);
            variableList.Add(xVariable);
            variableList.Add(yVariable);
            variableList.Add(Guid.Empty);//dumby to keep index spaces.
            variableList.Add(Guid.Empty);//dumby to keep index spaces.
            CuriePtMatrix cpm = new CuriePtMatrix(rz.Matrix, variableList, standardTemp, false);
            LeftTemp = Math.Max(cpm.GetTempStart(), standardTemp - TempOnsetLeftDef);
            RightTemp = standardTemp + TempOnsetRightDef;
        }
    }
}
