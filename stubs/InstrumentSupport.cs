// Stand-ins for the instrument items, records, procedures, standards and the device protocol.
using System;
using System.Collections.Generic;

namespace CalroVex.InstrumentSupport
{
    public enum CalibrationTypes { }
    public enum DefaultStandardsEnum { }
    public class FloatPropertyChangeWrapper { }
    public interface IMercuryProcedure { }
    public interface IMercurySegment { }
    public enum InstrumentModels { }
    public enum InstrumentRange { }
    public enum InstrumentType { }
    public class MercuryCTEStandard { }
    public class MercuryHeatCpStandard { }
    public enum MercuryHeatFlowType { }
    public enum MercuryPanTypesEnum { }
    public enum MercuryProcedureEndStatus { }
    public enum MercuryProcedureRunStatus { }
    public class MercuryProcedureStatus { }
    public enum MercuryProcedureType { }
    public class MercuryRuboTemperatureStandard { }
    public class MercurySgmtRecord { }
    public enum MercurySourceTwoGasType { }
    public class MercuryStandard { }
    public class MercurySyslogNotificationStatus { }
    public class MercuryTemperatureKCellStandard { }
    public enum MercuryTestMode { }
    public enum SampleLocationEnum { }
}

namespace CalroVex.InstrumentSupport.TrayAndPans
{
    public interface IThermalPan { }
}

namespace CalroVex.MercuryDeviceSupport
{
    public interface IInstrumentItem { }
    public interface IMercuryCalibration { }
    public interface IMercuryRecord { }
    public class InstrumentItemBase
    {
        public virtual bool IsVersioned { get; set; }
        public virtual void WriteToBinary(System.IO.BinaryWriter writer, int resultsFileVersion) { throw new NotImplementedException("stub"); }
        public virtual void ReadFromBinary(System.IO.BinaryReader reader, int resultsFileVersion) { throw new NotImplementedException("stub"); }
        public virtual object Clone() { throw new NotImplementedException("stub"); }
        public virtual void CopyFrom(object o) { throw new NotImplementedException("stub"); }
    }
    public class MercuryEventRecord { }
    public class MercuryGetRecord { }
    public class MercuryInstrumentItemSegmentFactory { }
    public class MercuryProcedure { }
    public class Record { }
}
