// Stand-in for the thermal analysis library and validator bases.
using System;
using System.Collections.Generic;

namespace CalroVex.CommonComponents.Variables
{
    public interface IVariablePreferences { }
}

namespace CalroVex.ThermalCommon
{
    public class SampleThermal { }
}

namespace CalroVex.ThermalCommon.Analysis
{
    public class ValidateCurie
    {
        public virtual bool IsCurie { get; set; }
        public virtual bool FetchRefValues(out double tempCurie, out string standardName) { throw new NotImplementedException("stub"); }
    }
    public class ValidateTemperatureEnthalpy
    {
        public virtual bool FetchRefValues(out double tempRef, out double enthalpyRef, out string standard) { throw new NotImplementedException("stub"); }
    }
}

namespace CalroVex.ThermalCommon.Calibration
{
    public enum AutoCalResult { }
    public class CalValidator
    {
        public virtual AutoCalResult CanValidateEx(List<CalroVex.CommonComponents.ResultsHandler.ResultsFile> fileList) { throw new NotImplementedException("stub"); }
        public virtual void GetEnthalpyAndTempWindow(CalroVex.CommonComponents.ResultsHandler.ResultsFile rf, out double tempWindow, out double enthalpyWindow) { throw new NotImplementedException("stub"); }
        public virtual void GetTempWindow(CalroVex.CommonComponents.ResultsHandler.ResultsFile rf, out double tempWindow) { throw new NotImplementedException("stub"); }
        public virtual string GetTextStandardText(string standardName) { throw new NotImplementedException("stub"); }
        protected virtual CalroVex.ThermalCommon.Analysis.ValidateTemperatureEnthalpy GetDerivedDSCValidator(CalroVex.CommonComponents.ResultsHandler.ResultsFile rf) { throw new NotImplementedException("stub"); }
        protected virtual CalroVex.ThermalCommon.Analysis.ValidateCurie GetDerivedTGAValidator(CalroVex.CommonComponents.ResultsHandler.ResultsFile rf) { throw new NotImplementedException("stub"); }
    }
}
