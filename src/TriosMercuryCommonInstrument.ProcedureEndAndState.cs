/*
 * Handles the end of a procedure, builds results zones for new segments, exposes the instrument
 * properties the host application reads, and does first-time UI setup including the status bar.
 * ProcedureEnd clears the per-run fields (_procedure, _zone, _zoneToUniqueTag) that AddZone and
 * the rest of the class depend on. It then sets RunState, whose setter raises RunStateChanged.
 * GetUIRequest does one-time work on its first call, marks the application service initialized on
 * its second, and forwards to UIHandler on each call. StatusBarAdditions creates labels once and
 * attaches instrument event handlers that keep those labels and images current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalroVex.AppCommonContainer;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.ThermalCommon;
using CalroVex.ThermalResources;
using CalroVex.Utils;
using CalroVex.VideoCapture;

namespace CalroVex.Mercury.General
{
    public abstract partial class TriosMercuryCommonInstrument
        : AppCommonInstrument
        , ITestServiceTriosPluginDelegate
        , IApplicationServiceTriosPluginDelegate
        , IExecutionServiceInstrumentDelegate
        , IExecutionServiceErrorDelegate
    {
        /// <summary>
        /// Ends a procedure: stops Cortex video capture, records the final status in the results
        /// metadata, clears the per-run procedure and zone state, and moves RunState to Idle.
        /// </summary>
        protected virtual void ProcedureEnd(IMercuryFile file, MercuryProcedureStatus status)
        {
            // Clears the resume flag so the next procedure does not start with it set.
            _resuming = false;

            //for video capture
            if (TheMercuryInstrument.GetInstrumentType == InstrumentSupport.MercuryInstrumentTypes.CortexInstrument)
            {
                // Only the Cortex instrument type stops video capture here; other instrument types
                // skip this step.
                _cameraForm.VideoCaptureControl.StopVideoCapture();
            }

            TheNotificationService.LogDebugMessage("ProcedureEnd(plugin) begin");

            // The final status goes into the metadata before any save below, so a saved document
            // carries it under the "MercuryProcedureStatus" key.
            Results.MetadataEx["MercuryProcedureStatus"] = status;

            // These per-run fields are shared with the rest of the class. AddZone reads
            // _procedure.SignalSection, so a zone cannot be added after this point until a new
            // procedure is set.
            _procedurePreamble = null;
            _procedure = null;
            _zone = null;
            // Emptying the zone-to-tag map keeps this run's tags from carrying over into the next
            // procedure.
            _zoneToUniqueTag.Clear();

            TheNotificationService.LogDebugMessage("ProcedureEnd(plugin) about to move RunState to idle");
            // The state moves to Idle before the save. Setting RunState raises RunStateChanged, so
            // listeners see Idle while the save may still be pending.
            RunState = RunState.Idle;

            // A Standalone connection skips the save entirely. Saving happens only for the other
            // connection modes, and only when the host is a document-view application.
            if (TheMercuryInstrument.ConnectedAs != MercuryDeviceSupport.ConnectAs.Standalone)
            {
                if (MainApp.App is IDocViewApp)
                {
                    // IMPORTANT:
                    // At this point, Results.Doc may not actually get saved, but if we don't save it here we don't get the zone we
                    // just created. Also, doing a Save() call directly would throw an "invalid thread access" exception, hence this.

                    if (MainApp.App.InvokeRequiredForUI)
                    {
                        // BeginInvokeForUI queues the save on the UI thread and returns at once.
                        // ProcedureEnd can therefore log "end" before the save has run.
                        MainApp.App.BeginInvokeForUI(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            try
                            {
                                TheNotificationService.LogDebugMessage("ProcedureEnd(plugin) save file begin");
                                // The lambda reads Results when it runs, not when it is queued. It
                                // saves whichever document is current at that moment, and skips a
                                // null or disposed one.
                                if (Results.Doc != null && !Results.Doc.IsDisposed)
                                {
                                    ((MainApp.App as IDocViewApp)).SaveFile(Results.Doc, false);
                                }
                                TheNotificationService.LogDebugMessage("ProcedureEnd(plugin) save file end");
                            }
                            catch (Exception ex)
                            {
                                // The exception is reported without a dialog and not rethrown, so
                                // a failed save does not escape the queued UI callback.
                                MainAppNotify.NotifyNoDialog(CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.CRITICAL, 10000, "CAUGHT EXCEPTION IN PROCEDUREEND SAVING FILE!", ex);
                            }
                        }));
                    }
                    else
                    {
                        // When already on the UI thread, the save runs synchronously within
                        // ProcedureEnd, under the same null and disposed checks.
                        try
                        {
                            if (Results.Doc != null && !Results.Doc.IsDisposed)
                            {
                                TheNotificationService.LogDebugMessage("ProcedureEnd(plugin) saving the data file");
                                ((MainApp.App as IDocViewApp)).SaveFile(Results.Doc, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            MainAppNotify.NotifyNoDialog(CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.CRITICAL, 10000, "CAUGHT EXCEPTION IN PROCEDUREEND SAVING FILE!", ex);
                        }
                    }
                }
            }

            TheNotificationService.LogDebugMessage("ProcedureEnd(plugin) end");
        }

        /// <summary>
        /// Creates a zone for one segment: InitializeZone builds it, StepIndex records the
        /// segment's position in the procedure, a matrix column is added per signal, and the
        /// calculator is set up last. The signal list comes from the _procedure field rather than
        /// the procedure argument, so _procedure must be non-null.
        /// </summary>
        protected ResultsZone AddZone(IMercuryProcedure procedure, MercurySgmtRecord segmentRecord, ResultsFile resultsFile)
        {
            var sample = resultsFile.Sample;

            ResultsZone zone = InitializeZone(procedure, resultsFile);

            zone.StepIndex = procedure.IndexOf(segmentRecord.Segment);

            foreach (int signalId in _procedure.SignalSection)
            {
                // Signals are looked up by instrument type and id. An id the service cannot find
                // returns null and adds no column.
                var signal = _theSignalsService.Find(TheMercuryInstrument.GetInstrumentType, signalId);
                if (signal != null)
                {
                    // The ContainsVariable check stops a second column when two signal ids share a
                    // display variable or an id repeats.
                    if (!zone.Matrix.ContainsVariable(signal.VariableDisplay.Id))
                    {
                        zone.Matrix.AddVariable(signal.VariableDisplay.Id);
                    }

                    // The hidden flag is applied whether the column was just added or already
                    // existed.
                    if (VariablesToHideFromUser.Contains(signal.VariableDisplay.Id))
                    {
                        zone.Matrix.SetColumnHiddenFromUser(signal.VariableDisplay.Id, true);
                    }
                }
            }

            if (zone.Matrix.CalculatorPresent)
            {
                // Only a thermal calculator gets InitCalculator; it runs before the calculated
                // variables are added.
                if (zone.Matrix.Calculator is ResultsMatrixCalculatorThermal)
                {
                    ((ResultsMatrixCalculatorThermal)zone.Matrix.Calculator).InitCalculator();
                }

                // Since this is a new results matrix (since it's not loaded from file), we need to add
                // the previously-available variables.
                zone.Matrix.AddAvailableCalculatedVariables();
            }

            return zone;
        }

        #region IAppSpecializedDocumentBase Members

        public override ResultsFile Results
        {
            get
            {
                return _resultsFile;
            }

            set
            {
                if (value == null)
                {
                    TheNotificationService.LogDebugMessage("Results Property in Plugin being set to null");
                }
                else
                {
                    TheNotificationService.LogDebugMessage("Results Property in Plugin being set to:" + value.Id);
                }

                // The `as` cast stores null for any ResultsFile that is not a ResultsFileMercury,
                // even though the log line above printed its Id.
                _resultsFile = value as ResultsFileMercury;
                // A new results file starts with the flag cleared; RaiseNewResultsEvent sets it
                // again once the event is raised for this file.
                NewResultsEventRaised = false;
            }
        }
        #endregion

        protected override void RaiseNewResultsEvent()
        {
            // The flag is set before the base class raises the event, so handlers already see it
            // as true.
            NewResultsEventRaised = true;
            base.RaiseNewResultsEvent();
        }

        #region IAppInstrument Members

        public override string InstrumentTypeName
        {
            get
            {
                // When the Cortex model is None the connection's type string is used; otherwise
                // the model enum's name is returned.
                if (TheMercuryInstrument.Cortex.Model == InstrumentSupport.MercuryInstrumentModels.None)
                {
                    return InstAccess.type;
                }

                return TheMercuryInstrument.Cortex.Model.ToString();
            }
        }

        public override string Name
        {
            get
            {
                // An empty Cortex name falls back to InstAccess.name. For example, name "Lab1"
                // gives "Lab1 (" + dotIP + ")".
                string name = TheMercuryInstrument.Cortex.Name;
                if (string.IsNullOrEmpty(name))
                {
                    name = InstAccess.name;
                }

                return string.Format("{0} ({1})", name, InstAccess.dotIP);
            }
        }

        public override string SerialNumber
        {
            get
            {
                // With no instrument object, an empty string is returned instead of a serial
                // number.
                if (TheMercuryInstrument == null)
                {
                    return string.Empty;
                }

                return TheMercuryInstrument.SerialNumber;
            }
        }

        public override string ConnectionPoint
        {
            get
            {
                return InstAccess.dotIP;
            }
        }

        public override bool CanCreateExperiments
        {
            get
            {
                return true;
            }
        }

        public override IAppViewFactory AppViewFactory
        {
            get
            {
                return UIHandler.AppViewFactory;
            }
        }

        public override bool CanRun
        {
            get
            {
                // Run availability is decided entirely by the execution service.
                return TheExecutionService.CanRun(false);
            }
        }

        public override bool IsRunning
        {
            get
            {
                if (TheExecutionService == null)
                {
                    return false;
                }

                // Running is inferred from the execution service's Stop command: if it can
                // execute, a run is in progress.
                return TheExecutionService.Stop.CanExecute(null);
            }
        }

        public override bool IsOnline
        {
            get
            {
                if (TheMercuryInstrument == null)
                {
                    return false;
                }

                return TheMercuryInstrument.IsConnected;
            }
        }

        public override bool IsMaster
        {
            get
            {
                if (TheMercuryInstrument == null)
                {
                    return false;
                }

                // Only a Sidecar connection counts as master; a missing instrument returns false.
                return TheMercuryInstrument.ConnectedAs == MercuryDeviceSupport.ConnectAs.Sidecar;
            }
        }

        public override UserLevels UserLevel { get; set; }

        public override RunState RunState
        {
            get
            {
                return _runState;
            }

            set
            {
                RunState oldValue = _runState;
                _runState = value;
                // The event is raised on every set, even when the value is unchanged, and carries
                // both the old and new state.
                RaiseRunStateChangedEvent(oldValue, _runState);
            }
        }

        public override bool IsBusy
        {
            get
            {
                // IsBusy is fixed at false, and its setter discards the value.
                return false;
            }

            set
            {
            }
        }

        public override bool SingleInstanceOnly
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region IAppInstrument Members
        public override object GetUIRequest()
        {
            object retVal = null;

            // NOTE: on the first initializing, we need to do a lot more work.  The ResultsDoc has to be
            // set up.
            if (!_firstInitialized)
            {
                // The first call creates the experiment documents. The status bar is added only
                // when the connection is not offline.
                CreateExperimentDocuments();

                if (!InstAccess.offline)
                {
                    StatusBarAdditions();
                }

                // If a run is already in progress and a running document exists, the host is told
                // to navigate to it.
                if (IsRunning && (MainApp.App as IDocViewApp)?.RunningDoc != null)
                {
                    (MainApp.App as ICmdConsumer).HandleCmd(new MenuItemWrapper("GotoActiveDocument"));
                }

                _firstInitialized = true;
            }
            // to let us know the second time round that we've got all that setting up stuff done and the app is
            // totally up and running.  Such critical moments in your life...
            else if (!_seenSecondTime)
            {
                // The flag is set before the try, so if setting ApplicationInitialized throws, the
                // next call does not retry it.
                _seenSecondTime = true;

                try
                {
                    TheApplicationService.ApplicationInitialized = true;
                }
                catch (Exception ex)
                {
                    _logger.Debug("EXCEPTION ENCOUNTERED WHEN SETTING APPLICATIONINITIALIZED" + ex.StackTrace, false, ex);
                    // The exception is logged with its stack trace and then rethrown to the
                    // caller.
                    throw;
                }
            }

            // Every call, including the first two, returns the UI handler's request, or null when
            // there is no handler.
            if (UIHandler != null)
            {
                retVal = UIHandler.GetUIRequest();
            }

            return retVal;
        }
        #endregion

        void StatusBarAdditions()
        {
            var host = MainApp.App as IStatusBarHost;
            // Setup runs only with a status bar host and an empty _nodeStatusBarItemMap. Otherwise
            // the else branch just reshows optional nodes that are online.
            if (host != null && _nodeStatusBarItemMap.Count == 0)
            {
                var runLabel = host.CreateNewStatusBarItem(StatusBarItem.Label) as IStatusBarLabel;
                runLabel.Text = "Run Status:" + TheMercuryInstrument.Cortex.ProcedureRunStatus.ToString();
                runLabel.Add(StatusBarPosition.CENTER);
                // Labels are keyed by property name so the PropertyChanged handler below can find
                // and update them.
                _propertyStatusBarItemMap.Add("ProcedureRunStatus", runLabel);

                var endLabel = host.CreateNewStatusBarItem(StatusBarItem.Label) as IStatusBarLabel;
                endLabel.Text = "End Status:" + TheMercuryInstrument.Cortex.ProcedureEndStatus.ToString();
                endLabel.Add(StatusBarPosition.CENTER);
                _propertyStatusBarItemMap.Add("ProcedureEndStatus", endLabel);

                // Moves the first Platform node to the front and the first ControlLink node to
                // index 1. For example, [A, ControlLink, Platform] becomes [Platform, A,
                // ControlLink] and then [Platform, ControlLink, A].
                var nodes = TheMercuryInstrument.Nodes.ToList();
                if (nodes.Any(x => x.Role == MercuryNodeRole.Platform))
                {
                    var platformNode = nodes.FirstOrDefault(x => x.Role == MercuryNodeRole.Platform);
                    nodes.Remove(platformNode);
                    nodes.Insert(0, platformNode);
                }

                if (nodes.Any(x => x.Role == MercuryNodeRole.ControlLink))
                {
                    var controlLinkNode = nodes.FirstOrDefault(x => x.Role == MercuryNodeRole.ControlLink);
                    nodes.Remove(controlLinkNode);
                    nodes.Insert(1, controlLinkNode);
                }

                foreach (IMercuryNode node in nodes)
                {
                    AddStatusBarItem(node);
                }

                var clock = host.CreateNewStatusBarItem(StatusBarItem.Label) as IStatusBarLabel;
                // "T" is the long time pattern of the current culture; the timer below refreshes
                // this text.
                clock.Text = DateTime.Now.ToString("T");
                clock.Image = CalroVex.ThermalResources.Properties.Resources.clock;
                clock.Add(StatusBarPosition.CENTER);

                var readyLabel = host.CreateNewStatusBarItem(StatusBarItem.Label) as IStatusBarLabel;
                readyLabel.Text = "Ready:";
                readyLabel.Add(StatusBarPosition.LEFT);

                // The timer is held only by this local and its handler, which rewrites the clock
                // label every 1000 ms.
                var timerUpdater = new System.Timers.Timer()
                {
                    Interval = 1000
                };

                timerUpdater.Elapsed += (sender, args) => { clock.Text = DateTime.Now.ToString("T"); };
                timerUpdater.Start();

                ////Track online status of nodes
                TheMercuryInstrument.NodeOnlineStatusChanged += (sender, node) =>
                {
                    // Image rule: online and ready is green, online but not ready is red, and
                    // offline is blue inactive.
                    if (node.IsOnline && node.IsReadyForExperiment)
                    {
                        // Items are found by node role, so the first map entry with a matching
                        // role is updated.
                        _nodeStatusBarItemMap.First(x => x.Key.Role == node.Role).Value.Image = CalroVex.ThermalResources.Properties.Resources.nav_plain_green;
                    }
                    else if (node.IsOnline && !node.IsReadyForExperiment)
                    {
                        _nodeStatusBarItemMap.First(x => x.Key.Role == node.Role).Value.Image = CalroVex.ThermalResources.Properties.Resources.nav_plain_red;
                    }
                    else
                    {
                        _nodeStatusBarItemMap.First(x => x.Key.Role == node.Role).Value.Image = CalroVex.ThermalResources.Properties.Resources.nav_plain_blue_inactive;
                    }

                    // Non-optional nodes stay visible; optional nodes are shown only while online.
                    _nodeStatusBarItemMap.First(x => x.Key.Role == node.Role).Value.Visible =
                    !node.Optional ||
                    (node.Optional && node.IsOnline);
                };

                // The error handler ignores offline nodes. It sets red when a node has active
                // errors or is not ready, and green otherwise; it never sets the blue image.
                TheMercuryInstrument.NodeActiveErrorsChanged += (sender, node) =>
                {
                    if (!node.IsOnline)
                    {
                        return;
                    }

                    if (node.IsOnline)
                    {
                        if (node.HasActiveErrors || !node.IsReadyForExperiment)
                        {
                            _nodeStatusBarItemMap.First(x => x.Key.Role == node.Role).Value.Image = CalroVex.ThermalResources.Properties.Resources.nav_plain_red;
                            return;
                        }
                    }

                    if (node.IsReadyForExperiment)
                    {
                        _nodeStatusBarItemMap.First(x => x.Key.Role == node.Role).Value.Image = CalroVex.ThermalResources.Properties.Resources.nav_plain_green;
                        return;
                    }
                };

                //Track run status of experiment
                TheMercuryInstrument.Cortex.PropertyChanged += (sender, args) =>
                {
                    try
                    {
                        // Status text is taken from lookup tables keyed by the status value. The
                        // prefix comes from resources, so it replaces the literal "Run Status:"
                        // and "End Status:" text set above.
                        if (args.PropertyName == "ProcedureEndStatus")
                        {
                            _propertyStatusBarItemMap["ProcedureEndStatus"].Text =
                                $"{CalroVex.ThermalResources.Properties.Resources.EndStatus}:{_procedureEndStatusToString[TheMercuryInstrument.Cortex.ProcedureEndStatus.Value]}";
                        }

                        if (args.PropertyName == "ProcedureRunStatus")
                        {
                            _propertyStatusBarItemMap["ProcedureRunStatus"].Text =
                                $"{CalroVex.ThermalResources.Properties.Resources.RunStatus}:{_procedureRunStatusToString[TheMercuryInstrument.Cortex.ProcedureRunStatus.Value]}";
                        }

                        if (args.PropertyName == "RealTimeSignalsStatus")
                        {
                            // The video caption is updated only for a Cortex instrument that has a
                            // current results file.
                            if (_resultsFile != null && TheMercuryInstrument.GetInstrumentType == InstrumentSupport.MercuryInstrumentTypes.CortexInstrument)
                            {
                                var signalsStatus = (TheMercuryInstrument.Cortex.RealTimeSignalsStatus as MercuryRealTimeSignalsStatus);
                                // The caption is the sample name, the signal at index 75 shown
                                // with two decimals and "°C", then the signal at index 223
                                // followed by "s".
                                string textOut = string.Format("{0} {1:F2} °C {2}s", _resultsFile.Sample.Name, signalsStatus.SignalList[75], signalsStatus.SignalList[223]);
                                ((VideoCaptureControl)_cameraForm.VideoCaptureControl).Caption = textOut;
                            }
                        }

                        if (args.PropertyName == "CurrentTemperature")
                        {
                            var signalsStatus = (TheMercuryInstrument.Cortex.RealTimeSignalsStatus as MercuryRealTimeSignalsStatus);

                            // Each temperature change posts two notifications: the control
                            // temperature as a string, picked by GetControlTemperatureEnum, and
                            // the whole signal list as an object.
                            TANotificationCenter.NotificationCenter.Manager.post("II_CURRENTTEMPERATURE", new TANotificationCenter.Notification
                            {
                                name = "II_CURRENTTEMPERATURE",
                                sender = this,
                                info = new Dictionary<string, string>() { { "current_temperature", signalsStatus.SignalList[TheMercuryInstrument.GetControlTemperatureEnum()].ToString() } }
                            });

                            TANotificationCenter.NotificationCenter.Manager.post("II_REALTIMESIGNALS", new TANotificationCenter.Notification
                            {
                                name = "II_REALTIMESIGNALS",
                                sender = this,
                                infoEx = new Dictionary<string, object>() { { "realtimesignals", signalsStatus.SignalList } }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in this handler is logged at debug level and not rethrown,
                        // so it does not reach the code raising PropertyChanged.
                        _logger.Debug("EXCEPTION CAUGHT IN PLUGIN CORTEX PROPERTY CHANGED EVENT HANDLER: ", false, ex);
                    }
                };
            }
            else
            {
                // On later calls only optional nodes that are online are made visible; offline
                // optional items keep their current visibility.
                if (host != null && _nodeStatusBarItemMap.Count != 0)
                {
                    foreach (var node in _nodeStatusBarItemMap.Where(x => x.Key.Optional))
                    {
                        if (node.Key.IsOnline)
                        {
                            node.Value.Visible = true;
                        }
                    }
                }
            }
        }
    }
}
