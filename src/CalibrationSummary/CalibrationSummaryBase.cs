/*
 * Holds the shared data of a calibration summary: temperature range, pan type, heating rate,
 * source tests, dependencies, instrument serial and date. Every property setter raises
 * PropertyChanged. A summary is built from an analysis results file, which reads scalars and
 * reloads the tests embedded in its metadata; from an instrument calibration response; or empty,
 * as Clone does. FastWrite and FastRead stream the fields inside a header carrying the type id and
 * version, and the read order must mirror the write order exactly. CopyFrom deep-copies the tests
 * and dependencies under a lock, and Dispose disposes the source tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryDeviceSupport;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.ThermalResources.Properties;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommonUI;

namespace CalroVex.Mercury.General.CalibrationSummary
{
  public class CalibrationSummaryBase : ICalibrationSummaryBase, INotifyPropertyChanged, IVeryFastSerializable, ICloneable, IDeepCopyableFrom, IDisposable
  {
    private string _name = "";
    private string _description = "";
    private float _lowerTemp = 0;
    private float _upperTemp = 0;
    private MercuryPanTypesEnum _panType;
    private List<ITest> _sourceFiles = new List<ITest>();
    private float _heatingRate = 0;
    private float _flowRate;
    private string _instrumentSerial = "";
    private Dictionary<CalibrationTypes, Guid> _dependencies = new Dictionary<CalibrationTypes, Guid>();
    private DateTime _date;
    private bool _isApplied = false;
    private IMercuryCalibration _instrumentResponse;
    private bool _createdFromInstrument = false;
    protected IMercuryInstrument _instrumentService;
    protected ITestService _testService;
    protected object Key = new object();
    private MercurySourceTwoGasType _gasType;

    public CalibrationSummaryBase(IMercuryInstrument instrumentService, ITestService testService,
      ResultsFile analysisFile)
    {
      _instrumentService = instrumentService;
      _testService = testService;
      // Load the common summary data that everyone has to have.
      var main = analysisFile.ScalarPool.MainBucket;
      // With no heating-rate scalar the rate is 0; a stored 0.5 becomes 30 here. The tests
      // reloaded below can overwrite this value.
      HeatingRate = (float)(60.0 * (main.Contains(ScalarIds.HeatingRate)
        ? main[ScalarIds.HeatingRate].GetNumericValue()
        : 0)); //- we store the Heating Rate in deg/sec, while HeatingRate property is deg/min
      Name = analysisFile.Name;
      LowerTemp = main[ThermalScalarIds.LowerTempLimit].GetFloat();
      UpperTemp = main[ThermalScalarIds.UpperTempLimit].GetFloat();
      InstrumentSerial = main[ThermalScalarIds.TransducerSerialNumber].GetString();
      // update the Pan Type
      PanType = Enum.TryParse(main.FromScalarStr(ThermalScalarIds.PanTypeId), out MercuryPanTypesEnum panType)
        ? panType
        : MercuryPanTypesEnum.None;

      // Reload the input file tests
      var testsToUse = new List<ITest>();
      // A missing "InputFilesTestsStream" key makes the dictionary indexer throw, while a value
      // that is not a byte array yields null and skips the test reload.
      var objAsByteArray = ((Dictionary<string, object>)((IHasMetadata)analysisFile).MetadataEx)
        ["InputFilesTestsStream"] as byte[];
      if (objAsByteArray != null)
      {
        // The bytes are copied into a fresh stream and rewound to position 0, so the test service
        // reads from the start of the data.
        using (var stream = new MemoryStream())
        {
          stream.Write(objAsByteArray, 0, objAsByteArray.Length);
          stream.Position = 0;
          // Any parse failure is swallowed and leaves testsToUse as the empty list. A null return
          // from the service is handled by the null check below.
          try
          {
            testsToUse = testService.GetTestsFromStream(stream, instrumentService);
          }
          catch (Exception)
          {
            // ignored
          }
        }
      }

      SourceFiles = testsToUse;
      if (testsToUse != null && testsToUse.Count > 0)
      {
        // float.MinValue is a sentinel meaning no ramp rate has been seen yet.
        float prevHeatingRate = float.MinValue;
        foreach (ITest test in testsToUse)
        {
          // Only the first Ramp segment of each test counts. Tests with no ramp, or whose ramp is
          // not a MercuryRampSegment, are skipped and leave HeatingRate unchanged.
          if (test.Procedure.Segments.FirstOrDefault(x => x.Type == SegmentType.Ramp) is RampSegment ramp)
          {
            if (ramp.InstrumentItemSegment is MercuryRampSegment rampSeg)
            {
              HeatingRate = rampSeg.DegreesPerMinute;

              // if a later heating rate differs from the first one, the heating rate is not the same
              if (prevHeatingRate == float.MinValue)
              {
                prevHeatingRate = HeatingRate;
              }
              // With rates 10, 10, 20 the third test differs from the first 10, so HeatingRate
              // becomes NaN and the loop stops. If no test has a usable ramp, the scalar-derived
              // rate stays.
              if (prevHeatingRate != HeatingRate)
              {
                HeatingRate = float.NaN;
                break;
              }
            }
          }
        }
      }

      Date = DateTime.Now;
      // The temperatures and heating rate are formatted with three decimals; a NaN rate is
      // formatted as the culture's NaN symbol.
      Description = string.Format(Resources.TZeroCal_descTemplate, LowerTemp.ToString("N3"), UpperTemp.ToString("N3"),
        HeatingRate.ToString("N3"));
    }

    public CalibrationSummaryBase(IMercuryInstrument instrumentService, ITestService testService)
    {
      _instrumentService = instrumentService;
      _testService = testService;
    }

    /// <summary>
    /// Builds a summary from a calibration the instrument reports. The instrument and test services
    /// are not stored, and Date keeps its default value.
    /// </summary>
    public CalibrationSummaryBase(IMercuryInstrument instrument, IMercuryCalibration response)
    {
      CreatedFromInstrument = true;

      InstrumentSerial = instrument.SerialNumber;
      InstrumentResponse = response;

      // For these three calibration types Dependencies is replaced by a new empty dictionary;
      // other types keep the empty dictionary from the field initializer.
      switch (response.CalibrationType)
      {
        case CalibrationTypes.UseExistingAutoZero:
        case CalibrationTypes.UseExistingUserZero:
        case CalibrationTypes.Vettori:
          Dependencies = new Dictionary<CalibrationTypes, Guid>();
          break;
      }
    }

    /// <summary>
    /// Same as the instrument overload, but it takes the serial as a string and also sets Date from
    /// the response's TimeApplied.
    /// </summary>
    public CalibrationSummaryBase(string serialNumber, IMercuryCalibration response)
    {
      CreatedFromInstrument = true;

      InstrumentSerial = serialNumber;
      InstrumentResponse = response;
      Date = InstrumentResponse.TimeApplied;

      switch (response.CalibrationType)
      {
        case CalibrationTypes.UseExistingAutoZero:
        case CalibrationTypes.UseExistingUserZero:
        case CalibrationTypes.Vettori:
          Dependencies = new Dictionary<CalibrationTypes, Guid>();
          break;
      }

    }

    /// <summary>
    /// Used by Clone before CopyFrom. Every field keeps its initializer and both services stay
    /// null.
    /// </summary>
    public CalibrationSummaryBase()
    {
    }

    public string Name
    {
      get => _name;
      set
      {
        _name = value;
        RaisePropertyChanged();
      }
    }

    public string Description
    {
      get => _description;
      set
      {
        _description = value;
        RaisePropertyChanged();
      }
    }

    public float LowerTemp
    {
      get => _lowerTemp;
      set
      {
        _lowerTemp = value;
        RaisePropertyChanged();
      }
    }

    public float UpperTemp
    {
      get => _upperTemp;
      set
      {
        _upperTemp = value;
        RaisePropertyChanged();
      }
    }

    public MercuryPanTypesEnum PanType
    {
      get => _panType;
      set
      {
        _panType = value;
        RaisePropertyChanged();
      }
    }

    public List<ITest> SourceFiles
    {
      get => _sourceFiles;
      set
      {
        _sourceFiles = value;
        RaisePropertyChanged();
      }
    }

    public float HeatingRate
    {
      get => _heatingRate;
      set
      {
        _heatingRate = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// Only code inside this class hierarchy can set FlowRate. It is not serialized or copied by
    /// the code here.
    /// </summary>
    public float FlowRate
    {
      get => _flowRate;
      protected set
      {
        _flowRate = value;
        RaisePropertyChanged();
      }
    }

    public string InstrumentSerial
    {
      get => _instrumentSerial;
      set
      {
        _instrumentSerial = value;
        RaisePropertyChanged();
      }
    }

    public Dictionary<CalibrationTypes, Guid> Dependencies
    {
      get => _dependencies;
      set
      {
        _dependencies = value;
        RaisePropertyChanged();
      }
    }

    public DateTime Date
    {
      get => _date;
      set
      {
        _date = value;
        RaisePropertyChanged();
      }
    }

    public bool IsApplied
    {
      get => _isApplied;
      set
      {
        _isApplied = value;
        RaisePropertyChanged();
      }
    }

    public IMercuryCalibration InstrumentResponse
    {
      get => _instrumentResponse;
      set
      {
        _instrumentResponse = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// Throws unless a derived class overrides it.
    /// </summary>
    public virtual string LocalizedType => throw new NotSupportedException();

    /// <summary>
    /// Set to true only by the two response-based constructors, and restored from the stream by
    /// FastRead for version 2 and later.
    /// </summary>
    public bool CreatedFromInstrument
    {
      get => _createdFromInstrument;
      private set
      {
        _createdFromInstrument = value;
        RaisePropertyChanged();
      }
    }

    public MercurySourceTwoGasType GasType
    {
      get => _gasType;
      set
      {
        _gasType = value;
        RaisePropertyChanged();
      }
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter reports itself without
    /// passing a string.
    /// </summary>
    protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region ICachedDeviceSerializable

    /// <summary>
    /// Both values go into the serialization header. Version 2 added the trailing
    /// CreatedFromInstrument flag.
    /// </summary>
    private short ObjectTypeId => 13574;
    private byte Version => 2;

    /// <summary>
    /// PreWrite and PostWrite bracket the content so the header can frame the payload written
    /// between them.
    /// </summary>
    public virtual void FastWrite(BinaryWriter writer, object o)
    {
      var header = new FastSerializationWriteHelper2(ObjectTypeId, Version, writer);

      header.PreWrite();
      FastWriteContent(writer, o);
      header.PostWrite();
    }

    /// <summary>
    /// Field order here defines the format: name, description, gas type, temperatures, pan type,
    /// tests, heating rate, serial, date, dependencies, then the flag. FastReadContent must read in
    /// the same order.
    /// </summary>
    private void FastWriteContent(BinaryWriter writer, object o)
    {
      writer.Write(Name);
      writer.Write(Description);
      writer.Write((int)GasType);
      writer.Write(LowerTemp);
      writer.Write(UpperTemp);
      writer.Write((int)PanType);

      /* Applied Calibrations Tests */
      writer.Write(SourceFiles.Count);
      foreach (var test in SourceFiles)
      {
        // This replaces the list on the caller's own test objects, so after writing, each source
        // test has an empty applied-calibration list.
        test.AppliedCalibrations = new List<ICalibrationSummaryBase>(); //if we dont do that it goes to an endless loop
        IInstrumentItem testItem;
        // If conversion fails, a default EnergyCalibration procedure is written in its place. The
        // stream then still holds as many items as the count already written.
        try { testItem = test.ToInstrument(); }
        catch (Exception ex)
        {
          _testService.NotificationService.LogDebugMessage($"Test failed toInstrument inside {InstrumentResponse?.CalibrationType}");
          _testService.NotificationService.LogDebugMessage($"Exception Details: {ex}");
          _testService.NotificationService.LogDebugMessage($"Using default procedure");
          testItem = _instrumentService.GetProcedureOfType(MercuryProcedureType.EnergyCalibration);
        }
        MercuryInstrumentItemBinaryWriter.WriteToBinary(testItem, writer);
        test.FastWrite(writer, null);
      }
      writer.Write(HeatingRate);
      writer.Write(InstrumentSerial);
      // ToBinary keeps the DateTime kind, and FromBinary on read restores it.
      writer.Write(Date.ToBinary());
      // A null and an empty dictionary both serialize as count 0. Each entry is then an int key
      // followed by the 16 bytes of the Guid.
      if ((Dependencies == null) || (Dependencies.Count == 0))
      {
        writer.Write(0);
      }
      else
      {
        writer.Write(Dependencies.Count);
        foreach (var pair in Dependencies)
        {
          writer.Write((int)pair.Key);
          writer.Write(pair.Value.ToByteArray());
        }
      }
      // Version is fixed at 2 in this class, so the flag is always written.
      if (Version > 1)
      {
        writer.Write(CreatedFromInstrument);
      }
    }

    /// <summary>
    /// PreRead validates the header and reports the stored version. Content is read only when it
    /// succeeds, and the result is returned to the caller.
    /// </summary>
    public virtual bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
    {
      var header = new FastSerializationReadHelper2(ObjectTypeId, Version, reader, log, this);
      var ok = header.PreRead(out var thisVersion, out var thisPayloadSize);

      if (ok)
      {
        FastReadContent(reader, log, thisVersion, o);
        header.PostRead();
      }

      return ok;
    }

    /// <summary>
    /// Values go straight into the fields, so no PropertyChanged is raised except for
    /// CreatedFromInstrument. This path needs _instrumentService and _testService to be set.
    /// </summary>
    private void FastReadContent(BinaryReader reader, IFastSerializationLog log, byte thisVersion, object o)
    {
      try
      {
        _name = reader.ReadString();
        _description = reader.ReadString();
        _gasType = (MercurySourceTwoGasType)reader.ReadInt32();
        _lowerTemp = reader.ReadSingle();
        _upperTemp = reader.ReadSingle();
        _panType = (MercuryPanTypesEnum)reader.ReadInt32();

        int count = reader.ReadInt32();
        _sourceFiles = new List<ITest>();
        for (int i = 0; i < count; ++i)
        {
          // Each stored test is rebuilt by filling a blank Unknown-type procedure from the stream,
          // creating a new test from it, and then reading that test's own fast-serialized data.
          var item = _instrumentService.GetProcedureOfType(MercuryProcedureType.Unknown);
          MercuryInstrumentItemBinaryReader.ReadFromBinary(item, reader);
          var test = _testService.CreateNew(null);
          test.FromInstrument(item, _instrumentService);
          test.FastRead(reader, null, null);
          _sourceFiles.Add(test);
        }
        _heatingRate = reader.ReadSingle();
        _instrumentSerial = reader.ReadString();
        _date = DateTime.FromBinary(reader.ReadInt64());

        count = reader.ReadInt32();
        _dependencies.Clear();
        for (int i = 0; i < count; ++i)
        {
          // The 16 bytes match the layout that Guid.ToByteArray wrote.
          _dependencies.Add((CalibrationTypes)reader.ReadInt32(), new Guid(reader.ReadBytes(16)));
        }
        // Version 1 streams end before the flag, so CreatedFromInstrument keeps its current value.
        if (thisVersion > 1)
        {
          CreatedFromInstrument = reader.ReadBoolean();
        }
      }
      catch (Exception e)
      {
        // After a failure, the fields read so far keep their new values and the rest keep their
        // old ones. FastRead still returns the header's result.
        _testService.NotificationService.LogDebugMessage(
     $"Failed to deserialize common cal summary of description: {_description} Exception: {e}",
     logInReleaseMode: false);
      }

    }

    #endregion

    #region ICloneable

    /// <summary>
    /// This returns a plain CalibrationSummaryBase, even when called on a derived instance, unless
    /// the method is overridden.
    /// </summary>
    public virtual object Clone()
    {
      lock (Key)
      {
        CalibrationSummaryBase obj = new CalibrationSummaryBase();
        obj.CopyFrom(this);
        return obj;
      }
    }
    #endregion

    #region IDeepCopyableFrom

    /// <summary>
    /// The lock taken is the target's Key, not the source's. Tests are cloned one by one and
    /// dependencies are copied into a new dictionary, so the copy shares neither collection.
    /// IsApplied, CreatedFromInstrument and FlowRate are not copied.
    /// </summary>
    public virtual void CopyFrom(object o)
    {
      lock (Key)
      {
        CheckParameter.ForNull(o);
        CalibrationSummaryBase obj = o as CalibrationSummaryBase;
        CheckParameter.ForAsFailure(obj);
        Name = obj.Name;
        Description = obj.Description;
        LowerTemp = obj.LowerTemp;
        UpperTemp = obj.UpperTemp;
        PanType = obj.PanType;
        HeatingRate = obj.HeatingRate;
        SourceFiles = new List<ITest>();
        foreach (var f in obj.SourceFiles)
        {
          SourceFiles.Add((ITest)f.Clone());
        }
        GasType = obj.GasType;
        InstrumentSerial = obj.InstrumentSerial;
        Dependencies = new Dictionary<CalibrationTypes, Guid>();
        foreach (KeyValuePair<CalibrationTypes, Guid> pair in obj.Dependencies)
        {
          Dependencies.Add(pair.Key, pair.Value);
        }
        Date = obj.Date;
        // Summaries built from analysis files may have no instrument response; the copy then has
        // none either.
        InstrumentResponse = (IMercuryCalibration)obj.InstrumentResponse?.Clone();
      }
    }
    #endregion

    #region IDisposable

    /// <summary>
    /// Each test is disposed and the list is then emptied, but the list object itself is kept.
    /// </summary>
    public virtual void Dispose()
    {
      if (SourceFiles != null)
      {
        foreach (var el in SourceFiles)
        {
          el.Dispose();
        }
        SourceFiles.Clear();
      }
    }
    #endregion
  }
}
