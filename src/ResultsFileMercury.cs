/*
 * Abstract results file for a thermal instrument that keeps the raw instrument records (VER, GET,
 * SGMT, STAT and others) next to the procedure sent to the instrument, and turns them into
 * metadata, summary scalars and parameter lists for display. FastRead and FastWrite wrap the base
 * results data around a versioned content section that FastWriteContent writes and FastReadContent
 * reads back in the same order: an empty marker block, the record list, the length-prefixed
 * procedure, the preamble and epilogue, then the original procedure. The protocol and IDD versions
 * taken from VER and GET records feed the binary decodes, so ReadRecords settles both before any
 * procedure bytes are decoded. Live records go through AddRecord, which also updates scalars and
 * metadata, while test objects are rebuilt lazily from the preamble bytes and disposed with the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CalroVex.AliasService.Interfaces;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentMercuryTypes.Actions.Commands;
using CalroVex.InstrumentMercuryTypes.Actions.Commands.GDM;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.ThermalCommon;
using CalroVex.Utils;

namespace CalroVex.Mercury.General
{
    using Properties = CalroVex.ThermalResources.Properties;

    /// <summary>
    /// Derived classes supply the services, the segment factory, the set-procedure command, the
    /// print helper, the outer object type id and the per-type parameter lists; this base holds the
    /// record store and the file layout.
    /// </summary>
    public abstract class ResultsFileMercury : ResultsFile, IExperimentSampleParameters, IExperimentProcedureParameters
    {
        /// <summary>
        /// Version of the inner marker block; FastReadContent overwrites it with the version found
        /// in the file, so a file that is read and then saved writes that same marker version back.
        /// </summary>
        private byte _mercuryResultsFileVersion = 1;
        /// <summary>
        /// Object type id of the marker block that FastWriteContent writes first and
        /// FastReadContent peeks for; when the peeked id differs, FastReadContent reads nothing
        /// further.
        /// </summary>
        private short _mercuryResultsFileObjectTypeId = 13728;

        /// <summary>
        /// Outer format version read by FastRead; FastReadContent uses it to decide which blocks
        /// exist: records from version 2, the original procedure from version 5, and the
        /// reader-object form of preamble and epilogue from version 6.
        /// </summary>
        protected byte _thisVersion;
        /// <summary>
        /// When true, TestObject and OriginalTestObject return null instead of building or
        /// returning a cached test.
        /// </summary>
        protected bool _isDisposing;

        /// <summary>
        /// CreateSample is virtual and runs from this constructor, so an override executes before
        /// the derived constructor body and must not rely on fields that body sets. Records starts
        /// empty here, which the version getters and AddRecord rely on.
        /// </summary>
        protected ResultsFileMercury()
        {
            Sample = CreateSample();
            Records = new List<IMercuryRecord>();
        }

        public abstract ITestService TestService { get; }
        public abstract ISignalsService SignalsService { get; }

        /// <summary>
        /// Assigns a new SampleThermal through the Sample property and returns that same instance
        /// read back from the base; the constructor then assigns it again.
        /// </summary>
        protected virtual Sample CreateSample()
        {
            Sample = new SampleThermal();
            return base.Sample as Sample;
        }

        /// <summary>
        /// Every stored sample is read back as a SampleThermal, whatever derived class wrote it; an
        /// object type id other than the checked one fails the check before anything is read.
        /// </summary>
        protected override Sample LoadSample(short objectTypeId, BinaryReader reader, IFastSerializationLog log, object o)
        {
            //sanity check
            CheckParameter.ForEquality((int)objectTypeId, 12368, null);
            SampleThermal sample = new SampleThermal();
            sample.FastRead(reader, log, o);
            return sample;
        }

        #region result file interface

        /// <summary>
        /// Called from GetSummaryScalars only when the sample is a SampleThermal, to add the
        /// scalars specific to the derived file type.
        /// </summary>
        protected abstract void SetUniqueSummaryScalars(ScalarBucket summaryScalars);

        /// <summary>
        /// Returned rows follow the layout described in PopulateList: name, value, localization
        /// key, with an optional trailing flag.
        /// </summary>
        public abstract IEnumerable<string[]> GetProcedureParameters(List<MercuryGetRecord> getBucket);
        public abstract IEnumerable<string[]> GetLocalizedSignalsList(List<MercuryGetRecord> getBucket);

        public abstract IEnumerable<string[]> GetCalibrationLog(List<MercuryGetRecord> getBucket);

        /// <summary>
        /// Outer object type id used by FastWrite and FastRead; it must stay the same for a type,
        /// or files of that type saved earlier no longer match when read.
        /// </summary>
        protected abstract short ObjectTypeId { get; }

        //FOR TEST WHEN FAST READING FILE
        protected abstract ITest CreateEmptyTestForDeserializing();
        #endregion

        public abstract override object Clone();

        public override bool IsThermalResultsFile
        {
            get { return true; }
        }

        public override bool HasParametersToShow
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the sample condition and procedure condition data.
        /// </summary>
        public override List<string[]> GetListOfParameters(IAppDoc doc)
        {
            // The list is built only when the argument is an IResults, while the instrument check
            // below uses this file's own Doc, not the argument.
            var results = doc as IResults;
            var instrument = Doc.Instrument as TriosMercuryCommonInstrument;

            List<string[]> list = null;

            // PopulateList decodes the stored records into grouped rows; without an IResults the
            // list stays null and null is returned.
            if (results != null) list = PopulateList();

            // Localization runs only when Doc.Instrument is a TriosMercuryCommonInstrument;
            // otherwise the rows are returned as PopulateList built them.
            if (results != null && instrument != null)
            {
                //localize the names
                IAliasService aliasService = (IAliasService)CalroVex.AliasService.Classes.Factory.Resolve<IAliasService>();

                // Every alias lookup below is made under this fixed system id.
                string systemId = "mercury";

                var localizedList = new List<string[]>();
                foreach (var element in list)
                {
                    string alias = "";
                    // Column 2 holds the localization key; rows with two entries, or whose third
                    // entry is the "H" flag, get no alias lookup.
                    if (element.Length > 2)
                    {
                        if (element[2] != "H") alias = element[2];
                    }

                    // Starts as Guid.Empty, not null, so rows without a key are always kept; only
                    // a key whose lookup returns null drops its row from the result, and the
                    // remaining rows keep their order.
                    Guid? aliasGuid = Guid.Empty;
                    if (!string.IsNullOrEmpty(alias))
                        aliasGuid = aliasService.Get(systemId, alias);

                    if (aliasGuid != null)
                    {
                        // The copy is one slot longer than the source. Example: header row {name,
                        // "", "Procedure", "H"} becomes five entries with slot 3 replaced by the
                        // alias guid text and the new last slot set to "H"; a three-entry row
                        // gains slot 3 holding the guid; a two-entry row gains a null third slot.
                        string[] localizedElement = new string[element.Length + 1];
                        Array.Copy(element, localizedElement, element.Length);
                        if (localizedElement.Length > 3) localizedElement[3] = aliasGuid.ToString();
                        if (element[element.Length - 1] == "H") localizedElement[localizedElement.Length - 1] = "H";

                        localizedList.Add(localizedElement);
                    }
                }

                return localizedList;
            }

            if (list == null) return null;

            return list;
        }

        /// <summary>
        /// -1 until a value is set or found in the records.
        /// </summary>
        private int _instrumentProtocolVersion = -1;
        public int InstrumentProtocolVersion
        {
            get
            {
                // Lazily takes the Minor part of the first VER record in Records; once found, the
                // flag stops further scans.
                if (_instrumentProtocolVersionSet == false)
                {
                    var versionRecords = Records.OfType<MercuryVersionRecord>().Select(item => item).ToList();
                    if (versionRecords.Count > 0)
                    {
                        var versionRecord = versionRecords[0];
                        _instrumentProtocolVersion = (int)versionRecord.Minor;
                        _instrumentProtocolVersionSet = true;
                    }
                }
                // Stays -1, and the getter re-scans Records on each call, while no VER record
                // exists and no value was set.
                return _instrumentProtocolVersion;
            }
            set
            {
                _instrumentProtocolVersion = value;
                _instrumentProtocolVersionSet = true;
            }
        }

        /// <summary>
        /// -1 until set or found; GetVersionParameters leaves out the IDD row while it is -1.
        /// </summary>
        private int _instrumentCommonIDDVersion = -1;
        public int InstrumentCommonIDDVersion
        {
            get
            {
                // Scans every GET record; each IDD version response goes through the setter, so
                // with several the last one wins. The first four bytes of each record's Data are
                // skipped before decoding.
                if (_instrumentCommonIDDVersionSet == false)
                {
                    var getRecords = Records.OfType<MercuryGetRecord>().Select(item => item).ToList();
                    foreach (MercuryGetRecord getRecord in getRecords)
                    {
                        if (getRecord.Substatus == (uint)MercuryStatusGet.GetCommonIDDVersionResponse)
                        {
                            Exception ex;
                            MercuryGetCommonIDDVersionResponse response = new MercuryGetCommonIDDVersionResponse();
                            response.FromBinary(getRecord.Data.GetRange(4, getRecord.Data.Count() - 4), response.IDDVersion, out ex);
                            InstrumentCommonIDDVersion = response.IDDVersion;
                            _instrumentCommonIDDVersionSet = true;
                        }
                    }
                }
                return _instrumentCommonIDDVersion;
            }
            set
            {
                _instrumentCommonIDDVersion = value;
                _instrumentCommonIDDVersionSet = true;
            }
        }

        /// <summary>
        /// Ordered store of instrument records; AddRecord and ReadRecords append, CopyFrom
        /// replaces, and WriteRecords saves them in this order.
        /// </summary>
        public List<IMercuryRecord> Records { get; private set; }
      
        public override Dictionary<string, string> Metadata
        {
            get
            {
                // Extends the base dictionary; the keys below are filled only when a test object
                // can be built, and everything is recomputed on every get.
                Dictionary<string, string> metadata = base.Metadata;

                if (TestObject != null)
                {
                    ITest testObject = TestObject;
                    metadata["instrumentmode"] = testObject.TestMode.ToString();
                    metadata["testtype"] = testObject.TestType.ToString();
                    metadata["pantype"] = testObject.SelectedPanType.UserDescription;
                    metadata["samplepannumber"] = testObject.SamplePanNumber.ToString();
                    // The B and C pan numbers are always empty for this file type.
                    metadata["samplepannumberb"] = "";
                    metadata["samplepannumberc"] = "";
                    metadata["procedurename"] = testObject.ProcedureName;

                    //build procedure segment string
                    var sb = new StringBuilder();
                    // Segments are joined with "; " using each segment's ToString: three segments
                    // give "s1; s2; s3".
                    for (int i = 0; i < testObject.Procedure.Segments.Count; i++)
                    {
                        if (i > 0) { sb.Append("; "); }
                        var segment = testObject.Procedure.Segments[i];
                        sb.Append(segment);
                    }
                    metadata["proceduresegments"] = sb.ToString();

                    sb = new StringBuilder();
                    // A signal is listed only when the SignalsService knows its key for this
                    // instrument type and resolves it to a non-null signal; the separator is added
                    // only once text exists, so skipped signals leave no empty entries.
                    for (int i = 0; i < testObject.Procedure.Signals.Count(); i++)
                    {
                        if (SignalsService.ContainsKey(testObject.InstrumentService.GetInstrumentType, testObject.Procedure.Signals[i].Key) == true)
                        {
                            var signal = SignalsService.Find(testObject.InstrumentService.GetInstrumentType, testObject.Procedure.Signals[i].Key);
                            if (signal != null)
                            {
                                if (sb.Length > 0) { sb.Append("; "); }
                                var name = signal.Description;
                                sb.Append(name);
                            }
                        }
                    }
                    metadata["proceduresignals"] = sb.ToString();
                }

                return metadata;
            }
        }

        public override Dictionary<string, string> MetadataDisplayText
        {
            get
            {
                // A new empty dictionary on every call.
                return new Dictionary<string, string>();
            }
        }

        public override InstrumentRange InstrumentRange
        {
            get { return InstrumentRange.High; }
        }

        public override ScalarBucket GetSummaryScalars(SummaryScalarsContext context, object o)
        {
            var vars = base.GetSummaryScalars(context, o);
            // Base scalars come first; the derived unique scalars are added only for a
            // SampleThermal sample, which CreateSample and LoadSample here produce.
            if (Sample is SampleThermal) SetUniqueSummaryScalars(vars);
            return vars;
        }

        /// <summary>
        /// Used to set the segment factory singleton and to build SGMT records while reading.
        /// </summary>
        public abstract MercuryInstrumentItemSegmentFactory GetDerivedSegmentFactory();
        /// <summary>
        /// Must return a fresh procedure command; FastReadContent decodes procedure bytes into it,
        /// or keeps it blank when decoding fails.
        /// </summary>
        public abstract MercuryProcedure GetDerivedSetProcedureCommand();

        /// <summary>
        /// Procedure decoded from the file; GetProcedureSegment looks segments up here and
        /// FastWriteContent serializes it, so it must be non-null when saving.
        /// </summary>
        public IMercuryProcedure InstrumentLayerProcedure { get; set; }
        /// <summary>
        /// For files before version 5 this is the same object as InstrumentLayerProcedure, not a
        /// copy.
        /// </summary>
        public IMercuryProcedure OriginalInstrumentLayerProcedure { get; set; }

        /// <summary>
        /// Holds the serialized test bytes used by TestObject and OriginalTestObject, and the
        /// procedure name shown in the graph legend.
        /// </summary>
        public MercuryProcedurePreamble ProcedurePreamble { get; set; }
        public MercuryProcedureEpilogue ProcedureEpilogue { get; set; }

        /// <summary>
        /// Cache behind TestObject; Dispose disposes and clears it.
        /// </summary>
        protected ITest _testObject = null;

        public ITest TestObject
        {
            get
            {
                // Guards run in this order; a failed condition returns null without caching, so a
                // later call tries again once Doc, the instrument or the preamble are available.
                if (_isDisposing == true)
                {
                    return null;
                }

                if (_testObject != null)
                {
                    return _testObject;
                }

                if (Doc == null)
                {
                    return null;
                }

                if ((Doc.Instrument as TriosMercuryCommonInstrument) == null)
                {
                    return null;
                }

                if (ProcedurePreamble == null)
                {
                    return null;
                }

                // An empty byte list means no test was stored.
                if (ProcedurePreamble.Test_TestBytes.Count <= 0)
                {
                    return null;
                }

                // Created and cached before reading, so later calls return this instance; a failed
                // read clears it again.
                _testObject = CreateEmptyTestForDeserializing();

                // The preamble bytes are copied into an array for the stream; the read gets no log
                // and no context object.
                var memStream = new MemoryStream(ProcedurePreamble.Test_TestBytes.ToArray());
                BinaryReader reader = new BinaryReader(memStream);
                try
                {
                    _testObject.FastRead(reader, null, null);
                }
                catch (Exception eX)
                {
                    MainAppNotify.NotifyNoDialogDebug("Failed to deserialize Test in result file: " + eX, null);
                    _testObject = null;
                    return null;
                }

                // The instrument-layer procedure, when present, is applied after the test bytes
                // are read, so the result reflects the procedure decoded from the file.
                if (InstrumentLayerProcedure != null)
                {
                    _testObject.FromInstrument(InstrumentLayerProcedure, null);
                }

                //this is done to bring results files up to date as if they are read for the first time
                if (_testObject.AppliedCalibrations == null || _testObject.AppliedCalibrations.Count == 0)
                {
                    // The base version only ensures a list exists; derived types may fill it.
                    PopulateAppliedCalibrationsFromGetRecords();
                }

                return _testObject;
            }
        }

        protected virtual void PopulateAppliedCalibrationsFromGetRecords()
        {
            // Replaces a null list with an empty one so callers such as GetCalSetDebug can
            // enumerate it.
            if (_testObject.AppliedCalibrations == null)
            {
                _testObject.AppliedCalibrations = new List<ICalibrationSummaryBase>();
            }
        }

        private ITest _originalTestObject = null;

        public ITest OriginalTestObject
        {
            get
            {
                if (_isDisposing == true)
                {
                    return null;
                }

                // Built once from OriginalTest_TestBytes behind the same guards as TestObject,
                // then updated from OriginalInstrumentLayerProcedure when that is set. Read errors
                // here are not caught, so they reach the caller.
                if (_originalTestObject == null)
                {
                    if (Doc == null)
                    {
                        return null;
                    }

                    if ((Doc.Instrument as TriosMercuryCommonInstrument) == null)
                    {
                        return null;
                    }

                    if (ProcedurePreamble == null)
                    {
                        return null;
                    }

                    if (ProcedurePreamble.OriginalTest_TestBytes.Count <= 0)
                    {
                        return null;
                    }

                    _originalTestObject = CreateEmptyTestForDeserializing();

                    var memStream = new MemoryStream(ProcedurePreamble.OriginalTest_TestBytes.ToArray());
                    BinaryReader reader = new BinaryReader(memStream);
                    // No log or context object is passed to the read.
                    _originalTestObject.FastRead(reader, null, null);

                    if (OriginalInstrumentLayerProcedure != null)
                    {
                        _originalTestObject.FromInstrument(OriginalInstrumentLayerProcedure, null);
                    }
                }

                return _originalTestObject;
            }
        }

        /// <summary>
        /// Decoded afresh from Records on each access, independent of the MetadataEx entry that
        /// AddRecord sets.
        /// </summary>
        public MercuryProcedureStatus LastStatusInFile
        {
            get
            {
                // The last segment-change status is taken; later statuses of other kinds are passed
                // over.
                var statusRecord = Records.FindLast(x => x.Tag == "STAT" && (x as MercuryStatRecord)?.Substatus == (uint)MercuryStatusPost.ProcedureSegmentChanged) as MercuryStatRecord;
                // Null when the file holds no segment-change status.
                if (statusRecord == null)
                {
                    return null;
                }

                MercuryProcedureStatus status = new MercuryProcedureStatus();
                Exception ex;
                // The first four bytes of the record's Data are skipped before decoding, as for
                // the GET payloads elsewhere here.
                status.FromBinary(statusRecord.Data.GetRange(4, statusRecord.Data.Count - 4), InstrumentProtocolVersion, out ex);
                return status;
            }
        }

        /// <summary>
        /// Outer version written by FastWrite and expected by FastRead; FastWriteContent also picks
        /// its write path from it, so raising it needs matching branches in FastReadContent.
        /// </summary>
        private byte Version
        {
            get { return 6; }
        }

        public override void FastWrite(BinaryWriter writer, object o)
        {
            // PreWrite and PostWrite bracket the base data and the content; FastRead reads them
            // back in the same order.
            FastSerializationWriteHelper2 helper = new FastSerializationWriteHelper2(ObjectTypeId, Version, writer);
            helper.PreWrite();
            //MANDATORY: call base class write functions
            base.FastWrite(writer, o);
            // The object argument passed on is 0, not the caller's o.
            FastWriteContent(writer, 0);

            helper.PostWrite();
        }

        public override bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            FastSerializationReadHelper2 helper = new FastSerializationReadHelper2(ObjectTypeId, Version, reader, log, this);
            byte version;
            int id;
            // The version found in the file is kept even if PreRead fails; content is read only
            // when both the header and the base data read succeed.
            bool ok = helper.PreRead(out version, out id);
            _thisVersion = version;
            if (ok == true) ok = base.FastRead(reader, log, o);
            if (ok == true)
            {
                _thisVersion = version;

                // FastReadContent depends on _thisVersion, set just above, to know which blocks
                // the file holds.
                FastReadContent(reader, log, o);

                // OnFastReadComplete runs after the content is in place, and PostRead closes the
                // outer block last.
                _topLevelRead = true;
                OnFastReadComplete();
                helper.PostRead();
            }
            return ok;
        }

        protected bool _topLevelRead = false;

        public virtual void FastReadContent(BinaryReader reader, IFastSerializationLog log, object o)
        {
            FastSerializationHelper fastSerializationHelper = new FastSerializationHelper();
            // Peeks the id without consuming it; the marker block holds only a header, matching
            // FastWriteContent, which writes PreWrite and PostWrite with nothing between.
            short bucketDataType = fastSerializationHelper.PeekObjectTypeId(reader);
            if (bucketDataType == _mercuryResultsFileObjectTypeId)
            {
                FastSerializationReadHelper2 helper = new FastSerializationReadHelper2(_mercuryResultsFileObjectTypeId, _mercuryResultsFileVersion, reader, log, this);
                byte version;
                int id;
                if (helper.PreRead(out version, out id) == true)
                {
                    _mercuryResultsFileVersion = version;
                    OnFastReadComplete();
                    helper.PostRead();
                }
            }
            else
            {
                // With no marker, no records, procedures, preamble or epilogue are read, and those
                // properties keep their current values.
                return;
            }

            // Set before any record or procedure is decoded, since SGMT records and procedure
            // decoding may need a segment factory; a factory already in place is left as is.
            if (InstrumentItemSegmentFactorySingleton.SegmentFactory == null) InstrumentItemSegmentFactorySingleton.SegmentFactory = GetDerivedSegmentFactory();

            if (_thisVersion > 1)
            {
                // Version 1 files hold no records, so InstrumentProtocolVersion is still -1 unless
                // set earlier, and that value is passed to the procedure decoder.
                ReadRecords(reader);
            }

            int length;
            byte[] procedureBytes;
            try
            {
                // Procedure block: an Int32 byte count, then that many bytes. CheckedBlockLength
                // throws InvalidDataException for a bad count; that exception is not caught here,
                // but the finally block still installs a blank procedure before it propagates.
                length = CheckedBlockLength(reader, reader.ReadInt32());
                var cmd = GetDerivedSetProcedureCommand();
                procedureBytes = new byte[length];
                reader.BaseStream.Read(procedureBytes, 0, length);
                Exception ex;
                // The decode error output is not inspected; only the two exception types below are
                // handled, each reported without a dialog, after which reading continues.
                cmd.FromBinary(procedureBytes.ToList(), InstrumentProtocolVersion, out ex);
                InstrumentLayerProcedure = cmd;
            }
            catch (UnknownSegmentIdException e)
            {
                //this notification doesn't work if its done in a thread
                MainAppNotify.NotifyNoDialog(NotificationLevel.Level4, 1061, Properties.Resources.UnknownSegmentFoundInFile + " " + e.Message);
            }
            catch (InstrumentItemSegmentFactoryNotDefined)
            {
                MainAppNotify.NotifyNoDialog(NotificationLevel.Level4, 1061, "Instrument item segment factory not defined!");
            }
            finally
            {
                // Guarantees a non-null InstrumentLayerProcedure after this block, so later writes
                // and segment lookups have an object to use.
                if (InstrumentLayerProcedure == null)
                {
                    MainAppNotify.NotifyNoDialogDebug("Failed deserializing the procedure.  Creating a new blank procedure in the file: " + FullFileName, null);
                    // The blank command comes from GetDerivedSetProcedureCommand, the same factory
                    // used for decoding.
                    InstrumentLayerProcedure = GetDerivedSetProcedureCommand();
                }
            }

            // Fresh objects are always created, replacing any earlier preamble and epilogue,
            // before reading into them.
            ProcedurePreamble = new MercuryProcedurePreamble(false);
            ProcedureEpilogue = new MercuryProcedureEpilogue();
            if (_thisVersion > 5)
            {
                // From version 6 both are read through the results-file reader; older files use
                // each object's own ReadFromBinary with the file version. In both paths the
                // preamble must come before the epilogue.
                new MercuryInstrumentItemResultsFileReader(_thisVersion, this.ProcedurePreamble).ReadFromBinary(reader);

                new MercuryInstrumentItemResultsFileReader(_thisVersion, this.ProcedureEpilogue).ReadFromBinary(reader);
            }
            else
            {
                ProcedurePreamble.ReadFromBinary(reader, _thisVersion);
                ProcedureEpilogue.ReadFromBinary(reader, _thisVersion);
            }

            // Version 5 files and later hold a second procedure block with the same layout and
            // failure handling as the first; older files share the current procedure object
            // instead.
            if (_thisVersion > 4)
            {
                try
                {
                    length = CheckedBlockLength(reader, reader.ReadInt32());
                    var cmd = GetDerivedSetProcedureCommand();
                    procedureBytes = new byte[length];
                    reader.BaseStream.Read(procedureBytes, 0, length);
                    Exception ex;
                    cmd.FromBinary(procedureBytes.ToList(), InstrumentProtocolVersion, out ex);
                    OriginalInstrumentLayerProcedure = cmd;
                }
                catch (UnknownSegmentIdException e)
                {
                    //this notification doesn't work if its done in a thread
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Level4, 1061, Properties.Resources.UnknownSegmentFoundInFile + " " + e.Message);
                }
                catch (InstrumentItemSegmentFactoryNotDefined)
                {
                    MainAppNotify.NotifyNoDialog(NotificationLevel.Level4, 1061, "Instrument item segment factory not defined!");
                }
                finally
                {
                    // Ensures a non-null original procedure even when its bytes could not be
                    // decoded.
                    if (OriginalInstrumentLayerProcedure == null)
                    {
                        MainAppNotify.NotifyNoDialogDebug("Failed deserializing the OriginalInstrumentLayerProcedure.  Creating a new blank procedure in the file: " + FullFileName, null);
                        OriginalInstrumentLayerProcedure = GetDerivedSetProcedureCommand();
                    }
                }
            }
            else
                OriginalInstrumentLayerProcedure = InstrumentLayerProcedure;
           

            //future items
            if (_thisVersion > 255)
            {
                reader.ReadBoolean();
                reader.ReadInt32();
                reader.ReadDouble();
            }

            //set to not needing to go through the initial calculation
            foreach (ResultsZone zone in this)
            {
                ((ResultsMatrixCalculatorThermal)zone.Matrix.Calculator).InitCalculator();
            }
        }

        public virtual void FastWriteContent(BinaryWriter writer, object o)
        {
            // The marker block is written first and empty, so the peek in FastReadContent finds
            // its id.
            FastSerializationWriteHelper2 helper = new FastSerializationWriteHelper2(_mercuryResultsFileObjectTypeId, _mercuryResultsFileVersion, writer);
            helper.PreWrite();
            helper.PostWrite();

            // Always the current Version, whatever version the file was read with, so saving
            // rewrites the content in the newest layout.
            byte version = Version;

            // Order here must mirror FastReadContent: records, then the procedure as an Int32 byte
            // count followed by its raw bytes (BinaryWriter adds no length for an array), then
            // preamble, epilogue and original procedure. ToBinary is called once for the count and
            // again for the bytes, so both calls must yield the same bytes.
            WriteRecords(writer);

            //write the length of the protocol first
            writer.Write(InstrumentLayerProcedure.ToBinary(InstrumentProtocolVersion).ToArray().Count());

            //then write the protocol itself
            writer.Write(InstrumentLayerProcedure.ToBinary(InstrumentProtocolVersion).ToArray());


            // With Version at 6 the results-file writer path is taken; it must match the reader
            // path FastReadContent picks for the same version.
            if (version > 5)
            {
                new MercuryInstrumentItemResultsFileWriter(version, this.ProcedurePreamble).WriteToBinary(writer); //version 6 and higher writes are made this way in future
                new MercuryInstrumentItemResultsFileWriter(version, this.ProcedureEpilogue).WriteToBinary(writer); //version 6 and higher writes are made this way in future
            }
            else
            {
                ProcedurePreamble.WriteToBinary(writer, version); //version 5/below use this write method
                ProcedureEpilogue.WriteToBinary(writer, version); //version 5/below use this write method
            }
            // The original procedure is written in the same count-then-bytes form, so
            // OriginalInstrumentLayerProcedure must be non-null here.
            if (version > 4)
            {
                //write the length of the protocol first
                writer.Write(OriginalInstrumentLayerProcedure.ToBinary(InstrumentProtocolVersion).ToArray().Count());

                //then write the protocol itself
                writer.Write(OriginalInstrumentLayerProcedure.ToBinary(InstrumentProtocolVersion).ToArray());
            }

            //future items
            if (version > 255)
            {
                writer.Write(false);   //future boolean
                writer.Write(7);       //future int
                writer.Write(7.77);    //future double
            }
        }

        /// <summary>
        /// For records added live, every record except VER gets persistence constraints from the
        /// current IDD and protocol versions; SGMT records are appended in the switch below
        /// instead, so they can replace an earlier one.
        /// </summary>
        public virtual void AddRecord(IMercuryRecord record)
        {
            if (record.Tag != "VER ")
            {
                record.InstrumentItemPersistenceContraints = new InstrumentItemPersistenceContraints(InstrumentCommonIDDVersion, InstrumentProtocolVersion);
            }

            if (record.Tag != "SGMT")
            {
                Records.Add(record);
            }
            switch (record.Tag)
            {
                case "VER ":
                    break;
                case "GET ":
                    var getRecord = record as MercuryGetRecord;
                    if (getRecord != null)
                    {
                        try
                        {
                            // Each handled response skips the first four bytes of Data, decodes
                            // with the current protocol version, adds its scalar to the main
                            // bucket if absent and sets it; any exception is reported without a
                            // dialog and the record stays in Records.
                            switch ((MercuryStatusGet)getRecord.Substatus)
                            {
                                case MercuryStatusGet.GetSerialNumberResponse:
                                    Exception ex;
                                    MercuryGetSerialNumberResponse response = new MercuryGetSerialNumberResponse();
                                    response.FromBinary(getRecord.Data.GetRange(4, getRecord.Data.Count() - 4), InstrumentProtocolVersion, out ex);

                                    if (!base.ScalarPool.MainBucket.Contains(ThermalScalarIds.TransducerSerialNumber))
                                    {
                                        base.ScalarPool.MainBucket.Add(ThermalScalarIds.TransducerSerialNumber);
                                    }
                                    // Characters invalid in a file name are dropped: a raw serial
                                    // "AB/12" becomes "AB12". The cleaned value goes to both the
                                    // transducer and the instrument serial-number scalars.
                                    var rawSerialNumber = response.SerialNumber;
                                    var invalidChars = Path.GetInvalidFileNameChars();
                                    var sn = new String(rawSerialNumber.Where(x => !invalidChars.Contains(x)).ToArray());
                                    base.ScalarPool.MainBucket[ThermalScalarIds.TransducerSerialNumber].SetValue(sn);

                                    if (!base.ScalarPool.MainBucket.Contains(ScalarIds.InstrumentSerialNumber))
                                    {
                                        base.ScalarPool.MainBucket.Add(ScalarIds.InstrumentSerialNumber);
                                    }
                                    base.ScalarPool.MainBucket[ScalarIds.InstrumentSerialNumber].SetValue(sn);
                                    break;
                                case MercuryStatusGet.GetDefaultSamplingIntervalResponse:
                                    MercuryGetDefaultSamplingIntervalResponse responseDefaultSamplingInterval = new MercuryGetDefaultSamplingIntervalResponse();
                                    responseDefaultSamplingInterval.FromBinary(getRecord.Data.GetRange(4, getRecord.Data.Count() - 4), InstrumentProtocolVersion, out ex);

                                    if (!base.ScalarPool.MainBucket.Contains(ThermalScalarIds.DefaultSamplingRate))
                                    {
                                        base.ScalarPool.MainBucket.Add(ThermalScalarIds.DefaultSamplingRate);
                                    }
                                    base.ScalarPool.MainBucket[ThermalScalarIds.DefaultSamplingRate].SetValue(responseDefaultSamplingInterval.SamplingInterval);
                                    break;
                                case MercuryStatusGet.GDMGetSampleGasInputResponse:
                                    MercuryGDMGetSampleGasInputResponse responseGasInput = new MercuryGDMGetSampleGasInputResponse();
                                    responseGasInput.FromBinary(getRecord.Data.GetRange(4, getRecord.Data.Count() - 4), InstrumentProtocolVersion, out ex);

                                    //store the source type in the results file
                                    if (!base.ScalarPool.MainBucket.Contains(ThermalScalarIds.GasSourceSelection))
                                    {
                                        base.ScalarPool.MainBucket.Add(ThermalScalarIds.GasSourceSelection);
                                    }
                                    // Enum values are stored as their int values.
                                    base.ScalarPool.MainBucket[ThermalScalarIds.GasSourceSelection].SetValue((int)responseGasInput.SampleGasInput);
                                    break;
                                case MercuryStatusGet.GDMGetSourceTwoGasTypeResponse:
                                    MercuryGDMGetSourceTwoGasTypeResponse responseSourceTwoGasType = new MercuryGDMGetSourceTwoGasTypeResponse();
                                    responseSourceTwoGasType.FromBinary(getRecord.Data.GetRange(4, getRecord.Data.Count() - 4), InstrumentProtocolVersion, out ex);

                                    //store the source type 2 gas type/num in the results file
                                    if (!base.ScalarPool.MainBucket.Contains(ThermalScalarIds.GasType2Id))
                                    {
                                        base.ScalarPool.MainBucket.Add(ThermalScalarIds.GasType2Id);
                                    }
                                    base.ScalarPool.MainBucket[ThermalScalarIds.GasType2Id].SetValue((int)responseSourceTwoGasType.SourceTwoSampleGas);
                                    break;
                                case MercuryStatusGet.GDMGetSourceOneGasResponse:
                                    MercuryGDMGetSourceOneGasResponse responseSourceOneGasType = new MercuryGDMGetSourceOneGasResponse();
                                    responseSourceOneGasType.FromBinary(getRecord.Data.GetRange(4, getRecord.Data.Count() - 4), InstrumentProtocolVersion, out ex);

                                    //store the source type 1 gas type/num in the results file
                                    if (!base.ScalarPool.MainBucket.Contains(ThermalScalarIds.GasType1Id))
                                    {
                                        base.ScalarPool.MainBucket.Add(ThermalScalarIds.GasType1Id);
                                    }
                                    base.ScalarPool.MainBucket[ThermalScalarIds.GasType1Id].SetValue((int)responseSourceOneGasType.SourceOneSampleGas);
                                    break;
                                // IDD version responses need no scalar; InstrumentCommonIDDVersion
                                // reads them from Records on demand.
                                case MercuryStatusGet.GetCommonIDDVersionResponse:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            MainAppNotify.NotifyNoDialog(NotificationLevel.Level1, 10000, "Exception creating scalar bucket in results file: " + ex);
                        }
                    }
                    break;
                case "SGMT":
                    //dont save non-unique segment records
                    IMercuryRecord removedSegmentRecord = Records.FindAll(r => r.Tag == "SGMT").FindLast(r => (r as MercurySgmtRecord).UniqueTag == (record as MercurySgmtRecord).UniqueTag);
                    if (removedSegmentRecord != null)
                    {
                        Records.Remove(removedSegmentRecord);
                    }

                    Records.Add(record);
                    break;
                case "STAT":
                    var statusRecord = record as MercuryStatRecord;
                    // Each segment-change status overwrites MetadataEx["MercuryProcedureStatus"],
                    // so it holds the latest one added; LastStatusInFile finds the same record
                    // from Records.
                    if (statusRecord.Substatus == (uint)MercuryStatusPost.ProcedureSegmentChanged)
                    {
                        Exception ex;
                        //save the status as the the last status in a results file, so that the medatdat is the last set status
                        MercuryProcedureStatus status = new MercuryProcedureStatus();
                        status.FromBinary(statusRecord.Data.GetRange(4, statusRecord.Data.Count - 4), InstrumentProtocolVersion, out ex);
                        MetadataEx["MercuryProcedureStatus"] = status;
                    }
                    break;
                case "BLOB":
                    break;
                default:
                    break;
            }
        }

        public IMercurySegment GetProcedureSegment(ResultsZone zone)
        {
            // CheckParameter rejects a null zone; a zone without a segment unique tag gives null,
            // otherwise the segment with that tag is looked up in InstrumentLayerProcedure.
            CheckParameter.ForNull(zone, null);
            if (zone.ScalarPool.ContainsScalar(ThermalScalarIds.SegmentUniqueTag) == false) return null;
            return InstrumentLayerProcedure.GetSegmentFromUniqueTag(zone.ScalarPool[ThermalScalarIds.SegmentUniqueTag].GetUInt());
        }

        public virtual void ReadRecords(BinaryReader reader)
        {
            // Layout: a UInt32 count, then per record a length-prefixed tag string, an Int32
            // Length and Length minus 8 data bytes. Example: Length 20 gives 12 data bytes; a
            // Length below 8 gives a negative count that CheckedBlockLength rejects.
            uint numberOfRecordsToRead = reader.ReadUInt32();
            for (int i = 0; i < numberOfRecordsToRead; i++)
            {
                string tag = reader.ReadString();
                Int32 length = reader.ReadInt32();
                var bytesRemaining = CheckedBlockLength(reader, unchecked(length - 8));
                IMercuryRecord rec;

                // Tags are four characters, so VER and GET carry a trailing space; an unknown tag
                // becomes a plain MercuryRecord and is still kept.
                switch (tag)
                {
                    case "VER ":
                        rec = new MercuryVersionRecord() { Tag = tag, Length = length, Data = new List<byte>(reader.ReadBytes(bytesRemaining)) };
                        break;
                    case "GET ":
                        rec = new MercuryGetRecord() { Tag = tag, Length = length, Data = new List<byte>(reader.ReadBytes(bytesRemaining)) };
                        break;
                    case "SGMT":
                        rec = new MercurySgmtRecord(GetDerivedSegmentFactory()) { Tag = tag, Length = length, Data = new List<byte>(reader.ReadBytes(bytesRemaining)) };
                        break;
                    case "STAT":
                        rec = new MercuryStatRecord() { Tag = tag, Length = length, Data = new List<byte>(reader.ReadBytes(bytesRemaining)) };
                        break;
                    default:
                        rec = new MercuryRecord() { Tag = tag, Length = length, Data = new List<byte>(reader.ReadBytes(bytesRemaining)) };
                        break;
                }

                if (tag != "VER ")
                {
                    // These constraints use versions computed from the records read so far and are
                    // replaced for every record after the loop.
                    rec.InstrumentItemPersistenceContraints = new InstrumentItemPersistenceContraints(InstrumentCommonIDDVersion, InstrumentProtocolVersion);
                }
                
                // Every record is kept, including repeated SGMT tags, since the de-duplication in
                // AddRecord is not applied here.
                Records.Add(rec);
            }

            //VER/GET records are read in and data moved to the the _instrumentProtocolVersion above.
            //  However, the GDM FaultsRecord uses InstrumentProtocolVersion during GDM.ReadFromBinary() to check this results file version, so an inverted getter of InstrumentProtocolVersion based of file contents is performed here
            var versionRecords = Records.OfType<MercuryVersionRecord>().Select(item => item).ToList();
            // The first VER record gives the protocol version; a file without one is treated as
            // version 1, not -1.
            if (versionRecords.Count > 0)
            {
                MercuryVersionRecord versionRecord = versionRecords[0];
                _instrumentProtocolVersion = (int)versionRecord.Minor;
                _instrumentProtocolVersionSet = true;
            }
            else
            {
                _instrumentProtocolVersion = 1;
                _instrumentProtocolVersionSet = true;
            }


            // The first IDD version GET response gives the IDD version, defaulting to 1 when none
            // exists. Both versions are settled before any procedure bytes are decoded.
            var iddVersionRecords = Records.OfType<MercuryGetRecord>().Select(item => item).Where(item => item.Substatus == (uint)MercuryStatusGet.GetCommonIDDVersionResponse).ToList();
            if (iddVersionRecords.Count() > 0)
            {
                Exception ex;
                MercuryGetCommonIDDVersionResponse response = new MercuryGetCommonIDDVersionResponse();
                response.FromBinary(iddVersionRecords[0].Data.GetRange(4, iddVersionRecords[0].Data.Count() - 4), response.IDDVersion, out ex);
                InstrumentCommonIDDVersion = response.IDDVersion;
                _instrumentCommonIDDVersionSet = true;
            }
            else
            {
                _instrumentCommonIDDVersion = 1;
                _instrumentCommonIDDVersionSet = true;
            }

            //if any records need to be modified to accomodate for file (IDD) version, do it here
            foreach (MercuryRecord mercuryRecord in Records)
            {
                // With both versions settled, every record gets constraints built from them,
                // replacing the provisional ones; the loop casts each entry to MercuryRecord.
                mercuryRecord.InstrumentItemPersistenceContraints = new InstrumentItemPersistenceContraints(_instrumentCommonIDDVersion, _instrumentProtocolVersion);
            }
        }

        /// <summary>
        /// Rejects a negative length or one larger than the bytes left in the stream by throwing
        /// InvalidDataException. Example: stream length 100 at position 90 accepts 10 and throws
        /// for 12.
        /// </summary>
        private static int CheckedBlockLength(BinaryReader reader, int length)
        {
            Stream stream = reader.BaseStream;
            if (length < 0 || length > stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid block length in results file: " + length);
            }
            return length;
        }

        public virtual void WriteRecords(BinaryWriter writer)
        {
            // The stored Length is written as is, not recomputed; ReadRecords reads Length minus 8
            // data bytes, so a record round-trips only when Length equals Data.Count plus 8.
            writer.Write((UInt32)Records.Count);
            foreach (IMercuryRecord rec in Records)
            {
                // The tag is written with BinaryWriter's length prefix, matching ReadString in
                // ReadRecords.
                writer.Write(rec.Tag);
                writer.Write(rec.Length);
                writer.Write(rec.Data.ToArray());
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            // Read before base.Dispose runs, so the cached test objects are disposed only on the
            // first disposing call.
            bool alreadyDisposed = this.AlreadyDisposed;

            base.Dispose(isDisposing);

            if (isDisposing && !alreadyDisposed)
            {
                // Both cached test objects are disposed and their fields cleared.
                if (_testObject != null)
                {
                    _testObject.Dispose();
                    _testObject = null;
                }

                if (_originalTestObject != null)
                {
                    _originalTestObject.Dispose();
                    _originalTestObject = null;
                }
            }
        }

        public override RunningState InferredRunningState
        {
            get { return RunningState.Idle; }
        }

        public override GraphInformationDisplay InformationAllowed
        {
            // The logo is allowed here but left out of both the screen and the printer defaults
            // below.
            get { return GraphInformationDisplay.Header | GraphInformationDisplay.Footer | GraphInformationDisplay.Logo | GraphInformationDisplay.Watermark; }
        }

        /// <summary>
        /// Defaults to what the original software was using/assuming.
        /// </summary>
        public override GraphInformationDisplay InformationOnScreenDefault
        {
            get { return GraphInformationDisplay.Header | GraphInformationDisplay.Footer | GraphInformationDisplay.Watermark; }
        }

        public override GraphInformationDisplay InformationOnPrinterDefault
        {
            get { return GraphInformationDisplay.Header | GraphInformationDisplay.Footer | GraphInformationDisplay.Watermark; }
        }

        public override List<GraphTextItem> GetDefaultHeaderItems()
        {
            // Nine items alternating right-of-logo and right-hand positions, with the full file
            // name alone on the left; the method-name item is supplied by GetGraphTextItem from
            // the preamble.
            return new List<GraphTextItem>
            {
                new GraphTextItem(GraphTextPosition.RightOfLogo, ScalarIds.GraphLegendSampleName, GraphTextShow.ScreenAndPrinter), //Sample name
                new GraphTextItem(GraphTextPosition.Right, ScalarIds.GraphLegendInstrumentNameAndRunDate, GraphTextShow.ScreenAndPrinter), //Instrument Name & Run Date
                new GraphTextItem(GraphTextPosition.RightOfLogo, ScalarIds.GraphLegendSampleNotes, GraphTextShow.ScreenAndPrinter), //Sample Notes
                new GraphTextItem(GraphTextPosition.Right, ScalarIds.ThermalSampleSize, GraphTextShow.ScreenAndPrinter), //Sample size
                new GraphTextItem(GraphTextPosition.RightOfLogo, ScalarIds.GraphLegendMethodName, GraphTextShow.ScreenAndPrinter), //Method Name
                new GraphTextItem(GraphTextPosition.Right, ThermalScalarIds.PanTypeId, GraphTextShow.ScreenAndPrinter), //Pan Type
                new GraphTextItem(GraphTextPosition.RightOfLogo, ScalarIds.GraphLegendOperator, GraphTextShow.ScreenAndPrinter), //Operator
                new GraphTextItem(GraphTextPosition.Right, ScalarIds.GraphLegendProject, GraphTextShow.ScreenAndPrinter), //Project
                new GraphTextItem(GraphTextPosition.Left, ScalarIds.GraphTextFullFileName, GraphTextShow.ScreenAndPrinter), //Filename
            };
        }

        public override Scalar GetGraphTextItem(Guid scalarId)
        {
            // Only the method-name legend is handled here, built from the preamble's procedure
            // name; every other id goes to the base.
            if (scalarId == ScalarIds.GraphLegendMethodName)
                return GetGraphLegendMethodName();
            return base.GetGraphTextItem(scalarId);
        }

        public override void CopyFrom(object o)
        {
            // Runs under the Key lock; base data is copied first, then this class's procedures,
            // preamble and epilogue are cloned, with a null source staying null.
            lock (Key)
            {
                base.CopyFrom(o);

                CheckParameter.ForNull(o, null);
                ResultsFileMercury rf = o as ResultsFileMercury;
                CheckParameter.ForAsFailure(rf, null);

                InstrumentLayerProcedure = rf.InstrumentLayerProcedure == null ? null : rf.InstrumentLayerProcedure.Clone() as IMercuryProcedure;

                OriginalInstrumentLayerProcedure = rf.OriginalInstrumentLayerProcedure == null ? null : rf.OriginalInstrumentLayerProcedure.Clone() as IMercuryProcedure;

                ProcedurePreamble = rf.ProcedurePreamble == null ? null : rf.ProcedurePreamble.Clone() as MercuryProcedurePreamble;

                ProcedureEpilogue = rf.ProcedureEpilogue == null ? null : rf.ProcedureEpilogue.Clone() as MercuryProcedureEpilogue;

                // Records is cleared and refilled with clones, so this file shares no record
                // objects with the source.
                Records.Clear();
                foreach (IMercuryRecord record in rf.Records)
                {
                    var clonedRecord = record.Clone() as IMercuryRecord;
                    this.Records.Add(clonedRecord);
                }
            }
        }

        public override void CopyFromNoZones(object o)
        {
            lock (Key)
            {
                // Same as CopyFrom except that the base copy leaves out zones.
                base.CopyFromNoZones(o);

                CheckParameter.ForNull(o, null);
                ResultsFileMercury rf = o as ResultsFileMercury;
                CheckParameter.ForAsFailure(rf, null);

                InstrumentLayerProcedure = rf.InstrumentLayerProcedure == null ? null : rf.InstrumentLayerProcedure.Clone() as IMercuryProcedure;

                OriginalInstrumentLayerProcedure = rf.OriginalInstrumentLayerProcedure == null ? null : rf.OriginalInstrumentLayerProcedure.Clone() as IMercuryProcedure;

                ProcedurePreamble = rf.ProcedurePreamble == null ? null : rf.ProcedurePreamble.Clone() as MercuryProcedurePreamble;

                ProcedureEpilogue = rf.ProcedureEpilogue == null ? null : rf.ProcedureEpilogue.Clone() as MercuryProcedureEpilogue;

                Records.Clear();
                foreach (IMercuryRecord record in rf.Records)
                {
                    var clonedRecord = record.Clone() as IMercuryRecord;
                    this.Records.Add(clonedRecord);
                }
            }
        }

        /// <summary>
        /// Hook called last by PopulateList with the GET records and the list built so far; the
        /// base adds nothing.
        /// </summary>
        public virtual void PopulateListEx(List<MercuryGetRecord> getBucket, List<string[]> parameterList)
        {

        }

        private List<string[]> PopulateList()
        {
            //Param List Coding: ParamName, ParamValue, LocStringKey(for groups/expanders), LocAliasGuid(not written to file)

            //NON-LANG-LOCALIZED
            List<string[]> parameterList = base.GetBasicFileParameters();

            //change the grouping element row to include the loc Key to be used for the group name used in the UI
            parameterList[0][2] = "FileParameters";

            // GET records are collected once and handed to every section builder.
            var getBucket = Records.OfType<MercuryGetRecord>().Select(item => item).ToList();

            // Each section starts with a four-entry header row whose last entry "H" marks it as a
            // group; GetListOfParameters later inserts the alias guid before that flag.
            parameterList.Add(new string[] { Properties.Resources.Procedure, "", "Procedure", "H" }); //different color for groups
            parameterList.AddRange(GetProcedureParameters(getBucket));

            parameterList.Add(new string[] { Properties.Resources.SignalList, "", "SignalList", "H" }); //different color for groups
            parameterList.AddRange(GetLocalizedSignalsList(getBucket));

            parameterList.Add(new string[] { Properties.Resources.Configuration, "", "Configuration", "H" }); //different color for groups
            parameterList.AddRange(GetConfigurationParameters(getBucket));

            parameterList.Add(new string[] { Properties.Resources.Versions, "", "Versions", "H" }); //different color for groups
            parameterList.AddRange(GetVersionParameters(getBucket));

            parameterList.Add(new string[] { Properties.Resources.ExperimentLogs, "", "ExperimentLogs", "H" }); //different color for groups
            parameterList.AddRange(GetExperimentLog());

            parameterList.Add(new string[] { Properties.Resources.MethodLog, "", "MethodLog", "H" }); //different color for groups
            parameterList.AddRange(GetMethodLog());

            // The calibration log is appended without a header row of its own here.
            parameterList.AddRange(GetCalibrationLog(getBucket));

            //NON-LANG-LOCALIZED
            if (MainApp.App.UserLevel <= UserLevel.BuildEngineer)
            {
                // Added only when the user level compares at or below BuildEngineer; these
                // debugging rows have two entries only.
                parameterList.Add(new string[] { "CalSet Debugging", "", "CalSetDebugging", "H" }); //different color for groups
                parameterList.AddRange(GetCalSetDebug());
            }

            PopulateListEx(getBucket, parameterList);

            if (parameterList.Count <= 0)
                return null;

            return parameterList;
        }

        public IEnumerable<string[]> GetExperimentLog()
        {
            var parameterList = new List<string[]>();

            // Only STAT syslog notifications are considered; their payload skips five bytes, one
            // more than the other decoders here, and decoding needs Doc.Instrument to be a
            // TriosMercuryCommonInstrument.
            int count = 0;
            foreach (IMercuryRecord rec in Records)
            {
                if (rec.Tag == "STAT")
                {
                    Exception mdlEx;
                    var record = rec as MercuryStatRecord;
                    switch ((MercuryStatusPost)record.Substatus)
                    {
                        case MercuryStatusPost.SyslogMessageNotification:

                            var status = new MercurySyslogNotificationStatus((Doc.Instrument as TriosMercuryCommonInstrument).TheMercuryInstrument);
                            status.FromBinary(record.Data.GetRange(5, record.Data.Count - 5), InstrumentProtocolVersion, out mdlEx);
                            // Only the listed entries, those with ErrSet, are counted.
                            if (status.ErrSet)
                            {
                                count++;
                                // Entries are numbered from 1 in record order: the second listed
                                // entry gets the formatted label with 2 and the key
                                // ExperimentLogEntry2.
                                parameterList.Add(new string[] { string.Format(Properties.Resources.ExperimentLogEntry, count), status.FormattedMessage, "ExperimentLogEntry" + count.ToString() });
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // A single NoneFound row stands in for an empty log.
            if (count == 0)
            {
                parameterList.Add(new string[] { Properties.Resources.NoneFound, "", "NoneFound" });
            }

            return parameterList;
        }

        public IEnumerable<string[]> GetMethodLog()
        {
            var parameterList = new List<string[]>();

            // One row per SGMT record in Records order, numbered from 1; unlike the experiment
            // log, an empty result adds no placeholder row.
            int count = 0;
            foreach (IMercuryRecord rec in Records)
            {
                if (rec.Tag == "SGMT")
                {
                    count++;
                    var segmentRecord = rec as MercurySgmtRecord;
                    var segment = segmentRecord.Segment;
                    parameterList.Add(new string[] { string.Format(Properties.Resources.MethodLogEntry, count), segment.ToString(), "MethodLogEntry" + count.ToString() });
                }
            }

            return parameterList;
        }

        public virtual IEnumerable<string[]> GetConfigurationParameters(List<MercuryGetRecord> getBucket)
        {
            Exception mdlEx;

            List<string[]> configurationParamList = new List<string[]>();
            // Each lookup below takes the first matching GET record; when none exists the response
            // object keeps its defaults and a null string shows as empty.
            configurationParamList.Add(new string[] { Properties.Resources.CompanyName, CompanyName, ScalarIds.CompanyName.ToString() });

            MercuryGetNameResponse instrumentName = new MercuryGetNameResponse();
            var nameRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetNameResponse);
            if (nameRecord != null) instrumentName.FromBinary(nameRecord.Data.GetRange(4, nameRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
            configurationParamList.Add(new string[] { Properties.Resources.InstrumentName, instrumentName.InstrumentName ?? "", "InstrumentName" });
            // Reads the instrumenttype key from Metadata, which rebuilds all metadata on each
            // access.
            configurationParamList.Add(new string[] { Properties.Resources.InstrumentType, Metadata["instrumenttype"], "InstrumentType" });

            MercuryGetSerialNumberResponse instrumentSN = new MercuryGetSerialNumberResponse();
            nameRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetSerialNumberResponse);
            if (nameRecord != null) instrumentSN.FromBinary(nameRecord.Data.GetRange(4, nameRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
            configurationParamList.Add(new string[] { Properties.Resources.SerialNumber, instrumentSN.SerialNumber ?? "", "SerialNumber" });


            MercuryGetNetworkSettingsResponse instrumentIP = new MercuryGetNetworkSettingsResponse();
            nameRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetNetworkSettingsResponse);
            if (nameRecord != null) instrumentIP.FromBinary(nameRecord.Data.GetRange(4, nameRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
            configurationParamList.Add(new string[] { Properties.Resources.IP, instrumentIP.IpAddress ?? "", "IP" });

            MercuryGetLocationResponse instrumentLocation = new MercuryGetLocationResponse();
            nameRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetLocationResponse);
            if (nameRecord != null) instrumentLocation.FromBinary(nameRecord.Data.GetRange(4, nameRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
            configurationParamList.Add(new string[] { Properties.Resources.InstrumentLocation, instrumentLocation.Location ?? "", "InstrumentLocation" });

            MercuryGetDisplayTypeResponse instrumentDisplayType = new MercuryGetDisplayTypeResponse();
            nameRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetDisplayTypeResponse);
            if (nameRecord != null) instrumentDisplayType.FromBinary(nameRecord.Data.GetRange(4, nameRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
            // This label is a fixed string, not a resource.
            configurationParamList.Add(new string[] { "DisplayType", instrumentDisplayType.DisplayType.ToString(), "DisplayType" });

            MercuryGetDefaultSamplingIntervalResponse samplingInterval = new MercuryGetDefaultSamplingIntervalResponse();
            nameRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetDefaultSamplingIntervalResponse);
            // The sampling interval is formatted with the current culture plus a unit suffix, or
            // shown as Unknown with the same suffix.
            if (nameRecord != null)
            {
                samplingInterval.FromBinary(nameRecord.Data.GetRange(4, nameRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                configurationParamList.Add(new string[] { Properties.Resources.SampleInterval, samplingInterval.SamplingInterval.ToString(CultureInfo.CurrentCulture) + " " + Properties.Resources.s_pt, "SamplingRate" });
            }
            else
            {
                configurationParamList.Add(new string[] { Properties.Resources.SampleInterval, Properties.Resources.Unknown + " " + Properties.Resources.s_pt, "SamplingRate" });
            }

            return configurationParamList;
        }

        public virtual IEnumerable<string[]> GetVersionParameters(List<MercuryGetRecord> getBucket)
        {
            Exception mdlEx;

            List<string[]> versionParamList = new List<string[]>();

            // The IDD row appears only once the version is known; reading the property may scan
            // Records.
            if (InstrumentCommonIDDVersion != -1) versionParamList.Add(new string[] { Properties.Resources.CommonIDDVersion, InstrumentCommonIDDVersion.ToString(), "CommonIDDVersion" });

            var versionRecord = Records.OfType<MercuryVersionRecord>().Select(item => item).ToList();
            // Both the VER record and the instrument version GET response produce a row under the
            // CortexVersion label, so two such rows can appear.
            if (versionRecord.Count > 0) versionParamList.Add(new string[] { Properties.Resources.CortexVersion, versionRecord[0].ToString(), "CortexVersion" });

            MercuryGetInstrumentVersionResponse instrumentVersion = new MercuryGetInstrumentVersionResponse();
            var cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetInstrumentVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { Properties.Resources.CortexVersion, cortexVersionRecord == null ? "" : instrumentVersion.ToString(), "CortexVersion" });
            }


            // The remaining versions each appear only when their GET response exists, decoded the
            // same way with four bytes skipped.
            MercuryGetVersionResponse instrumentDriverVersion = new MercuryGetVersionResponse();
            cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetDriverVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentDriverVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { Properties.Resources.Driver, cortexVersionRecord == null ? "" : instrumentDriverVersion.ToString(), "Driver" });
            }

            MercuryGetVersionResponse instrumentGDMVersion = new MercuryGetVersionResponse();
            cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetGDMVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentGDMVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { Properties.Resources.GDMVersion, cortexVersionRecord == null ? "" : instrumentGDMVersion.ToString(), "GDMVersion" });
            }

            MercuryGetVersionResponse instrumentGDMBootloaderVersion = new MercuryGetVersionResponse();
            cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetGDMBootLoaderVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentGDMBootloaderVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { Properties.Resources.GDM + " " + Properties.Resources.Bootloader, cortexVersionRecord == null ? "" : instrumentGDMBootloaderVersion.ToString(), "GDMBootloader" });
            }

            MercuryGetVersionResponse instrumentBlendingGDMVersion = new MercuryGetVersionResponse();
            cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetBlendingGDMVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentBlendingGDMVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { Properties.Resources.BlendGDMVersion, cortexVersionRecord == null ? "" : instrumentBlendingGDMVersion.ToString(), "BlendGDMVersion" });
            }

            MercuryGetVersionResponse instrumentBlendingGDMBootloaderVersion = new MercuryGetVersionResponse();
            cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetBlendingGDMBootLoaderVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentBlendingGDMBootloaderVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { Properties.Resources.BlendingGDM + " " + Properties.Resources.Bootloader, cortexVersionRecord == null ? "" : instrumentBlendingGDMBootloaderVersion.ToString(), "BlendingGDMBootloader" });
            }

            MercuryGetVersionResponse instrumentTouchscreenVersion = new MercuryGetVersionResponse();
            cortexVersionRecord = getBucket.FirstOrDefault(x => x.Substatus == (uint)MercuryStatusGet.GetTouchscreenVersionResponse);
            if (cortexVersionRecord != null)
            {
                instrumentTouchscreenVersion.FromBinary(cortexVersionRecord.Data.GetRange(4, cortexVersionRecord.Data.Count - 4), InstrumentProtocolVersion, out mdlEx);
                versionParamList.Add(new string[] { "TouchscreenVersion", cortexVersionRecord == null ? "" : instrumentTouchscreenVersion.ToString(), "TouchscreenVersion" });
            }

            return versionParamList;
        }

        private IEnumerable<string[]> GetCalSetDebug()
        {
            List<string[]> debugParamList = new List<string[]>();

            // Builds TestObject or uses its cache; one row gives the cal set name or Unknown, then
            // one row per applied calibration with its type and GUID.
            if (TestObject != null)
            {
                debugParamList.Add(new string[] { "Cal Set Name", base.ScalarPool.ContainsScalar(ThermalScalarIds.CalSetId) ? base.ScalarPool[ThermalScalarIds.CalSetId].GetString() : "Unknown" });
                debugParamList.AddRange(TestObject.AppliedCalibrations.Select((item) => { return new string[] { item.InstrumentResponse.CalibrationType.ToString(), item.InstrumentResponse.GUID.ToString() }; }));
            }

            return debugParamList;
        }

        public bool HasSample
        {
            get { return Sample != null; }
        }

        public List<IParameterInformation> SampleParameters
        {
            get
            {
                // Parameters come from the derived print helper only when a sample exists;
                // otherwise an empty list is returned.
                if (HasSample)
                {
                    return GetPrintHelper().GetSampleParameters();
                }
                else
                {
                    return new List<IParameterInformation>();
                }
            }
        }

        public IParametersChange GetSampleMonitor()
        {
            if (HasSample)
            {
                // Monitors the sample's scalar pool; null without a sample.
                return new ScalarPoolMonitor(Sample.ScalarPool);
            }

            return null;
        }

        public bool HasProcedure
        {
            // Always true, so ProcedureParameters always asks the print helper.
            get { return true; }
        }

        public List<IParameterInformation> ProcedureParameters
        {
            get
            {
                if (HasProcedure)
                {
                    return GetPrintHelper().GetProcedureParameters();
                }
                else
                {
                    return new List<IParameterInformation>();
                }
            }
        }

        public IParametersChange GetProcedureMonitor()
        {
            // No procedure monitor is offered.
            return null;
        }

        protected abstract MercuryPrintHelper GetPrintHelper();

        /// <summary>
        /// Set once a version is assigned or found, so the version getters stop scanning Records.
        /// </summary>
        bool _instrumentProtocolVersionSet;
        bool _instrumentCommonIDDVersionSet;

        public override void SetOriginalFileName(string value)
        {
            //don't update original name here.
        }

        private Scalar GetGraphLegendMethodName()
        {
            // Wraps the procedure name in a generic string scalar for the graph legend.
            Scalar scalar = new Scalar(ScalarIds.GenericString);
            scalar.SetValue(GetProcedureName());

            return scalar;
        }

        private string GetProcedureName()
        {
            MercuryProcedurePreamble preamble = ProcedurePreamble;
            // Without a preamble the localized Unknown text is used; otherwise the preamble's
            // stored name is returned as is.
            if (preamble == null)
            {
                return Properties.Resources.Unknown;
            }
            else
            {
                return preamble.Test_ProcedureName;
            }
        }
    }
}
