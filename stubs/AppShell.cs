// Stand-in for the host application shell (app, documents, views, menus, prefs, user, proxies, request center, camera control).
// Plain: it holds and raises what the plug-in uses; dialogs never show, they answer what the host part set.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalroVex
{
    // In CalroVex (not CalroVex.Utils) because src also imports a namespace CalroVex.Utils.MainApp.
    public static class MainApp
    {
        public static CalroVex.Utils.MainApplication App { get; set; } = new CalroVex.Utils.MainApplication();
    }
}

namespace CalroVex.AppCommonContainer
{
    using CalroVex.MercuryCommonExecutionService;
    using CalroVex.Utils;

    // The application's instrument base: src's instrument gives every state and action, the base holds the UI handler
    // and raises the new-results event the application listens for.
    public abstract class AppCommonInstrument : INotifyPropertyChanged, CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrument
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler NewResults;

        // Nothing in this host listens for run state changes.
        protected void RaiseRunStateChangedEvent(RunState oldState, RunState newState)
        {
        }

        protected virtual void RaiseNewResultsEvent()
        {
            NewResults?.Invoke(this, EventArgs.Empty);
        }

        public IUIHandler UIHandler { get; protected set; }
        public Prism.Unity.UnityBootstrapper Bootstrapper => BootstrapperSingleton.TheBootstrapper;
        public CalroVex.InstrumentSupport.InstrumentType InstrumentType { get; set; }

        public abstract CalroVex.CommonComponents.ResultsHandler.ResultsFile Results { get; set; }
        public abstract string InstrumentTypeName { get; }
        public abstract string Name { get; }
        public abstract string SerialNumber { get; }
        public abstract string ConnectionPoint { get; }
        public abstract bool CanCreateExperiments { get; }
        public abstract IAppViewFactory AppViewFactory { get; }
        public abstract bool CanRun { get; }
        public abstract bool IsRunning { get; }
        public abstract bool IsOnline { get; }
        public abstract bool IsMaster { get; }
        public abstract UserLevels UserLevel { get; set; }
        public abstract RunState RunState { get; set; }
        public abstract bool IsBusy { get; set; }
        public abstract bool SingleInstanceOnly { get; }
        public abstract object GetUIRequest();
        public abstract CalroVex.CommonComponents.ResultsHandler.ResultsFile CreateExperiment();
        public abstract void CloseConnection();
        public abstract bool RunTest(IAppDoc runDoc);
        public abstract bool StopTest(bool stopOnError = false);
    }
}

namespace CalroVex.CommonComponents.General
{
    public class FileNameToken
    {
        private readonly string _token;

        public FileNameToken(string token)
        {
            _token = token;
        }

        public override string ToString() => _token;
    }

    public abstract class FileTokenHelper
    {
        public static readonly FileNameToken InstrumentSerialNumberToken = new FileNameToken("<SerialNumber>");
        public static readonly FileNameToken InstrumentTypeToken = new FileNameToken("<InstrumentType>");
        public static readonly FileNameToken InstrumentNameToken = new FileNameToken("<InstrumentName>");
        public static readonly FileNameToken HolderToken = new FileNameToken("<Holder>");
        public static readonly FileNameToken OperatorToken = new FileNameToken("<Operator>");
        public static readonly FileNameToken ProjectToken = new FileNameToken("<Project>");
        public static readonly FileNameToken SampleNameToken = new FileNameToken("<SampleName>");
        public static readonly FileNameToken ProcedureNameToken = new FileNameToken("<ProcedureName>");
        public static readonly FileNameToken RunDateToken = new FileNameToken("<RunDate>");
        public static readonly FileNameToken RunNumberToken = new FileNameToken("<RunNumber>");
        public static readonly FileNameToken RunTimeToken = new FileNameToken("<RunTime>");

        public abstract List<FileNameToken> Tokens { get; }
    }

    public interface IDeepCopyableFrom { }
}

namespace CalroVex.PrismUtility
{
    public interface IService { }

    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace CalroVex.PublicInterfaces.Guardian
{
    public static class SettingConstants
    {
        public static readonly Guid CalibrateInstrumentSetting = new Guid("6b1f0d2e-3c4a-4e59-8a61-0c2d7e9f1a01");
        public static readonly Guid EnforceFileVersioningGuid = new Guid("6b1f0d2e-3c4a-4e59-8a61-0c2d7e9f1a02");
        public static readonly Guid SetFilePathInExperimentFormSettingGuid = new Guid("6b1f0d2e-3c4a-4e59-8a61-0c2d7e9f1a03");
    }

    // The signed-in user: enabled only for the settings the host part grants.
    public class GuardianUser
    {
        public HashSet<Guid> EnabledSettings { get; } = new HashSet<Guid>();
        public bool IsEnabled(Guid setting) => EnabledSettings.Contains(setting);
    }

    public class Guardian
    {
        public GuardianUser User { get; } = new GuardianUser();
        public GuardianUser CurrentUser => User;
    }
}

namespace CalroVex.AliasService.Interfaces
{
    public interface IAliasService
    {
        Guid? Get(string systemId, string alias);
    }
}

namespace CalroVex.AliasService.Classes
{
    using CalroVex.AliasService.Interfaces;

    // Aliases per system: a system the host part registers gives each new alias an id on first use and keeps it;
    // a system that is not registered has no aliases.
    public class AliasTable : IAliasService
    {
        private readonly Dictionary<string, Dictionary<string, Guid>> _systems = new Dictionary<string, Dictionary<string, Guid>>();

        public void AddSystem(string systemId)
        {
            lock (_systems) if (!_systems.ContainsKey(systemId)) _systems[systemId] = new Dictionary<string, Guid>();
        }

        public Guid? Get(string systemId, string alias)
        {
            lock (_systems)
            {
                if (!_systems.TryGetValue(systemId, out var aliases)) return null;
                if (!aliases.TryGetValue(alias, out var id)) aliases[alias] = id = Guid.NewGuid();
                return id;
            }
        }
    }

    public static class Factory
    {
        private static readonly AliasTable Aliases = new AliasTable();

        public static object Resolve<T>() => typeof(T) == typeof(IAliasService) ? Aliases : null;
    }
}

namespace CalroVex.MercuryCommonTestService
{
    public enum FilterType { Queued, Completed }
}

namespace CalroVex.UIComponents
{
    public class TAFolderBrowser
    {
        // The host part sets the answer and the folder a "user" would pick.
        public static DialogResult Answer { get; set; } = DialogResult.Cancel;
        public static string Directory { get; set; }

        public string SelectedDirectory { get; private set; }

        public DialogResult ShowDialog()
        {
            SelectedDirectory = Answer == DialogResult.OK ? Directory : null;
            return Answer;
        }
    }
}

namespace CalroVex.Utils
{
    using CalroVex.PublicInterfaces.Utils.Enums;

    public enum UserLevels { Developer, BuildEngineer, Standard }

    // src compares the app's UserLevels with both UserLevels.X and UserLevel.X.
    public static class UserLevel
    {
        public const UserLevels BuildEngineer = UserLevels.BuildEngineer;
    }

    public enum AppDocType { InstrumentExperiment, InstrumentCalibration }
    public enum AppViewType { AppViewMercuryExperiment, AppViewMercuryCalibration }
    public enum DocumentType { Result, Results }
    public enum StatusBarItem { Label }
    public enum StatusBarPosition { LEFT, CENTER, ChromeLeft }

    public interface IUndoRedoCommand { }
    public interface IAppView { }
    public interface INavigationProvider { }
    public interface IInstrControlLimits { }
    public interface ILimitsPool : IInstrControlLimits { }
    public class LimitsPool : ILimitsPool { }
    public class ProgressChangeEventArgs : EventArgs { }
    public interface IAppViewSettings { }

    public interface IAppDoc
    {
        string FileName { get; set; }
        bool Dirty { get; set; }
        bool MustSaveAs { get; set; }
        bool NextSaveAutoSave { get; set; }
        bool IsDisposed { get; }
    }

    public interface IAppViewFactory
    {
        IAppViewSettings CreateViewSettings(AppViewType viewType);
    }

    // The plug-in's view settings per view type, as the host part registers them.
    public class AppViewFactory : IAppViewFactory
    {
        private readonly Dictionary<AppViewType, Func<IAppViewSettings>> _creators = new Dictionary<AppViewType, Func<IAppViewSettings>>();

        public void Register(AppViewType viewType, Func<IAppViewSettings> creator)
        {
            _creators[viewType] = creator;
        }

        public IAppViewSettings CreateViewSettings(AppViewType viewType)
        {
            return _creators.TryGetValue(viewType, out var create) ? create() : null;
        }
    }

    public interface IUIHandler
    {
        CalroVex.AppCommonContainer.AppCommonInstrument Instrument { get; set; }
        IAppViewFactory AppViewFactory { get; }
        object GetUIRequest();
        object GetOwnerDrawnPane(object container, string contextKey, out bool addedByOwner, out object toolStrip);
    }

    // The UI request and the owner-drawn panes are what the host part puts there.
    public class UIHandler : IUIHandler
    {
        public CalroVex.AppCommonContainer.AppCommonInstrument Instrument { get; set; }
        public IAppViewFactory AppViewFactory { get; } = new AppViewFactory();
        public object UIRequest { get; set; }
        public Dictionary<string, object> OwnerDrawnPanes { get; } = new Dictionary<string, object>();

        public object GetUIRequest() => UIRequest;

        public object GetOwnerDrawnPane(object container, string contextKey, out bool addedByOwner, out object toolStrip)
        {
            toolStrip = null;
            addedByOwner = OwnerDrawnPanes.TryGetValue(contextKey ?? string.Empty, out var pane);
            return pane;
        }
    }

    public class MenuItemWrapper : MenuItem
    {
        public MenuItemWrapper(string menuCmd, string parameter = null)
        {
            MenuCmd = menuCmd;
            Parameter = parameter;
        }

        public string MenuCmd { get; }
        public string Parameter { get; }
    }

    public interface ICmdConsumer
    {
        bool TweakMenuItem(MenuItemWrapper mi);
        bool HandleCmd(MenuItemWrapper mi);
    }

    public class AutomationCommand
    {
        private readonly string _command;

        public AutomationCommand(string command, string parameter)
        {
            _command = command;
            Parameter = parameter;
        }

        public string Parameter { get; }

        public bool CommandMatch(string command) => string.Equals(_command, command, StringComparison.OrdinalIgnoreCase);
    }

    public interface IImageProvider
    {
        Panel ImageControlPanel { get; }
        Image CaptureImage { get; }
        bool CaptureEnabled { get; set; }
    }

    public class MercuryLogger
    {
        public void Debug(string message, bool notify = false, Exception ex = null)
        {
            System.Diagnostics.Trace.WriteLine(ex == null ? message : message + " | " + ex.Message);
        }
    }

    // What every document of the application holds; closing the document disposes it, unless disposal is deferred.
    public class AppDoc : IAppDoc, IAppDocMain, IDisposable
    {
        private bool _deferDispose;
        private bool _disposePending;

        public string FileName { get; set; }
        public bool Dirty { get; set; }
        public bool MustSaveAs { get; set; }
        public bool NextSaveAutoSave { get; set; }
        public bool IsDisposed { get; private set; }

        public bool DeferDispose
        {
            get { return _deferDispose; }
            set
            {
                _deferDispose = value;
                if (!value && _disposePending)
                    Dispose();
            }
        }

        public void Dispose()
        {
            _disposePending = _deferDispose;
            if (!_deferDispose)
                IsDisposed = true;
        }
    }

    // The base of the plug-in's own documents: they give the document's kind, undo and view rules; the base holds the views.
    public abstract class AppDocBase : AppDoc
    {
        protected readonly object key = new object();
        private IAppViewSettings _activeView;

        public abstract int Type { get; }
        public abstract string Context { get; }
        protected abstract IAppViewFactory AppViewFactory { get; }
        public abstract event EventHandler<ProgressChangeEventArgs> LoadProgressChanged;
        public abstract Image Image16 { get; }
        public abstract string UndoDescription { get; }
        public abstract string RedoDescription { get; }
        public bool HideSingleTab { get; set; }
        public List<IAppViewSettings> Views { get; } = new List<IAppViewSettings>();

        public IAppViewSettings ActiveView
        {
            get { return _activeView; }
            set
            {
                if (value != null && !Views.Contains(value))
                    throw new ArgumentException("The view is not in this document.");
                _activeView = value;
            }
        }

        public void AddView(IAppViewSettings view)
        {
            lock (key) Views.Add(view);
        }

        public abstract bool Do(IUndoRedoCommand cmd);
        public abstract bool Undo();
        public abstract bool Redo();
        public abstract bool CanUndo();
        public abstract bool CanRedo();
        public abstract void Flush();
        public abstract void Flush(List<object> toRemove);
        public abstract bool CanRemoveView(IAppViewSettings view);
        public abstract bool CanRemoveAllViewsButOne(IAppViewSettings view);
        public abstract bool CanRemoveAllViews();
        public abstract bool HandleCmd(MenuItemWrapper mi);
        public abstract void CreateDefaultViews();

        // The application's own menu items: a document tweaks none of them.
        public virtual bool TweakMenuItem(MenuItemWrapper mi) => false;
    }

    public abstract class AppViewSettingsBase : IAppViewSettings
    {
        protected readonly object Key = new object();

        protected AppViewSettingsBase(AppViewType viewType)
        {
        }

        public IAppView PhysicalView { get; set; }

        public abstract bool FastRead(BinaryReader reader, CalroVex.CommonComponents.General.FastSerialization.IFastSerializationLog log, object o);
        public abstract void FastWrite(BinaryWriter writer, object o);
    }

    public interface IStatusBarItem
    {
        bool Visible { get; set; }
        void Add(StatusBarPosition position);
    }

    public interface IStatusBarLabel : IStatusBarItem
    {
        string Text { get; set; }
        Image Image { get; set; }
        ContextMenu ContextMenu { get; set; }
    }

    public interface IStatusBarHost
    {
        IStatusBarItem CreateNewStatusBarItem(StatusBarItem kind);
    }

    // A label shows once it is added to the bar.
    public class StatusBarLabel : IStatusBarLabel
    {
        private readonly List<IStatusBarItem> _bar;

        public StatusBarLabel(List<IStatusBarItem> bar)
        {
            _bar = bar;
        }

        public string Text { get; set; }
        public Image Image { get; set; }
        public ContextMenu ContextMenu { get; set; }
        public bool Visible { get; set; } = true;

        public void Add(StatusBarPosition position)
        {
            lock (_bar)
            {
                if (!_bar.Contains(this))
                    _bar.Add(this);
            }
        }
    }

    public interface IVariablesApp
    {
        CalroVex.CommonComponents.Variables.VariablesHandler VariablesHandler { get; }
    }

    public class AppSettings
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void SetPreferenceValue(string name, object value)
        {
            lock (_values) _values[name] = value;
        }

        public object GetPreferenceValue(string name)
        {
            lock (_values) return _values.TryGetValue(name, out var v) ? v : null;
        }
    }

    public class AppPrefs
    {
        private readonly AppSettings _user = new AppSettings();

        public string DataRoot { get; set; } = Path.Combine(Path.GetTempPath(), "CalroVexHost");

        public void SetUserSetting(string name, object value) => _user.SetPreferenceValue(name, value);

        public object GetUserSetting(string name) => _user.GetPreferenceValue(name);

        public string GetApplicationDataPath(ApplicationDataScope scope, string subFolder)
        {
            return Path.Combine(DataRoot, scope.ToString(), subFolder ?? string.Empty);
        }
    }

    public class DocumentManager
    {
        public List<IAppDoc> Documents { get; } = new List<IAppDoc>();
        public List<IAppDoc> Selected { get; } = new List<IAppDoc>();

        public List<IAppDoc> GetSelectedDocuments()
        {
            lock (Documents) return Selected.ToList();
        }
    }

    public interface IDocViewApp
    {
        IAppDoc ActiveDoc { get; set; }
        IAppDoc RunningDoc { get; }
        string CurrentContext { get; set; }
        AppSettings Settings { get; }
        DocumentManager DocumentManager { get; }
        void SaveFile(IAppDoc doc, bool autoSave);
        void ScheduleAutoSave(int seconds);
        IAppDoc LoadFileSynchronous(DocumentType type, string fileName);
        void LoadFiles(DocumentType type, string[] fileNames);
    }

    // The stand-in application: documents, prefs, settings, the signed-in user, the status bar and
    // a UI "thread" (work is serialised; code run through InvokeForUI sees InvokeRequiredForUI false).
    public class MainApplication : IDocViewApp, IStatusBarHost, ICmdConsumer, IVariablesApp,
        CalroVex.CommonComponents.ResultsHandler.IHasInstrument, CalroVex.CommonComponents.ResultsHandler.IPerformBatchOnDoc
    {
        [ThreadStatic] private static int _uiDepth;
        private readonly Thread _uiThread = Thread.CurrentThread;
        private readonly object _uiLock = new object();
        private readonly List<Task> _pendingUi = new List<Task>();
        private IAppDoc _activeDoc;
        private Form _mainForm;

        public UserLevels UserLevel { get; set; } = UserLevels.Standard;
        public AppPrefs Prefs { get; } = new AppPrefs();
        public AppSettings Settings { get; } = new AppSettings();
        public CalroVex.PublicInterfaces.Guardian.Guardian Guardian { get; } = new CalroVex.PublicInterfaces.Guardian.Guardian();
        public DocumentManager DocumentManager { get; } = new DocumentManager();
        public CalroVex.CommonComponents.Variables.VariablesHandler VariablesHandler { get; } = new CalroVex.CommonComponents.Variables.VariablesHandler();
        public List<IStatusBarItem> StatusBarItems { get; } = new List<IStatusBarItem>();
        public List<string> Commands { get; } = new List<string>();
        public List<(IAppDoc Doc, bool AutoSave)> Saves { get; } = new List<(IAppDoc, bool)>();
        public string CurrentContext { get; set; }
        public IAppDoc RunningDoc { get; set; }
        public CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral.IInstrument Instrument { get; set; }
        public List<IAppDoc> BatchAppliedDocs { get; } = new List<IAppDoc>();

        // The host part reads a document from a file (null when it cannot).
        public Func<DocumentType, string, IAppDoc> FileLoader { get; set; }

        public Form MainForm
        {
            get
            {
                lock (_uiLock) return _mainForm ?? (_mainForm = new Form());
            }
        }

        public IAppDoc ActiveDoc
        {
            get { return _activeDoc; }
            set
            {
                _activeDoc = value;
                lock (DocumentManager.Documents)
                {
                    if (value != null && !DocumentManager.Documents.Contains(value))
                        DocumentManager.Documents.Add(value);
                }
            }
        }

        public bool InvokeRequiredForUI => _uiDepth == 0 && Thread.CurrentThread != _uiThread;

        public object InvokeForUI(Delegate method, params object[] args)
        {
            lock (_uiLock)
            {
                _uiDepth++;
                try
                {
                    return method.DynamicInvoke(args);
                }
                finally
                {
                    _uiDepth--;
                }
            }
        }

        public void BeginInvokeForUI(Delegate method, params object[] args)
        {
            lock (_pendingUi) _pendingUi.Add(Task.Run(() => InvokeForUI(method, args)));
        }

        // Waits for the work queued with BeginInvokeForUI.
        public void WaitForUI()
        {
            Task[] pending;
            lock (_pendingUi)
            {
                pending = _pendingUi.ToArray();
                _pendingUi.Clear();
            }
            Task.WaitAll(pending);
        }

        // A results document is written to its file name; every save is recorded.
        public void SaveFile(IAppDoc doc, bool autoSave)
        {
            if (doc is CalroVex.CommonComponents.ResultsHandler.IResults results && results.Results != null && !string.IsNullOrEmpty(doc.FileName))
            {
                lock (results.Results)
                {
                    using (var writer = new BinaryWriter(File.Create(doc.FileName)))
                        results.Results.FastWrite(writer, null);
                }
            }
            lock (Saves) Saves.Add((doc, autoSave));
            doc.Dirty = false;
            doc.NextSaveAutoSave = false;
        }

        // This host saves only when asked to.
        public void ScheduleAutoSave(int seconds)
        {
        }

        public IAppDoc LoadFileSynchronous(DocumentType type, string fileName)
        {
            var doc = FileLoader?.Invoke(type, fileName);
            if (doc != null)
            {
                lock (DocumentManager.Documents) DocumentManager.Documents.Add(doc);
            }
            return doc;
        }

        public void LoadFiles(DocumentType type, string[] fileNames)
        {
            foreach (var fileName in fileNames)
                LoadFileSynchronous(type, fileName);
        }

        public void ApplyBatchSelectionsToDoc(IAppDoc doc)
        {
            lock (BatchAppliedDocs) BatchAppliedDocs.Add(doc);
        }

        public IStatusBarItem CreateNewStatusBarItem(StatusBarItem kind)
        {
            return new StatusBarLabel(StatusBarItems);
        }

        // The application's menu has no items of its own to tweak.
        public bool TweakMenuItem(MenuItemWrapper mi)
        {
            return false;
        }

        public bool HandleCmd(MenuItemWrapper mi)
        {
            lock (Commands) Commands.Add(mi.MenuCmd);
            if (mi.MenuCmd == "GotoActiveDocument" && RunningDoc != null)
                ActiveDoc = RunningDoc;
            return true;
        }
    }

    public class Notice
    {
        public Notice(NotificationLevel? level, int number, string message, bool dialog)
        {
            Level = level;
            Number = number;
            Message = message;
            Dialog = dialog;
        }

        public NotificationLevel? Level { get; }
        public int Number { get; }
        public string Message { get; }
        public bool Dialog { get; }
    }

    // The app's notices: every notification is kept (debug ones with no level).
    public static class MainAppNotify
    {
        public static List<Notice> Notices { get; } = new List<Notice>();

        private static void Add(Notice notice)
        {
            lock (Notices) Notices.Add(notice);
        }

        public static void NotifyNoDialog(NotificationLevel level, int number, string message, Exception ex = null, bool log = true)
        {
            Add(new Notice(level, number, message, false));
        }

        public static void NotifyDialog(NotificationLevel level, int number, string message, Exception ex = null, bool log = true, bool modal = false, object owner = null)
        {
            Add(new Notice(level, number, message, true));
        }

        public static void NotifyNoDialogDebug(string message, Exception ex = null, bool log = true)
        {
            Add(new Notice(null, 0, message, false));
        }

        public static void NotifyDialogDebug(string message, Exception ex = null, bool log = true)
        {
            Add(new Notice(null, 0, message, true));
        }
    }

    // Never shows UI: every box is recorded.
    public static class TAMessageBox
    {
        public static List<(string Caption, string Text)> Shown { get; } = new List<(string, string)>();

        public static void Show(IWin32Window owner, string caption, string text, MessageBoxButtons buttons, MessageBoxIcon icon, string details = null)
        {
            lock (Shown) Shown.Add((caption, text));
        }
    }

    // Keeps the text it is given instead of printing.
    public class TaListPrinter : IDisposable
    {
        public static List<string> Printed { get; } = new List<string>();
        public static List<string> Previewed { get; } = new List<string>();
        public static int PageSetups { get; private set; }

        public void PrintList(bool showPrintDialog, string text)
        {
            lock (Printed) Printed.Add(text);
        }

        public void PrintPreview(string text)
        {
            lock (Previewed) Previewed.Add(text);
        }

        public void PageSetup()
        {
            PageSetups++;
        }

        public void Dispose()
        {
        }
    }

    public static class ImageHelper
    {
        public static CalroVex.CommonComponents.ResultsHandler.Attachment MakeAttachment(Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, format);
                return new CalroVex.CommonComponents.ResultsHandler.Attachment("image." + format.ToString().ToLowerInvariant(), stream.ToArray());
            }
        }
    }

    // Watches a sample's scalars for the application's parameter views; nothing here reads it back.
    public class ScalarPoolMonitor : CalroVex.CommonComponents.ResultsHandler.IParametersChange
    {
        public ScalarPoolMonitor(CalroVex.CommonComponents.General.ScalarPool pool)
        {
        }
    }

    public static class FileUtils
    {
        // A run file may be written when its folder exists and no file of that name is there yet.
        public static bool CheckRunFileLocation(string path, out ushort notificationNumber, out string prompt)
        {
            notificationNumber = 0;
            prompt = string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                notificationNumber = 2100;
                prompt = "No run file name is set.";
                return false;
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(folder))
            {
                notificationNumber = 2101;
                prompt = "The run file folder " + folder + " does not exist.";
                return false;
            }
            if (File.Exists(path))
            {
                notificationNumber = 2102;
                prompt = "The run file " + path + " already exists; the run number may be out of date.";
                return false;
            }
            return true;
        }
    }
}

namespace CalroVex.CommonComponents.ResultsHandler
{
    using CalroVex.Utils;

    // The application's document for one results file; it is the file's Doc.
    public class ResultsDoc : AppDoc, IResultsDoc, IResultsDocEx, IResultsDocMain
    {
        public ResultsDoc(ResultsFile results, InstrumentGeneral.IInstrument instrument = null)
        {
            Results = results;
            Instrument = instrument;
            FileName = results.FullFileName;
            results.Doc = this;
        }

        public ResultsFile Results { get; }
        public InstrumentGeneral.IInstrument Instrument { get; }
        // Running while its instrument runs into these results; otherwise what the results tell.
        public RunningState RunningState => Instrument is CalroVex.AppCommonContainer.AppCommonInstrument i
            && i.RunState == CalroVex.MercuryCommonExecutionService.RunState.Running && ReferenceEquals(i.Results, Results)
            ? RunningState.Running : Results.InferredRunningState;
        public bool IsStartUpResults { get; set; }
        // The document the application opened for an instrument's new results (the host part sets it).
        public bool IsExperimentDoc { get; set; }
    }
}

namespace CalroVex.VideoCapture
{
    public class VideoCaptureControl : UserControl
    {
        public string Caption { get; set; }
    }

    // A camera with no device behind it: it paints and captures a blank frame.
    public class VideoCaptureControlEx : VideoCaptureControl
    {
        // The camera the host part "picks" in the select-camera dialog (null: cancelled).
        public static string CameraToSelect { get; set; }

        public VideoCaptureControlEx(string cameraName)
        {
            CameraName = cameraName;
            BackColor = Color.Black;
        }

        public event EventHandler Connected;

        public string CameraName { get; private set; }
        public bool CaptureOn { get; set; }
        public bool BufferFrames { get; set; }
        public bool Paused { get; private set; }
        public string DynVideoFile { get; private set; }
        public int PropertiesShown { get; private set; }

        public Image Image
        {
            get
            {
                var frame = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
                using (var g = Graphics.FromImage(frame))
                    g.Clear(BackColor);
                return frame;
            }
        }

        public void SelectCamera()
        {
            if (CameraToSelect == null)
                return;
            CameraName = CameraToSelect;
            Connected?.Invoke(this, EventArgs.Empty);
        }

        public void ShowCameraProperties()
        {
            PropertiesShown++;
        }

        public void SetupLivePanel(Control placeholder)
        {
            Dock = placeholder.Dock;
            Location = placeholder.Location;
            Size = placeholder.Size;
            Anchor = placeholder.Anchor;
            TabIndex = placeholder.TabIndex;
        }

        public void StartDynVideo(string fileName)
        {
            DynVideoFile = fileName;
            Paused = false;
            CaptureOn = true;
        }

        public void PauseCapture()
        {
            Paused = true;
        }

        public void StopVideoCapture()
        {
            CaptureOn = false;
            DynVideoFile = null;
        }
    }
}

namespace RequestCenter
{
    public interface IRequest
    {
        string Command { get; }
    }

    public class Request : IRequest
    {
        public Request(string command)
        {
            Command = command;
        }

        public string Command { get; }
    }

    public interface IRequestHandler
    {
        bool HandleRequest(IRequest request);
        bool HandleCmd(string cmd, string parameter);
    }

    public class RequestCenter
    {
        private readonly List<IRequestHandler> _handlers = new List<IRequestHandler>();

        // One per application: the host part gives a fresh application a fresh request center.
        public static RequestCenter Manager { get; set; } = new RequestCenter();

        public void RegisterHandler(IRequestHandler handler)
        {
            lock (_handlers)
            {
                if (!_handlers.Contains(handler))
                    _handlers.Add(handler);
            }
        }

        // Offers the request to each handler until one handles it.
        public bool Send(IRequest request)
        {
            IRequestHandler[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            return handlers.Any(h => h.HandleRequest(request));
        }
    }
}

namespace Prism.Mvvm
{
    public abstract class BindableBase : CalroVex.PrismUtility.NotificationObject
    {
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source);
    }

    // Records each navigation; the current view of a region is the last one navigated to.
    public class RegionManager : IRegionManager
    {
        public List<KeyValuePair<string, string>> Navigations { get; } = new List<KeyValuePair<string, string>>();
        public Dictionary<string, string> CurrentViews { get; } = new Dictionary<string, string>();

        /// <summary>
        /// This stub only records the names and marks the last source per region. Prism's
        /// RegionManager finds the region and creates or activates the target view.
        /// </summary>
        public void RequestNavigate(string regionName, string source)
        {
            lock (Navigations)
            {
                Navigations.Add(new KeyValuePair<string, string>(regionName, source));
                CurrentViews[regionName] = source;
            }
        }
    }
}

namespace Prism.Unity
{
    using Prism.Regions;
    using global::Unity;
    using global::Unity.Lifetime;

    public abstract class UnityBootstrapper
    {
        public IUnityContainer Container { get; protected set; }

        /// <summary>
        /// This stub only creates the container and configures it. Prism's Run also creates the
        /// logger, module catalog and shell, and initializes the modules.
        /// </summary>
        public virtual void Run()
        {
            Container = new UnityContainer();
            ConfigureContainer();
        }

        /// <summary>
        /// This stub registers only the region manager as a singleton. Prism's default
        /// configuration registers its other services as well, such as the event aggregator and
        /// module manager.
        /// </summary>
        protected virtual void ConfigureContainer()
        {
            if (!Container.IsRegistered<IRegionManager>())
                Container.RegisterType<IRegionManager, RegionManager>(new ContainerControlledLifetimeManager());
        }
    }

    public static class UnityContainerHelper
    {
        public static T TryResolve<T>(this IUnityContainer container)
        {
            try
            {
                return container.Resolve<T>();
            }
            catch (ResolutionFailedException)
            {
                return default(T);
            }
        }
    }
}

namespace TANotificationCenter
{
    public class Notification
    {
        public string name { get; set; }
        public object sender { get; set; }
        public Dictionary<string, string> info { get; set; }
        public Dictionary<string, object> infoEx { get; set; }
    }

    // Keeps the last notification posted under each name.
    public class NotificationCenter
    {
        public static NotificationCenter Manager { get; } = new NotificationCenter();

        public Dictionary<string, Notification> Last { get; } = new Dictionary<string, Notification>();

        public void post(string name, Notification notification)
        {
            lock (Last) Last[name] = notification;
        }
    }
}
