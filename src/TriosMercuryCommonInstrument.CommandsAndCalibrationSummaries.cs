/*
 * Supplies part of the Mercury instrument class: status-bar labels for instrument nodes,
 * connection shutdown, ribbon command handling, and storage of calibration summaries.
 * AddStatusBarItem builds one coloured label per node role, gives it a right-click menu and
 * records it in _nodeStatusBarItemMap. CloseConnection warns the execution service, saves the tray
 * and firmware logs while online, then disconnects. TweakMenuItem sets ribbon item state and
 * HandleCmd acts on clicks. Calibration summaries share one binary layout, a 32-bit count followed
 * by a type tag and payload per summary. SaveCalibrationSummaries and ClearCalibrationSummaries
 * write it and LoadCalibrationSummaries reads it, on the instrument or in a local file.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Prism.Regions;
using Prism.Unity;
using RequestCenter;
using CalroVex;
using CalroVex.AppCommonBootstrapper;
using CalroVex.AppCommonContainer;
using CalroVex.AppCommonPublicInterfaces;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonHistoryService;
using CalroVex.MercuryCommonTestService.Serialization;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PrismUtility;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.PublicInterfaces.Utils.General;
using CalroVex.PublicInterfaces.Utils.Variables;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;
#region Using statements

#endregion

namespace CalroVex.Mercury.General
{
    public abstract partial class TriosMercuryCommonInstrument : AppCommonInstrument, INavigationProvider, IInstrumentDocumentSupport, IExecutionServiceErrorDelegate, IExecutionServiceInstrumentDelegate, IService, IApplicationServiceTriosPluginDelegate, ITestServiceTriosPluginDelegate, INotifyPropertyChanged, IDisposable, ICmdConsumer, ICalibrationSummaryManagement, IVeryFastSerializableObjectFactory, ISupportsInstrumentCalibration, IInstrumentDataSupport, IFileTokens, ICalibrationServiceTriosPluginDelegate, IInstrumentActivity, IInstrumentAutomation, IInstrControlProxy, IRequestHandler, ISupportEndOfResultFileAction, IImageProvider
    {
        #region Private Vars
        #region Associated Instrument Elements
        #endregion
        #region Associated RTErrorList Elements -- task status bar
        #endregion
        #region Associated TestService Elements
        #endregion
        #region Associated CalibrationService Elements
        #endregion
        #region Associated DataManagerService Elements
        #endregion
        #region Associated ApplicationService Elements
        #endregion
        #region Associated CommunicationsService Elements
        #endregion
        #region Associated StateMachineService Elements
        #endregion
        #region Associated GraphService Elements
        #endregion
        #region Monitors
        #endregion
        #endregion
        #region Constructor

        #endregion
        #region IService Overrides
        #endregion
        #region IAppNavigationProvider overrides
        #endregion
        #region IInstrumentDocument Overrides
#pragma warning disable 67
#pragma warning restore 67
        #endregion
        #region IExecutionServiceInstrumentDelegate
        #endregion
        #region IExecutionServiceErrorDelegate
        /// <summary>
        /// Adds one status-bar label for a node, coloured from its online, ready and error state,
        /// with a right-click menu. The label is added to the ChromeLeft area and remembered in
        /// _nodeStatusBarItemMap.
        /// </summary>
        void AddStatusBarItem(IMercuryNode node)
        {
            // Only an application that hosts a status bar gets a label; otherwise the method
            // returns without doing anything.
            IStatusBarHost host = MainApp.App as IStatusBarHost;

            if (host == null)
                return;

            // Duplicates are detected by Role, not by node instance, so a second node reporting an
            // already mapped role gets no label of its own.
            if (_nodeStatusBarItemMap.Any(x => x.Key.Role == node.Role))
                return;
            // The cast result is used without a null check, so CreateNewStatusBarItem must return
            // an IStatusBarLabel when asked for a Label.
            IStatusBarLabel item = host.CreateNewStatusBarItem(StatusBarItem.Label) as IStatusBarLabel;
            item.Text = node.LocalizedName;
            // Offline nodes get the inactive blue image; the checks below only replace it for
            // online nodes.
            if (!node.IsOnline)
                item.Image = Resources.nav_plain_blue_inactive;

            // Green needs the node online, ready and free of active errors; any other online node
            // gets red, and an offline node keeps the inactive blue image.
            if (node.IsOnline && node.IsReadyForExperiment && !node.HasActiveErrors)
                item.Image = Resources.nav_plain_green;

            else if (node.IsOnline)
            {
                if (!node.IsReadyForExperiment || node.HasActiveErrors)
                    item.Image = Resources.nav_plain_red;
            }
            // Equivalent to !Optional || IsOnline: a required node is always shown, an optional
            // one only while it is online.
            item.Visible = !node.Optional || (node.Optional && node.IsOnline);
            item.Add(StatusBarPosition.ChromeLeft);
            var showErrorsItem = new MenuItem(string.Format("{0}...", Resources.ShowErrors));
            // The node rides in Tag so the shared OnMenuClick handler can tell which node the
            // click was for.
            showErrorsItem.Tag = node;
            showErrorsItem.Click += OnMenuClick;

            MenuItem toggleItem = new MenuItem();
            // Developer users get a second entry, wired to ToggleOnlineOnClick and tagged with the
            // node.
            if(UserLevel == UserLevels.Developer)
            {
                toggleItem = new MenuItem("Toggle Online/Offline");
                toggleItem.Tag = node;
                toggleItem.Click += ToggleOnlineOnClick;
            }

            ContextMenu contextMenu;
            // The menu lists Show Errors for everyone and adds the toggle entry only for
            // developers.
            if (UserLevel == UserLevels.Developer)
            {
                contextMenu = new ContextMenu(new MenuItem[] { showErrorsItem, toggleItem });
            }
            else
            {
                contextMenu = new ContextMenu(new MenuItem[] { showErrorsItem });
            }
            item.ContextMenu = contextMenu;
            // Recording the pair here is what lets the Role check above reject later calls for the
            // same role.
            _nodeStatusBarItemMap.Add(new KeyValuePair<IMercuryNode, IStatusBarLabel>(node, item));
        }

        private void ToggleOnlineOnClick(object sender, EventArgs eventArgs)
        {
        }

        #endregion
        #region IInstrumentAutomation Overrides, ISupportDocModel Overrides
        /// <summary>
        /// Create file is required to create the experiment doc without the user adding from the TRIOS Project tool
        /// </summary>
        /// <returns></returns>
        public override ResultsFile CreateExperiment()
        {
            // Returns a new, empty results file; nothing is filled in here.
            return new ResultsFile();
        }
        #endregion
        #region TriosMercuryInstrumentBase Overrides
        /// <summary>
        /// Shutdown order matters. The execution service is warned first. While online, tray
        /// specimens and firmware logs are then saved over the still-open link, and only after that
        /// is the connection dropped.
        /// </summary>
        public override void CloseConnection()
        {
            // Called before the offline check, so the execution service hears about the close
            // whether or not the instrument is online.
            TheExecutionService.AboutToCloseApp();

            // If we are online save tray specimens before shutting down.
            if (InstAccess.offline == false)
            {
                // The tray is saved whenever the instrument is not marked offline, even if the
                // link itself is not connected.
                SaveTray(TheTestService.Tray);
                // Log files are read from the instrument, so this step is skipped when the link is
                // already down.
                if (TheMercuryInstrument.IsConnected)
                {
                    // Get path to the persistent log folder
                    string instrLogFolderPath = TheApplicationService.FirmwareLogPath;
                    TheNotificationService.LogDebugMessage("Saving Instrument Log files to: " + instrLogFolderPath);

                    // Save all firmware log files
                    // NOTE: Rather than thoroughly track when the last of a specific file was
                    //  read, we exploit an artifact of how the Cortex sends log files
                    //  -- when it gets to the end of a specific log file, it will tell us that
                    //  there's no more of *any* log file and're done.
                    if (SaveFirmwareLogFile(MercuryKnownFileType.InstrumentStartupLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.DsControllerLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.UserInterfaceLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.PowerControllerLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.HumidityControllerLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.AutosamplerLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.BtfaLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.TrayHandlerLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.ExperimentRunnerLog, instrLogFolderPath))
                        SaveFirmwareLogFile(MercuryKnownFileType.AutoSamplerSubcomponentLog, instrLogFolderPath);

                    // This chain is separate from the one above, so these logs are still attempted
                    // when the first chain stopped early. In both chains && skips the remaining
                    // files once any call returns false.
                    if (SaveFirmwareLogFile(MercuryKnownFileType.EthercatMasterLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.PowerControllerCopLog, instrLogFolderPath) &&
                        SaveFirmwareLogFile(MercuryKnownFileType.HumidityControllerCopLog, instrLogFolderPath))
                    {
                        SaveFirmwareLogFile(MercuryKnownFileType.EthernetNodeCopLog, instrLogFolderPath);
                    }
                }
            }
            // close the actual network connection if open
            if (TheMercuryInstrument != null)
                TheMercuryInstrument.Disconnect();
        }

        public override bool RunTest(IAppDoc runDoc)
        {
            throw new Exception("MercuryInstrument.RunTest not implemented!");
        }

        /// <summary>
        /// Returns true when a full stop was requested and false when only the running sequence is
        /// stopped, so callers can tell which path ran.
        /// </summary>
        public override bool StopTest(bool stopOnError = false)
        {
            if (!stopOnError)
            {
                TheNotificationService.LogDebugMessage("STOP test sent to instrument via the TRIOS instrument interface");
                TheExecutionService.Stop.Execute(null);
                return true;
            }
            else                       
            {
                TheNotificationService.LogDebugMessage("STOP sequence sent to instrument via the TRIOS instrument interface");
                TheExecutionService.StopSequence(true);     // this ultimately will place the required stopcontrol requests to stop sequence only
                return false;
            }
        }
        #endregion
        #region ICmdSupport Overrides
        /// <summary>
        /// Sets Enabled, Visible or Text on ribbon items from the current instrument state. Returns
        /// true only for the command names listed here; any other item is left untouched and false
        /// is returned.
        /// </summary>
        public virtual bool TweakMenuItem(MenuItemWrapper mi)
        {
            bool handled = false;
            switch (mi.MenuCmd)
            {
                case "GeometryChunk":
                    // This chunk is always disabled and hidden for this instrument.
                    mi.Enabled = false;
                    mi.Visible = false;
                    handled = true;
                    break;
                case "ViewParameters":
                    // Parameters can only be viewed while connected, so offline the item is hidden
                    // as well as greyed out.
                    mi.Visible = TheMercuryInstrument.IsConnected;
                    mi.Enabled = TheMercuryInstrument.IsConnected;
                    handled = true;
                    break;
                case "ControlStart":
                    mi.Enabled = CanRun;
                    handled = true;
                    break;
                case "ControlStop":
                    mi.Enabled = IsRunning;
                    handled = true;
                    break;
                case "DebugViewMode":
                    mi.Enabled = true;
                    handled = true;
                    break;
                case "TrayConfigButton":
                    // The button needs the autosampler to be available, while the TrayConfigChunk
                    // case below shows the chunk whenever the autosampler is online; the two
                    // checks use different properties.
                    mi.Enabled = TheMercuryInstrument.AutoSampler.IsAvailable;
                    handled = true;
                    break;
                case "TrayConfigChunk":
                    mi.Visible = TheMercuryInstrument.AutoSampler.IsOnline;
                    handled = true;
                    break;
                case "AutoCalTestButton":
                    // Only visibility is set here: developers see the button, other users do not.
                    mi.Visible = UserLevel == UserLevels.Developer;
                    handled = true;
                    break;
                case "InstrumentShutdown":
                    // Shutdown is enabled only while the procedure run status is Idle.
                    if (TheMercuryInstrument.Cortex.ProcedureRunStatus == MercuryProcedureRunStatus.Idle)
                        mi.Enabled = true;
                    else
                        mi.Enabled = false;
                    handled = true;
                    break;
                case "ConnectInstrumentChunk":
                    handled = true;
                    // The label reports the connection state; the item is neither enabled nor
                    // hidden here.
                    mi.Text = TheMercuryInstrument.IsConnected ? Resources.Online : Resources.Offline;
                    break;
            }
            return handled;
        }

        /// <summary>
        /// Performs the action for a clicked ribbon item. Returns true when the click was consumed,
        /// and false for unknown commands and for the ToolsOptions cases it lets pass.
        /// </summary>
        public virtual bool HandleCmd(MenuItemWrapper mi)
        {
            bool handled = false;

            switch (mi.MenuCmd)
            {
                case "DebugViewMode":
                    // The checked state of the toggle chooses the view set, so unchecking it
                    // restores the user views.
                    if (mi.Checked)
                        SwapInDebugViews();
                    else
                        SwapInUserViews();
                    handled = true;
                    break;
                case "ControlStart":
                    TheNotificationService.LogDebugButtonPressMessage("Start sequence button pressed from the ribbon", false);
                    // Invalid template paths do not block the run outright: the user is asked, and
                    // the sequence starts only on Yes.
                    if(CheckBatching())
                        TheExecutionService.Start.Execute(this);
                    else
                    {
                        if(TheApplicationService.PostTAYesNOMessageBox(Resources.Warning, 
                            CommonComponents.General.Properties.Resources.PostTestTemplateFilePathsAreInvalidContinueExperiment))
                             TheExecutionService.Start.Execute(this);
                    }
                    handled = true;
                    break;
                case "ControlStop":
                    TheNotificationService.LogDebugButtonPressMessage("Stop Test button pressed from the ribbon", false);
                    TheExecutionService.Stop.Execute(null);
                    handled = true;
                    break;
                case "ToolsOptions":
                    // Only the OptionsInformation page is intercepted; other options pages leave
                    // handled false.
                    if (mi.Parameter != "OptionsInformation")
                        break;
                    TheNotificationService.LogDebugButtonPressMessage("Options button pressed from the ribbon", false);
                    // While connected the command is not consumed. While disconnected it is passed
                    // to the main application as a new wrapper built from the command name alone,
                    // and marked handled.
                    if (TheMercuryInstrument.IsConnected)
                        break;
                    (MainApp.App as ICmdConsumer).HandleCmd(new MenuItemWrapper("ToolsOptions"));
                    handled = true;
                    break;
                case "TrayConfigButton":
                    TheNotificationService.LogDebugButtonPressMessage("Tray config button pressed from the ribbon", false);
                    TheApplicationService.DisplayTrayConfig();
                    handled = true;
                    break;
                case "PreweighButton":
                    TheNotificationService.LogDebugButtonPressMessage("Preweigh button pressed from the ribbon", false);
                    TheApplicationService.MakeTarePreweighVisible(TarePreweigh.SinglePreweigh);
                    handled = true;
                    break;
                case "AutoCalTestButton":
                    TheNotificationService.LogDebugButtonPressMessage("Autocal test button pressed from the ribbon", false);
                    PerformTestAutoCal();
                    handled = true;
                    break;
                case "InstrumentShutdown":
                    {
                        // Marked handled before the prompt, so a No answer still consumes the
                        // command.
                        handled = true;
                        TheNotificationService.LogDebugButtonPressMessage("Shutdown instrument pressed from the ribbon", false);
                        if (TheApplicationService.PostTAMessageBox(Resources.ShutdownTitle, Resources.ShutdownVerification, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            // The instrument is told to shut down before the application closes.
                            TheMercuryInstrument.Cortex.ShutDown();

                            // close the app and auto-close doc without prompting to save since the last run is saved
                            TheApplicationService.CloseApp();
                        }
                        else
                        {
                            this.TheNotificationService.LogDebugMessage("User canceled shutdown");
                        }
                        break;
                    }
            }

            return handled;
        }
        /// <summary>
        /// Returns false when a current test exists and any of its analysis, report or
        /// control-chart template paths is flagged invalid. With no current test there is nothing
        /// to check, and true is returned.
        /// </summary>
        bool CheckBatching()
        {
            if(this.TheTestService.Current is not null)
            {
                if (this.TheTestService.Current.Templates.AnalysisTemplatePathValid is false)
                    return false;

                if (this.TheTestService.Current.Templates.ReportTemplatePathValid is false)
                    return false;

                if (this.TheTestService.Current.Templates.ControlChartPathValid is false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Navigates the four shared regions back to their user views, then calls the
        /// instrument-specific hook. FormRegion, DSCTableRegion and RunningTableRegion, which
        /// SwapInDebugViews changes, are not navigated by this method itself.
        /// </summary>
        protected virtual void SwapInUserViews()
        {
            IRegionManager regionManager = ((UnityBootstrapper)Bootstrapper).Container.TryResolve<IRegionManager>();
            regionManager.RequestNavigate("ScheduledRegion", "ScheduledView");
            regionManager.RequestNavigate("DesignRegion", "DesignView");
            regionManager.RequestNavigate("AbortedRegion", "AbortedView");
            regionManager.RequestNavigate("StatusRegion", "StatusView");
            LoadInInstrumentSpecificUserViews();
        }

        protected virtual void SwapInDebugViews()
        {
            // Debug mode replaces the same four regions plus three more with developer views.
            IRegionManager regionManager = ((UnityBootstrapper)Bootstrapper).Container.TryResolve<IRegionManager>();
            regionManager.RequestNavigate("ScheduledRegion", "DebugScheduledView");
            regionManager.RequestNavigate("DesignRegion", "DebugDesignView");
            regionManager.RequestNavigate("AbortedRegion", "DebugIncompleteView");
            regionManager.RequestNavigate("StatusRegion", "DebugStatusView");
            regionManager.RequestNavigate("FormRegion", "DebugFormView");
            regionManager.RequestNavigate("DSCTableRegion", "MultiDscTableView");          //  Note: MultiDscTable is a developer ribbon option
            regionManager.RequestNavigate("RunningTableRegion", "MultiDscRunningTableView");        //  Note: MultiDscTable is a developer ribbon option
        }
        #endregion
        #region IRequestHandler

        /// <summary>
        /// Claims no requests: every command and parameter gets false.
        /// </summary>
        public bool HandleCmd(string cmd, string parameter)
        {
            // not going to handle any right now, maybe later
            return false;
        }
        #endregion
        #region IHaveMercuryCalibrationSummaries

        /// <summary>
        /// Serializes the summaries into one buffer and writes it to the instrument when path is
        /// null or empty, or to a local file otherwise. Layout: a 32-bit count, then for each
        /// summary a 32-bit calibration type and its FastWrite payload. For example, two summaries
        /// with 100-byte payloads give 4 + 2 × (4 + 100) = 212 bytes. Any exception is caught,
        /// reported and turned into false.
        /// </summary>
        public bool SaveCalibrationSummaries(List<ICalibrationSummaryBase> summaries, string path = "")
        {
            try
            {
                List<byte> data = new List<byte>();

                // Write out the data in a temp stream
                using (var mem = new MemoryStream())
                {
                    BinaryWriter writer = new BinaryWriter(mem);

                    TheNotificationService.LogDebugMessage("Writing " + summaries.Count.ToString() + " summaries to disk");

                    // The count comes first so LoadCalibrationSummaries knows how many
                    // type-and-payload records follow.
                    writer.Write(summaries.Count);
                    foreach (var sum in summaries)
                    {
                        // The type tag precedes each payload because the reader needs it to pick
                        // the derived summary class before reading the payload.
                        writer.Write((int)sum.InstrumentResponse.CalibrationType);

                        sum.FastWrite(writer);
                    }

                    // The whole stream is copied out while the MemoryStream is still open; the
                    // size check and both write paths use this copy.
                    data = mem.ToArray().ToList();

                    TheNotificationService.LogDebugMessage("Wrote " + data.Count.ToString() + " byes for summaries to disk");

                    // The limit is 50,000,000 bytes. It is checked before anything is sent or
                    // written, so an oversized set leaves the existing instrument file or local
                    // file as it was.
                    if (data.Count > 50000000)
                    {
                        TheNotificationService.LogDebugMessage("CANNOT SAVE CAL SUMMARIES: size is over 50 megs");
                        return false;
                    }
                }

                if (String.IsNullOrEmpty(path))
                {
                    // An empty path means the instrument: the bytes go out as the
                    // CalibrationSummaries file through the Cortex.
                    MercuryFile file = new MercuryFile(MercuryKnownFileType.CalibrationSummaries);
                    file.Data.AddRange(data);

                    if (TheMercuryInstrument.Cortex.WriteFile(file) == false)
                    {
                        MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed uploading Cal Summaries file to the instrument");
                        return false;
                    }
                }
                else
                {
                    // if local, create dir is not there alrady
                    if (Directory.Exists(Path.GetDirectoryName(path)) == false)
                        Directory.CreateDirectory(Path.GetDirectoryName(path));

                    // A local write failure is only logged, not shown as a notification, and
                    // returns false.
                    try
                    {
                        // write to local file
                        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                            stream.Write(data.ToArray(), 0, data.Count);
                    }
                    catch (Exception ex)
                    {
                        TheNotificationService.LogDebugMessage("Failed to save the caldata file locally: " + ex);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed saving cal summaries file due to exception: " + ex);
                return false;
            }

            TheNotificationService.LogDebugMessage("Successfully Saved cal summary file, # summaries = " + summaries.Count.ToString() + 
                                                    (path == "" ? " Path: Instrument." : " Path: " + path));
            return true;
        }

        /// <summary>
        /// Overwrites the instrument's CalibrationSummaries file with a buffer holding only a
        /// 32-bit count of 0, which LoadCalibrationSummaries reads back as an empty list. Returns
        /// false after a notification if the write fails or throws.
        /// </summary>
        public bool ClearCalibrationSummaries()
        {
            try
            {
                List<byte> data = new List<byte>();

                // Write out the data in a temp stream
                using (var mem = new MemoryStream())
                {
                    BinaryWriter writer = new BinaryWriter(mem);

                    // A count of 0 with no records after it, so the instrument file is just the
                    // 4-byte header.
                    writer.Write(0);
                    data = mem.ToArray().ToList();
                }

                MercuryFile file = new MercuryFile(MercuryKnownFileType.CalibrationSummaries);
                file.Data.AddRange(data);

                if (TheMercuryInstrument.Cortex.WriteFile(file) == false)
                {
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed Clearing Cal Summaries on Instrument");
                    return false;
                }


            }
            catch (Exception ex)
            {
                MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed clearing cal summaries file due to exception: " + ex);
                return false;
            }

            // The logged count comes from the calibration service's list, not from the file just
            // written.
            TheNotificationService.LogDebugMessage("Successfully Saved cal summary file, # summaries = " + TheCalibrationService.AllCalibrations.Count.ToString());
            return true;
        }


        /// <summary>
        /// Reads the summaries back from the instrument when path is null or empty, or from a local
        /// file otherwise. Returns null if the instrument read fails. Returns an empty list if the
        /// local file is missing or the data is shorter than the 4-byte count. Otherwise returns
        /// every summary it could read or rebuild.
        /// </summary>
        public List<ICalibrationSummaryBase> LoadCalibrationSummaries(string path = "")
        {
            List<ICalibrationSummaryBase> Summaries = new List<ICalibrationSummaryBase>();

            BinaryReader reader;
            FileStream fileReader = null;
            MemoryStream mem = null;

            // Instrument
            if (String.IsNullOrEmpty(path))
            {
                // Unlike the save paths, this file object is also given the instrument before the
                // Cortex reads into it.
                MercuryFile file = new MercuryFile(TheMercuryInstrument, MercuryKnownFileType.CalibrationSummaries);

                if (TheMercuryInstrument.Cortex.ReadFile(file) == false)
                {
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000, "Failed loading cal summaries from the instrument");
                    return null;
                }

                // The downloaded bytes are wrapped in a MemoryStream so both sources go through
                // the same BinaryReader code below.
                mem = new MemoryStream(file.Data.ToArray());
                reader = new BinaryReader(mem);
            }
            // File
            else
            {
                if (File.Exists(path) == false)
                {
                    TheNotificationService.LogDebugMessage("No cal summary file found");
                    // A missing local file is not an error: the caller gets an empty list, not
                    // null.
                    return new List<ICalibrationSummaryBase>();
                }

                fileReader = new FileStream(path, FileMode.Open);

                reader = new BinaryReader(fileReader);
            }

            // Fewer than 4 bytes cannot hold the count, so the data is treated as absent.
            // Whichever stream was opened is closed and the empty list returned.
            if (reader.BaseStream.Length < 4)
            {
                if (mem != null)
                    mem.Close();

                if (fileReader != null)
                    fileReader.Close();

                TheNotificationService.LogDebugMessage("No calibration summary file found");
                return Summaries;
            }

            try
            {
                // A count of 0, as written by ClearCalibrationSummaries, skips the loop and yields
                // an empty list.
                int count = reader.ReadInt32();

                TheNotificationService.LogDebugMessage("Reading " + count.ToString() + " Cal Summaries from file");

                for (int i = 0; i < count; i++)
                {
                    // Mirrors SaveCalibrationSummaries: each record starts with its type tag,
                    // which selects the derived reader.
                    CalibrationTypes calType = (CalibrationTypes)reader.ReadInt32();

                    // Position before the payload, used only to log how many bytes the summary
                    // took.
                    long posBefore = reader.BaseStream.Position;
                    var summary = ReadDerivedCalSummary(calType, reader, null);

                    // If we successfully read a calibration for disk, add it to our summary list
                    if (summary != null)
                    {
                        // Payload size, excluding the 4-byte type tag; for example, position 8
                        // before and 108 after logs 100 bytes.
                        long bytes = reader.BaseStream.Position - posBefore;

                        TheNotificationService.LogDebugMessage("Read summary: " + summary.InstrumentResponse.CalibrationType.ToString() + ", " + summary.InstrumentResponse.GUID + ", " +
                                                                    summary.Date + ", size: " + bytes.ToString() + " bytes");
                        Summaries.Add(summary);
                    }
                    // If we failed to read a cal summary, but the calibration exists on the instrument, create one
                    //  This will occur after upgrading TRIOS
                    else
                    {
                        //  Note: We should not get here?
                        TheNotificationService.LogDebugMessage("Failed reading " + calType.ToString() + " Cal Summary from disk.");

                        // Check to see if we have an old calibration on the instrument
                        if (TheMercuryInstrument.Cortex.Calibrations.ContainsKey(calType))
                        {
                            // The instrument holds a calibration of this type, so a summary is
                            // rebuilt from it instead; if that also gives null, the type is left
                            // out.
                            TheNotificationService.LogDebugMessage("Found " + calType.ToString() + " calibration on instrument, loading into our summary list");
                            summary = CreateCalSummaryFromInstrument(calType);
                            if (summary != null)
                                Summaries.Add(summary);
                        }
                    }
                }
           }
            catch (Exception ex)
            {
                // Any exception ends the loop but keeps the summaries already read, so the caller
                // gets a partial list rather than null.
                TheNotificationService.LogDebugMessage("Failed to read at least one calibration summary from disk, Exception: " + ex.Message);
            }

            // Both streams are closed on every path that reaches this point, including after the
            // exception above.
            if (mem != null)
                mem.Close();

            if (fileReader != null)
                fileReader.Close();

            return Summaries;
        }

        #endregion
    }
}
