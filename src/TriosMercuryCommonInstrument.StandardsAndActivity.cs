/*
 * Loads and saves the K-cell temperature standards and CTE standards tables, and covers navigation
 * visibility, document closing, activity status, sequence automation and end-of-result-file tasks
 * for the Mercury instrument. Each standards table is a binary file under the all-users instrument
 * Misc folder. The file holds an Int32 count followed by that many records, each written or read
 * with the instrument protocol version. Loading merges the file's records with the built-in
 * defaults, and any read failure falls back to the defaults alone. Automation runs in two steps:
 * ValidateAutomation checks the ProcedureSequence command, then HandleAutomation loads the
 * sequence and starts it through HandleCmd.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVex.AliasService;
using CalroVex.AppCommonBootstrapper;
using CalroVex.AppCommonContainer;
using CalroVex.AppCommonPublicInterfaces;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.Admin;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonHistoryService;
using CalroVex.MercuryCommonInstrumentServices.AutoSampler;
using CalroVex.MercuryCommonInstrumentServices.LabView;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.MercuryDsc.Instrument;
using CalroVex.PrismUtility;
using CalroVex.Utils;
using CalroVex.Utils.MainApp;
using CalroVex.Utils.MenuEntries;
using CalroVex.Utils.PyThunk.Experiment;
using CalroVex.Utils.PyThunk.Units;

namespace CalroVex.Mercury.General
{
    public abstract partial class TriosMercuryCommonInstrument
        : AppCommonInstrument,
          INavigationProvider,
          IInstrumentDocumentSupport,
          IExecutionServiceErrorDelegate,
          IExecutionServiceInstrumentDelegate,
          ITestServiceTriosPluginDelegate,
          IApplicationServiceTriosPluginDelegate,
          IService,
          INotifyPropertyChanged,
          IDisposable,
          ICmdConsumer,
          ICalibrationSummaryManagement,
          IVeryFastSerializableObjectFactory,
          ISupportsInstrumentCalibration,
          IInstrumentDataSupport,
          IFileTokens,
          ICalibrationServiceTriosPluginDelegate,
          IInstrumentActivity,
          IInstrumentAutomation,
          IInstrControlProxy,
          RequestCenter.IRequestHandler,
          ISupportEndOfResultFileAction,
          IImageProvider
    {
        #region K cell and CTE standards methods
        /// <summary>
        /// Returns the file's temperature standards first, then each default whose Standard value
        /// is not already present, so a file entry overrides the default with the same Standard.
        /// Every return path passes through OfferedTemperatureStandards.
        /// </summary>
        protected virtual List<MercuryTemperatureKCellStandard> GetTemperatureStandardsList()
        {
            var std = new List<MercuryTemperatureKCellStandard>();
			if ((File.Exists($@"{TheApplicationService.AllUsersInstrumentPath}\Misc\{"TemperatureStandards.std"}")))
			{
				try
				{
					// The records are read with the current protocol version, so a file whose
					// records don't match that layout throws here and lands in the catch.
					using (FileStream tempFileStream = new FileStream(TheApplicationService.AllUsersInstrumentPath + @"\Misc\" + "TemperatureStandards.std", FileMode.Open, FileAccess.Read))
					{
						BinaryReader br = new BinaryReader(tempFileStream);
						// If the count is larger than the number of records present,
						// ReadFromBinary reaches end of stream and throws, so a partial list is
						// never returned.
						int count = br.ReadInt32();
						for (int i = 0; i < count; ++i)
						{
							var standardItem = new MercuryTemperatureKCellStandard();
							standardItem.ReadFromBinary(br, TheMercuryInstrument.InstrumentProtocolVersion);
							std.Add(standardItem);
						}
						br.Close();
						tempFileStream.Close();
					}
	
					// Merge example: the file holds standards A and B and the defaults hold B and
					// C; the result is file A, file B, then default C.
					foreach (var item in DefaultTemperatureKCellStandards.Where(item => std.All(x => x.Standard != item.Standard)))
						std.Add(item);
					// The offered standards are filtered after the merge, so non-Curie defaults are
					// removed as well as non-Curie file entries. Any exception in the read, merge or
					// filter lands in the catch below, so a truncated or mismatched file falls back
					// to the default list, filtered the same way.
					return OfferedTemperatureStandards(std); // if we got to here, then we successfully read the file
				}
				catch (Exception)
				{
					// The error is reported without a dialog, and the method then falls through to
					// the default list below.
					MainAppNotify.NotifyNoDialog(PublicInterfaces.Utils.Enums.NotificationLevel.Error, 1174,
									CalroVex.ThermalResources.Properties.Resources.FailedToLoadTempStandards);
				}
			}

			// reach here if file doesn't exist or we failed to read it
			return OfferedTemperatureStandards(new List<MercuryTemperatureKCellStandard>(DefaultTemperatureKCellStandards));
        }

        /// <summary>
        /// On a Multi_Quad instrument without DTA enabled, only Curie standards are kept.
        /// </summary>
        private List<MercuryTemperatureKCellStandard> OfferedTemperatureStandards(List<MercuryTemperatureKCellStandard> std)
        {
            // Both conditions must hold: a Multi_Quad with DTA enabled, or any other instrument
            // type, keeps the list unchanged. RemoveAll edits the passed list in place, and the
            // default path hands in a new list, so DefaultTemperatureKCellStandards itself is not
            // altered.
            if (!TheMercuryInstrument.Cortex.IsDtaEnabled &&
                TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Multi_Quad)
                std.RemoveAll(x => !x.IsCurie);
            return std;
        }

		/// <summary>
		/// Writes CTEStandardList in the layout GetCTEStandardsList reads. Any exception, including
		/// a failed directory creation, is reported and turned into a false return.
		/// </summary>
		public bool SaveCTEStandardTableToFile()
		{
			var rtnval = true;

			try
			{
                // CreateDirectory does nothing when Misc already exists; this only ensures
                // File.Create below has a folder to write into.
                Directory.CreateDirectory(TheApplicationService.AllUsersInstrumentPath+ @"\Misc");

                // File.Create replaces any existing table, so the saved file always reflects the
                // current CTEStandardList in full.
                using (var tempFileStream = File.Create(TheApplicationService.AllUsersInstrumentPath + @"\Misc\" + "CTEStandards.std"))
				{
					var bw = new BinaryWriter(tempFileStream);

					bw.Write(CTEStandardList.Count);
					foreach (var item in CTEStandardList)
						item.WriteToBinary(bw, TheMercuryInstrument.InstrumentProtocolVersion);	// versioned

					bw.Close();
					tempFileStream.Close();
				}
			}
			catch (Exception)
			{
                MainAppNotify.NotifyNoDialog(PublicInterfaces.Utils.Enums.NotificationLevel.Error, 1174,
                                             String.Format(CalroVex.ThermalResources.Properties.Resources.FailedToSaveTempStandards, TheApplicationService.AllUsersInstrumentPath  + @"\Misc\" + "CTEStandards.std"));
                rtnval = false;
			}

			return rtnval;
		}

        /// <summary>
        /// Uses the same read-and-merge as the temperature list: file entries first, then defaults
        /// whose Standard is not in the file. Unlike the temperature list, no instrument-type
        /// filter is applied.
        /// </summary>
        protected virtual List<MercuryCTEStandard> GetCTEStandardsList()
        {
            var std = new List<MercuryCTEStandard>();
            // The file is read from the folder SaveCTEStandardTableToFile writes to.
            var fileDir = TheApplicationService.AllUsersInstrumentPath;

            if (File.Exists(fileDir + @"\Misc\" + "CTEStandards.std"))
            {
                try
                {
                    using (var tempFileStream = new FileStream(fileDir + @"\Misc\" + "CTEStandards.std", FileMode.Open, FileAccess.Read))
                    {
                        var br = new BinaryReader(tempFileStream);

                        int count = br.ReadInt32();
                        for (int i = 0; i < count; ++i)
                        {
                            var standardItem = new MercuryCTEStandard();
                            standardItem.ReadFromBinary(br, TheMercuryInstrument.InstrumentProtocolVersion);	// versioned
                            std.Add(standardItem);
                        }

                        br.Close();
                        tempFileStream.Close();
                    }

                    foreach (var item in DefaultCTEStandards.Where(item => std.All(x => x.Standard != item.Standard)))
                        std.Add(item);

                    return std;	// if we got to here, then we successfully read the file
                }
                catch (Exception)
                {
					// A CTE load failure reports the same notification id and message as a
					// temperature standards failure.
					MainAppNotify.NotifyNoDialog(PublicInterfaces.Utils.Enums.NotificationLevel.Error, 1174,
									CalroVex.ThermalResources.Properties.Resources.FailedToLoadTempStandards);
				}
            }

            // reach here if file doesn't exist or we failed to read it
            return new List<MercuryCTEStandard>(DefaultCTEStandards);
        }
        #endregion

		/// <summary>
		/// Only the listed keys can become visible, and any other key returns false. Calibration
		/// shows for a SuperUser whether or not the instrument is offline. Otherwise it shows only
		/// when the instrument is online and the current user has the calibrate setting enabled.
		/// </summary>
		public bool ShouldShowContext(string contextKey)
		{
			var visible = false;

			switch (contextKey)
			{
				case "Experiments":
				case "History":
					visible = true;
					break;
				case "Calibration":
					visible = ((InstAccess.userLevel == "SuperUser")
								|| (!InstAccess.offline
									&& MainApp.App.Guardian.CurrentUser.IsEnabled(PublicInterfaces.Guardian.SettingConstants.CalibrateInstrumentSetting)));
					break;
			}

			return visible;
		}

        /// <summary>
        /// Owner drawing follows visibility, so a pane is owner-drawn exactly when its context is
        /// shown.
        /// </summary>
        public bool IsPaneOwnerDrawn(string contextKey)
        {
            return ShouldShowContext(contextKey);
		}

        public object GetOwnerDrawnPane(object container, string contextKey, out bool addedByOwner, out object toolStrip)
        {
			return UIHandler.GetOwnerDrawnPane(container, contextKey, out addedByOwner, out toolStrip);
        }

		/// <summary>
		/// Blocks closing a results document that is running or flagged DeferDispose; every other
		/// document may close.
		/// </summary>
		public virtual bool BeforeCloseDocument(IAppDoc document)
		{
			var retval = true;
			if (document is IResultsDoc)
			{
				var doc = document as IResultsDoc;
				if ((doc.RunningState == RunningState.Running) || doc.DeferDispose)
					retval = false;
			}
			return retval;
		}

        public virtual bool AllowCloseDocument(IAppDoc document)
        {
			// Results documents that are experiment documents cannot be closed; every other
			// document, including non-results ones, can.
			return ((document is IResultsDoc) ? !((IResultsDocMain)(document as IResultsDoc)).IsExperimentDoc : true);
        }

		public virtual bool CanCloseApp()
		{
			return true;
		}

		/// <summary>
		/// Reads one firmware log from the instrument and writes its bytes to a .txt file named
		/// after the file type. Returns false if the read reports failure or anything throws, but
		/// only the exception case is logged.
		/// </summary>
		private bool SaveFirmwareLogFile(MercuryKnownFileType file, string savePath)
		{
			try
			{

				Directory.CreateDirectory(savePath);
				var mercuryFile = new MercuryFile(TheMercuryInstrument, file);
				if (!TheMercuryInstrument.Cortex.ReadFile(mercuryFile, null))
					return false;

				// The path is built by plain concatenation, so savePath must end with a directory
				// separator for the file to land inside the folder created above.
				using (FileStream fs = new FileStream(savePath + file + ".txt", FileMode.Create))
				{

					// FileMode.Create overwrites an earlier log of the same type saved to the same
					// path.
					MemoryStream stream = new MemoryStream(mercuryFile.Data.ToArray());
					stream.CopyTo(fs);
				}
			}
			catch (Exception e)
			{
				TheNotificationService.LogDebugMessage("Failed to save at least one firmware log: " + e.Message, false, null);
				return false;
			}

			return true;
		}

		public virtual void BeforeSaveDocument(IAppDoc document) { }

		public virtual void AfterSaveDocument(IAppDoc document) { }

		public virtual void SetInstrumentVariablePreferences(CalroVex.CommonComponents.Variables.IVariablePreferences preferences)
		{
			CheckParameter.ForNull(preferences);

			// Sets the Time variable to display in minutes for this instrument.
			preferences["Time"] = "minutes";
		}

		/// <summary>
		/// Each read of Limits returns a new LimitsPool instance.
		/// </summary>
		public ILimitsPool Limits => new LimitsPool();

		public void ProcedureScalarChanged(ScalarBucket scalarBucket, Guid scalarId, int scalarIndex) { }

		public void OnFileLoaded(IResultsDoc document) { }

		/// <summary>
		/// Shows a non-modal window listing a node's readiness and syslog errors; the Deactivate
		/// handler closes it as soon as it loses focus.
		/// </summary>
		protected virtual void OnMenuClick(object o, EventArgs eventArgs)
		{
			Form form = new Form();
			form.Deactivate += (sender, args) =>
			{
				form.Close();
			};
			// The window is made twice the default form width to fit the formatted error lines.
			System.Drawing.Size size = form.Size;
			size.Width *= 2;
			form.Size = size;
			// If the sender isn't a MenuItem tagged with an IMercuryNode, the method returns and
			// the form is never shown.
			MenuItem menuItem = o as MenuItem;
			if (menuItem == null)
			{
				return;
			}
			IMercuryNode mercuryNode = menuItem.Tag as IMercuryNode;
			if (mercuryNode == null)
			{
				return;
			}
			form.Text = string.Format("{0} errors", mercuryNode.Role);
			ListBox listBox = new ListBox();
			listBox.Dock = DockStyle.Fill;
			if (!mercuryNode.IsReadyForExperiment)
			{
				listBox.Items.Add(CalroVex.ThermalResources.Properties.Resources.InstrumentNotReadyTitle);
			}
			foreach (MercurySyslogNotificationStatus mercurySyslogNotificationStatus in mercuryNode.Errors)
			{
				listBox.Items.Add(string.Format("{0}:{1}", mercurySyslogNotificationStatus.Level, mercurySyslogNotificationStatus.FormattedMessage));
			}
			// A node that is ready and has no errors shows a single "none found" entry instead of
			// an empty list.
			if (listBox.Items.Count == 0)
			{
				listBox.Items.Add(CalroVex.ThermalResources.Properties.Resources.NoneFound);
			}
			form.Controls.Add(listBox);
			form.StartPosition = FormStartPosition.CenterScreen;
			form.Show();
			// TopMost is set after Show, so the window stays above others once it is visible.
			form.TopMost = true;
		}

		/// <summary>
		/// Disconnected shows a warning dialog and Error shows a fault dialog. Connected passes the
		/// instrument's current connection state on to Connected, and any other state is ignored.
		/// </summary>
		private void HandleConnectionStateChanged(InstrumentConnectionState state)
		{
			switch (state)
			{
				case InstrumentConnectionState.Disconnected:
					MainAppNotify.NotifyDialog(PublicInterfaces.Utils.Enums.NotificationLevel.Warning, 2340,
						CalroVex.ThermalResources.Properties.Resources.DisconnectWarning, null, false, false, null);
					break;
				case InstrumentConnectionState.Error:
					MainAppNotify.NotifyDialog(PublicInterfaces.Utils.Enums.NotificationLevel.Fault, 2341,
						CalroVex.ThermalResources.Properties.Resources.DisconnetError, null, false, false, null);
					break;
				case InstrumentConnectionState.Connected:
					Connected(TheMercuryInstrument.ConnectionState);
					break;
				default:
					return;
			}
		}

		#region IInstrControlProxy member & supporting class declaration
		public partial class MercuryInstrRunProxy : IInstrRunProxy
		{
			/// <summary>
			/// The instrument this proxy reads its online state and limits from.
			/// </summary>
			protected IInstrument _iinstrument;

			public MercuryInstrRunProxy(IInstrument iinstrument) { _iinstrument = iinstrument; }

			public bool IsOnline => _iinstrument.IsOnline;
			/// <summary>
			/// Converts the wait into internal units before the wait itself.
			/// </summary>
			public virtual bool Equilibrate(double waitTime, TimeUnits timeUnits) => Equilibrate(UnitsHandlerBase.ToInternal(waitTime, timeUnits));

			/// <summary>
			/// Waits the given time (internal units, seconds) for the instrument to equilibrate;
			/// false when the instrument is not online before or after the wait.
			/// </summary>
			public virtual bool Equilibrate(double waitTime)
			{
				if (!IsOnline)
				{
					return false;
				}
				// A negative wait is clamped to zero, and the calling thread blocks for the whole
				// wait.
				Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, waitTime)));
				return IsOnline;
			}

			/// <summary>
			/// Null when the proxied instrument isn't a TriosMercuryCommonInstrument.
			/// </summary>
			public IInstrControlLimits limits_proxy => (_iinstrument as TriosMercuryCommonInstrument)?.Limits;
		}
		#endregion

        #region IFileTokens member
		/// <summary>
		/// A new token helper is created on every access.
		/// </summary>
		public virtual FileTokenHelper TokenHelper => new MercuryFileTokenHelper();
		#endregion

        #region IInstrumentActivity member
        /// <summary>
        /// Progress reports the ProgressMode name, and Idle, Test, PreTest and PostTest map to
        /// resource strings. A null status or any other value gives "Unknown".
        /// </summary>
        public string RealTimeStatus
        {
            get
			{
                var runStatus = TheMercuryInstrument.Cortex.ProcedureRunStatus;
                if (runStatus == MercuryProcedureRunStatus.Progress)
                    return TheMercuryInstrument.Cortex.ProgressMode.ToString();
                if (runStatus.HasValue)
                    switch (runStatus.Value)
                    {
                        case MercuryProcedureRunStatus.Idle:
                            return  CalroVex.ThermalResources.Properties.Resources.Idle;
                        case MercuryProcedureRunStatus.Test:
                            return  CalroVex.ThermalResources.Properties.Resources.Running;
                        case MercuryProcedureRunStatus.PreTest:
                            return  CalroVex.ThermalResources.Properties.Resources.PreTest;
                        case MercuryProcedureRunStatus.PostTest:
                            return  CalroVex.ThermalResources.Properties.Resources.PostTest;
                    }
                return "Unknown";
            }
        }

        public bool CanStartRun => TheMercuryInstrument.CanRun; 
        
		public string TempReading 
		{ 
			get
			{
				// Converts the current temperature into the user's display units for the
				// Temperature variable, then appends a space and the unit name.
				var variable = CalroVex.CommonComponents.Variables.AppVariablesHelper.VariablesHandler.GetVariable(CalroVex.CommonComponents.Variables.VariableConstants.Temperature);
                                                    
				return TheUnitsService.ConvertToDisplay(variable, 
											  			TheMercuryInstrument.Cortex.CurrentTemperature, false) 
											   + " " + TheUnitsService.GetDisplayUnits(variable);
			} 
		}

		public bool LastRunSucceeded => true;
		public bool IsOfflineInstance => InstAccess.offline;
        #endregion

		#region IInstrumentAutomation Members
		/// <summary>
		/// Acts only on ProcedureSequence: it switches to the Experiments context, loads and starts
		/// the sequence, and sets resetAutomationSuspended to false. Any other command returns an
		/// empty message with reset left true.
		/// </summary>
		public string HandleAutomation(AutomationCommand commandToProcess, IAppDoc activeDoc, out bool resetAutomationSuspended)
		{
			var message = string.Empty;
			resetAutomationSuspended = true;
			if (commandToProcess.CommandMatch("ProcedureSequence"))
			{
				var docViewApp = MainApp.App as IDocViewApp;
				docViewApp.CurrentContext = "Experiments";
				AutomationLoadAndRunSequence(commandToProcess.Parameter);
				resetAutomationSuspended = false;
			}
			return message;
		}

		/// <summary>
		/// For ProcedureSequence, polls every 100 ms for up to 5000 ms until the instrument is
		/// online, then checks that it is idle and that the sequence file exists. It returns true
		/// (handled) even when errorMessage is set, so callers must check the message. Other
		/// commands return false.
		/// </summary>
		public bool ValidateAutomation(AutomationCommand commandToValidate, IAppDoc activeDoc, out string errorMessage)
		{
			var isHandled = false;
			errorMessage = string.Empty;
			if (commandToValidate.CommandMatch("ProcedureSequence"))
			{
				var pollTimeoutTimer = new Stopwatch();
				pollTimeoutTimer.Start();
				while (!IsOnline && pollTimeoutTimer.ElapsedMilliseconds < 5000)
					Thread.Sleep(100);
				if (!IsOnline || IsRunning)
					errorMessage = $"Instrument must be online and idle to load and run sequence";
				else if (!File.Exists(commandToValidate.Parameter))
					errorMessage = $"The sequence file {commandToValidate.Parameter} does not exist.";
				isHandled = true;
			}

			return isHandled;
		}

		/// <summary>
		/// Joins messages with a newline and skips empty ones: starting from "", adding "a" gives
		/// "a", then adding "b" gives "a\nb".
		/// </summary>
		private static string AppendErrorMessage(string message, string errorMessages)
		{
			string tmpErrorMessage = errorMessages;
			if (!string.IsNullOrEmpty(message))
			{
				if (tmpErrorMessage.Length > 0)
				{
					tmpErrorMessage += "\n";
				}
				tmpErrorMessage += message;

			}
			return tmpErrorMessage;
		}

		protected virtual void AutomationLoadAndRunSequence(string fileName)
		{
			// The run starts only if the sequence loads, and it goes through the same command path
			// as the ControlStart menu item.
			if (((IQueueInfo)TheTestService).LoadSequenceSequential(MercuryTestStatus.Sequence, fileName))
				HandleCmd(new MenuItemWrapper("ControlStart"));
		}
		#endregion

        /// <summary>
        /// Returns false only when there is no results document. If any of the three template
        /// scalars is missing, it logs and returns true without applying anything; otherwise it
        /// applies the batch selections to the document.
        /// </summary>
        public virtual bool PerformEndResultFileTask(object item = null)
        {
            if (Results == null || Results.Doc == null)
                return false;

            if(!Results.ScalarPool.MainBucket.Contains(ScalarIds.ApplyAnalysisTemplate)||
                ! Results.ScalarPool.MainBucket.Contains(ScalarIds.ApplyReportTemplate)||
                                ! Results.ScalarPool.MainBucket.Contains(ScalarIds.SendResultsToControlChart))
            {
                MainAppNotify.NotifyNoDialogDebug("No end of result file task performed due to missing scalars");
                return true;
            }
            ((IPerformBatchOnDoc)MainApp.App).ApplyBatchSelectionsToDoc(Results.Doc);
            return true;
        }
    }
}
