// Stand-in for the host's resource classes: plain English strings (format strings keep their placeholders) and blank bitmaps.
using System.Drawing;

namespace CalroVex.ThermalResources.Properties
{
    /// <summary>
    /// Each string here is a fixed English literal whatever the current UI culture. A
    /// designer-generated resource class instead looks each name up through its ResourceManager and
    /// Culture, so it can give translated text.
    /// </summary>
    public class Resources
    {
        protected Resources() { }

        // Each image carries its resource name in Tag, so the host can tell which one is shown.
        private static Bitmap Blank([System.Runtime.CompilerServices.CallerMemberName] string name = null) => new Bitmap(16, 16) { Tag = name };

        public static Bitmap clock => Blank();
        public static Bitmap nav_plain_blue_inactive => Blank();
        public static Bitmap nav_plain_green => Blank();
        public static Bitmap nav_plain_red => Blank();
        public static Bitmap TableView16 => Blank();

        public static string Advanced => "Advanced";
        public static string AnotherUserIsConnectedToTheInstrument => "Another user is connected to the instrument.";
        public static string ApplicationResource => "application resource";
        public static string AutoCal_Canceled => "{0}: auto calibration canceled.";
        public static string AutoCal_TestEndedInError => "{0}: auto calibration test ended in error.";
        public static string AutoSampler => "Autosampler";
        public static string BlendGDMVersion => "Blend GDM version";
        public static string BlendingGDM => "Blending GDM";
        public static string Bootloader => "Bootloader";
        public static string CalibrationContainsBadData => "The calibration contains bad data.";
        public static string CalibrationMissingVariablesError => "The calibration is missing variables: ";
        public static string CalibrationNoData => "No data.";
        public static string CalibrationSentToInstrumentSuccessfully => "{0} calibration sent to the instrument successfully.";
        public static string CommonIDDVersion => "Common IDD version";
        public static string CompanyName => "Company name";
        public static string Complete => "Complete";
        public static string Configuration => "Configuration";
        public static string Cortex => "Cortex";
        public static string CortexVersion => "Cortex version";
        public static string DisconnectWarning => "The instrument disconnected.";
        public static string DisconnetError => "The instrument connection failed.";
        public static string Driver => "Driver";
        public static string EndStatus => "End Status";
        public static string ErrorInPostTest => "Error in post-test";
        public static string ErrorInPreTest => "Error in pre-test";
        public static string ErrorInTest => "Error in test";
        public static string ErrorStateCleared => "Error state cleared";
        public static string ExperimentLogEntry => "Experiment log entry {0}";
        public static string ExperimentLogs => "Experiment logs";
        public static string Experiments => "Experiments";
        public static string FailedDeserializeXml => "Failed to deserialize XML: ";
        public static string FailedToLoadTempStandards => "Failed to load the temperature standards.";
        public static string FailedToSaveFile => "Failed to save file {0}: {1}";
        public static string FailedToSaveTempStandards => "Failed to save the standards file {0}.";
        public static string FailedToSendCalibrationToInstrument => "Failed to send the {0} calibration to the instrument.";
        public static string FCM => "FCM";
        public static string FEP => "FEP";
        public static string GDM => "GDM";
        public static string GDMVersion => "GDM version";
        public static string Idle => "Idle";
        public static string IgnoreMessage => "Ignored message";
        public static string iiAccessor_ConnectToInstrument_Failed_to_connect_to_the_instrument_ => "Failed to connect to the instrument.";
        public static string InitialTemperatureSegmentPrompt => "The initial temperature segment was reached. Press OK to continue.";
        public static string InitialTemperatureSegmentTitle => "Initial temperature segment";
        public static string InstrumentLocation => "Instrument location";
        public static string InstrumentName => "Instrument name";
        public static string InstrumentNotIdle => "The instrument is not idle.";
        public static string InstrumentNotReadyTitle => "Instrument not ready";
        public static string InstrumentType => "Instrument type";
        public static string IP => "IP";
        public static string LN2P => "LN2P";
        public static string MethodLog => "Method log";
        public static string MethodLogEntry => "Method log entry {0}";
        public static string No => "No";
        public static string NoneFound => "None found";
        public static string NotRun => "Not run";
        public static string Offline => "Offline";
        public static string Online => "Online";
        public static string PCA => "PCA";
        public static string PCU => "PCU";
        public static string PostTest => "Post-test";
        public static string PreTest => "Pre-test";
        public static string Procedure => "Procedure";
        public static string Running => "Running";
        public static string RunStatus => "Run Status";
        public static string s_pt => "s/pt";
        public static string Sample => "Sample";
        public static string SampleInterval => "Sample interval";
        public static string SegmentNumber => "Segment {0}";
        public static string Segments => "Segments";
        public static string SendHistoryTitle => "Send history";
        public static string SerialNumber => "Serial number";
        public static string ShowErrors => "Show errors";
        public static string ShutdownTitle => "Shutdown";
        public static string ShutdownVerification => "Shut down the instrument?";
        public static string SignalList => "Signal list";
        public static string SkipCopyingDueToDeprecatedSegments => "The test was not copied because it has deprecated segments.";
        public static string Test => "Test";
        public static string TestName => "Test name";
        public static string TestType => "Test type";
        public static string TZeroCal_descTemplate => "Tzero calibration from {0} to {1} at {2}";
        public static string Unknown => "Unknown";
        public static string UnknownSegmentFoundInFile => "Unknown segment found in file.";
        public static string UserStoppedInPostTest => "User stopped in post-test";
        public static string UserStoppedInPreTest => "User stopped in pre-test";
        public static string UserStoppedInTest => "User stopped in test";
        public static string ValidationFailedResultsSDT => "Validation failed for {0}: temperature deviation {1} exceeds the limit {2}.";
        public static string ValidationFailedResultsSDTEnthalpy => "Validation failed for {0}: enthalpy deviation {1} % exceeds the limit {2} %.";
        public static string ValidationPassedResultsSDT => "Validation passed for {0}: temperature deviation {1} is within the limit {2}.";
        public static string ValidationPassedResultsSDTEnthalpy => "Validation passed for {0}: enthalpy deviation {1} % is within the limit {2} %.";
        public static string Versions => "Versions";
        public static string Warning => "Warning";
        public static string XDR => "XDR";
        public static string Yes => "Yes";
    }
}

namespace CalroVex.CommonComponents.General.Properties
{
    public static class Resources
    {
        public static string PostTestTemplateFilePathsAreInvalidContinueExperiment => "Some post-test template file paths are invalid. Continue the experiment?";
    }
}
