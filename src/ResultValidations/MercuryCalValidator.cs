/*
 * Decides whether a set of Mercury results files can serve as a calibration check and, for SDT
 * temperature and enthalpy checks, carries out that check. CanValidateEx screens the list: every
 * file must be a Mercury results file of the running instrument's type, from one serial number,
 * with a populated last zone and a test object. On T and TG instruments, every file that applies a
 * temperature calibration must apply the same one. VerifySdtTempEnthalpyCalibration runs that
 * screen first, then for each file builds a ValidateSdtTempKcell, reads reference values and
 * tolerance windows, measures an onset, endset or peak, and shows a pass or fail dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.Mercury.General.Transformations;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Analysis;
using CalroVex.ThermalCommon.Calibration;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;

namespace CalroVex.Mercury.General.ResultValidations
{
    public class MercuryCalValidator : CalValidator
    {
        #region public methods

        #region Overrides

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileList"></param>
        /// <returns></returns>
        override public AutoCalResult CanValidateEx(List<ResultsFile> fileList)
        {
            try
            {
                // An empty list is rejected up front with CAL_VALIDATOR_CANT_MIXTURE, so it cannot
                // pass by default.
                if (fileList.Count == 0) return AutoCalResult.CAL_VALIDATOR_CANT_MIXTURE;

                // Every file is compared against the type of the instrument the application holds,
                // and the same value decides below whether the calibration GUID check runs.
                InstrumentType myInstrumentType = ((IHasInstrument)MainApp.App).Instrument.InstrumentType;
                // new Guid() equals Guid.Empty, which the loop treats as "no temperature
                // calibration seen yet"; the empty instSN plays the same role for serial numbers.
                Guid myCalId = new Guid();
                string instSN = "";

                foreach (ResultsFile file in fileList)
                {
                    // Any file that is not a ResultsFileMercury stops the whole check with
                    // CAL_VALIDATOR_MISSING_DATA.
                    var mResultFileM = file as ResultsFileMercury;
                    if (mResultFileM == null)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Mercury Results File is NULL when casting a ResultsFile", null);
                        return AutoCalResult.CAL_VALIDATOR_MISSING_DATA;
                    }
                    // A missing test object is only logged here; the file is still rejected at the
                    // zone check after the instrument type check, so a wrong instrument type takes
                    // precedence in the returned code.
                    if (mResultFileM.TestObject == null)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Mercury Results File TestObject is NULL!!!", null);
                    }
                    if (file.InstrumentType != myInstrumentType) return AutoCalResult.CAL_VALIDATOR_WRONG_INSTRUMENT_TYPE;

                    int index = file.Count - 1;
                    // Only the last zone of each file is inspected, and it needs a data matrix of
                    // at least 100 points; for example, a last zone with 99 points makes the whole
                    // list CAL_VALIDATOR_CALIBRATION_NOT_VALID.
                    if (file[index].Matrix == null || file[index].Matrix.PointCount < 100 || mResultFileM.TestObject == null)
                    {
                        return AutoCalResult.CAL_VALIDATOR_CALIBRATION_NOT_VALID;
                    }
                    // Make sure all the results files are of the same instrument
                    if (instSN == "")
                    {
                        // The first file fixes the expected serial number, and any later file with
                        // a different one ends the check.
                        instSN = file.InstrumentSerialNumber;
                    }
                    else if (instSN != file.InstrumentSerialNumber)
                    {
                        return AutoCalResult.CAL_VALIDATOR_DIFFERNT_INSTRUMENT_SN;
                    }

                    //-- At this time, 2/2020, we only support T and TG instruments (SDT excluded) --//
                    if (myInstrumentType == InstrumentType.MERCURY_T 
                        || myInstrumentType == InstrumentType.MERCURY_TG)
                    {
                        //**********
                        //** Temperature/Transition Calibration uses 2 test results. Make sure both
                        //** Reference to the SAME calibration.
                        ICalibrationSummaryBase mTempresult = mResultFileM.TestObject.AppliedCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Temperature);
                        // Files with no applied temperature calibration skip this check, so a list
                        // mixing calibrated and uncalibrated files can still pass it.
                        if ( mTempresult != null)
                        {
                            Guid calID = mResultFileM.TestObject.AppliedCalibrations.First(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Temperature).InstrumentResponse.GUID;

                            // Have we viewed a Temperature/Transition Calibration test result yet?
                            if (myCalId == Guid.Empty)
                            {
                                // Only the first temperature calibration in each file's
                                // AppliedCalibrations is compared, and the first file that has one
                                // sets the GUID the others must match.
                                myCalId = calID;
                            }
                            else if (calID != myCalId)
                            {
                                return AutoCalResult.CAL_VALIDATOR_SEPARATE_CALIBRATIONS;
                            }

                        }
                    }
                }

                // Reached only when every file passed every check.
                return AutoCalResult.CAL_VALIDATOR_SUCCESSFUL;
            }
            catch (Exception mEx)
            {
                // Any exception is logged and turned into CAL_VALIDATOR_UNKNOWN_FAILURE, so
                // callers always get a result code instead of an exception.
                MainAppNotify.NotifyNoDialogDebug("Exception in MercuryCalValidator CanValidateEx: " + mEx, null);
                return AutoCalResult.CAL_VALIDATOR_UNKNOWN_FAILURE;
            }
        }
        #endregion //-- Overrides --//

        #region NEW Removed when moving InstrumentMercury into InstrumentThermal

        /// <summary>
        /// Reads the temperature and enthalpy verification windows from the test object.
        /// </summary>
        /// <param name="rf"></param>
        /// <param name="tempWindow">Temperature window</param>
        /// <param name="enthalpyWindow">Enthalpy window as a fraction</param>
        public override void GetEnthalpyAndTempWindow(ResultsFile rf, out double tempWindow, out double enthalpyWindow)
        {
            // Both outputs start at 0.0, which is what the caller gets back when the test object
            // is missing.
            tempWindow = 0.0;
            enthalpyWindow = 0.0;
            var test = (rf as ResultsFileMercury).TestObject;
            if (test == null) return;

            decimal dectempWindow = Convert.ToDecimal(test.VerificationCriteriaTemperature);
            // The temperature window is used unscaled as an absolute tolerance on the difference
            // between measured and reference temperature.
            tempWindow = Convert.ToDouble(dectempWindow);
            //-- Different type of Calibration do not store the numbers the same way --//
            if (test.TestType == MercuryProcedureType.MELT)
            {
                // Melt tests get a fixed enthalpy window of -0.01 whatever the test object stores.
                enthalpyWindow = -0.01;
            }
            else
            {
                decimal decenthalpyWindow = Convert.ToDecimal(test.VerificationCriteriaEnthalpy);
                enthalpyWindow = Convert.ToDouble(decenthalpyWindow);
                // The stored enthalpy criterion is taken as a percentage and turned into a
                // fraction, e.g. 2 becomes 0.02; a stored value of exactly -0.01 is kept unscaled,
                // matching the value used for melt tests.
                if (enthalpyWindow != -0.01) enthalpyWindow = enthalpyWindow / 100.0;

            }
        }
        /// <summary>
        /// Reads the temperature verification window from the test object.
        /// </summary>
        /// <param name="rf"></param>
        /// <param name="tempWindow">Temperature window</param>
        public override void GetTempWindow(ResultsFile rf, out double tempWindow)
        {
            // Reuses the combined reader and discards the enthalpy window, so both methods read
            // the temperature window the same way.
            GetEnthalpyAndTempWindow(rf, out tempWindow, out _);
        }
        /// <summary>
        /// Returns the standard name unchanged.
        /// </summary>
        /// <param name="standardName"></param>
        /// <returns></returns>
        public override string GetTextStandardText(string standardName)
        {
            // Standard names are shown as stored; VerifySdtTempEnthalpyCalibration passes each
            // name through here before formatting its messages.
            return standardName;
        }

        /// <summary>
        /// Override hooks that hand the base class the Mercury validator types for DSC
        /// temperature/enthalpy and TGA Curie checks; both constructors search the file's zones for
        /// the ramp segment.
        /// </summary>
        protected override ValidateTemperatureEnthalpy GetDerivedDSCValidator(ResultsFile rf)
        {
            return new MercuryValidateTemperatureKCell(rf);
        }

        protected override ValidateCurie GetDerivedTGAValidator(ResultsFile rf)
        {
            return new MercuryValidateCurie(rf);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileList"></param>
        /// <returns></returns>
        public AutoCalResult VerifySdtTempEnthalpyCalibration(List<ResultsFile> fileList)
        {
            // The list-wide screen runs first; if it fails, its code is returned unchanged and no
            // file is measured.
            AutoCalResult myResult = CanValidateEx(fileList);
            if (myResult == AutoCalResult.CAL_VALIDATOR_SUCCESSFUL)
            {
                // failure records whether any file failed, because myResult is overwritten for
                // each file and on its own would reflect only the last one.
                bool failure = false;
                foreach (var rf in fileList)
                {
                    var validator = new ValidateSdtTempKcell(rf);
                    // Stops at the first file with no matching ramp zone or no standard, while
                    // dialogs already shown for earlier files remain.
                    var checkResult = CheckData(validator);
                    if (checkResult != AutoCalResult.CAL_VALIDATOR_SUCCESSFUL)
                        return checkResult;

                    double refTemp, refEnthalpy;
                    string standard;
                    // Reference temperature and enthalpy come from the file's standard, with
                    // enthalpy scaled by 1000; a missing standard stops the run with
                    // CAL_VALIDATOR_ERROR_GETTING_KCELL_DATA.
                    double tempmin = 0.0, enthmin = 0.0;
                    // Get the Window Values to check against
                    if (!validator.FetchRefValues(out refTemp, out refEnthalpy, out standard))
                        return AutoCalResult.CAL_VALIDATOR_ERROR_GETTING_KCELL_DATA;

                    //--------------------------------------------------------------------------
                    // get the calibration window values

                    GetEnthalpyAndTempWindow(rf, out tempmin, out enthmin);
                    // tempmin is an absolute temperature tolerance and enthmin a fraction, as
                    // GetEnthalpyAndTempWindow produces them, despite the names.
                    MainAppNotify.NotifyNoDialogDebug("Validation Window: Temp = "+ tempmin.ToString()+ " Enthalpy: "+ enthmin.ToString(), null);
                    double measured;
                    // measuredEnthalpy stays 0.0 for Curie and melt measurements; it is compared
                    // only for INDIUM tests, which take the peak integration branch unless the
                    // standard reports IsCurie.
                    double measuredEnthalpy = 0.0;
                    // The measurement is chosen by the standard first and the test type second: a
                    // Curie standard uses the endset of the weight curve, a MELT test the onset of
                    // the temperature difference curve, and anything else integrates the
                    // normalized heat flow peak for onset and enthalpy.
                    if (validator.Standard.IsCurie)
                    {
                        if (!validator.FetchCurieAutoCalc(out measured))
                            return AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
                    }
                    else if(validator.TestType == MercuryProcedureType.MELT)
                    {
                        if (!validator.FetchMeltOnsetAutoCalc(out measured))
                        {
                            return AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
                        }
                    }
                    else
                    {
                        //-- If we are here, this is Enthalpy Validation --//
                        if (!validator.FetchPeakIntegrationOnsetAndEnthalpyAutoCalc(out measured, out measuredEnthalpy))
                            return AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
                    }
                    
                    // Temperature check example: measured 157.2 against reference 156.6 gives a
                    // delta of 0.6, which fails a window of 0.5 and passes one of 1.0; a delta
                    // equal to the window passes.
                    var delta = Math.Abs(measured - refTemp);
                    string messageStr = "";
                    // INDIUM tests are judged only on enthalpy, and every other test type only on
                    // temperature.
                    if (validator.TestType != MercuryProcedureType.INDIUM)
                    {
                        if (delta > tempmin)
                        {
                            myResult = AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
                            failure = true;
                            messageStr = string.Format(Resources.ValidationFailedResultsSDT, GetTextStandardText(standard),
                                DoubleFormatter.Format(delta, DoubleFormatter.DoubleFormat.ftFixedDecimal, 8, 4, false), tempmin);
                        }
                        else
                        {
                            myResult = AutoCalResult.CAL_VALIDATOR_SUCCESSFUL;
                            messageStr = string.Format(Resources.ValidationPassedResultsSDT, GetTextStandardText(standard),
                                DoubleFormatter.Format(delta, DoubleFormatter.DoubleFormat.ftFixedDecimal, 8, 4, false), tempmin);
                        }
                    }
                    else
                    {
                        // Relative enthalpy error example: measured 27.9 against reference 28.6
                        // gives 0.7/28.6 ≈ 0.0245, which fails a window of 0.02, and the message
                        // shows 2.4476 against 2 as percentages.
                        double enthalpyEsr = Math.Abs((measuredEnthalpy - refEnthalpy) / refEnthalpy);
                        if (enthalpyEsr > enthmin)
                        {
                            myResult = AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
                            failure = true;
                            messageStr = string.Format(Resources.ValidationFailedResultsSDTEnthalpy, GetTextStandardText(standard),
                                DoubleFormatter.Format(100.0 * enthalpyEsr, DoubleFormatter.DoubleFormat.ftFixed, 10, 4, false), enthmin*100.0);
                        }
                        else
                        {
                            myResult = AutoCalResult.CAL_VALIDATOR_SUCCESSFUL;
                            messageStr = string.Format(Resources.ValidationPassedResultsSDTEnthalpy, GetTextStandardText(standard),
                                DoubleFormatter.Format(100.0 * enthalpyEsr, DoubleFormatter.DoubleFormat.ftFixed, 10, 4, false), enthmin*100.0);
                        }
                    }

                    // One dialog per file, at Error level on failure and UserActionSuccess level
                    // on a pass.
                    MainAppNotify.NotifyDialog(myResult == AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED ? CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.Error : CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.UserActionSuccess, 10833, messageStr);
                }

                // The overall result is failed if any file failed, even when later files passed.
                if (!failure)
                {
                    myResult = AutoCalResult.CAL_VALIDATOR_SUCCESSFUL;
                }
                else
                {
                    myResult = AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;

                }
            }
            return myResult;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="validator"></param>
        /// <returns></returns>
        private AutoCalResult CheckData(ValidateSdtTempKcell validator)
        {
            // RampIndex stays -1 when the constructor found no zone with the expected segment id.
            if (validator.RampIndex < 0) 
                return AutoCalResult.CAL_VALIDATOR_CALIBRATION_NOT_VALID;

            // Standard is null when the file has no test object; it is checked here so the caller
            // can use validator.Standard without a null check.
            if (validator.Standard == null)
                return AutoCalResult.CAL_VALIDATOR_ERROR_GETTING_KCELL_DATA;

            return AutoCalResult.CAL_VALIDATOR_SUCCESSFUL;
        }
        #endregion //--    NEW Removed when moving InstrumentMercury into InstrumentThermal  --//
        #endregion
    }
}
