using CalroVex.CommonComponents.General;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// This class hold the epilogue for each procedure
    /// </summary>
    public class MercuryProcedureEpilogue : InstrumentItemBase
    {
        /// <summary>
        /// create a clone of the epilogue
        /// </summary>
        /// <returns>object a copy of the epilogue</returns>
        public override object Clone()
        {
            // The clone is created with the concrete epilogue type, so the copy keeps that type
            // and is not reduced to the base item.
            MercuryProcedureEpilogue clone = new MercuryProcedureEpilogue();

            // ensures the clone is of the same type as the original. 
            CheckParameter.ForMismatchedType(clone, this);
            // The base CopyFrom does the copying; this class adds no fields of its own.
            clone.CopyFrom(this);
            return clone;
        }
    }

}
