/*
 * Keeps the instrument's stored calibration history and sends new calibrations to the hardware.
 * ApplyCalibration first checks that no procedure is running and that every summary holds valid
 * data. It then sends each summary to the transducer (thermal imaging) or to the cortex (all other
 * types). After each successful send it calls UpdateCalSummaries, which merges that summary into
 * TheCalibrationService.AllCalibrations. That merge trims old entries of the same kind, drops
 * imaging and dead-time entries whose dependencies no longer hold, appends the new summary and
 * resets every IsApplied flag. The default set is refreshed and the list saved only once the whole
 * batch has been sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.Utils;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.ThermalResources.Properties;

namespace CalroVex.Mercury.General
{
    public abstract partial class TriosMercuryCommonInstrument : CalroVex.AppCommonContainer.AppCommonInstrument,
                                               INavigationProvider,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrumentDocumentSupport,
                                               CalroVex.MercuryCommonExecutionService.IExecutionServiceErrorDelegate,
                                               CalroVex.MercuryCommonExecutionService.IExecutionServiceInstrumentDelegate,
                                               CalroVex.MercuryCommonTestService.ITestServiceTriosPluginDelegate,
                                               CalroVex.MercuryCommonApplicationService.IApplicationServiceTriosPluginDelegate,
                                               CalroVex.PrismUtility.IService,
                                               System.ComponentModel.INotifyPropertyChanged,
                                               System.IDisposable,
                                               ICmdConsumer,
                                               ICalibrationSummaryManagement,
                                               CalroVex.CommonComponents.General.FastSerialization.IVeryFastSerializableObjectFactory,
                                               ISupportsInstrumentCalibration,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrumentDataSupport,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IFileTokens,
                                               ICalibrationServiceTriosPluginDelegate,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrumentActivity,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrumentAutomation,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrControlProxy,
                                               RequestCenter.IRequestHandler,
                                               CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.ISupportEndOfResultFileAction,
                                               IImageProvider
    {
        // Merges one newly applied summary into AllCalibrations. It removes entries the new one
        // supersedes, appends the new one, then marks as applied only those entries whose GUID
        // matches what the cortex currently holds for their type.
        public void UpdateCalSummaries(ICalibrationSummaryBase calibration)
        {
            // These snapshots are taken before any removal. The dependency checks in the branches
            // below therefore look at the imaging entries that existed when the method was
            // entered.
            var thermalImagingCals = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations.Where(x => x is ThermalImaginingCalibrationSummary));
            var tempImagingCals = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations.Where(x => x is ImagingCalibrationSummary));

            // Calibration types not listed here skip trimming and go straight to the dead-time
            // cleanup and append below.
            switch (calibration.InstrumentResponse.CalibrationType)
            {
                case CalibrationTypes.PressurizedGas:
                case CalibrationTypes.SampleGas:
                    {
                        // The matches are copied into a new list first, so removing them from
                        // AllCalibrations does not change the sequence being enumerated. No stored
                        // entry of this class survives; the incoming summary is appended later.
                        foreach (var cal in new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations.Where(x => x is MassSpecSampleGasCalibrationSummary)))
                        {
                            TheCalibrationService.AllCalibrations.Remove(cal);
                        }

                        break;
                    }
                case CalibrationTypes.Thermocouple:
                    {
                        // This query is deferred, so each Count() and First() re-reads the current
                        // AllCalibrations. With 12 stored thermocouple entries, the loop removes
                        // the 3 oldest and leaves 9, and the appended new one makes 10.
                        var tempCals = TheCalibrationService.AllCalibrations.Where(x => x is ThermocoupleCalibrationSummary).OrderBy(x => x.Date);

                        while (tempCals.Count() >= 10)
                        {
                            TheCalibrationService.AllCalibrations.Remove(tempCals.First());

                            // On Trios instruments only, each pass also removes imaging and
                            // thermal imaging entries whose Thermocouple dependency is null.
                            if (this.TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Trios)
                            {
                                foreach (var cal in new List<ICalibrationSummaryBase>(tempImagingCals.Where(cal => cal.Dependencies[CalibrationTypes.Thermocouple] == null)))
                                {
                                    TheCalibrationService.AllCalibrations.Remove(cal);
                                }

                                foreach (var cal in new List<ICalibrationSummaryBase>(thermalImagingCals.Where(cal => cal.Dependencies[CalibrationTypes.Thermocouple] == null)))
                                {
                                    TheCalibrationService.AllCalibrations.Remove(cal);
                                }
                            }
                        }

                        break;
                    }
                case CalibrationTypes.KCell:
                    {
                        // Deferred like the thermocouple query, so the oldest K-constant entries
                        // are removed one by one until 9 remain.
                        var kCellCals = TheCalibrationService.AllCalibrations.Where(x => x is KConstantCalibrationSummary).OrderBy(x => x.Date);

                        while (kCellCals.Count() >= 10)
                        {
                            TheCalibrationService.AllCalibrations.Remove(kCellCals.First());

                            if (this.TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Trios)
                            {
                                // After a K-cell calibration is dropped, the imaging entries
                                // are checked on their KCell dependency.
                                foreach (var cal in new List<ICalibrationSummaryBase>(tempImagingCals.Where(cal => cal.Dependencies[CalibrationTypes.KCell] == null)))
                                {
                                    TheCalibrationService.AllCalibrations.Remove(cal);
                                }

                                foreach (var cal in new List<ICalibrationSummaryBase>(thermalImagingCals.Where(cal => cal.Dependencies[CalibrationTypes.KCell] == null)))
                                {
                                    TheCalibrationService.AllCalibrations.Remove(cal);
                                }
                            }
                        }

                        break;
                    }
                case CalibrationTypes.KCellPlumbingDeadTime:
                    {
                        // The loop runs over the snapshot list rather than AllCalibrations itself,
                        // so removals do not disturb the enumeration. Entries with no dependencies
                        // are skipped.
                        foreach (var cal in tempImagingCals)
                        {
                            if (cal.Dependencies.Count > 0)
                            {
                                // An imaging entry is dropped only when it shares the incoming
                                // summary's Thermocouple dependency (compared with ==) and its
                                // KCell dependency has the same string form.
                                if (cal.Dependencies[CalibrationTypes.Thermocouple] == calibration.Dependencies[CalibrationTypes.Thermocouple])
                                {
                                    if (cal.Dependencies[CalibrationTypes.KCell].ToString() == calibration.Dependencies[CalibrationTypes.KCell].ToString())
                                    {
                                        TheCalibrationService.AllCalibrations.Remove(cal);
                                    }
                                }
                            }
                        }

                        break;
                    }
                case CalibrationTypes.KCellEvaporationDeadTime:
                    {
                        // On DSC instruments, evaporation dead-time entries are trimmed by type to
                        // keep the history bounded. Other instrument types instead remove thermal
                        // imaging entries built on the same thermocouple and K-cell.
                        if (this.TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Dsc)
                        {
                            var count = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations
                                            .Where(x => x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType)
                                            .OrderBy(x => x.Date)).Count;

                            // Count is the number left after each removal, so with 10 stored the
                            // oldest is removed and 9 remain, leaving room for the incoming one.
                            while (count >= 10)
                            {
                                var sortedCals = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations
                                                    .Where(x => x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType)
                                                    .OrderBy(x => x.Date));
                                // Count is set from the list before the removal, so a list of 10
                                // yields 9 and the loop stops after one removal.
                                count = sortedCals.Count - 1;
                                TheCalibrationService.AllCalibrations.Remove(sortedCals.First());
                            }
                        }
                        else
                        {
                            foreach (var cal in thermalImagingCals)
                            {
                                if (cal.Dependencies.Count > 0)
                                {

                                    if (cal.Dependencies[CalibrationTypes.Thermocouple] == calibration.Dependencies[CalibrationTypes.Thermocouple])
                                    {
                                        if (cal.Dependencies[CalibrationTypes.KCell].ToString() == calibration.Dependencies[CalibrationTypes.KCell].ToString())
                                        {
                                            TheCalibrationService.AllCalibrations.Remove(cal);
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    }
                case CalibrationTypes.IntegrationConstants:
                    {
                        // Every stored integration constant entry is removed. The ordering has no
                        // effect on which entries go.
                        foreach (var cal in new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations.Where(x => x is IntegrationConstantCalibrationSummary).OrderBy(x => x.Date)))
                        {
                            TheCalibrationService.AllCalibrations.Remove(cal);
                        }

                        break;
                    }
                case CalibrationTypes.ThermalImaging:
                    {
                        // All existing thermal imaging entries are cleared, so only the incoming
                        // one will remain after the append.
                        foreach (var cal in new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations.Where(x => x is ThermalImaginingCalibrationSummary)
                                                    .OrderBy(x => x.Date)))
                        {
                            TheCalibrationService.AllCalibrations.Remove(cal);
                        }

                        break;
                    }
                case CalibrationTypes.Temperature:
                case CalibrationTypes.Displacement:
                case CalibrationTypes.Force:
                case CalibrationTypes.MdscTemperature:
                case CalibrationTypes.DMAStrain:
                case CalibrationTypes.DMAStress:
                case CalibrationTypes.Compliance:
                case CalibrationTypes.Misc:
                    {
                        // Only BaseCalibrationSummary entries of the incoming type are counted, so
                        // each of these types keeps its own history of at most 9 before the
                        // append.
                        var count = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations
                                        .Where(x => x is BaseCalibrationSummary
                                                 && x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType)
                                        .OrderBy(x => x.Date)).Count;

                        // This trims as the DSC evaporation branch does, so a full list of 10
                        // is trimmed to 9.
                        while (count >= 10)
                        {
                            var sortedCals = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations
                                                .Where(x => x is BaseCalibrationSummary
                                                         && x.InstrumentResponse.CalibrationType == calibration.InstrumentResponse.CalibrationType)
                                                .OrderBy(x => x.Date));
                            count = sortedCals.Count - 1;
                            TheCalibrationService.AllCalibrations.Remove(sortedCals.First());
                        }
                        break;
                    }
            }

            // The dead-time cleanup and the append act on this copy. It replaces AllCalibrations
            // only at the end.
            var newList = new List<ICalibrationSummaryBase>(TheCalibrationService.AllCalibrations);

            if (newList.Any(x => x is KConstantCalibrationSummary))
            {
                // clean up all Dead-time calibrations that are applied because of a K no longer kept
                var kCals = newList.Where(x => x is KConstantCalibrationSummary).ToList();

                // After the dead-time subtypes are stripped, kCals keeps only the plain K-constant
                // entries that a dead-time entry can point to.
                kCals.RemoveAll(x => x is KCellMassFlowDeadTimeCalibrationSummary
                                || x is KCellPlumbingDeadTimeCalibrationSummary
                                || x is KCellEvaporationDeadTimeCalibrationSummary);

                // kCals holds the K-constant entries that are not dead-time types. A dead-time
                // summary whose KCell dependency names none of them is removed; the K history stays.
                newList.RemoveAll(x => x is KConstantCalibrationSummary && !kCals.Contains(x)
                                && x.Dependencies.ContainsKey(CalibrationTypes.KCell)
                                && !kCals.Any(k => k.InstrumentResponse.GUID == x.Dependencies[CalibrationTypes.KCell]));
            }
            // The new summary is appended after trimming. With 9 entries kept for its type, it
            // becomes the 10th.
            newList.Add(calibration);

            foreach (var cal in newList)
            {
                // A type the cortex holds no calibration for is marked not applied.
                if (this.TheMercuryInstrument.Cortex.Calibrations.ContainsKey(cal.InstrumentResponse.CalibrationType))
                {
                    // Only the entry whose GUID matches the cortex's current calibration of that
                    // type is flagged. For example, of two Force entries, the one just sent is
                    // true and the older one false.
                    cal.IsApplied = this.TheMercuryInstrument.Cortex.Calibrations[cal.InstrumentResponse.CalibrationType].GUID == cal.InstrumentResponse.GUID ? true : false;
                }
                else
                {
                    cal.IsApplied = false;
                }
            }

            // Replacing the list makes the trimming, the dead-time cleanup and the new IsApplied
            // flags visible to the calibration service.
            TheCalibrationService.AllCalibrations = newList;
        }

        /// <summary>
        /// applies a calibration to the instrument and saves the 
        /// calibration to the list of calibration summaries.
        /// </summary>
        /// <param name="summaries">A <see cref="List{ICalibrationSummaryBase}"/> that represents the list
        /// of calibration event records to be applied.</param>
        public virtual bool ApplyCalibration(List<ICalibrationSummaryBase> summaries, bool displayError = true)
        {
            // Calibrations are refused while a procedure is running, and nothing is sent or
            // stored.
            if (TheMercuryInstrument.Cortex.ProcedureRunStatus != MercuryProcedureRunStatus.Idle)
            {
                var error = Resources.InstrumentNotIdle;

                if (displayError)
                {
                    // The dialog is raised on a background task, so this method returns false
                    // without waiting for it.
                    Task.Factory.StartNew(() =>
                    {
                        MainAppNotify.NotifyDialog(NotificationLevel.Alert, 2008, error, null);
                    });
                }

                return false;
            }

            // The whole batch is rejected if any item is invalid, before anything is sent.
            if (summaries.Any(x => !x.InstrumentResponse.IsValid))
            {
                // Nothing has been sent yet when this check fails, so the instrument and the
                // stored list are unchanged.
                var error = Resources.CalibrationContainsBadData;

                if (displayError)
                {
                    Task.Factory.StartNew(() =>
                    {
                        MainAppNotify.NotifyDialog(NotificationLevel.Alert, 2008, error, null);
                    });
                }
                return false;
            }

            // Apply every item to its respectful node
            foreach (var summary in summaries)
            {
                // Date and TimeApplied get the same instant. InstrumentResponse must implement
                // ISupportTimeApplied, or the cast throws an InvalidCastException.
                summary.Date = System.DateTime.Now;
                ((ISupportTimeApplied)summary.InstrumentResponse).TimeApplied = summary.Date;

                // Thermal imaging calibrations go to the transducer and all other types go to the
                // cortex. The bool each SetCalibration returns decides success.
                if (summary.InstrumentResponse.CalibrationType == CalibrationTypes.ThermalImaging ? _theMercuryInstrument.Transducer.SetCalibration(summary.InstrumentResponse) : _theMercuryInstrument.Cortex.SetCalibration(summary.InstrumentResponse))
                {
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Success, 1179, string.Format(Resources.CalibrationSentToInstrumentSuccessfully, summary.LocalizedType));

                    // Both info messages use code 10890. They log the type, the GUID and the full
                    // response text for each applied calibration.
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Info, 10890, summary.InstrumentResponse.CalibrationType.ToString() + " calibration GUID " + summary.InstrumentResponse.GUID.ToString() + " applied to the instrument");
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Info, 10890, "Calibration info: " + summary.InstrumentResponse?.ToString());
                }
                else
                {
                    // A failed send stops the batch. Items earlier in the list stay applied and
                    // merged into AllCalibrations, but the default-set update and the save below
                    // are not reached.
                    var message = string.Format(Resources.FailedToSendCalibrationToInstrument, summary.LocalizedType);

                    // displayError only chooses between a dialog and a non-dialog alert. The
                    // failure is reported either way.
                    if (displayError)
                    {
                        MainAppNotify.NotifyDialog(NotificationLevel.Alert, 2008, message);
                    }
                    else
                    {
                        MainAppNotify.NotifyNoDialog(NotificationLevel.Alert, 2008, message);
                    }

                    return false;
                }

                // The summary is merged only after the instrument has accepted it, and each item
                // is merged in list order.
                UpdateCalSummaries(summary);
            }

            // The default set is refreshed once for the whole batch, after every item has been
            // merged.
            TheCalibrationService.UpdateDefaultSet();

            // The whole current list is written out, including removals made by every
            // UpdateCalSummaries call in this batch.
            SaveCalibrationSummaries(TheCalibrationService.AllCalibrations, "");

            return true;
        }

        /// <summary>
        /// applies a calibration to the instrument and saves the 
        /// calibration to the list of calibration summaries.
        /// </summary>
        /// <param name="summary">A ICalibrationSummaryBase that represents the list
        /// of calibration event records to be applied.</param>
        public bool ApplyCalibration(ICalibrationSummaryBase summary, bool displayError = true)
        {
            // Wrapping the summary in a one-item list puts it through the same idle and validity
            // checks as a batch.
            var list = new List<ICalibrationSummaryBase>() { summary };
            return ApplyCalibration(list, displayError);
        }

        public virtual void Dispose()
        {
            // Cleanup runs through Dispose(true), and SuppressFinalize then stops the finalizer
            // from running again for this object.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

    }
}
