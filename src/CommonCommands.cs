/*
 * String constants for two command names; the class has no state, and its constructor does
 * nothing.
 */
namespace CalroVex.Mercury.General
{
    public class CommonCommands
    {
        #region Constructors

        public CommonCommands()
        {
        }

        #endregion Constructors

        #region Members

        public const string InstrumentShutdown = "InstrumentShutdown";
        public const string Calibrate = "Calibrate";

        #endregion Members
    }
}
