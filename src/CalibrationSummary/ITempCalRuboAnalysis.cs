/*
 * Describes a temperature calibration result that maps each pressure setting to its measured Curie
 * transition, with the reference standard, a flag for applying the Curie offset, sample size,
 * temperature range and the source procedure guid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;

namespace CalroVex.Mercury.General.CalibrationSummary
{
    public interface ITempCalRuboAnalysis : INotifyPropertyChanged,
        IVeryFastSerializable
    {
        Dictionary<float, CurieTransitionInfo> PressureSettingToMeasuredCurie { get; set; }

        MercuryRuboTemperatureStandard Standard { get; set; }

        bool ApplyCurieOffset { get; set; }

        Guid ResultFileProcedureGuid { get; set; }

        float SampleSize { get; set; }

        float LowerTempRange { get; set; }

        float UpperTempRange { get; set; }


    }
}
