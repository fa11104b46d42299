/*
 * Describes a temperature and k-cell calibration result held per heat flow type and per sample
 * location: measured temperature, measured k-cell and onset slope tables, the reference standard,
 * apply flags, a temperature range and the source procedure guid. Implementers must raise property
 * changes, support fast serialization and be disposable.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;

namespace CalroVex.Mercury.General.CalibrationSummary
{
    public interface IMultiTempCalKCellAnalysis : INotifyPropertyChanged,
        IVeryFastSerializable, IDisposable
    {
        Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> TempMeasured { get; set; }
        Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> KCellMeasured { get; set; }
        Dictionary<MercuryHeatFlowType, Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper>> OnsetSlope { get; set; }
        MercuryTemperatureKCellStandard Standard { get; set; }

        bool ApplyTempOffset { get; set; }

        bool ApplyKCell { get; set; }

        Guid ResultFileProcedureGuid { get; set; }

        float LowerTempRange { get; set; }

        float UpperTempRange { get; set; }

        Dictionary<SampleLocationEnum, FloatPropertyChangeWrapper> FirstTempMeasured { get; }

    }
}
