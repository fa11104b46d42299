/*
 * Supplies the eleven file-name tokens offered for Mercury file-save options, returned in a fixed
 * order through the Tokens override.
 */
using System.Collections.Generic;
using CalroVex.CommonComponents.General;
using static CalroVex.CommonComponents.General.FileTokenHelper;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// Tokens for Mercury file-save options
    /// </summary>
    public class MercuryFileTokenHelper : FileTokenHelper
    {
        public override List<FileNameToken> Tokens
        {
            get { return MercuryTokenList; }
        }

        #region MercuryFileOptionsTokens

        /// <summary>
        /// Static, so every instance shares this one list; Tokens hands out the same list object,
        /// so a change made through any caller is seen by all.
        /// </summary>
        protected static List<FileNameToken> MercuryTokenList = new List<FileNameToken>
        {
            InstrumentSerialNumberToken,
            InstrumentTypeToken,
            InstrumentNameToken,
            HolderToken,
            OperatorToken,
            ProjectToken,
            SampleNameToken,
            ProcedureNameToken,
            RunDateToken,
            RunNumberToken,
            RunTimeToken
        };

        #endregion MercuryFileOptionsTokens
    }
}
