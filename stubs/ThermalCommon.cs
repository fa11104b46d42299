// Stand-in for the thermal common library: variables and their manager, scalar ids, the auto-cal
// enums and factory, and the calibration validator bases (the analysis itself is in ThermalAnalysis.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.Utils;

namespace CalroVex.CommonComponents.Variables
{
    public interface IVariablePreferences
    {
        string this[string key] { get; set; }
    }

    public class VariablePreferences : IVariablePreferences
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string this[string key]
        {
            get => _values.TryGetValue(key, out var v) ? v : null;
            set => _values[key] = value;
        }
    }

    public class Variable
    {
        // The group (the loading assembly's name) is not kept.
        public Variable(Guid id, string name, string units, string group)
        {
            Id = id;
            Name = name;
            Units = units;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string Units { get; }

        public string GetCurrentName(IVariablePreferences preferences)
        {
            return Name;
        }
    }

    public interface IMercuryVariable
    {
        Variable VariableDisplay { get; }
        string Description { get; }
    }

    public class MercuryVariable : IMercuryVariable
    {
        public MercuryVariable(Variable variableDisplay, string description)
        {
            VariableDisplay = variableDisplay;
            Description = description;
        }

        public Variable VariableDisplay { get; }
        public string Description { get; }
    }

    // Variable ids; an embedded Variables.xml names them by these ids.
    public static class VariableConstants
    {
        public static readonly Guid ExperimentTimeSeconds = new Guid("d89524f1-f1f1-49f2-8cc4-565c02d32a98");
        public static readonly Guid Temperature = new Guid("eb22790f-a78c-4678-b05a-7069ad7f3b08");
        public static readonly Guid TemperatureRawSignal = new Guid("442f08f7-129a-4a30-9849-dd8c2691f272");
    }

    // Holds the variables read from the assemblies' Variables.xml resources:
    // <Variables><Variable Id="guid" Name="..." Units="..."/>...</Variables>
    public sealed class VariablesManager
    {
        private readonly Dictionary<Guid, Variable> _variables = new Dictionary<Guid, Variable>();

        public static VariablesManager Instance { get; } = new VariablesManager();

        public bool LoadVariables(string resourceName, string group, Assembly assembly, Type type)
        {
            Stream stream = type != null ? assembly.GetManifestResourceStream(type, resourceName) : null;
            if (stream == null)
            {
                string name = assembly.GetManifestResourceNames().FirstOrDefault(x => x == resourceName || x.EndsWith("." + resourceName));
                stream = name != null ? assembly.GetManifestResourceStream(name) : null;
            }
            if (stream == null) return false;

            using (stream)
            {
                foreach (XElement e in XDocument.Load(stream).Descendants("Variable"))
                {
                    var id = new Guid((string)e.Attribute("Id"));
                    lock (_variables)
                    {
                        if (!_variables.ContainsKey(id))
                            _variables[id] = new Variable(id, (string)e.Attribute("Name"), (string)e.Attribute("Units") ?? "", group);
                    }
                }
            }
            return true;
        }

        public Variable FindVariable(Guid id)
        {
            lock (_variables)
            {
                return _variables.TryGetValue(id, out var v) ? v : null;
            }
        }
    }

    public class VariablesHandler
    {
        public IVariablePreferences VariablePreferences { get; } = new VariablePreferences();

        public Variable GetVariable(Guid id)
        {
            return VariablesManager.Instance.FindVariable(id);
        }
    }

    public static class AppVariablesHelper
    {
        public static VariablesHandler VariablesHandler { get; } = new VariablesHandler();
    }
}

namespace CalroVex.ThermalCommon
{
    using CalroVex.CommonComponents.Variables;

    public static class ThermalVariableConstants
    {
        public static readonly Guid NormalizedHeatFlow = new Guid("51c002ca-4391-4f78-ac1b-37e4ae494d3c");
        public static readonly Guid TemperatureDifference = new Guid("e474c772-3ab1-467c-a0b5-147c46a5bec2");
        public static readonly Guid Weight = new Guid("b03ce1e9-7448-458f-81b9-fe8d73e6092a");
    }

    internal static class NamedIds
    {
        // A fixed id from a name, so the same scalar keeps its id across runs and files.
        public static Guid Of(string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }
    }

    public static class ThermalScalarIds
    {
        public static readonly Guid AutoAnalysisMode = NamedIds.Of("Thermal.AutoAnalysisMode");
        public static readonly Guid CalSetId = NamedIds.Of("Thermal.CalSetId");
        public static readonly Guid DefaultSamplingRate = NamedIds.Of("Thermal.DefaultSamplingRate");
        public static readonly Guid ExperimentId = NamedIds.Of("Thermal.ExperimentId");
        public static readonly Guid GasSourceSelection = NamedIds.Of("Thermal.GasSourceSelection");
        public static readonly Guid GasType1Id = NamedIds.Of("Thermal.GasType1Id");
        public static readonly Guid GasType2Id = NamedIds.Of("Thermal.GasType2Id");
        public static readonly Guid GasTypeId = NamedIds.Of("Thermal.GasTypeId");
        public static readonly Guid InstrumentDataFileOffset = NamedIds.Of("Thermal.InstrumentDataFileOffset");
        public static readonly Guid LowerTempLimit = NamedIds.Of("Thermal.LowerTempLimit");
        public static readonly Guid PanTypeId = NamedIds.Of("Thermal.PanTypeId");
        public static readonly Guid SegmentId = NamedIds.Of("Thermal.SegmentId");
        public static readonly Guid SegmentUniqueTag = NamedIds.Of("Thermal.SegmentUniqueTag");
        public static readonly Guid Standard = NamedIds.Of("Thermal.Standard");
        public static readonly Guid StandardEnthalpy = NamedIds.Of("Thermal.StandardEnthalpy");
        public static readonly Guid StandardMeltTemp = NamedIds.Of("Thermal.StandardMeltTemp");
        public static readonly Guid StandardType = NamedIds.Of("Thermal.StandardType");
        public static readonly Guid TestType = NamedIds.Of("Thermal.TestType");
        public static readonly Guid TransducerSerialNumber = NamedIds.Of("Thermal.TransducerSerialNumber");
        public static readonly Guid UpperTempLimit = NamedIds.Of("Thermal.UpperTempLimit");
    }

    // A thermal sample; its fields are kept in the sample's scalars, so they serialise and copy with them.
    public class SampleThermal : Sample
    {
        private const short SampleThermalObjectTypeId = 12368;
        private static readonly Guid UseSampleNameId = NamedIds.Of("SampleThermal.UseSampleName");
        private static readonly Guid PanTypeNameId = NamedIds.Of("SampleThermal.PanType");
        private static readonly Guid IsExothermDownId = NamedIds.Of("SampleThermal.IsExothermDown");

        public override short ObjectTypeId => SampleThermalObjectTypeId;

        public string Operator { get => Text(ScalarIds.GraphLegendOperator); set => ScalarPool[ScalarIds.GraphLegendOperator].SetValue(value); }
        public string Project { get => Text(ScalarIds.GraphLegendProject); set => ScalarPool[ScalarIds.GraphLegendProject].SetValue(value); }
        public string Notes { get => Text(ScalarIds.GraphLegendSampleNotes); set => ScalarPool[ScalarIds.GraphLegendSampleNotes].SetValue(value); }
        public string PanType { get => Text(PanTypeNameId); set => ScalarPool[PanTypeNameId].SetValue(value); }
        public string PanTypeId { get => Text(ThermalScalarIds.PanTypeId); set => ScalarPool[ThermalScalarIds.PanTypeId].SetValue(value); }
        public bool UseSampleName { get => ScalarPool.ContainsScalar(UseSampleNameId) && ScalarPool[UseSampleNameId].GetBool(); set => ScalarPool[UseSampleNameId].SetValue(value); }
        public bool IsExothermDown { get => ScalarPool.ContainsScalar(IsExothermDownId) && ScalarPool[IsExothermDownId].GetBool(); set => ScalarPool[IsExothermDownId].SetValue(value); }

        // In kilograms.
        public double SampleSize { get => ScalarPool.ContainsScalar(ScalarIds.ThermalSampleSize) ? ScalarPool[ScalarIds.ThermalSampleSize].GetNumericValue() : 0; set => ScalarPool[ScalarIds.ThermalSampleSize].SetValue(value); }

        private string Text(Guid id) => ScalarPool.ContainsScalar(id) ? ScalarPool[id].GetString() : string.Empty;
    }
}

namespace CalroVex.ThermalCommon.Calibration
{
    public enum AutoCalResult
    {
        Success,
        NoTestsSelected,
        AppInstrumentNull,
        InstrumentMercuryNull,
        NewerTATestSelected,
        InstrumentDoesNotMatch,
        DevicesNotMatch,
        CalibrateInstrumentNotEnabled,
        CAL_VALIDATOR_SUCCESSFUL,
        CAL_VALIDATOR_CANT_MIXTURE,
        CAL_VALIDATOR_MISSING_DATA,
        CAL_VALIDATOR_WRONG_INSTRUMENT_TYPE,
        CAL_VALIDATOR_CALIBRATION_NOT_VALID,
        CAL_VALIDATOR_DIFFERNT_INSTRUMENT_SN,
        CAL_VALIDATOR_SEPARATE_CALIBRATIONS,
        CAL_VALIDATOR_ERROR_GETTING_KCELL_DATA,
        CAL_VALIDATOR_VALIDATION_FAILED,
        CAL_VALIDATOR_UNKNOWN_FAILURE,
    }

    public enum AutoCalAction
    {
        None,
        Calibrate,
    }

    public static class AutoCalThermalFactory
    {
        public static AutoCalAction AutoAnalyisFromString(string text)
        {
            return Enum.TryParse(text?.Trim(), true, out AutoCalAction action) && Enum.IsDefined(typeof(AutoCalAction), action)
                ? action
                : AutoCalAction.None;
        }
    }
}

namespace CalroVex.ThermalCommon.Analysis
{
    using CalroVex.CommonComponents.Analysis;
    using CalroVex.CommonComponents.Variables;

    // What both validators hold: the file, and the ramp zone the derived validator picks with its index (-1 until then).
    public abstract class ZoneValidator
    {
        protected ResultsFile rf;
        protected ResultsZone rz;

        protected ZoneValidator(ResultsFile results)
        {
            rf = results;
        }

        public int RampIndex { get; protected set; } = -1;
    }

    public abstract class ValidateCurie : ZoneValidator
    {
        protected ValidateCurie(ResultsFile results)
            : base(results)
        {
        }

        public abstract bool IsCurie { get; }
        public abstract bool FetchRefValues(out double tempCurie, out string standardName);

        // Endset of the Curie step in the ramp zone: window found around the reference temperature,
        // then the step's tangent meeting the final plateau.
        public bool FetchAutoCalc(double tempCurie, out double endset)
        {
            endset = double.NaN;
            if (rz == null) return false;
            try
            {
                var columns = new List<Guid> { VariableConstants.ExperimentTimeSeconds, VariableConstants.Temperature, ThermalVariableConstants.Weight };
                var cpm = new CuriePtMatrix(rz.Matrix, columns, tempCurie, true);
                if (!cpm.GetTempLimitSlopeLimit(out double right, out double right2))
                    return false;
                endset = AnalysisUtils.CalculateCuriePtTemperature(rz, ThermalVariableConstants.Weight, VariableConstants.Temperature, cpm.GetTempStart(), right, right2);
            }
            catch (Exception)
            {
                return false;
            }
            return Curve.Finite(endset);
        }
    }

    public abstract class ValidateTemperatureEnthalpy : ZoneValidator
    {
        private const double WindowBelow = 14;
        private const double WindowAbove = 16;

        protected ValidateTemperatureEnthalpy(ResultsFile results)
            : base(results)
        {
        }

        public abstract bool FetchRefValues(out double tempRef, out double enthalpyRef, out string standard);

        // Onset and peak area (unsigned) of the melt in the ramp zone, 14 below to 16 above the reference.
        public bool FetchAutoCalc(double tempRef, out double tempOnset, out double enthalpy)
        {
            tempOnset = enthalpy = double.NaN;
            if (rz == null) return false;
            try
            {
                enthalpy = Math.Abs(AnalysisUtils.CalculateEnthalpy(rz, ThermalVariableConstants.NormalizedHeatFlow, VariableConstants.Temperature, tempRef - WindowBelow, tempRef + WindowAbove));
                tempOnset = rz.ScalarPool[AnalysisScalarIds.OnsetX].GetNumericValue();
            }
            catch (Exception)
            {
                return false;
            }
            return Curve.Finite(tempOnset) && Curve.Finite(enthalpy);
        }
    }
}

namespace CalroVex.ThermalCommon.Calibration
{
    using CalroVex.ThermalCommon.Analysis;

    public abstract class CalValidator
    {
        public abstract AutoCalResult CanValidateEx(List<ResultsFile> fileList);
        public abstract void GetEnthalpyAndTempWindow(ResultsFile rf, out double tempWindow, out double enthalpyWindow);
        public abstract void GetTempWindow(ResultsFile rf, out double tempWindow);
        public virtual string GetTextStandardText(string standardName) => standardName;
        protected abstract ValidateTemperatureEnthalpy GetDerivedDSCValidator(ResultsFile rf);
        protected abstract ValidateCurie GetDerivedTGAValidator(ResultsFile rf);

        // Gates the files, then measures each one's standard (Curie endset, or melt onset and
        // enthalpy) and compares it with the reference within the file's windows.
        public virtual AutoCalResult ValidateCalibration(List<ResultsFile> fileList)
        {
            AutoCalResult result = CanValidateEx(fileList);
            if (result != AutoCalResult.CAL_VALIDATOR_SUCCESSFUL) return result;
            bool failed = false;
            foreach (var rf in fileList)
            {
                var curie = GetDerivedTGAValidator(rf);
                result = curie != null && curie.IsCurie ? ValidateCurie(rf, curie) : ValidateTemperatureEnthalpy(rf, GetDerivedDSCValidator(rf));
                if (result == AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED) failed = true;
                else if (result != AutoCalResult.CAL_VALIDATOR_SUCCESSFUL) return result;
            }
            return failed ? AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED : AutoCalResult.CAL_VALIDATOR_SUCCESSFUL;
        }

        private AutoCalResult ValidateCurie(ResultsFile rf, ValidateCurie validator)
        {
            if (validator.RampIndex < 0) return AutoCalResult.CAL_VALIDATOR_CALIBRATION_NOT_VALID;
            if (!validator.FetchRefValues(out double tempRef, out string standard)) return AutoCalResult.CAL_VALIDATOR_ERROR_GETTING_KCELL_DATA;
            GetTempWindow(rf, out double tempWindow);
            if (!validator.FetchAutoCalc(tempRef, out double measured)) return AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
            double delta = Math.Abs(measured - tempRef);
            return Report(delta <= tempWindow, TemperatureText(standard, delta, tempWindow));
        }

        // An enthalpy window below zero means the enthalpy is not checked.
        private AutoCalResult ValidateTemperatureEnthalpy(ResultsFile rf, ValidateTemperatureEnthalpy validator)
        {
            if (validator == null || validator.RampIndex < 0) return AutoCalResult.CAL_VALIDATOR_CALIBRATION_NOT_VALID;
            if (!validator.FetchRefValues(out double tempRef, out double enthalpyRef, out string standard)) return AutoCalResult.CAL_VALIDATOR_ERROR_GETTING_KCELL_DATA;
            GetEnthalpyAndTempWindow(rf, out double tempWindow, out double enthalpyWindow);
            if (!validator.FetchAutoCalc(tempRef, out double onset, out double enthalpy)) return AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
            double delta = Math.Abs(onset - tempRef);
            bool pass = delta <= tempWindow;
            string text = TemperatureText(standard, delta, tempWindow);
            if (enthalpyWindow >= 0 && enthalpyRef != 0)
            {
                double error = Math.Abs((enthalpy - enthalpyRef) / enthalpyRef);
                pass &= error <= enthalpyWindow;
                text += string.Format(CultureInfo.CurrentCulture, ", enthalpy {0:F4} % from reference (window {1} %)", 100 * error, 100 * enthalpyWindow);
            }
            return Report(pass, text);
        }

        private string TemperatureText(string standard, double delta, double window)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}: temperature {1:F4} from reference (window {2})", GetTextStandardText(standard), delta, window);
        }

        private static AutoCalResult Report(bool pass, string text)
        {
            MainAppNotify.NotifyDialog(pass ? NotificationLevel.UserActionSuccess : NotificationLevel.Error, 10833, (pass ? "Validation passed. " : "Validation failed. ") + text);
            return pass ? AutoCalResult.CAL_VALIDATOR_SUCCESSFUL : AutoCalResult.CAL_VALIDATOR_VALIDATION_FAILED;
        }
    }
}
