/*
 * Manages the connection lifecycle of a Trios Mercury instrument and keeps the client in step with
 * it. In offline mode, Connect checks the configured plugin type against the test service's
 * instrument model, sets a default tray and the Cortex model, and always returns false. Otherwise
 * it connects as controller, runs Connected, and subscribes to connection-state and Cortex
 * property changes, which Dispose later removes. Connected loads the tray, merges the instrument's
 * calibrations into the local summaries, and hooks application and status events. Once the
 * application is initialized, ResumeProcedure runs a single time: it reads the procedure preamble,
 * reopens the results file and hands the procedure to the execution service at the saved data
 * offset. Camera and syslog statuses are handled on background tasks and share the _resuming,
 * _savingFrames and _previousVideoCaptureOn fields with the resume logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using CalroVex.AppCommonContainer;

using CalroVex.InstrumentMercury;

using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentMercuryTypesDsc.Statuses;

using CalroVex.InstrumentSupport;

using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonTestService;

using CalroVex.MercuryDeviceSupport;

using CalroVex.PrismUtility;
using CalroVex.PublicInterfaces.Utils.Enums;

using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.Utils;

using CalroVex.ThermalCommon;

using RequestCenter;

namespace CalroVex.Mercury.General {
    /// <summary>
    /// Common base instrument class for Dsc and Tga models of the Trios family
    /// </summary>
    public abstract partial class TriosMercuryCommonInstrument : AppCommonInstrument, INavigationProvider, IInstrumentDocumentSupport, IExecutionServiceErrorDelegate, IExecutionServiceInstrumentDelegate, ITestServiceTriosPluginDelegate, IApplicationServiceTriosPluginDelegate, IService, INotifyPropertyChanged, IDisposable, ICmdConsumer, ICalibrationSummaryManagement, IVeryFastSerializableObjectFactory, ISupportsInstrumentCalibration, IInstrumentDataSupport, IFileTokens, ICalibrationServiceTriosPluginDelegate, IInstrumentActivity, IInstrumentAutomation, IInstrControlProxy, IRequestHandler, ISupportEndOfResultFileAction, IImageProvider {
        // ReSharper disable VirtualMemberCallInConstructor
        /////////////////////////////////////////////////////
        // Base Class Overrides
        /////////////////////////////////////////////////////
        #region Base Class Overrides
        protected virtual void Dispose(bool disposing) {
            // This guard makes Dispose safe to call more than once, because a second call returns
            // before any handler is touched.
            if (true == this.disposed)
                return;

            // Handlers are detached only when disposing is true; when it is false, only the logger
            // is dropped and the disposed flag is set.
            if (disposing)
                {
                AppDomain.CurrentDomain.FirstChanceException -= _firstChanceExceptionHandler;
                _firstChanceExceptionHandler = null;

                // The instrument and its Cortex are null-checked separately, since either may be
                // absent when Connect never completed.
                if (_theMercuryInstrument != null)
                {
                    // This removes the exact delegate instance that Connect stored, because
                    // removing a fresh lambda would detach nothing.
                    _theMercuryInstrument.ConnectionStateChanged -= _connectionStateChangedHandler;
                    if (_theMercuryInstrument.Cortex != null)
                        _theMercuryInstrument.Cortex.PropertyChanged -= this.CortexOnPropertyChanged;
                }

                // OnMenuClick is detached only from the first menu item of each status-bar node's
                // context menu.
                foreach (var pair in this._nodeStatusBarItemMap)
                    pair.Value.ContextMenu.MenuItems[0].Click -= this.OnMenuClick;
                } // ENDIF disopsing

            // The logger is released only after every handler above is detached.
            this._logger = null;

            this.disposed = true;
            } // ENDDEFMETHOD Dispose()

        /// <summary>
        /// Returns true only when a live connection succeeds without an exception being reported;
        /// the offline path and the localhost refusal both return false.
        /// </summary>
        public virtual bool Connect() {
            bool connected = true;

            // Offline mode opens no hardware connection; the model reported by
            // TheTestService.InstrumentService decides whether this plugin may proceed.
            if (InstAccess.offline) {
                this.InitializeServices();

                // A type mismatch makes Connect return before notifications, the tray or the model
                // are set.
                if (TheMercuryInstrument.GetInstrumentType != TheTestService.InstrumentService.GetInstrumentType) {
                    return false;
                    }

                // Dsc models don't support TGA injection so cancel connect if Tga model
                if (InstAccess.type == "MercuryDSCMultiSample") {
                    // Unlike the checks below, this comparison is exact and case-sensitive, so
                    // only the literal "MercuryDSCMultiSample" rejects DH1000 and DH1500.
                    if (TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.DH1000 || TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.DH1500) {
                        return false;
                        }

				    // The multi-sample type also rejects DZ1.
				    if (TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.DZ1) {
						return false;
					}

                    // TG1 is rejected for the multi-sample type as well, so four models in all are
                    // refused here.
                    if (TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.TG1) {
						    return false;
					    }
					}

                // Tga models don't support Dsc, DshWeights or Midas injection so cancel connect if Dsc model
                if (InstAccess.type.ToUpper() == "MERCURYDSC") {
                    // The type is compared upper-cased, so any casing of "MercuryDsc" rejects TH1,
                    // TH2 and TH1000.
                    if (TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.TH1 || TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.TH2 || TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.TH1000) {
                        return false;
                        }
					}

                // If testing DSC in TGA app, cancel connect
                if (InstAccess.type.ToUpper() == "MERCURYDSC") {
					// Together with the block above, MERCURYDSC rejects TH1, TH2, TH1000 and DZ1.
					if (TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.DZ1) {
						return false;
						}
					}

                // If testing TGA in DSC app, cancel connect
                if (InstAccess.type.ToUpper() == "MERCURY_TGA") {
					// Only TG1 is rejected for MERCURY_TGA.
					if (TheTestService.InstrumentService.Cortex.Model == MercuryInstrumentModels.TG1) {
						return false;
						}
					}

                // Notifications are initialized only after every model check has passed.
                this.InitializeNotifications();

                // use the instrument type to set _tray 
                var trayItems = GetDefaultTray();
                // Offline always uses the default tray. The autosampler override set true here is
                // cleared again in Connected once a live connection exists.
                this.TheTestService.Tray = trayItems;
                if (this.TheMercuryInstrument.AutoSampler != null)
                    this.TheMercuryInstrument.AutoSampler.OverrideIsAvailable = true;

                // SQA plugin model names don't line up neatly with MercuryInstrumentModels
                // use SQA InstAccess string type to determine which model TheMercuryInstrument should set to
				var instrumentModel = MercuryInstrumentModels.Null;
                try {
                    // Parsing needs Model's text to match an enum name exactly. For example, "TG1"
                    // parses to TG1, while any other text throws, is logged, and leaves the model
                    // as Null.
                    instrumentModel = (MercuryInstrumentModels) (Enum.Parse(typeof(MercuryInstrumentModels), this.Model.ToString()));
                    }
                catch (Exception e) {
                    _logger.Debug("Failed to convert Plugin Model to instrument model" + e.Message);
                    }

                // Null is assigned when parsing failed, so the Cortex model is always overwritten
                // here.
                TheMercuryInstrument.Cortex.Model = instrumentModel;

                // skip rest of connect
                return false;
			} // ENDIF offline

            // ConnectionPoint is read once, so the localhost check and the connect call use the
            // same value.
            string connectionPoint = this.ConnectionPoint;

            // "localhost" is refused before any call is made to the instrument.
            if (connectionPoint == "localhost") {
                return false;
                }

            // Both connectAs and ex are filled in by reference by the Connect call below.
            ConnectAs connectAs = default(ConnectAs);
            Exception ex = null;

            // Asks for the Controller role under the current Windows user name; Connected later
            // checks the role actually granted through ConnectedAs.
            InstrumentConnectResult res = TheMercuryInstrument.Connect(connectionPoint, ConnectAs.Controller, ref connectAs, ref ex, true, WindowsIdentity.GetCurrent().Name);

            // An exception reported by reference counts as failure even when res is Success.
            if (ex != null) {
                connected = false;
                }

            if (res != InstrumentConnectResult.Success || !connected) {
                return false;
                }

            // initialize only after connected. if initialized before connect, it sets cortex.VoiceSerialPath back to default in LoadDeviceLists()
            this.InitializeBootstrapper();

            // Called directly with the current state because the handler is attached only
            // afterwards; Connected does nothing unless that state is Connected.
            Connected(TheMercuryInstrument.ConnectionState);
            // The handler of an earlier Connect is replaced, not added to; Dispose removes it.
            _theMercuryInstrument.ConnectionStateChanged -= _connectionStateChangedHandler;
            // On reconnect, Connected reloads the tray and calibrations. Disconnected shows
            // warning 2340, DisconnectError shows error 2341, and other states are ignored.
            _connectionStateChangedHandler = mState => {
                Debug.WriteLine("connection state notify");
                switch (mState) {
                    case InstrumentConnectionState.Connected:
                        Connected(TheMercuryInstrument.ConnectionState);

                        break;

                    case InstrumentConnectionState.Disconnected:
                        MainAppNotify.NotifyDialog(NotificationLevel.Warning, 2340, CalroVex.ThermalResources.Properties.Resources.DisconnectWarning); 
                        break;

                    case InstrumentConnectionState.DisconnectError:
                        MainAppNotify.NotifyDialog(NotificationLevel.Error, 2341, CalroVex.ThermalResources.Properties.Resources.DisconnetError);
                        break;
                    }
                };
            _theMercuryInstrument.ConnectionStateChanged += _connectionStateChangedHandler;

            // Removing before adding keeps a single subscription across repeated Connect calls.
            this._theMercuryInstrument.Cortex.PropertyChanged -= this.CortexOnPropertyChanged;
            this._theMercuryInstrument.Cortex.PropertyChanged += this.CortexOnPropertyChanged;

            // Always true at this point, because every failure path has already returned.
            return connected;
            }

        /// <summary>
        /// Handles a run started from the instrument: when the status reaches CompleteWaiting and
        /// the execution service is not already running, it fetches the procedure and resumes it
        /// locally.
        /// </summary>
        protected virtual void CortexOnPropertyChanged(object sender, PropertyChangedEventArgs args) {
            // While the execution service is started, the client is already running the procedure,
            // so remote-start handling is skipped.
            if (this.TheExecutionService.Started) {
                return;
                }

            // Only ProcedureRunStatus changes are considered; every other Cortex property is
            // ignored.
            if (args.PropertyName == nameof(TheMercuryInstrument.Cortex.ProcedureRunStatus)) {
                if (this._theMercuryInstrument.Cortex.ProcedureRunStatus == MercuryProcedureRunStatus.CompleteWaiting) {
                    this.TheNotificationService.LogDebugMessage("plugin: REMOTE START!");

                    // This asynchronous overload delivers the procedure in a callback, and a null
                    // procedure ends the handling silently.
                    this._theMercuryInstrument.Cortex.GetProcedure((procedureAvailable, procedure) => {
                        if (procedure != null) {
                            var preambleFile = new MercuryFile("UiEndProcedure.dat");

                            // Close any existing files (if the execution service doesn't do this fast enough, there may be no file for
                            // ReadFile to open and ReadFile will fail)
                            this.Results = null;

                            // If the preamble cannot be read, the resume proceeds without test
                            // bytes, so the test is built from the procedure alone.
                            if (!this._theMercuryInstrument.Cortex.ReadFile(preambleFile, null)) {
                                this._offset = 0;
                                this.TheNotificationService.LogDebugMessage("ERROR READING PREAMBLE DRUING REMOTE START, CONSTRUCTING TEST FROM PROCEDURE!");
                                this.TheExecutionService.ResumeProcedure(procedure, null, 0, false); // resume from offset 0
                                } else {
                                // parse preamble
                                this._offset = 0;

                                // The preamble is decoded with the instrument's protocol version,
                                // and an empty preamble passes null test bytes.
                                var br = new BinaryReader(new MemoryStream(preambleFile.Data.ToArray()), Encoding.UTF8);
                                var procedurePreamble = new MercuryProcedurePreamble(false);
                                procedurePreamble.ReadFromBinary(br, TheMercuryInstrument.InstrumentProtocolVersion);

                                // Remote start always resumes from offset 0 without fetch, unlike
                                // ResumeProcedure, which takes its offset from the results file.
                                this.TheExecutionService.ResumeProcedure(procedure, procedurePreamble.IsEmpty ? null : procedurePreamble.Test_TestBytes, 0, false); // resume from offset 0
                                }
                            }
                        });
                    }
                }
            }

        /// <summary>
        /// Acts only on the Connected state; every other state is a no-op.
        /// </summary>
        public virtual void Connected(InstrumentConnectionState state) {
            if (state == InstrumentConnectionState.Connected) {
                // The live autosampler's own availability replaces the override that the offline
                // path set.
                if (this.TheMercuryInstrument.AutoSampler != null)
                    this.TheMercuryInstrument.AutoSampler.OverrideIsAvailable = false;

                List<IThermalPan> trayItems;
                
                // Tga and MidasCoilFurnace always use the default tray. Other types try LoadTray
                // from the instrument and fall back to the default when it returns false.
                if (this.TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Tga || this.TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.MidasCoilFurnace) {
                    // TGA does not have tray, or at least it's ignored by the instrument, so just use defaults always
                    trayItems = GetDefaultTray();
                    }
                else if (!LoadTray(out trayItems)) {
                    trayItems = GetDefaultTray();
                    }
                else {
                    this._logger.Debug("Successfully loaded Tray file from instrument.  Number of Items: " + trayItems.Count);
                    }

                // The tray is assigned on every branch, so a reconnect always refreshes it.
                this.TheTestService.Tray = trayItems;

                // monitor mainframe status messages
                TheApplicationService.PropertyChanged -= this.TheApplicationServiceOnPropertyChanged;
                // Remove-then-add keeps exactly one subscription when Connected runs again on
                // reconnect.
                TheApplicationService.PropertyChanged += this.TheApplicationServiceOnPropertyChanged;

                // A non-Standard user granted only Viewer access is shown an error and the
                // application exits; a Standard user gets the warning below and continues.
                if (MainApp.App.UserLevel != UserLevels.Standard && this.TheMercuryInstrument.ConnectedAs == ConnectAs.Viewer) {
                    TAMessageBox.Show(MainApp.App.MainForm, CalroVex.ThermalResources.Properties.Resources.iiAccessor_ConnectToInstrument_Failed_to_connect_to_the_instrument_, CalroVex.ThermalResources.Properties.Resources.AnotherUserIsConnectedToTheInstrument, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    }

                if (MainApp.App.UserLevel == UserLevels.Standard && this.TheMercuryInstrument.ConnectedAs == ConnectAs.Viewer) {
                    TAMessageBox.Show(MainApp.App.MainForm, "WARNING!", "Connected as VIEWER! Set messages are faked successful and in log", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                // Remove-then-add, as above, prevents duplicate status handling after reconnects.
                this.TheMercuryInstrument.StatusChanged -= TheMercuryInstrumentOnStatusChanged;
                this.TheMercuryInstrument.StatusChanged += TheMercuryInstrumentOnStatusChanged;

                // A null result becomes an empty list, so the merge below never iterates null.
                this.TheCalibrationService.AllCalibrations = LoadCalibrationSummaries() ?? new List<ICalibrationSummaryBase>();

                // The merge works on a copy, so the service list changes only through the
                // reassignment below, and the two counts can be compared.
                List<ICalibrationSummaryBase> localCalibrationsCopy = new List<ICalibrationSummaryBase>(this.TheCalibrationService.AllCalibrations);
                // An instrument calibration matches a local summary when GUID and CalibrationType
                // both agree. Summaries without an InstrumentResponse never match, and scanning
                // continues after a match.
                foreach (var cal in this.TheMercuryInstrument.Cortex.Calibrations) {
                    bool matchFound = false;
                    foreach (var calSum in localCalibrationsCopy) {
                        if (calSum.InstrumentResponse != null) {
                            if (calSum.InstrumentResponse.GUID == cal.Value.GUID && calSum.InstrumentResponse.CalibrationType == cal.Value.CalibrationType) {
                                matchFound = true;
                                }
                            }
                        }
                    // Unmatched calibrations get a summary built from the instrument key; a null
                    // result is skipped. For example, 5 local summaries plus 2 unmatched and
                    // created gives 7, and the log reads "Added 2".
                    if (!matchFound) {
                        this.TheNotificationService.LogDebugMessage(cal.Key.ToString() + " Calibration found on instrument that is not in our list of cal summarries");
                        ICalibrationSummaryBase foundCalSum = CreateCalSummaryFromInstrument(cal.Key);
                        if (foundCalSum != null) {
                            this.TheNotificationService.LogDebugMessage("Created a " + foundCalSum.LocalizedType + " cal summary from the instrument and added to our list");
                            localCalibrationsCopy.Add(foundCalSum);
                            }
                        }
                    }
                // Reassigned only when something was added, so PropertyChanged fires only on a
                // real change.
                if (localCalibrationsCopy.Count != this.TheCalibrationService.AllCalibrations.Count) {
                    this.TheNotificationService.LogDebugMessage("Added " + (localCalibrationsCopy.Count - this.TheCalibrationService.AllCalibrations.Count) + " Cal summaries from the instrument");
                    TheCalibrationService.AllCalibrations = localCalibrationsCopy; // reassign for properychanged reasons
                    }

                // Applied flags are updated only after the list is final; then the Current and
                // Auto calibration sets are loaded, in that order.
                UpdateCalibrationSummaryAppliedFlags();


                // load the current and auto calsets
                
                this.TheCalibrationService.LoadCalibrationSetFile(MercuryCommonCalibrationService.Enums.CalSetType.Current);
                this.TheCalibrationService.LoadCalibrationSetFile(MercuryCommonCalibrationService.Enums.CalSetType.Auto);
                }
            }

        /// <summary>
        /// Resumes the instrument's procedure once per instance, and only after the application
        /// reports ApplicationInitialized as true.
        /// </summary>
        private void TheApplicationServiceOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs) {
            /* this basically idles for the data file status to become usefull -- it basically emulates keeping track of the status from instrument to be able to tell
                  instrument state even after client disconnect.
                  -- or, if nothing else, idles for the fw to update the status because it lags a tad behind connection so on connect some things can be out of sync,
                     notably opening result file.  */
            if (propertyChangedEventArgs.PropertyName != "ApplicationInitialized") {
                return;
                }

            if (!this.TheApplicationService.ApplicationInitialized) {
                return;
                }

            // Once _resumed is set, later ApplicationInitialized notifications do nothing.
            if (false != this._resumed) {
                return;
                }

            // Takes a snapshot of the run and end statuses from the Cortex values at this moment.
            var procedureRunStatus = new MercuryProcedureStatus();
            procedureRunStatus.ProcedureRunStatus = TheMercuryInstrument.Cortex.ProcedureRunStatus.Value;
            procedureRunStatus.ProcedureEndStatus = TheMercuryInstrument.Cortex.ProcedureEndStatus.Value;
            // A complete run resumes without fetch. Otherwise any non-cancelled run resumes,
            // fetching only when it is Running or Paused. A cancelled run is not resumed at all.
            if (procedureRunStatus.ProcedureRunStatus == MercuryProcedureRunStatus.CompleteNotWaiting || procedureRunStatus.ProcedureRunStatus == MercuryProcedureRunStatus.CompleteWaiting) {
                ResumeProcedure(procedureRunStatus);
                }
            else if (procedureRunStatus.ProcedureEndStatus != MercuryProcedureEndStatus.Cancelled)
                {
                // resume synchronization
                ResumeProcedure(procedureRunStatus, procedureRunStatus.ProcedureRunStatus == MercuryProcedureRunStatus.Running || procedureRunStatus.ProcedureRunStatus == MercuryProcedureRunStatus.Paused);
                }

            // Set whatever the resume outcome, including the cancelled case, so this handler never
            // runs twice.
            this._resumed = true;

            // ResumeCompleted is set before the first scheduled test is notified.
            this.TheApplicationService.ResumeCompleted = true;
            this.TheTestService.NotifyFirstScheduledIfPresent();
            } // ENDDEFMETHOD

        /// <summary>
        /// Opens results file.  This is called on a background thread!
        /// </summary>
        private void OpenResultsFileForResume(string filename, ManualResetEvent done = null) {
            // Off the UI thread, the same call is re-invoked on the UI thread with the same event
            // and this call returns, so the event is set by the UI-thread call.
            if (MainApp.App.InvokeRequiredForUI) {
                MainApp.App.InvokeForUI(new MethodInvoker(() => { this.OpenResultsFileForResume(filename, done); }));

                return;
                }

            // Load failures are logged, and Results may stay null. The event is still set in
            // finally, so a waiter is never left blocked.
            try {
                // Only an IDocViewApp can load the file; for any other app doc is null and Results
                // is left unchanged.
                var doc = MainApp.App is IDocViewApp docViewApp ? docViewApp.LoadFileSynchronous(DocumentType.Result, filename) : null;

                var resultsDoc = doc as IResultsDoc;

                // A document that is not a results document also leaves Results unchanged; a
                // loaded one is marked so it need not be saved under a new name.
                if (resultsDoc != null) {
                    this.Results = resultsDoc.Results as ResultsFileMercury;
                    this.Results.Doc.MustSaveAs = false;
                    }
                }
            catch (Exception ex) {
                this.TheNotificationService.LogDebugMessage("Failed to open the results file for resume: " + ex);
                }
            finally {
                if (done != null) {
                    done.Set();
                    }
                }
            } // ENDDEFMETHOD


        /// <summary>
        /// Reads the preamble, reopens its results file, and resumes from the stored data offset
        /// when the instrument data file still has data to deliver or the run needs finishing.
        /// </summary>
        public virtual void ResumeProcedure(MercuryProcedureStatus status, bool fetch = false) {
            // _resuming suppresses camera frame capture in the status handler until ProcedureEnd,
            // or until this method returns without handing the resume on.
            this._resuming = true;

            var cortex = this._theMercuryInstrument.Cortex;
            // The overload taking null returns the procedure directly instead of through a
            // callback.
            var procedure = this._theMercuryInstrument.Cortex.GetProcedure(null);

            // Both early returns leave _procedurePreamble unchanged.
            if (procedure == null) {
                this.TheNotificationService.LogDebugMessage("RESUME PROCEDURE FAILED, INSTRUMENT DID NOT RETURN PROCEDURE!");
                this._resuming = false;
                return;
                }

            // get preamble
            var preambleFile = new MercuryFile("UiEndProcedure.dat");
            // Uses the same preamble file that the remote-start path reads.
            if (!cortex.ReadFile(preambleFile, null)) {
                this.TheNotificationService.LogDebugMessage("TriosMercuryCommonInstrument.ResumeProcedure failed!  Unable to read preamble from instrument.");
                this._resuming = false;
                return;
                }

            var br = new BinaryReader(new MemoryStream(preambleFile.Data.ToArray()), Encoding.UTF8);

            var procedurePreamble = new MercuryProcedurePreamble(false);
            procedurePreamble.ReadFromBinary(br, TheMercuryInstrument.InstrumentProtocolVersion);
            // An empty preamble opens no results file and leaves the procedure's TemplateType
            // unchanged.
            if (!procedurePreamble.IsEmpty) {
                /* open the test's results file so that the shared results file (pool) object TheResults is initialized. */

                this.OpenResultsFileForResume(procedurePreamble.AbsoluteFilePath);

                procedure.TemplateType = procedurePreamble.Test_TestType;
                }

            // The offset comes from the InstrumentDataFileOffset scalar of _resultsFile and stays
            // 0 when there is no results file.
            var offset = 0;

            if (this._resultsFile != null) {
                offset = this._resultsFile.ScalarPool[ThermalScalarIds.InstrumentDataFileOffset].GetInt();
                }

            this._offset = offset;

            var dataFileStatus = (MercuryDataFileStatus) this._theMercuryInstrument.Cortex.DataFileStatus;

            // Resumes when data remains (offset < length), when a CompleteNotWaiting run has been
            // read exactly to the end, or when CompleteWaiting has an empty file. For example,
            // offset 1000 with length 4096 resumes at 1000, while offset 4096 with length 4096
            // during Running goes to the else branch.
            if (offset < dataFileStatus.FileLength || (offset == dataFileStatus.FileLength && status.ProcedureRunStatus == MercuryProcedureRunStatus.CompleteNotWaiting) || (dataFileStatus.FileLength == 0u && status.ProcedureRunStatus == MercuryProcedureRunStatus.CompleteWaiting)) {
                this._procedurePreamble = procedurePreamble.IsEmpty ? null : procedurePreamble;

                this.TheExecutionService.ResumeProcedure(procedure, procedurePreamble.IsEmpty ? null : procedurePreamble.Test_TestBytes, offset, fetch);
                }
            else {
                // Nothing is handed on, so the preamble and _resuming are cleared; a Paused run is
                // marked Stopped and its document is marked not dirty.
                this._procedurePreamble = null;
                this._resuming = false;
                if (status.ProcedureRunStatus == MercuryProcedureRunStatus.Paused) {
                    this.Results.Doc.Dirty = false;
                    this.RunState = RunState.Stopped;
                    }
                }
            } // ENDDEFMETHOD - ResumeProcedure()

        /// <summary>
        /// Only camera and syslog statuses are handled, each on a new task off the raising thread;
        /// all other statuses are dropped here.
        /// </summary>
        private void TheMercuryInstrumentOnStatusChanged(IInstrumentItem status) {
            if (status is CameraStatus || status is MercurySyslogNotificationStatus) {
                Task.Factory.StartNew(() => this.TheMercuryInstrumentOnStatusChangedImpl(status));
                }
            }

        private void TheMercuryInstrumentOnStatusChangedImpl(IInstrumentItem status) {
            // Camera frames are ignored while no results file is open or a resume is in progress.
            if (status is CameraStatus) {
                if (this._resultsFile == null || this._resuming) {
                    return;
                    }
                var dynVideoStatus = (CameraStatus) status;
                // lock(this) serializes concurrent status tasks that capture and store images. Any
                // exception from Add is swallowed, leaving the entries already stored in place.
                if (dynVideoStatus.CameraImageState) {
                    lock (this) {
                        var img = this._cameraForm.CaptureImage;
                        if (img == null) {
                            img = this._cameraForm.CaptureImage;
                            }

                        try {
                            this._images.Add(dynVideoStatus.CameraImageId, img);
                            }
                        catch {
                            }
                        }
                    }

                // While saving, capture pauses once the capture flag is off or both the video file
                // and dynamic video are off. When not saving, it starts only if capture is on and
                // either source is on.
                if (this._savingFrames) {
                    if ((!dynVideoStatus.VideoFileOpen && !dynVideoStatus.DynVideoOn) || !dynVideoStatus.VideoCaptureOn) {
                        this._cameraForm.VideoCaptureControl.PauseCapture();
                        this._savingFrames = false;
                        }
                    }
                else if (dynVideoStatus.DynVideoOn || dynVideoStatus.VideoFileOpen) {
                    if (dynVideoStatus.VideoCaptureOn) {
                        // start saving
                        this._savingFrames = true;
                        // Frame buffering is reset by toggling it false then true when a video
                        // file is open or capture has just switched on since the last status.
                        if (dynVideoStatus.VideoFileOpen || (this._previousVideoCaptureOn != dynVideoStatus.VideoCaptureOn && dynVideoStatus.VideoCaptureOn)) {
                            this._cameraForm.VideoCaptureControl.BufferFrames = false;
                            this._cameraForm.VideoCaptureControl.BufferFrames = true;
                            }

                        this._cameraForm.VideoCaptureControl.StartDynVideo(this._resultsFile.FullFileName);
                        }
                    }

                // Stored so the next status can detect capture switching from off to on.
                this._previousVideoCaptureOn = dynVideoStatus.VideoCaptureOn;
                }

            if (status is MercurySyslogNotificationStatus) {
                try {
                    // while upgrading firmware, syslog notifications are suppressed
                    if (this.TheApplicationService.Upgrading) {}
                    else {
                        var sysLogStatus = (MercurySyslogNotificationStatus) status;
                        NotificationLevel lvl = this.GetSysLogLevel(sysLogStatus); // Translate to NotificationLevel
                        // ErrIgnore takes precedence over ErrClr, and the translated level is used
                        // only when neither flag is set.
                        if (sysLogStatus.ErrIgnore) {
                            TheNotificationService.LogMessage(NotificationLevel.Info, sysLogStatus.UserNumber, CalroVex.ThermalResources.Properties.Resources.IgnoreMessage + ": " + sysLogStatus.FormattedMessage);
                            }
                        else if (sysLogStatus.ErrClr) {
                            // Clearing an Error or Warning is logged as an Info "Clear Sent"
                            // entry; clearing any other level is logged as an info message with
                            // the cleared text.
                            if (sysLogStatus.Level == SystemLogLevelEnum.Error || sysLogStatus.Level == SystemLogLevelEnum.Warning) {
                                TheNotificationService.LogMessage(NotificationLevel.Info, sysLogStatus.UserNumber, "Clear Sent:  " + sysLogStatus.FormattedMessage);
                                }
                            else {
                                TheNotificationService.LogInfoMessage(sysLogStatus.UserNumber, sysLogStatus.FormattedMessage + " " + CalroVex.ThermalResources.Properties.Resources.ErrorStateCleared);
                                }
                            }
                        else {
                            switch (lvl) {
                                case NotificationLevel.Info:
                                    TheNotificationService.LogMessage(NotificationLevel.Info, sysLogStatus.UserNumber, sysLogStatus.FormattedMessage);
                                    break;
                                case NotificationLevel.Status:
                                    TheNotificationService.LogInfoMessage(sysLogStatus.UserNumber, sysLogStatus.FormattedMessage);
                                    break;
                                case NotificationLevel.Warning:
                                    TheNotificationService.LogWarningMessage(sysLogStatus.UserNumber, sysLogStatus.FormattedMessage, !this.TheApplicationService.Upgrading);
                                    break;
                                case NotificationLevel.Error:
                                    TheNotificationService.LogErrorMessage(sysLogStatus.UserNumber, sysLogStatus.FormattedMessage, !this.TheApplicationService.Upgrading);
                                    break;
                                }
                            }
                        }
                    }
                catch (Exception e) {
                    // Exceptions are logged here rather than rethrown, because nothing observes
                    // the task that runs this method.
                    TheNotificationService.LogDebugMessage("EXCEPTION reading syslog message: " + e);
                    }
                }
            } // ENDDEFMETHOD()

        /// <summary>
        /// Loads syslog message texts from "&lt;exe
        /// dir&gt;\&lt;culture&gt;\LogMessageDB_&lt;culture&gt;.xml", for example
        /// "en-US\LogMessageDB_en-US.xml". On failure or absence it falls back to
        /// LogMessageDB_en-US.xml in the executable directory.
        /// </summary>
        protected void InitializeSyslog() {
            string culture_name = System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag;

            var xmlPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + culture_name + "\\LogMessageDB_" + culture_name + ".xml";

            if (File.Exists(xmlPath)) {
                try {
                    var serializer = new XmlSerializer(typeof(List<MessageInfo>));
                    using (var reader = XmlReader.Create(xmlPath)) {
                        this.TheMercuryInstrument.SystemLogMessages = (List<MessageInfo>) serializer.Deserialize(reader);
                        }
                    }
                catch (Exception) {
                    // The info notice is shown only for non-English cultures, but the English
                    // fallback is attempted in every case, including en-US.
                    if (culture_name != "en-US") {
                        MainAppNotify.NotifyNoDialog(
                            NotificationLevel.Info, 2022, ThermalResources.Properties.Resources.FailedDeserializeXml + xmlPath);
                        }
                    try {
                        var serializer = new XmlSerializer(typeof(List<MessageInfo>));
                        xmlPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\LogMessageDB_en-US.xml";
                        using (var reader = XmlReader.Create(xmlPath)) {
                            this.TheMercuryInstrument.SystemLogMessages = (List<MessageInfo>) serializer.Deserialize(reader);
                            }
                        }
                    catch (Exception) {
                        MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 2022, ThermalResources.Properties.Resources.FailedDeserializeXml + ThermalResources.Properties.Resources.ApplicationResource);
                        }
                    }
                }
            else {
                // When the culture file is missing, the English file in the executable directory
                // is used, with an info notice 10000.
                xmlPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\LogMessageDB_en-US.xml";
                if (File.Exists(xmlPath)) {
                    MainAppNotify.NotifyNoDialog(
                        NotificationLevel.Info, 10000,
                        "Selected Culture LogMessageDB missing, loading English");

                    try {
                        var serializer = new XmlSerializer(typeof(List<MessageInfo>));
                        using (var reader = XmlReader.Create(xmlPath)) {
                            this.TheMercuryInstrument.SystemLogMessages = (List<MessageInfo>) serializer.Deserialize(reader);
                            }
                        }
                    catch (Exception) {
                        MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 2022, ThermalResources.Properties.Resources.FailedDeserializeXml + ThermalResources.Properties.Resources.ApplicationResource);
                        }
                    }
                else {
                    // When neither file exists, SystemLogMessages is not assigned and error 2022
                    // is reported without a dialog.
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 2022, ThermalResources.Properties.Resources.FailedDeserializeXml + ThermalResources.Properties.Resources.ApplicationResource);
                    }
                }
            } // ENDDEFMETHOD

        #endregion
        // ReSharper restore VirtualMemberCallInConstructor
        }
    }
