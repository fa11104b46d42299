/*
 * Base class for Mercury calibration transformations. It decides whether a set of result files may
 * be calibrated and checks that a zone has enough points and the needed variables. It also fills a
 * calibration analysis file with scalars and the input tests' binary data. CanTransform runs a
 * fixed series of checks, stops at the first that fails and records the reason in LastResult; the
 * out overload runs the same checks with debug notifications turned on. SetAnalysisScalarsAndMeta
 * copies metadata from the first input file and joins every input's procedure and test bytes into
 * one byte array stored under a metadata key. Subclasses supply SetAnalysisSummarries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.CommonComponents.Analysis;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.Variables;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Analysis;
using CalroVex.ThermalCommon.Calibration;
using CalroVex.ThermalResources.Properties;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryDeviceSupport;
using CalroVex.Utils;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.PublicInterfaces.Guardian;
using CalroVex.Mercury.General;

namespace CalroVex.Mercury.General.Transformations
{
    public abstract class MercuryTransformationBase : ResultsTransformation, IMercuryTransformationBase, IMercuryAutoCalSupportedTransformation
    {
        /// <summary>
        /// Off by default, so plain CanTransform calls stay quiet; only the out overload turns it
        /// on, and only for the length of that call.
        /// </summary>
        protected bool CanTransformLoggingEnabled;

        /// <summary>
        /// Set only when a check fails; a successful CanTransform leaves the value from an earlier
        /// call in place.
        /// </summary>
        public AutoCalResult LastResult { get; protected set; }

        public abstract bool SetAnalysisSummarries(ResultsFileMercuryCalAnalysis file, TriosMercuryCommonInstrument instrument);

        /// <summary>
        /// Method to decide if we can do a transform onto the results in this instrument if the calibration option is on
        /// </summary>
        /// <param name="results"></param>
        /// <returns></returns>
        public override bool CanTransform(List<ResultsFile> results)
        {
            // Checks run in this order: file list, user permission, application instrument, then
            // each file in turn. The first failing check sets LastResult and returns false.
            if (results == null || results.Count == 0)
            {
                if (CanTransformLoggingEnabled)
                {
                    MainAppNotify.NotifyNoDialogDebug("Calibration options disabled, No files selected");
                }
                LastResult = AutoCalResult.NoTestsSelected;
                return false;
            }


            // Unlike the other checks, a missing permission sends no debug notification.
            if (!MainApp.App.Guardian.CurrentUser.IsEnabled(SettingConstants.CalibrateInstrumentSetting))
            {
                LastResult = AutoCalResult.CalibrateInstrumentNotEnabled;
                return false;
            }

            IHasInstrument mainApp = MainApp.App as IHasInstrument;

            if (mainApp == null)
            {
                if (CanTransformLoggingEnabled)
                {
                    MainAppNotify.NotifyNoDialogDebug("Calibration options disabled, MainApp as IHasInstrument is null");
                }
                LastResult = AutoCalResult.AppInstrumentNull;
                return false;
            }

            string selectedFilesInstrumentSerialNumber = null;

            foreach (var rf in results)
            {
                if (!(rf is ResultsFileMercury))
                {
                    if (CanTransformLoggingEnabled)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Calibration options disabled, Results file is not a ResultsFileMercury Type");
                    }
                    LastResult = AutoCalResult.InstrumentMercuryNull;
                    return false;
                }

                if((rf as ResultsFileMercury).TestObject == null)
                {
                    if (CanTransformLoggingEnabled)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Test Object in result file is null");
                    }
                    LastResult = AutoCalResult.InstrumentMercuryNull;
                    return false;
                }

                if (((IResultsDocEx)rf.Doc).RunningState == RunningState.Running && !CanTransformLoggingEnabled) // No notification if file is still running, too many notifications
                {
                    if (CanTransformLoggingEnabled)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Result file is still running: " + rf.Name);
                    }
                    LastResult = AutoCalResult.NewerTATestSelected;
                    return false;
                }


                // Each file's document must carry a TriosMercuryCommonInstrument; the cast on the
                // next check relies on this.
                if (((IHasInstrument)rf.Doc).Instrument == null || !(((IHasInstrument)rf.Doc).Instrument is TriosMercuryCommonInstrument))
                {
                    if (CanTransformLoggingEnabled)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Calibration options disabled, Results file instrument is not a Trios Mercury Common Instrument");
                    }
                    LastResult = AutoCalResult.InstrumentMercuryNull;
                   return false;
                }

                // Every file must come from the same type of instrument as the one the application
                // is connected to.
                if (mainApp.Instrument.InstrumentType != (((IHasInstrument)rf.Doc).Instrument as TriosMercuryCommonInstrument).InstrumentType)
                {
                    if (CanTransformLoggingEnabled)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Calibration options disabled, Connected instrument type does not match result file instrument type");
                    }
                    LastResult = AutoCalResult.InstrumentDoesNotMatch;
                    return false;
                }

                // The first file's serial number becomes the reference and every later file must
                // match it. With serials "A", "A", "B", the third file fails with DevicesNotMatch.
                // This mismatch is notified even when logging is off.
                ScalarBucket spool = rf.ScalarPool.MainBucket;
                if (selectedFilesInstrumentSerialNumber == null)
                {
                    selectedFilesInstrumentSerialNumber = spool[ScalarIds.InstrumentSerialNumber].GetString();
                }
                else
                {
                    if (spool[ScalarIds.InstrumentSerialNumber].GetString() != selectedFilesInstrumentSerialNumber)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Selected Files Instrument Serial number mismatch, calibration options disabled", null, false);
                        LastResult = AutoCalResult.DevicesNotMatch;
                        return false;
                    }

                    selectedFilesInstrumentSerialNumber = spool[ScalarIds.InstrumentSerialNumber].GetString();
                }
            }
            return true;
        }



        /// <summary>
        /// returns bool if the zone in the file has at least the points of the min pts
        /// </summary>
        /// <param name="file"> file to check </param>
        /// <param name="iZoneIndex"> zone index to check </param>
        /// <param name="minPts"> /number of points needed to be true</param>
        /// <returns></returns>
        public static bool HasCalData(ResultsFile file, int iZoneIndex, int minPts)
        {
            //Ensure safe index and non-null result matrix
            if (file.Count <= iZoneIndex || iZoneIndex < 0)
            {
                // Negative indexes and indexes past the last zone give false rather than throwing;
                // for a file with 3 zones, index 3 is rejected.
                return false;
            }
            if (file[iZoneIndex].Matrix == null)
            {
                return false;
            }
            //Ensure min count
            if (file[iZoneIndex].Matrix.PointCount < minPts)
            {
                // A zone holding 99 points fails a minimum of 100.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the zone exists and its matrix holds every listed variable.
        /// missingVariablesText always starts with the error resource text, and each problem is
        /// appended to it for display.
        /// </summary>
        public static bool HasVariables(ResultsFile rf, List<Guid> variables, int zone, out StringBuilder missingVariablesText)
        {
            bool anyVariableMissing = false;
            missingVariablesText = new StringBuilder(Resources.CalibrationMissingVariablesError);
            //Ensure safe index and non-null result matrix
            if (rf.Count <= zone || zone < 0 || rf[zone].Matrix == null)
            {
                missingVariablesText.Append(Resources.CalibrationNoData);
                return false;
            }

            // A document whose instrument is not a TriosMercuryCommonInstrument throws instead of
            // returning false.
            if (!(((IHasInstrument)rf.Doc).Instrument is TriosMercuryCommonInstrument))
            {
                throw new Exception("TZero Transfom could not retrieve Common instrument out of the result file");
            }

            //Ensure all variables are found in the results file
            foreach (Guid variable in variables)
            {
                if (!rf[zone].Matrix.ContainsVariable(variable))
                {

                    // Variables the manager cannot find are listed as "UNKNOWN"; known ones use
                    // their current name under the user's variable preferences.
                    string name = "UNKNOWN";
                    Variable v = VariablesManager.Instance.FindVariable(variable);
                    if (v != null)
                    {
                        name = v.GetCurrentName(((MainApp.App as IVariablesApp).VariablesHandler.VariablePreferences));
                    }

                    anyVariableMissing = true;
                    missingVariablesText.AppendLine();
                    missingVariablesText.Append(name);
                }
            }


            // The loop does not stop at the first gap, so the text lists every missing variable,
            // one per line.
            return !anyVariableMissing;
        }


        #region IMercuryTransformationBase Members

        /// <summary>
        /// Explicit interface member that forwards to the static check above.
        /// </summary>
        bool IMercuryTransformationBase.HasCalData(ResultsFile file, int zone, int minPts)
        {
            return HasCalData(file, zone, minPts);
        }

        /// <summary>
        /// Sets the scalarBuckets of the analysis file
        /// </summary>
        /// <param name="inputFiles"></param>
        /// <param name="analysisFile"></param>
        public virtual void SetAnalysisScalarsAndMeta(List<ResultsFile> inputFiles, ResultsFileMercuryCalAnalysis analysisFile)
        {
            //Simply set these scalars into the first result zone.
            ScalarBucket analysisFileSB = analysisFile.ScalarPool.MainBucket;
            // Only the first input file supplies pan, gas and transducer scalars and the protocol
            // version; the other files add only their test bytes below.
            ScalarBucket inputFileSB = inputFiles[0].ScalarPool.MainBucket;

            // The transformation's Parameter string is turned into an auto-calibration mode and
            // stored as its integer value.
            AutoCalAction mode = AutoCalThermalFactory.AutoAnalyisFromString(Parameter);
            analysisFileSB[ThermalScalarIds.AutoAnalysisMode].SetValue((int)mode);
            analysisFileSB[ThermalScalarIds.PanTypeId].SetValue(inputFileSB[ThermalScalarIds.PanTypeId].GetString());
            analysisFileSB[ThermalScalarIds.GasTypeId].SetValue(inputFileSB[ThermalScalarIds.GasTypeId].GetString());
            analysisFileSB[ThermalScalarIds.TransducerSerialNumber].SetValue(inputFileSB[ThermalScalarIds.TransducerSerialNumber].GetString());

            // These gas scalars are optional and are copied only when the first input file has
            // them.
            if (inputFileSB.Contains(ThermalScalarIds.GasSourceSelection))
            {
                analysisFileSB[ThermalScalarIds.GasSourceSelection].SetValue(inputFileSB[ThermalScalarIds.GasSourceSelection].GetInt());
            }
            if (inputFileSB.Contains(ThermalScalarIds.GasType2Id))
            {
                analysisFileSB[ThermalScalarIds.GasType2Id].SetValue(inputFileSB[ThermalScalarIds.GasType2Id].GetInt());
            }
            if (inputFileSB.Contains(ThermalScalarIds.GasType1Id))
            {
                analysisFileSB[ThermalScalarIds.GasType1Id].SetValue(inputFileSB[ThermalScalarIds.GasType1Id].GetInt());
            }

            analysisFileSB[ThermalScalarIds.ExperimentId].SetValue(Guid.NewGuid().ToString()); // Unique ID for each AnalyisResultsFile


            //Set the instrument protocol version.
            analysisFile.InstrumentProtocolVersion = (inputFiles[0] as ResultsFileMercury).InstrumentProtocolVersion;

            //Need to also serialize the input file binary tests into the Analysis file here...
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (ResultsFile file in inputFiles)
                {
                    ResultsFileMercury rfm = file as ResultsFileMercury;
                    MercuryProcedurePreamble procPreamble = rfm.ProcedurePreamble;

                    // Files with no test bytes add nothing, not even their procedure.
                    if (procPreamble.Test_TestBytes.Count > 0)
                    {
                        try
                        {
                            // For each file, the instrument layer procedure is written first and
                            // its raw test bytes follow, so the stream holds the files back to
                            // back in input order.
                            MercuryInstrumentItemBinaryWriter.WriteToBinary(rfm.InstrumentLayerProcedure, new BinaryWriter(ms));
                            ms.Write(procPreamble.Test_TestBytes.ToArray(), 0, procPreamble.Test_TestBytes.Count);
                        }
                        catch (Exception)
                        {
                            // A failure only sends a debug notification; the loop goes on with the
                            // next file.
                            MainAppNotify.NotifyNoDialog(NotificationLevel.Debug, 10000, "Failed to set input test (index: " + inputFiles.IndexOf(file) + ") into the analysis file");
                        }
                    }

                }
                // We have to do this last output into a byte array string, so that the result file doesn't reference, not copy this stream
                analysisFile.MetadataEx["InputFilesTestsStream"] = ms.ToArray();
            }
        }

        protected string GetSerialNumber(ResultsFileMercuryCalAnalysis analysisFile)
        {

            string transducerSN = analysisFile.ScalarPool.MainBucket[ThermalScalarIds.TransducerSerialNumber].GetString();
            char[] invalidChars = Path.GetInvalidFileNameChars();

            // Drops every character that is invalid in a file name, so a transducer serial "AB/12"
            // becomes "AB12".
            return new string(transducerSN.Where(x => !invalidChars.Contains(x)).ToArray());

             
        }
        #endregion

        #region IAutoCalSupportedTransformation Members

        public bool CanTransform(List<ResultsFile> results, out AutoCalResult result)
        {
            try
            {
                // Logging is turned on so each failed check sends its debug notification; a true
                // result maps to Success, otherwise to the reason stored in LastResult.
                CanTransformLoggingEnabled = true;
                result = CanTransform(results) ? AutoCalResult.Success : LastResult;
                CanTransformLoggingEnabled = false;
            }
            finally
            {
                // Resets the flag even when CanTransform throws, so later plain calls stay quiet.
                CanTransformLoggingEnabled = false;
            }
            return (result == AutoCalResult.Success);
        }
        #endregion
        /// <summary>
        /// private method to log the files with the cal options
        /// </summary>
        /// <param name="results"></param>
        protected void LogInputFiles(List<ResultsFile> results)
        {
            StringBuilder strBuilder = new StringBuilder();
            foreach (var rf in results)
            {
                // Each name is prefixed with ", ", so two files give "Transformation analyzing
                // files: , a, b".
                strBuilder.Append(", " + rf.FullFileName);
            }

            MainAppNotify.NotifyNoDialog(NotificationLevel.Debug, 1000, "Transformation analyzing files: " + strBuilder);
        }

        protected ResultsZone GetRampZone(ResultsFile file)
        {
            foreach (ResultsZone rz in file)
            {
                // Returns the first zone whose segment id scalar equals this fixed value. Zones
                // without that scalar are skipped, and null means no zone matched.
                if (rz.ScalarPool.MainBucket.Contains(ThermalScalarIds.SegmentId) && rz.ScalarPool.MainBucket[ThermalScalarIds.SegmentId].GetUInt() == 196614u)
                {
                    return rz;
                }
            }
            return null;
        }
    }
}
