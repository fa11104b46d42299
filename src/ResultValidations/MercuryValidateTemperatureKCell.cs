/*
 * Mercury DSC validator that locates the ramp zone in a results file and supplies the reference
 * temperature and enthalpy from the test object's KCell standard.
 */
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Analysis;

namespace CalroVex.Mercury.General.ResultValidations
{
    /// <summary>
    /// Mercury implementation on how to determine Temperature and Enthalpy
    /// </summary>
    public class MercuryValidateTemperatureKCell : ValidateTemperatureEnthalpy
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="results"></param>
        public MercuryValidateTemperatureKCell(ResultsFile results)
            : base(results)
        {
            // The base constructor may already have chosen a zone, and the search runs only when
            // it has not.
            if (rz != null) return;

            foreach (var zone in results)
            {
                // Takes the first zone whose segment id matches and stops, unlike
                // ValidateSdtTempKcell, which keeps the last match.
                if (zone.ScalarPool.MainBucket.Contains(ThermalScalarIds.SegmentId) && zone.ScalarPool.MainBucket[ThermalScalarIds.SegmentId].GetUInt() == 196614u)
                {
                    rz = zone;
                    RampIndex = results.IndexOf(zone);
                    break;
                }
            }
        }

        /// <summary>
        /// Find the assumed transition from the Test Object - in C
        /// </summary>
        /// <returns></returns>
        public override bool FetchRefValues(out double tempRef, out double enthalpyRef, out string standard)
        {
            tempRef = 0;
            enthalpyRef = 0;
            standard = "";
            var rf = this.rf as ResultsFileMercury;
            if (rf.TestObject == null)
                return false;
            var k = rf.TestObject.Standard as MercuryTemperatureKCellStandard;
            if ( k == null)
                return false;

            standard = k.UserName;
            tempRef = k.UserTemperature;
            // Enthalpy is scaled by 1000, the same factor the SDT validator applies to both
            // reference and measured enthalpy.
            enthalpyRef = k.UserEnthalpy * 1000;
            return true;
        }
    }
}
