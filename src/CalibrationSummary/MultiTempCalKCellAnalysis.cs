/*
 * Holds measured temperature, KCell and onset-slope values, each as a map from heat-flow type to
 * sample location to an observable float. It also holds the reference standard, two apply flags, a
 * result-file procedure id and a temperature range. Assigning any of the three maps through its
 * property moves the PropertyChanged subscriptions from the old leaves to the new ones, so editing
 * any leaf is reported as a change of the whole map property. FastWrite and FastRead place a fixed
 * field order between the serialization helpers' header and trailer. Dispose clears the three maps
 * through the same setters, which detaches every leaf handler.
 */
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;
using CalroVex.PrismUtility;

namespace CalroVex.Mercury.General.CalibrationSummary
{
   public class MultiTempCalKCellAnalysis : NotificationObject, IMultiTempCalKCellAnalysis, IVeryFastSerializable, IDisposable
   {
      #region Constructor

      public MultiTempCalKCellAnalysis()
      {
      }
      #endregion
      #region override for changes for members
      /// <summary>
      /// Only leaves present at assignment are subscribed, so entries added to the same dictionary
      /// later raise no notification until the map is assigned again. Assigning null leaves nothing
      /// subscribed, but FirstTempMeasured and FastWriteContent enumerate this map and so need a
      /// non-null value.
      /// </summary>
      public Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> TempMeasured
      {
         get { return _tempMeasured; }
         set
         {
            // Detaching from the old leaves first keeps a replaced map from still forwarding its
            // edits into this object after it has been swapped out.
            if (_tempMeasured != null)
            {
               foreach (MercuryHeatFlowType heatFlow in _tempMeasured.Keys)
               {
                  foreach (SampleLocationEnum loc in _tempMeasured[heatFlow].Keys)
                  {
                     _tempMeasured[heatFlow][loc].PropertyChanged -= TempMeasured_PropertyChanged;
                  }
               }
            }
            _tempMeasured = value;
            if (_tempMeasured != null)
            {
               foreach (MercuryHeatFlowType heatFlow in _tempMeasured.Keys)
               {
                  foreach (SampleLocationEnum loc in _tempMeasured[heatFlow].Keys)
                  {
                     _tempMeasured[heatFlow][loc].PropertyChanged += TempMeasured_PropertyChanged;
                  }
               }
            }
            // FirstTempMeasured is derived from this map, so its change is raised together with
            // it.
            RaisePropertyChanged("TempMeasured");
            RaisePropertyChanged("FirstTempMeasured");
         }
      }

      /// <summary>
      /// Any leaf edit, whatever property name it carries in e, is reported only as a change of
      /// TempMeasured and the derived FirstTempMeasured.
      /// </summary>
      void TempMeasured_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         RaisePropertyChanged("TempMeasured");
         RaisePropertyChanged("FirstTempMeasured");
      }

      /// <summary>
      /// Same rewiring pattern as TempMeasured, but with its own handler, so leaf edits here raise
      /// only KCellMeasured and never FirstTempMeasured.
      /// </summary>
      public Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> KCellMeasured
      {
         get { return _kCellMeasured; }
         set
         {
            if (_kCellMeasured != null)
            {
               foreach (MercuryHeatFlowType heatFlow in _kCellMeasured.Keys)
               {
                  foreach (SampleLocationEnum loc in _kCellMeasured[heatFlow].Keys)
                  {
                     _kCellMeasured[heatFlow][loc].PropertyChanged -= KCellMeasured_PropertyChanged;
                  }

               }
            }
            _kCellMeasured = value;
            if (_kCellMeasured != null)
            {
               foreach (MercuryHeatFlowType heatFlow in _kCellMeasured.Keys)
               {
                  foreach (SampleLocationEnum loc in _kCellMeasured[heatFlow].Keys)
                  {
                     _kCellMeasured[heatFlow][loc].PropertyChanged += KCellMeasured_PropertyChanged;
                  }
               }
            }
            RaisePropertyChanged("KCellMeasured");
         }
      }
      #region OnsetSlope
      /// <summary>
      /// Same pattern again; after reading a version 1 stream this map is assigned empty, because
      /// that format has no slope block.
      /// </summary>
      public Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> OnsetSlope
      {
         get { return _onsetSlope; }
         set
         {
            if (_onsetSlope != null)
            {
               foreach (MercuryHeatFlowType heatFlow in _onsetSlope.Keys)
               {
                  foreach (SampleLocationEnum loc in _onsetSlope[heatFlow].Keys)
                  {
                     _onsetSlope[heatFlow][loc].PropertyChanged -= OnsetSlope_PropertyChanged;
                  }

               }
            }
            _onsetSlope = value;
            if (_onsetSlope != null)
            {
               foreach (MercuryHeatFlowType heatFlow in _onsetSlope.Keys)
               {
                  foreach (SampleLocationEnum loc in _onsetSlope[heatFlow].Keys)
                  {
                     _onsetSlope[heatFlow][loc].PropertyChanged += OnsetSlope_PropertyChanged;
                  }
               }
            }
            RaisePropertyChanged("OnsetSlope");
         }
      }

      void OnsetSlope_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         RaisePropertyChanged("OnsetSlope");
      }
      #endregion OnsetSlope

      void KCellMeasured_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         RaisePropertyChanged("KCellMeasured");
      }

      /// <summary>
      /// The loop returns on its first pass, so this yields the location map of whichever heat-flow
      /// key the dictionary enumerates first, or null when TempMeasured has no entries;
      /// TempMeasured itself must be non-null.
      /// </summary>
      public Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper> FirstTempMeasured
      {
         get
         {
            foreach (MercuryHeatFlowType heatFlow in TempMeasured.Keys)
            {
               return TempMeasured[heatFlow];
            }
            return null;
         }
      }
      /// <summary>
      /// Replaces the reference as given and leaves the three maps untouched.
      /// </summary>
      public MercuryTemperatureKCellStandard Standard
      {
         get { return _standard; }
         set
         {
            _standard = value;
            RaisePropertyChanged("Standard");
         }

      }
      #endregion
      #region implementation of IMultiTempCal
      public bool ApplyTempOffset
      {
         get
         {
            return _applyTempOffset;
         }
         set
         {
            _applyTempOffset = value;
            RaisePropertyChanged("ApplyTempOffset");
         }
      }
      public bool ApplyKCell
      {
         get
         {
            return _applyKCell;
         }
         set
         {
            _applyKCell = value;
            RaisePropertyChanged("ApplyKCell");
         }
      }
      public Guid ResultFileProcedureGuid
      {
         get { return _resultFileProcedureGuid; }
         set
         {
            _resultFileProcedureGuid = value;
            RaisePropertyChanged("ResultFileProcedureGuid");
         }
      }
      /// <summary>
      /// Neither this nor UpperTempRange is part of the serialized content, so a FastRead keeps
      /// whatever values are already set.
      /// </summary>
      public float LowerTempRange
      {
         get { return _lowerTempRange; }
         set
         {
            _lowerTempRange = value;
            RaisePropertyChanged("LowerTempRange");
         }
      }
      public float UpperTempRange
      {
         get { return _upperTempRange; }
         set
         {
            _upperTempRange = value;
            RaisePropertyChanged("UpperTempRange");
         }
      }
      #endregion

      #region private data
      /// <summary>
      /// The maps start empty rather than null, so a fresh instance can be serialized and queried
      /// before any map is assigned.
      /// </summary>
      Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> _tempMeasured = new Dictionary<MercuryHeatFlowType,Dictionary<SampleLocationEnum,FloatPropertyChangeWrapper>>();
      Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> _kCellMeasured = new Dictionary<MercuryHeatFlowType,Dictionary<SampleLocationEnum,FloatPropertyChangeWrapper>>();
      Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> _onsetSlope = new Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>>();

      /// <summary>
      /// Serialized in the middle of the content through WriteToBinary and ReadFromBinary, each
      /// called with argument 1.
      /// </summary>
      MercuryTemperatureKCellStandard _standard = new MercuryTemperatureKCellStandard();
      bool _applyTempOffset;
      bool _applyKCell;
      Guid _resultFileProcedureGuid;
      float _lowerTempRange;
      float _upperTempRange;
      #endregion
      #region IVeryFastSerializable members

      /// <summary>
      /// Identifies this type in the stream header; both helpers get it, so FastRead can match what
      /// FastWrite produced.
      /// </summary>
      private short ObjectTypeId
      {
         get
         {
            return 13578;
         }
      }

      /// <summary>
      /// Format number stamped on every write; version 2 adds the trailing OnsetSlope block, which
      /// the read takes only when the stored version is at least 2.
      /// </summary>
      private byte Version
      {
         get
         {
            return 2;
         }
      }

      /// <summary>
      /// The content must be written between PreWrite and PostWrite, which frame it with the type
      /// id and version.
      /// </summary>
      public void FastWrite(BinaryWriter writer, object o)
      {
         FastSerializationWriteHelper2 h = new FastSerializationWriteHelper2(ObjectTypeId, Version, writer);
         h.PreWrite();
         FastWriteContent(writer, o);
         h.PostWrite();
      }

      /// <summary>
      /// PreRead reports the version and size stored in the header. The content is read only when
      /// PreRead succeeds, and the stored version, not the current one, decides which optional
      /// blocks exist. On failure nothing is assigned and false is returned.
      /// </summary>
      public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
      {
         FastSerializationReadHelper2 h = new FastSerializationReadHelper2(ObjectTypeId, Version, reader, log, this);
         byte version;
         int size;

         bool readSuccessful = h.PreRead(out version, out size);

         if (readSuccessful)
         {
            FastReadContent(reader, log, version, o);
            h.PostRead();
         }

         return readSuccessful;
      }

      /// <summary>
      /// Order is TempMeasured, Standard, KCellMeasured, the two flags, the procedure Guid, then
      /// OnsetSlope, and FastReadContent must read the same order. Each map is written as its
      /// heat-flow count, then per heat flow an int code and a location count, then per location an
      /// int code and a 4-byte float. Example: one heat flow with two locations takes 4 + 4 + 4 + 2
      /// × (4 + 4) = 28 bytes.
      /// </summary>
      private void FastWriteContent(BinaryWriter writer, object o)
      {
         writer.Write(TempMeasured.Count);
         foreach (MercuryHeatFlowType heatFlow in TempMeasured.Keys)
         {
            writer.Write((int)heatFlow);
            writer.Write(TempMeasured[heatFlow].Keys.Count);
            foreach (SampleLocationEnum loc in TempMeasured[heatFlow].Keys)
            {
               writer.Write((int)loc);
               writer.Write(TempMeasured[heatFlow][loc].Float);
            }
         }
         Standard.WriteToBinary(writer, 1);
         writer.Write(KCellMeasured.Count);
         foreach (MercuryHeatFlowType heatFlow in KCellMeasured.Keys)
         {
            writer.Write((int)heatFlow);
            writer.Write(KCellMeasured[heatFlow].Keys.Count);
            foreach (SampleLocationEnum loc in KCellMeasured[heatFlow].Keys)
            {
               writer.Write((int)loc);
               writer.Write(KCellMeasured[heatFlow][loc].Float);
            }
         }
         // BinaryWriter stores each bool as a single byte, matching ReadBoolean on the read side.
         writer.Write(ApplyTempOffset);
         writer.Write(ApplyKCell);
         // ToByteArray always yields 16 bytes, which is what the read takes back with
         // ReadBytes(16).
         writer.Write(ResultFileProcedureGuid.ToByteArray());
         writer.Write(OnsetSlope.Count);
         foreach (MercuryHeatFlowType heatFlow in OnsetSlope.Keys)
         {
            writer.Write((int)heatFlow);
            writer.Write(OnsetSlope[heatFlow].Keys.Count);
            foreach (SampleLocationEnum loc in OnsetSlope[heatFlow].Keys)
            {
               writer.Write((int)loc);
               writer.Write(OnsetSlope[heatFlow][loc].Float);
            }
         }
      }

      private void FastReadContent(BinaryReader reader, IFastSerializationLog log, byte thisVersion, object o)
      {
         int countTemp = reader.ReadInt32();
         // Each map is built first and then assigned once through its setter, which unsubscribes
         // the old leaves and subscribes every leaf read.
         var tempMeasured = new Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>>();
         for (int i = 0; i < countTemp; i++)
         {
            MercuryHeatFlowType heatFlow = (MercuryHeatFlowType)reader.ReadInt32();
            // A heat-flow code repeated in the stream makes Add throw ArgumentException, and so
            // does a location repeated within one heat flow; the OnsetSlope block instead skips
            // duplicates.
            tempMeasured.Add(heatFlow, new Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>());
            int countTempMeasured = reader.ReadInt32();

            for (int j = 0; j < countTempMeasured; j++)
            {
               SampleLocationEnum loc = (SampleLocationEnum)reader.ReadInt32();
               {
                  tempMeasured[heatFlow].Add(loc, new FloatPropertyChangeWrapper() { Float = reader.ReadSingle() });
               }
            }
         }
         TempMeasured = tempMeasured;
         // A fresh standard is assigned before its content is read, so the Standard notification
         // fires while it still holds default values.
         Standard = new MercuryTemperatureKCellStandard();
         Standard.ReadFromBinary(reader, 1);
         int countKCell = reader.ReadInt32();
         var kCellMeasured = new Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>>();
         for (int i = 0; i < countKCell; i++)
         {
            MercuryHeatFlowType heatFlow = (MercuryHeatFlowType)reader.ReadInt32();
            kCellMeasured.Add(heatFlow, new Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>());

            int countKCellMeasured = reader.ReadInt32();

            for (int j = 0; j < countKCellMeasured; j++)
            {
               SampleLocationEnum loc = (SampleLocationEnum)reader.ReadInt32();
               {
                  kCellMeasured[heatFlow].Add(loc, new FloatPropertyChangeWrapper() { Float = reader.ReadSingle() });
               }
            }
         }
         KCellMeasured = kCellMeasured;
         ApplyTempOffset = reader.ReadBoolean();
         ApplyKCell = reader.ReadBoolean();
         // The Guid is rebuilt from the same 16-byte layout that ToByteArray produced.
         ResultFileProcedureGuid = new Guid(reader.ReadBytes(16));
         var onsetSlope = new Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>>();
         // Version 1 streams end after the Guid, and OnsetSlope is then assigned an empty map, so
         // any slopes held before the read are dropped.
         if (2 <= thisVersion)
         {
            int onsetSlopeCount = reader.ReadInt32();
            for (int i = 0; i < onsetSlopeCount; i++)
            {
               MercuryHeatFlowType heatFlow = (MercuryHeatFlowType)reader.ReadInt32();
               int slopePerLocCount = reader.ReadInt32();
               Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper> perLocSlopes = new Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>();
               for (int j = 0; j < slopePerLocCount; j++)
               {
                  SampleLocationEnum loc = (SampleLocationEnum)reader.ReadInt32();
                  // The float is read before the duplicate check, so a skipped entry still
                  // consumes its bytes and later fields stay aligned; the first value for a
                  // location wins.
                  float locSlope= reader.ReadSingle();
                  if (!perLocSlopes.ContainsKey(loc))
                  {
                     perLocSlopes.Add(loc, new FloatPropertyChangeWrapper() {Float = locSlope });
                  }
               }
               // For a repeated heat-flow code the first location map is kept, and the later one,
               // already read in full, is discarded.
               if (!onsetSlope.ContainsKey(heatFlow))
               {
                  onsetSlope.Add(heatFlow, perLocSlopes);
               }
            }
         }
         OnsetSlope = onsetSlope;
      }
      #endregion IVeryFastSerializable members

      #region Dispose
      /// <summary>
      /// Assigning null through each setter detaches every leaf handler. New maps must then be
      /// assigned before FirstTempMeasured or FastWrite is used again.
      /// </summary>
      public void Dispose()
      {
         KCellMeasured = null;
         TempMeasured = null;
         OnsetSlope = null;
      }
      #endregion
   }
}
