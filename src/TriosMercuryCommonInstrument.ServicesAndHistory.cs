/*
 * Connects this instrument base class to its execution, history, notification and signals
 * services, and supplies shared helpers for history actions, re-queuing past tests, autocal over
 * selected results and saving temperature standards. InitializeBootstrapper subscribes the test
 * lifecycle handlers. AboutToStartTest creates a fresh record queue, a done event and a background
 * consumer task. NewRecord feeds that queue. FinalResults closes the queue, waits for the consumer
 * to drain it, then runs PostTest and ProcedureEnd and passes Results to the current autocal. The
 * record queue, done event and token source are replaced on every test start, so each handler sees
 * the current test's instances.
 */
#region

using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalroVex.AliasResources;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.CommonComponents.Variables;
using CalroVex.Mercury.General.AutoCalClasses;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentMercuryTypes;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonHistoryService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Model.Enums;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PublicInterfaces.Guardian;
using CalroVex.PublicInterfaces.Mercury.MercuryCommonNotificationService;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.ThermalResources.Properties;
using CalroVex.UIComponents;
using CalroVex.Utils;
using CalroVex.CommonComponents.General;
using ThermalCommon.Model;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.AppCommonContainer;
using CalroVex.ThermalCommon.UI;
using CalroVex.InstrumentMercuryTypesDsc;

#endregion

namespace CalroVex.Mercury.General
{
  /// <summary>
  /// generic instrument class for mercury : all TWM instruments should derive from this.
  /// It has all the functions that all derived classes will have to implement and uses
  /// them in generic ways.  It also has function the derived classes need to call that have
  /// generic support
  /// </summary>
  public abstract partial class TriosMercuryCommonInstrument : AppCommonInstrument
  {
    #region public methods

    /// <summary>
    /// Inits and connect the events (all the delegates) that the execution/test/cal/inst control services use
    /// </summary>
    public virtual void InitializeBootstrapper()
    {
      // The signals service is resolved and the test service is linked to calibration before any
      // of the handlers below are attached.
      InitializeServices();
      InitializeNotifications();
      // Both locals are captured by the closures below. AboutToStartTest reassigns them for each
      // test, and CancelTest and the consumer use whichever values were set last.
      CancellationToken cancellationToken;
      CancellationTokenSource tokenSource = null;
      TheExecutionService.CancelTest += () =>
      {
        // Completing the collection lets the consumer exit once the queue is empty, and cancelling
        // the token also stops it on its next pass.
        _records.CompleteAdding();
        tokenSource.Cancel();
      };

      TheExecutionService.Ready += (file) =>
      {
        Ready(file);
      };

      TheExecutionService.AboutToStartTest += (test) =>
      {
        // A new source for each test keeps a cancel from an earlier test from stopping this test's
        // consumer.
        tokenSource = new CancellationTokenSource();
        cancellationToken = tokenSource.Token;

        // The ConcurrentQueue backing keeps records in arrival order. The done event starts
        // unsignalled, and FinalResults blocks on it until the consumer finishes.
        _records = new BlockingCollection<IMercuryRecord>(new ConcurrentQueue<IMercuryRecord>());
        _doneProcessingRecordsEvent = new ManualResetEvent(false);
        // The consumer polls rather than blocks: it uses TryTake with no timeout and sleeps 10 ms
        // between passes. It leaves the loop on cancellation, on a failing record or when the
        // queue is completed and empty.
        Task.Factory.StartNew(() =>
        {
          bool firstRun = true;
          while(true)
          {
            if(cancellationToken.IsCancellationRequested)
            {
              break;
            }

            IMercuryRecord record;
            // While Results is null, records stay queued and are picked up on a later pass.
            if(Results != null && _records.TryTake(out record))
            {
              // Every record in one batch is applied inside a single transaction on Results.
              using(Transaction transaction = Transaction.On(Results))
              {
                // The 50 ms budget ends a batch early. For example, with 500 queued records taking
                // 1 ms each, roughly 50 are processed, doneProcessing becomes false, and the rest
                // follow in later passes after the 10 ms sleep.
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Don't process this forever, or new messages will never be sent
                bool doneProcessing = true;
                try
                {
                  ProcessRecord(record);
                }
                catch(Exception exception)
                {
                  TheNotificationService.LogDebugMessage("EXCEPTION CAUGHT DURING DATA RECORD PROCESSING, QUITTING TEST (OR RESUME).", true, exception);
                  // This break leaves the outer loop, so one failing record ends consumption for
                  // the test. The done event below is still set, so FinalResults does not wait
                  // forever.
                  break;
                }
                // mark 1st batch (when we do not have a lot of records to process) of records as start up results so they can be deleted after app close
                try
                {
                  // firstRun makes only the first batch that finds a document mark it as start-up
                  // results. The empty catch ignores a document that cannot be cast to
                  // IResultsDocEx.
                  if(firstRun && Results.Doc != null)
                  {
                    ((IResultsDocEx)Results.Doc).IsStartUpResults = true;
                    firstRun = false;
                  }
                }
                catch(Exception) { }
                // Further queued records are drained into the same transaction until the queue is
                // empty or the time budget runs out.
                while(_records.TryTake(out record))
                {
                  try
                  {
                    ProcessRecord(record);
                  }
                  catch(Exception e)
                  {
                    TheNotificationService.LogDebugMessage("EXCEPTION CAUGHT DURING DATA RECORD PROCESSING, QUITTING TEST (OR RESUME).", true, e);
                    // Unlike the break on the first record, this one only leaves the drain loop.
                    // The transaction still closes, doneProcessing stays true and polling
                    // continues.
                    break;
                  }

                  // The elapsed time is checked after each record, so one slow record can push a
                  // batch past 50 ms.
                  if(sw.ElapsedMilliseconds > 50)
                  {
                    doneProcessing = false;
                    break;
                  }
                }
                // The start-up flag stays set until the first batch that empties the queue within
                // the budget. If the first batch is cut short, later batches carry the flag until
                // one completes.
                try
                {
                  // only count this a done 1st batch when we processed all the available records
                  if(doneProcessing && Results.Doc != null && ((IResultsDocEx)Results.Doc).IsStartUpResults)
                  {
                    ((IResultsDocEx)Results.Doc).IsStartUpResults = false;
                  }
                }
                catch(Exception) { }
              }
            }

            // IsCompleted only becomes true after CompleteAdding has been called and every item
            // has been taken, so the loop ends only after FinalResults or CancelTest.
            if(_records.IsCompleted && _records.Count == 0)
            {
              TheNotificationService.LogDebugMessage("plugin: leaving record processing loop", false, null);
              break;
            }
            Thread.Sleep(10);
          }

          TheNotificationService.LogDebugMessage("plugin: setting record processing loop done event", false, null);
          // The event is set whichever way the loop ended, which releases the WaitOne in
          // FinalResults.
          _doneProcessingRecordsEvent.Set();
        }, tokenSource.Token);

        try
        {
          // If the derived start-up hook throws, the consumer is cancelled before the exception
          // propagates back to the execution service.
          AboutToStartTest(test);
        }
        catch(Exception e)
        {
          tokenSource.Cancel();
          throw e;
        }
      };

      TheExecutionService.ProcedureStart += (procedure, resume) =>
      {
        ProcedureStart(procedure, resume);
      };

      TheExecutionService.NewRecord += (record) =>
      {
        // Records are only enqueued here and are processed on the consumer task.
        // BlockingCollection throws if Add is called after CompleteAdding.
        _records.Add(record);
      };

      TheExecutionService.FinalResults += (file, status) =>
      {
        TheNotificationService.LogDebugMessage("FinalResults(plugin) begin", false, null);
        TheNotificationService.LogDebugMessage("FinalResults(plugin) inform blocking collection that we are done adding records", false, null);
        // The ordering is complete adding, then wait, then PostTest and ProcedureEnd. This
        // guarantees every record has been applied before the derived end-of-test hooks run.
        _records.CompleteAdding();

        TheNotificationService.LogDebugMessage("FinalResults(plugin) waiting for record processing loop done event", false, null);
        _doneProcessingRecordsEvent.WaitOne();

        PostTest(file, status);
        // ProcedureEnd runs inside a transaction on Results, but PostTest runs outside one.
        using(Transaction transaction = Transaction.On(Results))
        {
          ProcedureEnd(file, status);
        }

        //now that the test is completely done and the results file is done we should update the autocal
        _autoCal.AddResults(Results, false);
        TheNotificationService.LogDebugMessage("FinalResults(plugin) end", false, null);
      };

      TheHistoryService.HistoryEvent += TheHistoryService_HistoryEvent;

      // The autocal starts as an EmptyAutoCal with a new random GUID. FinalResults calls
      // AddResults on whatever _autoCal holds at that time.
      _autoCal = new EmptyAutoCal(this.TheExecutionService, Guid.NewGuid());
    }

    /// <summary>
    /// Hook with no default behaviour, called from FinalResults after all records are processed and
    /// before ProcedureEnd.
    /// </summary>
    public virtual void PostTest(IMercuryFile file, MercuryProcedureStatus status) {}

    /// <summary>
    /// Initializes the services as they need the same pointers between each other.
    /// </summary>
    private void InitializeServices()
    {
      // The signals service is always looked up from the service locator. The calibration link
      // below is skipped when there is no test service.
      _theSignalsService = CommonServiceLocator.ServiceLocator.Current.GetInstance<ISignalsService>();
      if(TheTestService == null)
      {
        return;
      }
      TheTestService.CalibrationService = TheCalibrationService;
    }

    /// <summary>
    /// The signal of notifications is set and subscribed here
    /// </summary>
    private void InitializeNotifications()
    {
      {
        // The log handler is attached only when the notification service reports that it is not
        // already subscribed.
        if(!TheNotificationService.Subscribed)
        {
          TheNotificationService.NewLogMessage += (sender, notice) =>
          {
            NotificationLevel eLevel;

            // Levels are matched by name, going through ToString into NotificationLevel. A level
            // with no same-named member is reported as an error with a fixed code, and that notice
            // is dropped.
            if(!Enum.TryParse(notice.Level.ToString(), out eLevel))
            {
              MainAppNotify.NotifyNoDialog(NotificationLevel.Error, 10000,
                "Unknown log level: " + notice.Level.ToString() + "Message: " + notice.Message, null);
              return;
            }

            // ShowDialog chooses between a dialog and a non-blocking notification. Both keep the
            // notice's code and exception.
            if(notice.ShowDialog)
            {
              // This interface is a little different because the message to be displayed is
              // translated internally
              MainAppNotify.NotifyDialog(eLevel, notice.NotificationCode, notice.Message, notice.E);
            }
            else
            {
              MainAppNotify.NotifyNoDialog(eLevel, notice.NotificationCode, notice.Message, notice.E);
            }
          };
        }
      }
    }

    /// <summary>
    /// Returns the accessor for the Instrument Communication Element associated with this object
    /// </summary>
    /// <value>Reference to object associated with this object.</value>
    public INST_ACCESS InstAccess
    {
      get { return _instAccess; }
      private set { _instAccess = value; }
    }

    /// <summary>
    /// This function converts a source two gas type enum to a user string.
    /// </summary>
    /// <param name="value">Enum to be converted</param>
    /// <returns>string containing the converted enum value</returns>
    public string GasSourceTypeToUserString(MercurySourceTwoGasType value)
    {
      return LocalizedEnums.GasSourceTypeToUserString(value);
    }

    /// <summary>
    /// Maps the level of a system log notification to a notification level.
    /// </summary>
    private NotificationLevel GetSysLogLevel(MercurySyslogNotificationStatus sysLogStatus)
    {
      // Debug and Verbose both map to Debug. Any level not listed maps to None.
      switch (sysLogStatus.Level)
      {
        case SystemLogLevelEnum.Debug:
          return NotificationLevel.Debug;
        case SystemLogLevelEnum.Verbose:
          return NotificationLevel.Debug;
        case SystemLogLevelEnum.Info:
          return NotificationLevel.Info;
        case SystemLogLevelEnum.Warning:
          return NotificationLevel.Warning;
        case SystemLogLevelEnum.Error:
          return NotificationLevel.Error;
        default:
          return NotificationLevel.None;
      }
    }

    /// <summary>
    /// Creates the experiments document and makes it the active document.
    /// </summary>
    protected void CreateExperimentDocuments()
    {
      // Requires MainApp.App to implement IVariablesApp, because the cast result is used without a
      // null check.
      TheApplicationService.VariablesHandler = (MainApp.App as IVariablesApp).VariablesHandler;
      _experimentsDoc = new MercuryExperimentsDoc(this) { FileName = Resources.Experiments };
      // Without document-view support, the experiments document is still created but is not made
      // active.
      var docViewApp = MainApp.App as IDocViewApp;
      if (docViewApp != null)
      {
        docViewApp.ActiveDoc = _experimentsDoc;
      }
    }

    /// <summary>
    /// Handles the actions requested from the history on the given records.
    /// </summary>
    /// <param name="action">the requested action</param>
    /// <param name="records">the records the action applies to</param>
    public virtual void TheHistoryService_HistoryEvent(Actions action, List<Record> records)
    {
      // The paths are collected in record order. An empty list makes Open load nothing, while Copy
      // still shows the folder dialog.
      List<string> filePaths = new List<string>();
      foreach (Record record in records)
      {
        filePaths.Add(record.ItemPath);
      }

      switch (action)
      {
        case Actions.Open:
          var docViewApp = MainApp.App as IDocViewApp;
          if (docViewApp != null)
          {
            docViewApp.LoadFiles(DocumentType.Results, filePaths.ToArray());
          }
          break;
        case Actions.Copy:
          // Cancelling the folder dialog aborts the whole copy. Actions other than Open and Copy
          // are ignored.
          TAFolderBrowser folderBrowser = new TAFolderBrowser();
          if (folderBrowser.ShowDialog() != DialogResult.OK)
          {
            return;
          }
          foreach (string sourcePath in filePaths)
          {
            // Each file keeps its own file name in the chosen folder. File.Copy does not
            // overwrite, so an existing target raises an error that is reported for that file
            // while the remaining files are still copied.
            string fileName = Path.GetFileName(sourcePath);
            string destinationPath = Path.Combine(folderBrowser.SelectedDirectory, fileName);
            try
            {
              File.Copy(sourcePath, destinationPath);
            }
            catch (Exception e)
            {
              MainAppNotify.NotifyDialog(NotificationLevel.Information, 10450, string.Format(Resources.FailedToSaveFile, sourcePath, e.Message), e);
            }
          }
          break;
      }
    }

    /// <summary>
    /// Maps a system-log group id to a localized module name. Several ids share one name, and any
    /// id not listed maps to Unknown.
    /// </summary>
    public string GetSysLogModule(string groupIdName)
    {
      string groupIdString;
      switch (groupIdName)
      {
        case "GrpCommonCortex":
          groupIdString = Resources.Cortex;
          break;
        case "GrpSdtCortex":
        case "GrpDscCortex":
        case "GrpTgaCortex":
          groupIdString = Resources.Cortex;
          break;
        case "GrpDscFCM":
          groupIdString = Resources.FCM;
          break;
        case "GrpDscFEP":
          groupIdString = Resources.FEP;
          break;
        case "Tga":
        case "GrpDscAuto":
          groupIdString = Resources.AutoSampler;
          break;
        case "GrpTgaXDR":
        case "GrpSdtXDR":
          groupIdString = Resources.XDR;
          break;
        case "GrpTgaPCU":
        case "GrpSdtPCU":
          groupIdString = Resources.PCU;
          break;
        case "GrpTgaGDM":
        case "GrpSdtGDM":
        case "GrpDscGDM":
          groupIdString = Resources.GDM;
          break;
        case "GrpDscLNP":
          groupIdString = Resources.LN2P;
          break;
        case "GrpDscPCA":
          groupIdString = Resources.PCA;
          break;
        default:
          groupIdString = Resources.Unknown;
          break;
      }

      return groupIdString;
    }

    #endregion

    #region Protected members


    /// <summary>
    /// Update applied flags on cal summaries after cal summaries synchronize
    /// </summary>
    private void UpdateCalibrationSummaryAppliedFlags()
    {
      // Nothing is updated until the cortex node is initialized, so the flags keep their previous
      // values.
      if(!TheMercuryInstrument.Cortex.NodeInitialized)
      {
        Trace.WriteLine("Cannot update applied flags on cal summary due to cortex not initialized.");
        return;
      }
      // Each calibration is compared with the instrument entries keyed by its calibration type,
      // and IsApplied is true when the GUIDs match. With no matching entry the flag is left
      // unchanged; with several, the last one decides.
      foreach (var cal in TheCalibrationService.AllCalibrations)
      {
        // Find applied cals
        foreach (var instrumentCal in TheMercuryInstrument.Cortex.Calibrations.Where(instrumentCal => cal.InstrumentResponse.CalibrationType == instrumentCal.Key))
        {
          cal.IsApplied = cal.InstrumentResponse.GUID == instrumentCal.Value.GUID;
        }
      }
    }

    /// <summary>
    /// This is the actual function to call when using historical results file to test queue testqueue
    /// Param keepSampleInfo indicates whether to copy sample and other related fields or not.
    /// In this case, resultsFile must contain testobject 
    /// </summary>
    /// <param name="status">MercuryTestStatus</param>
    /// <param name="resultsFile">The results file from history</param>
    /// <param name="keepSampleInfo">flag indicating whether to keep or ignore sample info</param>
    protected bool SendTestFromResultsFileToQueue(MercuryTestStatus status, ResultsFileMercury resultsFile, bool keepSampleInfo = true)
    {
      // OriginalTestObject is preferred over TestObject. When neither exists the method returns
      // false, even though a new test has already been created.
      var newTest = TheTestService.CreateNew();
      ITest testObjectInResults;
      if(resultsFile.OriginalTestObject != null)
      {
        testObjectInResults = resultsFile.OriginalTestObject;
      }
      else if(resultsFile.TestObject != null)
      {
        testObjectInResults = resultsFile.TestObject;
      }
      else
      {
        TheNotificationService.LogDebugMessage("SendTestFromResultsFileToQueue: Did not find a test object in the results file!", 
          false, null);
        return false;
      }

      if(testObjectInResults.Procedure != null && testObjectInResults.Procedure.Segments != null)
      {
        var segments = testObjectInResults.Procedure.Segments;
        // Tests containing either deprecated equilibrate segment are refused with a message box,
        // and nothing is queued.
        if (segments.Any(x => x is EquilibratePressureSegment) ||
            segments.Any(x => x is EquilibrateTPSegment))
        {
          TAMessageBox.Show(MainApp.App.MainForm, Resources.SendHistoryTitle, Resources.SkipCopyingDueToDeprecatedSegments,
                                  MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
          return false;         
        }
      }

      newTest.CopyFrom(testObjectInResults);

      // When sample info is not kept, the directory is reset to the default save path, the text
      // fields are emptied, both masses are set to 0, and ClearTestsSampleInfo runs for derived
      // specifics.
      if(!keepSampleInfo)
      {
        newTest.FileDirectory = TheApplicationService.DefaultSavePath;
        newTest.SampleName = "";
        newTest.Comments = "";
        newTest.Operator = "";
        newTest.Project = "";
        newTest.Tokens = "";
        newTest.SamplePan.PanMass.DoubleValue = 0;
        newTest.SamplePan.SampleMass.DoubleValue = 0;

        ClearTestsSampleInfo(newTest);
      }
      newTest.Status = status;
      // Later steps use the test returned by UpdateImportedTest, not newTest.
      var test = TheTestService.UpdateImportedTest(newTest, false);

      // Tokens are always replaced with the defaults, so the clearing above has no lasting effect
      // on them.
      test.Tokens = TheApplicationService.DefaultTokens;
      // Unless the current user has the file-path setting enabled, the directory is forced to the
      // default save path even when sample info is kept.
      if (!TheApplicationService.Guardian.CurrentUser.IsEnabled(SettingConstants.SetFilePathInExperimentFormSettingGuid))
      {
        test.FileDirectory = TheApplicationService.DefaultSavePath;
      }

      TheTestService.Add(test);

      test.IsSelected = true; // Select the new test in the queue

      // The queue filter switches only for QueuedToStart and Complete, so the list containing the
      // new test is shown. Any other status leaves the filter as it was.
      if(status == MercuryTestStatus.QueuedToStart)
      {
        test.TestService.FilterType = FilterType.Queued;
      }
      if(status == MercuryTestStatus.Complete)
      {
        test.TestService.FilterType = FilterType.Completed;
      }
      return true;
    }

    protected void SendTestFromHistory(MercuryTestStatus queue, ResultsFileMercury resultFile, bool populateSample = true)
    {

    }

    /// <summary>
    /// This function is the actual code for handling everything about doing autocal on multiple selected results.
    /// </summary>
    private void PerformTestAutoCal()
    {
      // The first pass validates every selected document, and the second pass feeds them to the
      // autocal. Any failed check shows an error and stops before an autocal is created.
      var selectedDocs = (MainApp.App as IDocViewApp).DocumentManager.GetSelectedDocuments();
      if(selectedDocs.Count == 0)
      {
        TheApplicationService.PostTAMessageBox("Error", "No result files are selected", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      MercuryProcedureType autoCalProcedureType = MercuryProcedureType.None;
      Guid autoCalGuid = Guid.Empty;

      foreach(var iAppDoc in selectedDocs)
      {
        if( ! (iAppDoc is IResults) )
        {
          TheApplicationService.PostTAMessageBox("Error", "Selected doc was null when casting to IResults", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }

        var resultsFile = ((IResults)iAppDoc).Results as ResultsFileMercury;

        if(resultsFile == null)
        {
          TheApplicationService.PostTAMessageBox("Error", "Selected doc was null when casting to ResultsFileMercury", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        var testObject = resultsFile.TestObject;

        MercuryProcedureType procedureType = testObject.TestType;

        // The first document with a GUID sets it. A ThermalLag document may have an empty GUID, in
        // which case the next document is checked the same way.
        if(autoCalGuid == Guid.Empty)
        {
          if( testObject.TestType != MercuryProcedureType.ThermalLag && testObject.AutoCalibrationGuid == Guid.Empty)
          {
            TheApplicationService.PostTAMessageBox("Error", "Selected doc had an empty autocal GUID", MessageBoxButtons.OK, MessageBoxIcon.Error, iAppDoc.FileName);
            return;
          }
          autoCalGuid = testObject.AutoCalibrationGuid;
        }
        else
        {
          // A differing GUID is accepted only for CommonDSCParameter documents. For example, a
          // first document with GUID A followed by a CommonDSCParameter document with GUID B
          // passes this check, but it still has to match the first document's procedure type
          // below.
          if(autoCalGuid != testObject.AutoCalibrationGuid)
          {
            if(testObject.TestType != MercuryProcedureType.CommonDSCParameter)
            {
              TheApplicationService.PostTAMessageBox("Error", "Result doc had a different autocal GUID than previous", MessageBoxButtons.OK, MessageBoxIcon.Error,
                "Guid looking for: " + autoCalGuid + " Guid found: " + testObject.AutoCalibrationGuid + " On doc: " + iAppDoc.FileName);
              return;
            }
          }
        }
        if(autoCalProcedureType == MercuryProcedureType.None)
        {
          autoCalProcedureType = procedureType;
        }
        if(autoCalProcedureType != procedureType)
        {
          TheApplicationService.PostTAMessageBox("Error", "Selected Files Procedure Types do not match", MessageBoxButtons.OK, MessageBoxIcon.Error,
                                "Looking for: " + autoCalProcedureType + " Found: " + procedureType);
          return;
        }
      }

      // The autocal kind is chosen from the shared procedure type and GUID gathered in the first
      // pass.
      IAutoCalInterface autoCal = CreateAutoCalFromProcedureType(autoCalProcedureType, autoCalGuid);

      if(autoCal is EmptyAutoCal)
      { 
        TheApplicationService.PostTAMessageBox("Error", "Cannot perform autocal as returned autocal type for the procedure was empty", MessageBoxButtons.OK, MessageBoxIcon.Error,
                                               "Procedure Type: " + autoCalProcedureType);
      }

      foreach(var iAppDoc in selectedDocs)
      {
        var iResultsDoc = (IResults)iAppDoc;
        var resultsFile = iResultsDoc.Results as ResultsFileMercury;

        // IsValidation is reassigned for each document, so the last selected document decides
        // whether validation or calibration runs.
        autoCal.IsValidation = autoCal.IsValidationTest(resultsFile.TestObject);

        autoCal.AddResults(iResultsDoc.Results, true);
      }

      if (autoCal.IsValidation)
      {
        autoCal.DoValidation();
      }
      else
      {
        autoCal.DoCalibration();
      }
    }

    #endregion

    /// <summary>
    /// Save the temperature standard table to the disk
    /// </summary>
    /// <returns></returns>
    public bool SaveTempStandardTableToFile()
    {
      // Any failure is reported as a warning that includes the file path, and the method returns
      // false instead of throwing.
      bool bSuccess = true;
      try
      {
        // CreateDirectory does nothing if the folder already exists. File.Create then replaces any
        // existing standards file.
        Directory.CreateDirectory(TheApplicationService.AllUsersInstrumentPath + @"\Misc");
        using (FileStream fs = File.Create(TheApplicationService.AllUsersInstrumentPath + @"\Misc\TemperatureStandards.std"))
        {
          BinaryWriter writeBinary = new BinaryWriter(fs);

          // An Int32 count precedes the entries, telling a reader how many standards follow. Each
          // entry is written for the instrument's current protocol version.
          writeBinary.Write(TemperatureStandardsList.Count);
          foreach (var standard in TemperatureStandardsList)
          {
            standard.WriteToBinary(writeBinary, TheMercuryInstrument.InstrumentProtocolVersion);
          }
          writeBinary.Close();
          fs.Close();
        }
      }
      catch (Exception)
      {
        MainAppNotify.NotifyNoDialog(NotificationLevel.Warning, 1174, string.Format(Resources.FailedToSaveTempStandards, TheApplicationService.AllUsersInstrumentPath + @"\Misc\TemperatureStandards.std"), null);
        bSuccess = false;
      }
      return bSuccess;
    }
  }
}
