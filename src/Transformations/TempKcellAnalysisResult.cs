/*
 * Holds the three floats that a temperature calibration analysis yields: onset temperature,
 * enthalpy and onset slope.
 */
namespace CalroVex.Mercury.General.Transformations
{
    public class TempKcellAnalysisResult
    {
        public float TemperatureOnset { get; set; } //"Corrected Temperature Onset (°C)
        public float Enthalpy { get; set; } //"Enthalpy (J/g)"
        public float OnsetSlope { get; set; } //"Onset Slope ((mW/mg)/°C)"

        public TempKcellAnalysisResult(float temperatureOnset, float enthalpy, float onsetSlope)
        {
            TemperatureOnset = temperatureOnset;
            Enthalpy = enthalpy;
            OnsetSlope = onsetSlope;
        }

        /// <summary>
        /// Leaves all three values at zero.
        /// </summary>
        public TempKcellAnalysisResult() { }
    }
}
