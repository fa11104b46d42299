// Stand-in for the host application shell (app, documents, views, menus, prefs, user, proxies, request center, camera control).
using System;
using System.Collections.Generic;

namespace CalroVex.AppCommonContainer
{
    public class AppCommonInstrument : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public virtual CalroVex.CommonComponents.ResultsHandler.ResultsFile Results { get; set; }
        public virtual string InstrumentTypeName { get; set; }
        public virtual string Name { get; set; }
        public virtual string SerialNumber { get; set; }
        public virtual string ConnectionPoint { get; set; }
        public virtual bool CanCreateExperiments { get; set; }
        public virtual CalroVex.Utils.IAppViewFactory AppViewFactory { get; set; }
        public virtual bool CanRun { get; set; }
        public virtual bool IsRunning { get; set; }
        public virtual bool IsOnline { get; set; }
        public virtual bool IsMaster { get; set; }
        public virtual CalroVex.Utils.UserLevels UserLevel { get; set; }
        public virtual CalroVex.MercuryCommonExecutionService.RunState RunState { get; set; }
        public virtual bool IsBusy { get; set; }
        public virtual bool SingleInstanceOnly { get; set; }
        protected virtual void RaiseNewResultsEvent() { throw new NotImplementedException("stub"); }
        public virtual object GetUIRequest() { throw new NotImplementedException("stub"); }
        public virtual CalroVex.CommonComponents.ResultsHandler.ResultsFile CreateExperiment() { throw new NotImplementedException("stub"); }
        public virtual void CloseConnection() { throw new NotImplementedException("stub"); }
        public virtual bool RunTest(CalroVex.Utils.IAppDoc runDoc) { throw new NotImplementedException("stub"); }
        public virtual bool StopTest(bool stopOnError = false) { throw new NotImplementedException("stub"); }
    }
}

namespace CalroVex.CommonComponents.General
{
    public class FileNameToken { }
    public class FileTokenHelper
    {
        public virtual List<FileNameToken> Tokens { get; set; }
    }
    public interface IDeepCopyableFrom { }
}

namespace CalroVex.PrismUtility
{
    public interface IService { }
    public class NotificationObject : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace CalroVex.Utils
{
    public class AppDocBase
    {
        public virtual int Type { get; set; }
        public virtual string Context { get; set; }
        protected virtual IAppViewFactory AppViewFactory { get; set; }
        public virtual event EventHandler<ProgressChangeEventArgs> LoadProgressChanged;
        public virtual System.Drawing.Image Image16 { get; set; }
        public virtual string UndoDescription { get; set; }
        public virtual string RedoDescription { get; set; }
        public virtual bool Do(IUndoRedoCommand cmd) { throw new NotImplementedException("stub"); }
        public virtual bool Undo() { throw new NotImplementedException("stub"); }
        public virtual bool Redo() { throw new NotImplementedException("stub"); }
        public virtual bool CanUndo() { throw new NotImplementedException("stub"); }
        public virtual bool CanRedo() { throw new NotImplementedException("stub"); }
        public virtual void Flush() { throw new NotImplementedException("stub"); }
        public virtual void Flush(List<object> toRemove) { throw new NotImplementedException("stub"); }
        public virtual bool CanRemoveView(IAppViewSettings view) { throw new NotImplementedException("stub"); }
        public virtual bool CanRemoveAllViewsButOne(IAppViewSettings view) { throw new NotImplementedException("stub"); }
        public virtual bool CanRemoveAllViews() { throw new NotImplementedException("stub"); }
        public virtual bool TweakMenuItem(MenuItemWrapper mi) { throw new NotImplementedException("stub"); }
        public virtual bool HandleCmd(MenuItemWrapper mi) { throw new NotImplementedException("stub"); }
        public virtual void CreateDefaultViews() { throw new NotImplementedException("stub"); }
    }
    public class AppViewSettingsBase
    {
        public virtual bool FastRead(System.IO.BinaryReader reader, CalroVex.CommonComponents.General.FastSerialization.IFastSerializationLog log, object o) { throw new NotImplementedException("stub"); }
        public virtual void FastWrite(System.IO.BinaryWriter writer, object o) { throw new NotImplementedException("stub"); }
    }
    public class AutomationCommand { }
    public interface IAppDoc { }
    public interface IAppView { }
    public interface IAppViewFactory { }
    public interface IAppViewSettings { }
    public interface ICmdConsumer { }
    public interface IImageProvider { }
    public interface IInstrControlLimits { }
    public interface ILimitsPool { }
    public interface INavigationProvider { }
    public interface IStatusBarLabel { }
    public interface IUIHandler { }
    public interface IUndoRedoCommand { }
    public class MenuItemWrapper { }
    public class MercuryLogger { }
    public class ProgressChangeEventArgs { }
    public enum UserLevels { }
}

namespace CalroVex.VideoCapture
{
    public class VideoCaptureControlEx { }
}

namespace RequestCenter
{
    public interface IRequest { }
    public interface IRequestHandler { }
    public class RequestCenter { }
}
