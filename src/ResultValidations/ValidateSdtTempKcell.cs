/*
 * Gathers what one SDT calibration check needs from a Mercury results file: the index of the ramp
 * zone, the test's KCell standard and test type, and auto-calculated measurements. The constructor
 * does all the parsing and sets up an analysis helper for the file. Each Fetch method then runs
 * one helper analysis and reports success only when its values are finite. MercuryCalValidator
 * uses RampIndex and Standard to screen the file, FetchRefValues for the expected values, and one
 * of the three auto-calc methods chosen by the standard and the test type.
 */
using System;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.General.Transformations;
using CalroVex.ThermalCommon;
using CalroVex.Utils;

// ReSharper disable InconsistentNaming

namespace CalroVex.Mercury.General.ResultValidations
{
    /// <summary>
    /// 
    /// </summary>
    public sealed class ValidateSdtTempKcell
    {
        readonly ResultsFileMercury _mercuryResultsFile;
        public readonly MercuryTemperatureKCellStandard Standard;
        public readonly MercuryProcedureType TestType;
        readonly MercuryTempCalKCellAnalysisHelper _analysisHelper = new MercuryTempCalKCellAnalysisHelper();


        // ReSharper disable once RedundantAssignment
        public ValidateSdtTempKcell(ResultsFile results)
        {
            // A direct cast: results that are not a ResultsFileMercury throw InvalidCastException
            // here instead of being filtered out.
            _mercuryResultsFile = (ResultsFileMercury)results;
            #region parse zones

            // Unlike the other validators this loop does not break, so RampIndex ends up at the
            // last matching zone. It stays -1 when no zone matches.
            RampIndex = -1;
            foreach (var zone in results)
            {
                if (zone.ScalarPool.MainBucket.Contains(ThermalScalarIds.SegmentId) && zone.ScalarPool.MainBucket[ThermalScalarIds.SegmentId].GetUInt() == 196614u)
                {
                    RampIndex = results.IndexOf(zone);
                }
            }
            #endregion //-- Parse Zones --//

            // Without a test object, Standard stays null and TestType keeps its default value, and
            // callers check Standard before measuring.
            if (_mercuryResultsFile.TestObject != null)
            {
                // Also a direct cast, so a standard of another type throws here, whereas
                // FetchRefValues uses as and returns false.
                Standard = (MercuryTemperatureKCellStandard)_mercuryResultsFile.TestObject.Standard;
                TestType = _mercuryResultsFile.TestObject.TestType;
            }

            // The helper's analysis object for this file is created once, in the constructor,
            // before any Fetch method calls the helper.
            _analysisHelper.CreateFileAnalysisObject(_mercuryResultsFile);
        }

        public int RampIndex { get; private set; }  // this is where the melt events occurred

        public bool FetchCurieAutoCalc(out double tempCurie)
        {
            MainAppNotify.NotifyNoDialogDebug("Performing SDT Curie Auto Calc", null);
            // Uses the standard's expected temperature as input; without a standard there is
            // nothing to measure against.
            if (Standard == null)
            {
                tempCurie = double.NaN;
                return false;
            }
            // The standard's expected temperature is passed in with the weight and temperature
            // signals; a NaN or infinite endset counts as failure.
            tempCurie = _analysisHelper.GetEndsetTemp(_mercuryResultsFile, ThermalVariableConstants.Weight, VariableConstants.Temperature, Standard.UserTemperature, false);
            MainAppNotify.NotifyNoDialogDebug("Endset Measured temp found to be: " + tempCurie.ToString(), null);
            return !double.IsNaN(tempCurie) && !double.IsInfinity(tempCurie);
        }
        public bool FetchMeltOnsetAutoCalc(out double tempMelt)
        {
            MainAppNotify.NotifyNoDialogDebug("Performing SDT Onset Auto Calc", null);
            // usePeakMin is true unless the sample is marked IsExothermDown, and it is passed to
            // the onset search on the temperature difference signal.
            bool usePeakMin = ((_mercuryResultsFile.Sample as SampleThermal).IsExothermDown) ? false : true;
            tempMelt = _analysisHelper.GetTempOnset(_mercuryResultsFile, ThermalVariableConstants.TemperatureDifference, VariableConstants.Temperature, usePeakMin);
            MainAppNotify.NotifyNoDialogDebug("Onset Measured temp found to be: " + tempMelt.ToString(), null);
            return !double.IsNaN(tempMelt) && !double.IsInfinity(tempMelt);
        }
        public bool FetchPeakIntegrationOnsetAndEnthalpyAutoCalc(out double tempMelt, out double enthalpy)
        {
            MainAppNotify.NotifyNoDialogDebug("Performing SDT Peak Integration Auto Calc", null);
            var results = _analysisHelper.GetEnthalpyAndTempOnset(_mercuryResultsFile, ThermalVariableConstants.NormalizedHeatFlow, VariableConstants.Temperature);
            // Enthalpy is multiplied by 1000 to match the scaling FetchRefValues applies to the
            // reference, so the relative error compares like values.
            enthalpy = results.Enthalpy * 1000;
            tempMelt = results.TemperatureOnset;
            // Fails if either value is NaN or infinite, because both are required before the
            // pass/fail comparison.
            return !double.IsNaN(tempMelt) && !double.IsInfinity(tempMelt) && !double.IsNaN(enthalpy) && !double.IsInfinity(enthalpy);
        }
        /// <summary>
        /// Find the assumed transition from the Test Object while Interrogating the Standard for teh Associated values - in C
        /// </summary>
        /// <returns></returns>
        public bool FetchRefValues(out double tempRef, out double enthalpyRef, out string standard)
        {

            tempRef = 0.0;
            enthalpyRef = 0.0;
            standard = "";
            if (_mercuryResultsFile.TestObject == null)
                return false;
            // Uses as, so a missing or differently typed standard returns false with the outputs
            // left at 0.0 and an empty name.
            var k = _mercuryResultsFile.TestObject.Standard as MercuryTemperatureKCellStandard;
            if (k == null)
                return false;
            standard = k.UserName;
            tempRef = k.UserTemperature;
            enthalpyRef = k.UserEnthalpy * 1000;
            return true;
        }
    }
}
