/*
 * Holds a map from pressure setting to a measured Curie value and its zone id, plus the reference
 * standard, an apply flag, a result-file procedure id, a sample size and a temperature range.
 * Assigning the map moves PropertyChanged subscriptions from the old measurement wrappers to the
 * new ones. Assigning a standard rebuilds the map with one empty entry per pressure in the
 * standard's UserPressures. FastRead assigns the map through its setter but sets the standard
 * field directly, so the map just read is kept.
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
   /// <summary>
   /// The constructor creates the measurement wrapper so the analysis can subscribe to it straight
   /// away; AssociatedZoneId starts as Guid.Empty.
   /// </summary>
   public class CurieTransitionInfo
   {
      public CurieTransitionInfo()
      {
        CurieMeasurement = new FloatPropertyChangeWrapper();
      }
      public FloatPropertyChangeWrapper CurieMeasurement { get; set; }
      public Guid AssociatedZoneId { get; set; }
   }
   
   public class TempCalRuboAnalysis : NotificationObject, ITempCalRuboAnalysis, IVeryFastSerializable
   {
      #region Constructor

      public TempCalRuboAnalysis()
      {
      }

      #endregion

      #region override for changes for members
      /// <summary>
      /// Keys are float pressures compared by exact value, so a lookup must use the identical float
      /// to find its entry.
      /// </summary>
      Dictionary<float, CurieTransitionInfo> _curieMeasured = new Dictionary<float, CurieTransitionInfo>();
      /// <summary>
      /// Only the CurieMeasurement wrappers present at assignment are subscribed. Replacing an
      /// entry's CurieMeasurement later, or adding entries to the same dictionary, is not observed
      /// until the map is assigned again.
      /// </summary>
      public Dictionary<float, CurieTransitionInfo> PressureSettingToMeasuredCurie
      {
         get { return _curieMeasured; }
         set
         {
            if (_curieMeasured != null)
            {
               foreach (float inPres in _curieMeasured.Keys)
               {
                  _curieMeasured[inPres].CurieMeasurement.PropertyChanged -= TempCalRuboAnalysis_PropertyChanged;
               }
            }
            _curieMeasured = value;
            if (_curieMeasured != null)
            {
               foreach (float inPres in _curieMeasured.Keys)
               {
                  _curieMeasured[inPres].CurieMeasurement.PropertyChanged += TempCalRuboAnalysis_PropertyChanged;
               }
            }
            RaisePropertyChanged("PressureSettingToMeasuredCurie");
         }
      }

      /// <summary>
      /// Forwards any measurement edit as a change of the whole map property.
      /// </summary>
      void TempCalRuboAnalysis_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         RaisePropertyChanged("PressureSettingToMeasuredCurie");
      }
      MercuryRuboTemperatureStandard _standard = new MercuryRuboTemperatureStandard();
      /// <summary>
      /// Rebuilding discards all earlier measurements and zone ids, and a pressure listed twice in
      /// UserPressures makes Add throw ArgumentException. A null standard is stored and the map is
      /// left as it was. Example: pressures 1 and 2 yield two entries, each with a fresh wrapper
      /// and Guid.Empty.
      /// </summary>
      public MercuryRuboTemperatureStandard Standard
      {
         get { return _standard; }
         set
         {
            _standard = value;
            if(_standard != null)
            {
               Dictionary<float, CurieTransitionInfo> pressureToCurie = new Dictionary<float, CurieTransitionInfo>();
               foreach(float p in _standard.UserPressures)
               {

                  pressureToCurie.Add(p, new CurieTransitionInfo());
               }
               PressureSettingToMeasuredCurie = pressureToCurie;

            }
            RaisePropertyChanged("Standard");
         }
      }
      #endregion

      #region implementation of ITempCalRuboAnalysis
      public bool ApplyCurieOffset
      {
         get
         {
            return _applyCurieOffset;
         }
         set
         {
            _applyCurieOffset = value;
            RaisePropertyChanged("ApplyCurieOffset");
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
      public float SampleSize
      {
         get
         {
            return _sampleSize;
         }
         set
         {
            _sampleSize = value;
            RaisePropertyChanged("SampleSize");
         }
      }
      /// <summary>
      /// Neither this nor UpperTempRange is serialized, so a FastRead keeps their current values.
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

      bool _applyCurieOffset;
      Guid _resultFileProcedureGuid;
      float _sampleSize;
      float _lowerTempRange;
      float _upperTempRange;
      #endregion
      #region IVeryFastSerializable members

      /// <summary>
      /// Identifies this type in the stream header for both helpers.
      /// </summary>
      private short ObjectTypeId
      {
         get
         {
            return 13589;
         }
      }

      /// <summary>
      /// Version 2 adds a 16-byte zone Guid after each measurement; version 1 streams lack it.
      /// </summary>
      private byte Version
      {
         get
         {
            return 2;
         }
      }

      public void FastWrite(BinaryWriter writer, object o)
      {
         FastSerializationWriteHelper2 h = new FastSerializationWriteHelper2(ObjectTypeId, Version, writer);
         h.PreWrite();
         FastWriteContent(writer, o);
         h.PostWrite();
      }

      /// <summary>
      /// The content is read only when PreRead succeeds, and the stored version is passed on so
      /// older entry layouts can be handled.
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
      /// The entry count is followed by a 4-byte pressure, a 4-byte measurement and a 16-byte zone
      /// Guid per entry, 24 bytes each. Standard, the flag, the procedure Guid and SampleSize
      /// follow in that order.
      /// </summary>
      private void FastWriteContent(BinaryWriter writer, object o)
      {
         writer.Write(PressureSettingToMeasuredCurie.Count); 
         foreach (KeyValuePair<float, CurieTransitionInfo> kvp in PressureSettingToMeasuredCurie)
         {
            writer.Write(kvp.Key);
            writer.Write(kvp.Value.CurieMeasurement.Float);
            writer.Write(kvp.Value.AssociatedZoneId.ToByteArray());
         }
         Standard.WriteToBinary(writer, 1);
         writer.Write(ApplyCurieOffset);
         writer.Write(ResultFileProcedureGuid.ToByteArray());
         writer.Write(SampleSize);
      }

      private void FastReadContent(BinaryReader reader, IFastSerializationLog log, byte thisVersion, object o)
      {
         int countTemp = reader.ReadInt32();
         Dictionary<float, CurieTransitionInfo> pressureToCurie = new Dictionary<float, CurieTransitionInfo>();
         for(int i = 0; i < countTemp; i++)
         {
            float inPres = reader.ReadSingle();
            float measCurie = reader.ReadSingle();
            Guid id;
            // Version 1 entries carry no zone Guid, so they get Guid.Empty.
            if (1 < thisVersion)
               id = new Guid(reader.ReadBytes(16));
            else
               id = Guid.Empty;
            // A pressure repeated in the stream makes Add throw ArgumentException.
            pressureToCurie.Add(inPres, new CurieTransitionInfo() { CurieMeasurement=new FloatPropertyChangeWrapper() { Float = measCurie }, AssociatedZoneId = id });
         }
         PressureSettingToMeasuredCurie = pressureToCurie;
         // Set on the field, not the property, because the setter would rebuild the map and wipe
         // the measurements just read; no Standard notification is raised.
         _standard = new MercuryRuboTemperatureStandard();
         _standard.ReadFromBinary(reader, 1);
         ApplyCurieOffset = reader.ReadBoolean();
         ResultFileProcedureGuid = new Guid(reader.ReadBytes(16));
         // SampleSize is the last field written, so the read ends here, aligned with the helper's
         // trailer.
         SampleSize = reader.ReadSingle();
         
      }
      #endregion IVeryFastSerializable members
   }
}
