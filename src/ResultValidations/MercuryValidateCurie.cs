using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Analysis;
using CalroVex.ThermalResources.Properties;

namespace CalroVex.Mercury.General.ResultValidations
{
    /// <summary>
    /// Mercury implementation on how to determine the Curie temperature
    /// </summary>
    public class MercuryValidateCurie : ValidateCurie
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="results"></param>
        public MercuryValidateCurie(ResultsFile results)
            : base(results)
        {
            // Stops early if the base constructor has already chosen the ramp zone.
            if (rz != null) return;

            foreach (var zone in results)
            {
                // The first zone whose segment id equals this value becomes the ramp zone.
                if (zone.ScalarPool.MainBucket.Contains(ThermalScalarIds.SegmentId) && zone.ScalarPool.MainBucket[ThermalScalarIds.SegmentId].GetUInt() == 196614u)
                {
                    rz = zone;
                    RampIndex = results.IndexOf(zone);
                    break;
                }
            }
        }

        /// <summary>
        /// True when the standard is a Curie standard or no standard is known.
        /// </summary>
        public override bool IsCurie
        {
            // A missing file or test object reports false, while a test object without a Mercury
            // standard reports true.
            get
            {
                var rf = this.rf as ResultsFileMercury;
                if (rf == null || rf.TestObject == null)
                    return false;

                var standard = rf.TestObject.Standard as MercuryTemperatureKCellStandard;
                // An unknown standard type counts as Curie, so such runs go down the Curie path.
                return standard == null || standard.IsCurie;
            }
        }

        /// <summary>
        /// Find the assumed transition from the Test Object
        /// </summary>
        /// <param name="tempCurie"></param>
        /// <param name="standardName"></param>
        /// <returns></returns>
        public override bool FetchRefValues(out double tempCurie, out string standardName)
        {
            standardName = "";
            tempCurie = 0;
            var rf = this.rf as ResultsFileMercury;
            if (rf == null || rf.TestObject == null) 
                return false;

            var k = rf.TestObject.Standard as MercuryTemperatureKCellStandard;
            if (k == null)
            {
                // The name is set to Unknown so the caller still has a label to show even though
                // the fetch failed.
                standardName = Resources.Unknown;
                return false;
            }

            standardName = k.UserName;
            tempCurie = k.UserTemperature; 
            return true;
        }
    }
}
