/*
 * Maps the connected instrument to a model, prepares a test's preamble, starts or resumes a run's
 * results file, and turns the instrument's stream of records into zones and data points.
 * AboutToStartTest stores the serialized test in the preamble, and ProcedureStart reads those
 * bytes back to fill results-file scalars and the header. ProcedureStart also sets the current
 * zone, the point counter and the byte offset, which ProcessRecord then advances one record at a
 * time. SGMT records open or relabel zones, DATA records add converted points to the current zone,
 * and EVNT records queue events that the next data point reads to attach an image. When the
 * results file first changes, its document may be saved once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using Prism.Ioc;

using CalroVex.AliasService;
using CalroVex.AppCommonBootStrapper;
using CalroVex.AppCommonContainer;
using CalroVex.AppCommonPublicInterfaces;
using CalroVex.CommonCalibration;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.CommonComponents.Variables;
using CalroVex.ExecutionService;
using CalroVex.Guardian;
using CalroVex.HistoryService;
using CalroVex.InstrumentMercuryTypes;
using CalroVex.InstrumentMercuryTypesDsc.DscDsc25;
using CalroVex.InstrumentMercuryTypesDsc.DscDsc25P;
using CalroVex.InstrumentMercuryTypesDsc.DscDsc250;
using CalroVex.InstrumentMercuryTypesDsc.DscDsc2500;
using CalroVex.InstrumentMercuryTypesDsc.SdtSDT650;
using CalroVex.InstrumentMercuryTypesDsc.SdtSDT650LT;
using CalroVex.InstrumentMercuryTypesDsc.TmaTMA450;
using CalroVex.InstrumentMercuryTypesDsc.TmaTMA450EM;
using CalroVex.InstrumentMercuryTypesDsc.V3DSC;
using CalroVex.InstrumentMercuryTypesTga.TgaTGA5500;
using CalroVex.InstrumentMercuryTypesTga.TgaTGA550;
using CalroVex.InstrumentMercuryTypesTga.TgaTGA55;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.SignalSection;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.Mercury.Resources;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PrismUtility;
using CalroVex.PublicInterfaces.Guardian;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.TmaThermal;
using CalroVex.Utils;

namespace CalroVex.Mercury.General
{
    public abstract partial class TriosMercuryCommonInstrument : AppCommonInstrument, INavigationProvider,
        IInstrumentDocumentSupport,
        IExecutionServiceErrorDelegate, IExecutionServiceInstrumentDelegate,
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
        #region Model
        /// <summary>
        /// The type of instrument currently connected
        /// </summary>
        public InstrumentModels Model
        {
            // The model the controller reports takes priority, and the instrument type string is
            // only a fallback when that model is Unknown. A reported model missing from the first
            // switch falls through to Unknown without consulting the string.
            get
            {
                if (TheMercuryInstrument.Cortex.Model != MercuryInstrumentModels.Unknown)
                {
                    switch (TheMercuryInstrument.Cortex.Model)
                    {
                        case MercuryInstrumentModels.DSC2500:
                            return InstrumentModels.DSC2500;
                        case MercuryInstrumentModels.DSC250:
                            return InstrumentModels.DSC250;
                        case MercuryInstrumentModels.DSC25:
                            return InstrumentModels.DSC25;
                        case MercuryInstrumentModels.SD650:
                            return InstrumentModels.SD650;
                        case MercuryInstrumentModels.TGA5500:
                            return InstrumentModels.TGA5500;
                        case MercuryInstrumentModels.TGA550:
                            return InstrumentModels.TGA550;
                        case MercuryInstrumentModels.TGA55:
                            return InstrumentModels.TGA55;
                        case MercuryInstrumentModels.DSC2500M:
                            return InstrumentModels.DSC2500M;
                        case MercuryInstrumentModels.Sdt650lt:
                            return InstrumentModels.Sdt650lt;
                        case MercuryInstrumentModels.Sdt65:
                            return InstrumentModels.Sdt65;
                        case MercuryInstrumentModels.DSC25P:
                            return InstrumentModels.DSC25P;
                        case MercuryInstrumentModels.HPTGA75:
                            return InstrumentModels.HPTGA75;
                        case MercuryInstrumentModels.HPTGA750:
                            return InstrumentModels.HPTGA750;
                        case MercuryInstrumentModels.DSC250M:
                            return InstrumentModels.DSC250M;
                        case MercuryInstrumentModels.DSC25M:
                            return InstrumentModels.DSC25M;
                        case MercuryInstrumentModels.Tma450:
                            return InstrumentModels.TMA450;
                        case MercuryInstrumentModels.Tma450em:
                            return InstrumentModels.TMA450EM;
                        case MercuryInstrumentModels.SqCircuitBoard:
                            return InstrumentModels.StressedRefractory;

                    }
                }
                else if (InstAccess.type != null)
                {


                    // The string names group aliases. "MercuryDSC" maps like "DSC2500", and the
                    // multi-sample names ("MercuryDSCMultiSample", "DSC2500M", "DSC250M",
                    // "DSC25M", "X3DSC") all map to DSC2500M. A name that is not listed ends at
                    // Unknown below.
                    switch (InstAccess.type)
                    {
                        case "DSC2500":
                        case "MercuryDSC":
                            return InstrumentModels.DSC2500;
                        case "DSC250":
                            return InstrumentModels.DSC250;
                        case "DSC25":
                            return InstrumentModels.DSC25;
                        case "SDT650":
                            return InstrumentModels.SD650;
                        case "TGA5500":
                            return InstrumentModels.TGA5500;
                        case "TGA550":
                            return InstrumentModels.TGA550;
                        case "TGA55":
                            return InstrumentModels.TGA55;
                        case "SDT650LT":
                            return InstrumentModels.Sdt650lt;
                        case "SDT65":
                            return InstrumentModels.Sdt65;
                        case "DSC25P":
                            return InstrumentModels.DSC25P;
                        case "HPTGA75":
                            return InstrumentModels.HPTGA75;
                        case "HPTGA750":
                            return InstrumentModels.HPTGA750;
                        case "MercuryDSCMultiSample":
                        case "DSC2500M":
                        case "DSC250M":
                        case "DSC25M":
                        case "X3DSC":
                            return InstrumentModels.DSC2500M;
                        case "TMA450":
                            return InstrumentModels.TMA450;
                        case "TMA450EM":
                            return InstrumentModels.TMA450EM;
                        case "SA":
                            return InstrumentModels.StressedRefractory;
                    }
                }

                // Reached when neither source gives a listed value, for example when the model is
                // Unknown and the type string is null.
                return InstrumentModels.Unknown;
            }
        }

        #endregion



        /// <summary>
        /// Returns the TRIOS standard protocl version for non-DSC instruments.
        /// </summary>
        public int TriosCommonInstrumentprotocolVersion => 1;

        /// <summary>
        /// Returns false and changes nothing else if the clear fails. On success it rebuilds the
        /// service's calibration list from what the load returns and then refreshes the applied
        /// flags on those summaries.
        /// </summary>
        public bool AppServiceClearCalibrationSummaries()
        {
            if (ClearCalibrationSummaries())
            {
                // A null result from the load becomes an empty list, so AllCalibrations is never
                // set to null here.
                TheCalibrationService.AllCalibrations = LoadCalibrationSummaries("") ?? new List<ICalibrationSummaryBase>();
                UpdateCalibrationSummaryAppliedFlags();
                TheNotificationService.LogDebugMessage("Successfully cleared instrument and our calibration list.  Recreated cal summaries from instrument");
                return true;
            }
            else
            {
                TheNotificationService.LogDebugMessage("Failed to clear cal summaries file");
                return false;
            }
        }
        /// <summary>
        /// An empty hook that derived instruments can override.
        /// </summary>
        public virtual void SwapViewsInRegions()
        {
        }


        /// <summary>
        /// A new epilogue is made for every test. The preamble is only built when none exists yet,
        /// so a preamble that is already set is kept along with its test bytes and file path.
        /// </summary>
        protected virtual void AboutToStartTest(ITest test)
        {
            _procedureEpilogue = new MercuryProcedureEpilogue();

            if (_procedurePreamble == null)
            {
                _procedurePreamble = new MercuryProcedurePreamble(false);
                _procedurePreamble.CheckBox1 = test.CheckBox1;
                _procedurePreamble.CheckBox2 = test.CheckBox2;
                _procedurePreamble.CheckBox3 = test.CheckBox3;
                _procedurePreamble.Test_PanType = MercuryPanTypesEnum.Unknown;
                _procedurePreamble.Test_TestType = test.TestType;
                _procedurePreamble.Test_TestMode = test.TestMode;
                _procedurePreamble.Test_Standard = test.Standard;
                _procedurePreamble.Test_Name = "PLACEHOLDER_NAME";
                _procedurePreamble.Test_SampleName = test.SampleName;
                _procedurePreamble.Test_ProcedureName = test.ProcedureName;
                _procedurePreamble.Test_Id = test.Id;
                _procedurePreamble.Test_TemperatureStandard = test.Standard as MercuryTemperatureKCellStandard;

                // The test is serialized into a memory stream, and the position is reset to 0 so
                // that the reader starts at the first byte written. The cast to int limits the
                // stream to int.MaxValue bytes.
                BinaryWriter writer = new BinaryWriter(new MemoryStream());
                test.FastWrite(writer);
                writer.BaseStream.Position = 0;
                BinaryReader reader = new BinaryReader(writer.BaseStream);
                _procedurePreamble.Test_TestBytes = reader.ReadBytes((int)writer.BaseStream.Length).ToList();
                // ToList makes a separate list, so later edits to Test_TestBytes do not change the
                // original copy.
                _procedurePreamble.OriginalTest_TestBytes = _procedurePreamble.Test_TestBytes.ToList();


                // _filename is used later by ProcedureStart on a fresh (non-resume) start, whereas
                // a resume without a results file takes the path from the preamble.
                _filename = test.AbsoluteFilePath;
                _procedurePreamble.AbsoluteFilePath = test.AbsoluteFilePath;
            }


        }

        /// <summary>
        /// An empty hook, called only on a fresh start, after the test has been rebuilt and the
        /// scalars have been set, and before the file name is assigned.
        /// </summary>
        public virtual void ProcedureStartInstrumentSpecific(IMercuryProcedure procedure, ITest test, bool resume)
        {
        }

        /// <summary>
        /// Expects AboutToStartTest to have set _procedurePreamble, because both branches that
        /// create a results file read Test_TestBytes from it.
        /// </summary>
        protected virtual void ProcedureStart(IMercuryProcedure procedure, bool resume)
        {
            TheNotificationService.LogDebugMessage("TriosDSCInstrument: ProcedureStart");
            // Images from an earlier run are dropped, since DATA records look up _images by the
            // index that an event record carries.
            _images.Clear();
            if (TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.DifferentialScanningCalorimetry)
            {
                // Frame buffering is switched on only for DSC-type instruments.
                _cameraForm.VideoCaptureControl.BufferFrames = true;
            }

            // Re-armed on every start so that the OnChanged handler below can save the document
            // once for this run.
            _initialFileSave = true;
            _procedure = procedure;
            if (resume)
            {
                if (_resultsFile != null)
                {
                    // The run continues in the last existing zone. Setting _dataCount to
                    // PointCount - 1 makes the next DATA record write the next index; for example,
                    // a zone with 10 points gives _dataCount 9, and the next point goes to index 9
                    // + 1 = 10.
                    if (_resultsFile.ZoneIds.Count > 0)
                    {
                        _zone = _resultsFile[_resultsFile.ZoneIds.Count - 1];
                        _dataCount = _zone.Matrix.PointCount - 1;
                        // Restores the zone's segment tag from its stored scalar, so the next SGMT
                        // record can tell whether it continues this zone or starts a new one.
                        _zoneToUniqueTag[_zone] = _zone.ScalarPool[ThermalScalarIds.SegmentUniqueTag].GetUInt();
                    }

                    _resultsFile.ProcedurePreamble = _procedurePreamble;
                    _resultsFile.ProcedureEpilogue = _procedureEpilogue;
                    // The existing file keeps its procedure, header and scalars; only the preamble
                    // and epilogue objects are attached again.
                    RunState = RunState.Running;

                }
                else
                {


                    //results file has been deleted, so start a new one.
                    Results = CreateNewResultsFile();
                    PopulateResultsHeader(_resultsFile, procedure);
                    _resultsFile.InstrumentLayerProcedure = procedure;
                    // Clone gives a separate object from the live procedure. The cast throws if
                    // the procedure does not implement ICloneable.
                    _resultsFile.OriginalInstrumentLayerProcedure =
                        ((ICloneable)_resultsFile.InstrumentLayerProcedure).Clone() as IMercuryProcedure;
                    _resultsFile.ProcedurePreamble = _procedurePreamble;
                    _resultsFile.ProcedureEpilogue = _procedureEpilogue;


                    // A blank test is filled from the stored bytes, so the scalars come from the
                    // test as it was when the run started. This branch does not call
                    // FromInstrument or ProcedureStartInstrumentSpecific.
                    ITest test = TheTestService.CreateNew(null);

                    BinaryReader reader = new BinaryReader(new MemoryStream(_procedurePreamble.Test_TestBytes.ToArray()));
                    test.FastRead(reader);
                    UpdateResultFileScalarsFromTest(test);
                    // The path comes from the preamble rather than _filename, because the preamble
                    // survives a resume.
                    _resultsFile.FullFileName = _procedurePreamble.AbsoluteFilePath;
                    _resultsFile.Name = _procedurePreamble.AbsoluteFilePath;

                    _resultsFile.Sample.SampleAutoSave = true;
                    RunState = RunState.Running;

                }


            }
            else
            {
                Results = CreateNewResultsFile();
                PopulateResultsHeader(_resultsFile, procedure);
                // A fresh start resets the zone and the counters: the first SGMT creates a zone,
                // the first DATA gives _dataCount -1 + 1 = 0, and the offset counts from zero.
                _zone = null;
                _offset = 0;
                _dataCount = -1;
                _resultsFile.InstrumentLayerProcedure = _procedure;
                _resultsFile.OriginalInstrumentLayerProcedure =
                    ((ICloneable)_resultsFile.InstrumentLayerProcedure).Clone() as IMercuryProcedure;
                _resultsFile.ProcedurePreamble = _procedurePreamble;
                _resultsFile.ProcedureEpilogue = _procedureEpilogue;

                ITest test = TheTestService.CreateNew(null);

                BinaryReader reader = new BinaryReader(new MemoryStream(_procedurePreamble.Test_TestBytes.ToArray()));
                test.FastRead(reader);

                //This may disappear with the question over what happens to the sample after the run
                test.FromInstrument(_procedure, null);
                UpdateResultFileScalarsFromTest(test);

                ProcedureStartInstrumentSpecific(procedure, test, resume);
                _resultsFile.FullFileName = _filename;
                _resultsFile.Name = _filename;
                // Only a fresh start records a run time; a resume keeps whatever the file already
                // holds.
                _resultsFile.RunDateTime = DateTime.Now;
                _resultsFile.Sample.SampleAutoSave = true;
                RunState = RunState.Running;
            }

            // A handler is added on every call, and the lock keeps concurrent change events from
            // running the check below at the same time.
            _resultsFile.Events.OnChanged += (object sender, MultipleEventArgs args) =>
            {
                lock (_resultsFileEventLock)
                {
                    var rfe = ((ResultsFileMercury)sender);
                    var doc = rfe.Doc;
                    // Saves only once per start, only after the file has a document, and not when
                    // the current user has file versioning enforced. Clearing _initialFileSave
                    // inside the lock stops later events from saving again.
                    if (doc != null && _initialFileSave && !MainApp.App.Guardian.CurrentUser.IsEnabled(SettingConstants.EnforceFileVersioningGuid))
                    {
                        //Only set this flag once
                        _initialFileSave = false;

                        //Asunchronous save to occur
                        //this should only occur the first time
                        ((IDocViewApp)MainApp.App).ScheduleAutoSave(60);

                        // The flags are set on the document before SaveFile is called, so this
                        // first save is made with them in effect.
                        doc.NextSaveAutoSave = true;
                        doc.MustSaveAs = false;
                        ((IDocViewApp)MainApp.App).SaveFile(doc, true);
                    }
                }
            };
        }

        /// <summary>
        /// Copies the test's template settings, test type and standard into the results file's main
        /// bucket of scalars, overwriting earlier values for the same ids.
        /// </summary>
        private void UpdateResultFileScalarsFromTest(ITest test)
        {
            _resultsFile.ScalarPool.MainBucket[ScalarIds.ApplyAnalysisTemplate].SetValue(test.Templates.ApplyAnalysisTemplate);
            _resultsFile.ScalarPool.MainBucket[ScalarIds.ApplyReportTemplate].SetValue(test.Templates.ApplyReportTemplate);
            _resultsFile.ScalarPool.MainBucket[ScalarIds.SendResultsToControlChart].SetValue(test.Templates.SendResultsToControlChart);
            _resultsFile.ScalarPool.MainBucket[ScalarIds.AnalysisTemplatePath].SetValue(test.Templates.AnalysisTemplatePath);
            _resultsFile.ScalarPool.MainBucket[ScalarIds.ReportTemplatePath].SetValue(test.Templates.ReportTemplatePath);
            _resultsFile.ScalarPool.MainBucket[ScalarIds.ControlChartPath].SetValue(test.Templates.ControlChartPath);

            _resultsFile.ScalarPool.MainBucket[ThermalScalarIds.TestType].SetValue(test.TestType.ToString());

            // With a standard, its kind is stored both as text and as its integer value, and the
            // user name goes into Material.
            if (test.Standard != null)
            {
                _resultsFile.ScalarPool.MainBucket[ThermalScalarIds.Standard].SetValue(test.Standard.Standard.ToString());
                _resultsFile.ScalarPool.MainBucket[ThermalScalarIds.StandardType].SetValue((int)test.Standard.Standard);
                _resultsFile.ScalarPool.MainBucket[ScalarIds.Material].SetValue(test.Standard.UserName);

                // Only K-cell standards also carry the user enthalpy and melt temperature.
                if (test.Standard is MercuryTemperatureKCellStandard standard)
                {
                    _resultsFile.ScalarPool.MainBucket[ThermalScalarIds.StandardEnthalpy].SetValue(standard.UserEnthalpy);
                    _resultsFile.ScalarPool.MainBucket[ThermalScalarIds.StandardMeltTemp].SetValue(standard.UserTemperature);
                }
            }
            else
            {
                // Without a standard only the Standard scalar is written, and the other
                // standard-related scalars keep whatever values they already had.
                _resultsFile.ScalarPool.MainBucket[ThermalScalarIds.Standard].SetValue("NO STANDARD");
            }


        }

        /// <summary>
        /// Reads the sample details and applied calibrations from the execution service's current
        /// test, not from the procedure argument. A null procedure only skips the sample fields.
        /// </summary>
        protected virtual void PopulateResultsHeader(ResultsFile resultsFile, IInstrumentItem procedure)
        {
            if (procedure != null)
            {
                // Requires the file to be a ResultsFileMercury; the sample is then taken as a
                // SampleThermal.
                var theResultsFileSample = ((ResultsFileMercury) resultsFile).Sample as SampleThermal;
                theResultsFileSample.Name = TheExecutionService.CurrentTest.SampleName;
                theResultsFileSample.Operator = TheExecutionService.CurrentTest.Operator;
                theResultsFileSample.Project = TheExecutionService.CurrentTest.Project;
                theResultsFileSample.Notes = TheExecutionService.CurrentTest.Comments;
                theResultsFileSample.UseSampleName = true;
                theResultsFileSample.PanType = TheExecutionService.CurrentTest.SelectedPanType.UserDescription;
                theResultsFileSample.PanTypeId = TheExecutionService.CurrentTest.SelectedPanType.PanType.ToString();
            }


            var bucket = resultsFile.ScalarPool.MainBucket;
            // The id is added first because the indexer calls below expect CalSetId to exist in
            // the bucket.
            if (!bucket.Contains(ThermalScalarIds.CalSetId))
                bucket.Add(ThermalScalarIds.CalSetId);
            // Keys the applied calibrations by calibration type, with the instrument-response GUID
            // as the value. ToDictionary throws if two applied calibrations share a type.
            var testAppliedCalSet = TheExecutionService.CurrentTest.AppliedCalibrations.ToDictionary(cal => cal.InstrumentResponse.CalibrationType, cal => cal.InstrumentResponse.GUID);
            // The first user set whose calibrations equal that map is used.
            var matchingCalSet = TheCalibrationService.UserCalibrationSets
                                     .Where(set => set.AreCalibrationsEqual(testAppliedCalSet)).Select(set => TheCalibrationService.UserCalibrationSets[TheCalibrationService.UserCalibrationSets.IndexOf(set)])
                                     .FirstOrDefault();
            // Without a matching user set, the default set's name is used if it matches, and the
            // Unknown resource text otherwise.
            if (matchingCalSet == null)
            {
                if (TheCalibrationService.DefaultCalibrationSet.AreCalibrationsEqual(testAppliedCalSet))
                    bucket[ThermalScalarIds.CalSetId].SetValue(TheCalibrationService.DefaultCalibrationSet.Name);
                else
                    bucket[ThermalScalarIds.CalSetId].SetValue(ThermalResources.Properties.Resources.Unknown);
            }
            else
            {
                bucket[ThermalScalarIds.CalSetId].SetValue(matchingCalSet.Name);
            }

        }

        /// <summary>
        /// An empty hook that derived instruments can override.
        /// </summary>
        protected virtual void ProcessAttachment()
        {

        }


        /// <summary>
        /// Decides whether an SGMT record with a new tag gets a fresh zone even when the current
        /// zone has no points. The base returns false, so such an empty zone is reused and renamed
        /// instead.
        /// </summary>
        public virtual bool AddEmptyZones(ResultsFile file)
        {
            return false;
        }

        /// <summary>
        /// Handles one record from the instrument. Non-DATA records are also kept in the results
        /// file, and every record adds its length to the running offset.
        /// </summary>
        protected virtual void ProcessRecord(IMercuryRecord r, ResultsFile resultsFile = null, bool backupPoint = true)
        {
            //Window thread runtime errors occur when the resultsfile is explicitly specified
            //Default to current results
            ResultsFile theResults = Results;
            if (resultsFile != null)
            {
                theResults = resultsFile;
            }

            //Its a waste of time to process a record tag if its not getting saved
            if (r.Tag != "DATA")
            {
                ((ResultsFileMercury)theResults).AddRecord(r);
            }
            // The tags are four characters long, padded with a trailing space where needed. VER
            // and GET only get the record storage above and the offset update below.
            switch (r.Tag)
            {

                case "VER ":
                    break;
                case "GET ":
                    break;
                case "SGMT":
                    var segmentRecord = r as MercurySgmtRecord;
                    // The new-results event is raised at most once, by whichever SGMT or DATA
                    // record comes first.
                    if (!NewResultsEventRaised)
                    {
                        RaiseNewResultsEvent();
                    }
                    // The first segment of a fresh run creates a zone. A resumed run already has a
                    // zone, so an SGMT with the same tag only refreshes that zone's scalars and
                    // name.
                    if (_zone == null)
                    {
                        _dataCount = -1;
                        _zone = AddZone(_procedure, segmentRecord, theResults);
                    }
                    //We detected a new segment, because the unique tag is different
                    //we must skip zones until we find either an empty zone, or one with the
                    //same unique tag
                    else if (segmentRecord.UniqueTag != _zoneToUniqueTag[_zone])
                    {
                        // Only a zone that already holds points is closed off. For example, a zone
                        // tagged 5 with 20 points, followed by an SGMT tagged 6, starts a new zone
                        // and resets _dataCount to -1.
                        if (_zone.Matrix.PointCount > 0)
                        {
                            _dataCount = -1;
                            _zone = AddZone(_procedure, segmentRecord, theResults);
                        }
                        //We still also need to ensure new zones get created to catch up if we have empty segments
                        //also, we could have a segment that is not data taking, for which no data will ever follow
                        else if (AddEmptyZones(theResults))
                        {
                            _dataCount = -1;
                            _zone = AddZone(_procedure, segmentRecord, theResults);
                        }
                    }
                    // Whichever zone is current, new or reused, takes the record's tag, both in
                    // the map that the next SGMT compares against and as a scalar that a resume
                    // restores.
                    _zoneToUniqueTag[_zone] = segmentRecord.UniqueTag;
                    _zone.ScalarPool[ThermalScalarIds.SegmentUniqueTag].SetValue(segmentRecord.UniqueTag);
                    _zone.ScalarPool[ThermalScalarIds.SegmentId].SetValue(segmentRecord.SegmentId);

                    var segment = TheExecutionService.SegmentForInstrumentSegmentId(segmentRecord);
                    // Uses the execution service's segment text when it can match the record, and
                    // otherwise the segment name carried in the record.
                    _zone.Name = segment != null ? segment.ToString() : segmentRecord.Segment.Name;
                    break;

                case "DATA":
                    // A DATA record that arrives before any segment is dropped, although its
                    // length still counts toward the offset below.
                    if (_zone == null)
                        break;
                    if (!NewResultsEventRaised)
                    {
                        RaiseNewResultsEvent();
                    }

                    var dataRecord = r as MercuryDataRecord;

                    // Incremented before the point is added, so _dataCount always equals
                    // PointCount - 1 and indexes the new point.
                    _dataCount++;

                    _zone.Matrix.AddPoint(1); // points are initially 'empty'

                    // Column i of the record belongs to signal i of the procedure. Signals the
                    // signals service cannot find are skipped and stay empty in this point.
                    for (int i = 0; i < _procedure.SignalSection.Count; i++)
                    {

                        IMercuryVariable mercuryVariable = _theSignalsService.Find(TheMercuryInstrument.GetInstrumentType,_procedure.SignalSection[i]);
                        if (mercuryVariable != null)
                        {
                            var value = dataRecord[i];
                            // The conversion may change the value in place and returns flags for
                            // it; only non-zero flags are written to the matrix.
                            var flags = _theSignalsService.Converter.FromDisplay(mercuryVariable, ref value);
                            _zone.Matrix.SetValue(mercuryVariable.VariableDisplay.Id, _dataCount, value);
                            if (flags != 0)
                            {
                                _zone.Matrix.SetValueFlag(mercuryVariable.VariableDisplay.Id, _dataCount, flags);
                            }
                        }
                    }

                    // Runs after the point's values are set, so the experiment time it reads from
                    // point 0 is already filled in.
                    StoreRunTimeIfRequired();

                    if (backupPoint)
                    {
                        _zone.BackupPoint(_dataCount);
                    }

                    //For each datapoint process our stack of event records, looking for 'TakeDataPointPictureNow'
                    if (_eventRecordStack.Count > 0)
                    {
                        // Only the most recent event since the previous point is looked at, and
                        // Clear drops the older ones. For example, events A then B followed by
                        // DATA: B is checked and A is discarded.
                        MercuryEventRecord er = _eventRecordStack.Pop();
                        // For event type 1, the event data is taken as an index into _images, and
                        // that image is stored as a JPEG attachment on the current point.
                        if (er.EventType == 1)
                        {
                            Attachment attach = ImageHelper.MakeAttachment(_images[(int)er.EventData], ImageFormat.Jpeg);
                            _zone.Matrix.AddPointAttachment(_dataCount, attach);


                        }
                        _eventRecordStack.Clear();
                    }
                    break;

                case "EVNT":
                    var eventRecord = r as MercuryEventRecord;
                    _eventRecordStack.Push(eventRecord);
                    break;
            }
            // Sums the length of every record, handled or not, and stores the running total in the
            // results file after each record.
            _offset += r.Length;
            theResults.ScalarPool[ThermalScalarIds.InstrumentDataFileOffset].SetValue(_offset);
        }

        /// <summary>
        /// Records the experiment time of point 0 once per zone, when that zone gets its first
        /// point. A resumed zone that already has more than one point never reaches this step.
        /// </summary>
        private void StoreRunTimeIfRequired()
        {
            if (_zone.Matrix.PointCount == 1 &&
                !_zone.ScalarPool.MainBucket.Contains(ScalarIds.RunTimeAtStart))
            {
                //This is very Specific to thermal instruments, and probably should not be generic here
                double expTime = _zone.Matrix.GetDouble(VariableConstants.ExperimentTimeSeconds, 0);
                // Add creates the scalar only here, so the Contains check above keeps a later
                // first-point pass from writing the value again.
                _zone.ScalarPool.MainBucket.Add(ScalarIds.RunTimeAtStart);
                _zone.ScalarPool.MainBucket[ScalarIds.RunTimeAtStart].SetValue(expTime);
            }
        }


        /// <summary>
        /// An empty hook that derived instruments can override.
        /// </summary>
        protected virtual void Ready(IMercuryFile file)
        {
        }
    }
}
