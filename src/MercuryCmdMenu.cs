/*
 * Holds string constants for the tray configuration, tare, preweigh and auto-cal test buttons and
 * for three matching chunks, each value spelling its constant's name.
 */
namespace CalroVex.Mercury.General
{
    public class MercuryCmdMenu
    {
        public const string TrayConfigButton = @"TrayConfigButton";
        public const string TareButton = @"TareButton";
        public const string PreweighButton = @"PreweighButton";
        public const string AutoCalTestButton = @"AutoCalTestButton";
        public const string TareChunk = "TareChunk";
        public const string PreWeighChunk = "PreWeighChunk";
        public const string TrayConfigChunk = "TrayConfigChunk";
    }
}
