/*
 * Holds temperature, k-cell and onset-slope results per heat flow type, together with the
 * reference standard, the apply flags, sample size, temperature range and source procedure guid,
 * and raises a change notification from every setter. The three dictionary setters move the
 * PropertyChanged subscription from the old wrappers to the new ones, so editing one wrapped float
 * re-raises the name of its whole dictionary. FastWrite and FastRead bracket a fixed field order
 * with the serialization helpers, stamped with the type id and Version, and reading an older
 * version leaves out the fields that version lacks. LowerTempRange and UpperTempRange are not part
 * of the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.PrismUtility;

namespace CalroVex.Mercury.General.CalibrationSummary
{
    /// <summary>
    /// fast serializable class to contain the calibration data used to display the temp cal + k-cell tab in the calibration summary screen
    /// </summary>
    public class TempCalKCellAnalysis : NotificationObject, ITempCalKCellAnalysis, IDisposable
    {
        // fast serializable values
        private bool _applyTempOffset;
        private bool _applyKCell;
        private Guid _resultFileProcedureGuid;
        /// <summary>
        /// Read back only from streams of version 2 or later; a version 1 stream leaves the current
        /// value in place.
        /// </summary>
        private float _sampleSize;

        /// <summary>
        /// The temperature range fields are never written by FastWrite, so they do not survive a
        /// round trip through the stream.
        /// </summary>
        private float _lowerTempRange;
        private float _upperTempRange;

        /// <summary>
        /// The setter moves the PropertyChanged subscription: it unhooks every wrapper of the old
        /// dictionary, stores the new one (null is allowed, as Dispose relies on), hooks every
        /// wrapper present in it at that moment, then raises TempMeasured. Wrappers added to the
        /// dictionary after this assignment are not hooked.
        /// </summary>
        public Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> TempMeasured
        {
            get => _tempMeasured;
            set
            {
                // Unhooking first stops wrappers of a replaced dictionary from still raising
                // events on this object and from keeping it reachable through their handler lists.
                if (_tempMeasured != null)
                {
                    foreach (MercuryHeatFlowType i in _tempMeasured.Keys)
                    {
                        _tempMeasured[i].PropertyChanged -= TempMeasured_PropertyChanged;
                    }
                }
                _tempMeasured = value;
                if (_tempMeasured != null)
                {
                    foreach (MercuryHeatFlowType i in _tempMeasured.Keys)
                    {
                        _tempMeasured[i].PropertyChanged += TempMeasured_PropertyChanged;
                    }
                }
                RaisePropertyChanged("TempMeasured");

            }
        }
        /// <summary>
        /// Same subscription swap as TempMeasured, for the k-cell values.
        /// </summary>
        public Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> KCellMeasured
        {
            get => _kCellMeasured;
            set
            {
                if (_kCellMeasured != null)
                {
                    foreach (MercuryHeatFlowType i in _kCellMeasured.Keys)
                    {
                        _kCellMeasured[i].PropertyChanged -= KCellMeasured_PropertyChanged;
                    }
                }
                _kCellMeasured = value;
                if (_kCellMeasured != null)
                {
                    foreach (MercuryHeatFlowType i in _kCellMeasured.Keys)
                    {
                        _kCellMeasured[i].PropertyChanged += KCellMeasured_PropertyChanged;
                    }
                }
                RaisePropertyChanged("KCellMeasured");

            }
        }
        /// <summary>
        /// Same subscription swap again; FastReadContent assigns this twice for version 3 streams,
        /// first the zero defaults and then the stored values, so handlers end up only on the
        /// stored wrappers.
        /// </summary>
        public Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> OnsetSlope
        {
            get => _onsetSlope;

            set
            {
                if (_onsetSlope != null)
                {
                    foreach (MercuryHeatFlowType i in _onsetSlope.Keys)
                    {
                        _onsetSlope[i].PropertyChanged -= OnsetSlope_PropertyChanged;
                    }
                }
                _onsetSlope = value;
                if (_onsetSlope != null)
                {
                    foreach (MercuryHeatFlowType i in _onsetSlope.Keys)
                    {
                        _onsetSlope[i].PropertyChanged += OnsetSlope_PropertyChanged;
                    }
                }
                RaisePropertyChanged("OnsetSlope");
            }
        }

        /// <summary>
        /// The three handlers forward a change of any wrapped float as a change of the whole
        /// dictionary property, so a binding to the dictionary re-reads it; for example, editing
        /// the DSC entry of OnsetSlope raises OnsetSlope.
        /// </summary>
        private void OnsetSlope_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("OnsetSlope");
        }

        private void KCellMeasured_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("KCellMeasured");

        }

        private void TempMeasured_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("TempMeasured");
        }

        /// <summary>
        /// Null is accepted here, but FastWriteContent calls WriteToBinary on it, so a standard
        /// must be set before writing.
        /// </summary>
        public MercuryTemperatureKCellStandard Standard
        {
            get => _standard;
            set
            {
                _standard = value;
                RaisePropertyChanged("Standard");
            }
        }
        public bool ApplyTempOffset
        {
            get => _applyTempOffset;
            set
            {
                _applyTempOffset = value;
                RaisePropertyChanged("ApplyTempOffset");
            }
        }
        public bool ApplyKCell
        {
            get => _applyKCell;
            set
            {
                _applyKCell = value;
                RaisePropertyChanged("ApplyKCell");
            }
        }
        public Guid ResultFileProcedureGuid
        {
            get => _resultFileProcedureGuid;
            set
            {
                _resultFileProcedureGuid = value;
                RaisePropertyChanged("ResultFileProcedureGuid");
            }
        }
        public float SampleSize
        {
            get => _sampleSize;
            set
            {
                _sampleSize = value;
                RaisePropertyChanged("SampleSize");
            }
        }

        public float LowerTempRange
        {
            get => _lowerTempRange;
            set
            {
                _lowerTempRange = value;
                RaisePropertyChanged("LowerTempRange");
            }
        }
        public float UpperTempRange
        {
            get => _upperTempRange;
            set
            {
                _upperTempRange = value;
                RaisePropertyChanged("UpperTempRange");
            }
        }

        /// <summary>
        /// Object type identification number.
        /// </summary>
        private short ObjectTypeId => 13578;
        /// <summary>
        /// Versioning.
        /// </summary>
        private byte Version => 3;
        /// <summary>
        /// The backing dictionaries start empty and the standard starts as a new instance, so a
        /// fresh object writes three zero counts and a default standard.
        /// </summary>
        Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> _tempMeasured = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>();
        Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> _kCellMeasured = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>();
        Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> _onsetSlope = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>();
        MercuryTemperatureKCellStandard _standard = new MercuryTemperatureKCellStandard();

        #region IVeryFastSerializable
        /// <summary>
        /// Writes object to binary stream.
        /// </summary>
        /// <param name="writer">Binary Writer.</param>
        public void FastWrite(BinaryWriter writer, object o)
        {
            // PreWrite must come before the content and PostWrite after it; the helper carries the
            // type id and Version, and FastRead later hands the stored version back to
            // FastReadContent.
            FastSerializationWriteHelper2 fastSerializationHelper = new FastSerializationWriteHelper2(
                ObjectTypeId,
                Version,
                writer);
            fastSerializationHelper.PreWrite();

            FastWriteContent(writer, o);

            fastSerializationHelper.PostWrite();
        }

        /// <summary>
        /// Reads object from binary stream.
        /// </summary>
        /// <param name="reader">Binary Reader.</param>
        /// <returns>True if reading was successful, False else.</returns>
        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            FastSerializationReadHelper2 fastSerializationHelper = new FastSerializationReadHelper2(
                ObjectTypeId,
                Version,
                reader,
                log, this);

            // PreRead yields the stored version and object length; when it reports failure, the
            // content is not read, the object is left as it was and false is returned.
            bool success = fastSerializationHelper.PreRead(
                out byte version,
                out int objectLength);

            if (success)
            {
                FastReadContent(reader, log, version, o);

                fastSerializationHelper.PostRead();
            }

            return success;
        }
        #endregion IVeryFastSerializable

        #region Privates

        /// <summary>
        /// Writes the contents of the analysis to the binary stream.
        /// </summary>
        private void FastWriteContent(BinaryWriter writer, object o)
        {
            // The field order here is the stream layout and must match FastReadContent exactly:
            // TempMeasured, Standard, KCellMeasured, the two flags, the guid, SampleSize, then
            // OnsetSlope. Each dictionary is an int count followed by an int key and a float value
            // per entry; two entries take 4 + 2 × 8 = 20 bytes.
            writer.Write(TempMeasured.Count);
            foreach (KeyValuePair<MercuryHeatFlowType, FloatPropertyChangeWrapper> de in TempMeasured)
            {
                writer.Write((int)de.Key);
                writer.Write(de.Value.Float);
            }
            // The argument 1 passed here must equal the one FastReadContent passes to
            // ReadFromBinary.
            Standard.WriteToBinary(writer, 1);
            writer.Write(KCellMeasured.Count);
            foreach (KeyValuePair<MercuryHeatFlowType, FloatPropertyChangeWrapper> de in KCellMeasured)
            {
                writer.Write((int)de.Key);
                writer.Write(de.Value.Float);
            }
            writer.Write(ApplyTempOffset);
            writer.Write(ApplyKCell);
            // ToByteArray gives 16 bytes, matching ReadBytes(16) on the read side.
            writer.Write(ResultFileProcedureGuid.ToByteArray());
            // The fields that are read only for certain versions sit at the end: SampleSize needs
            // version 2 and OnsetSlope needs version 3.
            writer.Write(SampleSize);
            writer.Write(OnsetSlope.Count);
            foreach (KeyValuePair<MercuryHeatFlowType, FloatPropertyChangeWrapper> de in OnsetSlope)
            {
                writer.Write((int)de.Key);
                writer.Write(de.Value.Float);
            }
        }
        /// <summary>
        /// Reads the contents of the analysis from the binary stream.
        /// </summary>
        private void FastReadContent(BinaryReader reader, IFastSerializationLog log, byte thisVersion, object o)
        {
            // Each dictionary is built first and then assigned once through its setter, so the
            // change handlers are hooked to every value read. A key repeated in the stream makes
            // Add throw.
            int tempCount = reader.ReadInt32();
            var tempMeasured = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>();
            for (int i = 0; i < tempCount; i++)
            {
                tempMeasured.Add((MercuryHeatFlowType)reader.ReadInt32(), new FloatPropertyChangeWrapper() { Float = reader.ReadSingle() });
            }
            TempMeasured = tempMeasured;
            // A new standard replaces the current one before reading, which raises Standard once.
            Standard = new MercuryTemperatureKCellStandard();
            Standard.ReadFromBinary(reader, 1);
            int kCellCount = reader.ReadInt32();
            var kCellMeasured = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>();
            for (int i = 0; i < kCellCount; i++)
            {
                kCellMeasured.Add((MercuryHeatFlowType)reader.ReadInt32(), new FloatPropertyChangeWrapper() { Float = reader.ReadSingle() });
            }
            KCellMeasured = kCellMeasured;
            ApplyTempOffset = reader.ReadBoolean();
            ApplyKCell = reader.ReadBoolean();
            ResultFileProcedureGuid = new Guid(reader.ReadBytes(16));
            // Version 1 streams end their fixed part at the guid, so SampleSize is read only from
            // version 2 on.
            if (thisVersion > 1)
            {
                SampleSize = reader.ReadSingle();
            }
            // OnsetSlope is first reset to zero for DSC, MDSC and TGH, so a stream of version 1 or
            // 2 yields exactly those three zero entries; version 3 streams then replace them with
            // the stored entries.
            OnsetSlope = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>()
            {
                {MercuryHeatFlowType.DSC, new FloatPropertyChangeWrapper(){Float = 0} },
                {MercuryHeatFlowType.MDSC, new FloatPropertyChangeWrapper(){Float = 0} },
                {MercuryHeatFlowType.TGH, new FloatPropertyChangeWrapper(){Float = 0} }
            };

            if (thisVersion > 2)
            {
                int oslpCount = reader.ReadInt32();
                var onsetSlope = new Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper>();
                for (int i = 0; i < oslpCount; i++)
                {
                    onsetSlope.Add((MercuryHeatFlowType)reader.ReadInt32(), new FloatPropertyChangeWrapper() { Float = reader.ReadSingle() });
                }
                OnsetSlope = onsetSlope;
            }
        }

        /// <summary>
        /// Disposes objects within this class for faster recycling by the garbage collector.
        /// </summary>
        public void Dispose()
        {
            // Assigning null through the setters unhooks every wrapper and raises each property;
            // after this, FastWrite throws on the null dictionaries until new ones are assigned.
            TempMeasured = null;
            KCellMeasured = null;
            OnsetSlope = null;
        }
        #endregion

    }
}
