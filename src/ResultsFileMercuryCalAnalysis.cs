/*
 * A thermal results file for a Mercury calibration analysis that carries a list of calibration
 * summaries and a flag saying whether the calibration was applied. Fast serialization writes one
 * framed object: the base content, then a summary count, then each summary's type code and body,
 * then the flag. Reading follows the same order. It rebuilds summaries through the instrument of
 * the loading document when there is one, and otherwise skips each body. Clone and CopyFrom
 * deep-copy the summaries under the Key lock.
 */
using System;
using System.Collections.Generic;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.CommonComponents.General.FastSerialization;
using System.IO;
using CalroVex.CommonComponents.General;
using CalroVex.ThermalCommon;
using System.Linq;

namespace CalroVex.Mercury.General
{
    public class ResultsFileMercuryCalAnalysis : ResultsFile
    {
        /// <summary>
        /// Files of stored version 1 or lower carry no flag, and for them it is set to true on
        /// read.
        /// </summary>
        public bool CalIsApplied;
        /// <summary>
        /// Version byte from the frame header of the last FastRead. FastReadContent checks it to
        /// decide whether the applied flag is present.
        /// </summary>
        protected byte _thisVersion;

        public ResultsFileMercuryCalAnalysis() {}

        /// <summary>
        /// Returns the cal summary(s)
        /// Not using a calibration summary collection since these are top level not a collection of collection
        /// </summary>
        public virtual List<ICalibrationSummaryBase> AnalysisSummaries { get; set; }

        public override Dictionary<string, string> Metadata
        {
            get
            {
                var baseMetadata = base.Metadata;
                // Adds the experiment id scalar under the key procedureGUID, replacing any entry
                // the base already holds for that key.
                baseMetadata["procedureGUID"] = ((SuperValue)ScalarPool.MainBucket[ThermalScalarIds.ExperimentId]).GetString();

                return baseMetadata;
            }
        }

        /// <summary>
        /// Gets the instrument that was used to collect this file
        /// </summary>
        /// <value>The device.</value>
        public override InstrumentRange InstrumentRange
        {
            get { return InstrumentRange.Thermoanalyzer; }
        }

        // we have ResultsCalFile but don't revert it due to built in 'date' fields for all cal results. 
        public override bool IsThermalResultsFile
        {
            get { return true; }
        }

        public int InstrumentProtocolVersion { get; set; }

        #region Pooling

        public override ResultsMatrixCalculator CreateCalculator(ResultsMatrix matrix)
        {
            lock (Key)
            {
                // The matrix is checked for null before the thermal calculator is built, all under
                // the Key lock.
                CheckParameter.ForNull(matrix, null);

                return new ResultsMatrixCalculatorThermal(matrix);
            }
        }

        #endregion

        public override RunningState InferredRunningState
        {
            get
            {
                return RunningState.Complete;
            }
        }

        /// <summary>
        /// Every frame is written as version 2, and version 2 frames end with the applied flag.
        /// </summary>
        public byte Version { get { return 2; } }
        #region Fast Serialization Methods

        /// <summary>
        /// Virtual, so a derived type can tag its frames with its own id while reusing this read
        /// and write logic.
        /// </summary>
        protected virtual short ObjectTypeId { get { return 13616; } }// 0x3530

        public override void FastWrite(BinaryWriter writer, object o)
        {
            FastSerializationWriteHelper2 helper = new FastSerializationWriteHelper2(ObjectTypeId, Version, writer);

            // PreWrite and PostWrite bracket both the base content and this class's content, so
            // FastRead has to consume them in exactly this order.
            helper.PreWrite();
            base.FastWrite(writer, o);
            FastWriteContent(writer);
            helper.PostWrite();
        }

        public override bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            FastSerializationReadHelper2 helper = new FastSerializationReadHelper2(ObjectTypeId, Version, reader, log, this);

            byte objVersion; int objLength;
            // The base content is read whatever PreRead returns. This class's content is read only
            // when the header is accepted.
            bool retVal = helper.PreRead(out objVersion, out objLength);
            _thisVersion = objVersion;

            base.FastRead(reader, log, o);

            if (retVal)
            {
                _thisVersion = objVersion;
                // FastReadContent relies on _thisVersion being set just above.
                FastReadContent(reader, o);

                OnFastReadComplete();
                
                helper.PostRead();
            }

            return retVal;
        }

        /// <summary>
        /// Summaries are rebuilt only when the load target is a results doc whose instrument is a
        /// TriosMercuryCommonInstrument. Otherwise each summary's body is skipped whole, so the
        /// applied flag is still read from its place.
        /// </summary>
        private void FastReadContent(BinaryReader reader, object o)
        {
            AnalysisSummaries = new List<ICalibrationSummaryBase>();
            // A null list is written as count 0, so it comes back as an empty list, not null.
            int numAnalysisSummaries = reader.ReadInt32();
            for (int index = 0; index < numAnalysisSummaries; index++)
            {
                // Each body is preceded by the int it was written with, taken from
                // InstrumentResponse.CalibrationType.
                var type = (CalibrationTypes)reader.ReadInt32();
                var fileLoading = o as IResultsDoc;
                TriosMercuryCommonInstrument loader = null;
                if (fileLoading != null)
                {
                    loader = ((IHasInstrument)fileLoading).Instrument as TriosMercuryCommonInstrument;
                    // A null result is dropped, so the list can end up shorter than the stored
                    // count.
                    var summary = loader?.ReadDerivedCalSummary(type, reader, null);  // no params
                    if (summary != null)
                        AnalysisSummaries.Add(summary);
                }
                if (loader == null)
                {
                    // Each summary is one framed object, so its header gives the length to skip.
                    var skip = new FastSerializationReadHelper2(new FastSerializationHelper().PeekObjectTypeId(reader), byte.MaxValue, reader, null, this);
                    if (skip.PreRead(out _, out _))
                        skip.PostRead();
                }
            }
            // Example: a version 1 file ends after its summaries, so no byte is read and
            // CalIsApplied becomes true.
            if (_thisVersion > 1)
                CalIsApplied = reader.ReadBoolean();
            else
                CalIsApplied = true;
        }

        private void FastWriteContent(BinaryWriter writer)
        {
            if (AnalysisSummaries == null)
            {
                writer.Write(0);
            }
            else
            {
                writer.Write(AnalysisSummaries.Count);
                foreach (var calibrationSummaryBase in AnalysisSummaries)
                {
                    // The cast requires every summary to implement IVeryFastSerializable;
                    // otherwise writing throws InvalidCastException.
                    writer.Write((int) calibrationSummaryBase.InstrumentResponse.CalibrationType);
                    ((IVeryFastSerializable)calibrationSummaryBase).FastWrite(writer, null);
                }
            }

            // Written last, matching where FastReadContent reads it for version 2 and above.
            writer.Write(CalIsApplied);
        }

        #endregion
        #region ICloneable Members

        public override object Clone()
        {
            lock (Key)
            {
                var clone = new ResultsFileMercuryCalAnalysis();

                // The new instance starts with AnalysisSummaries null, so a source with a null
                // list yields a clone with a null list.
                clone.CopyFrom(this);

                return clone;
            }
        }

        public override void CopyFrom(object o)
        {
            lock (Key)
            {
                // Base state is copied first. The source must be a ResultsFileMercuryCalAnalysis,
                // or the as-cast check fails.
                base.CopyFrom(o);

                CheckParameter.ForNull(o, null);
                var resultsFile = o as ResultsFileMercuryCalAnalysis;
                CheckParameter.ForAsFailure(resultsFile, null);

                if (resultsFile.AnalysisSummaries != null)
                    AnalysisSummaries = resultsFile.AnalysisSummaries.Select(summary => (ICalibrationSummaryBase)((ICloneable)summary).Clone()).ToList();
                CalIsApplied = resultsFile.CalIsApplied;
            }
        }

        #endregion

        #region IDisposable
        protected override void Dispose(bool isDisposing)
        {
            // Drops the summary list before the base class disposes.
            AnalysisSummaries = null;
            base.Dispose(isDisposing);
        }
        #endregion
    }
}
