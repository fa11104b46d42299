/*
 * Describes a single-location temperature and k-cell calibration result: measured temperature,
 * measured k-cell and onset slope per heat flow type, the reference standard, apply flags, sample
 * size, temperature range and the source procedure guid, with change notification and fast
 * serialization; TempCalKCellAnalysis implements it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;

namespace CalroVex.Mercury.General.CalibrationSummary
{
    public interface ITempCalKCellAnalysis : INotifyPropertyChanged,
        IVeryFastSerializable

    {
        Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> TempMeasured { get; set; }
        Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> KCellMeasured { get; set; }
        Dictionary<MercuryHeatFlowType, FloatPropertyChangeWrapper> OnsetSlope { get; set; }

        MercuryTemperatureKCellStandard Standard { get; set; }

        bool ApplyTempOffset { get; set; }

        bool ApplyKCell { get; set; }

        Guid ResultFileProcedureGuid { get; set; }

        float SampleSize { get; set; }

        float LowerTempRange { get; set; }

        float UpperTempRange { get; set; }


    }
}
