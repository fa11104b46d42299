/*
 * A document that holds a single calibration view for one instrument. The constructor stores the
 * instrument, has the instrument's view factory create the calibration view settings, and adds
 * them as the active view. Undo and redo are inert: every query reports nothing and every action
 * returns false. None of its views can be removed, and subscriptions to LoadProgressChanged are
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.Mercury.IO;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// Document, which holds Mercury Calibration View.
    /// </summary>
    public class MercuryCalibrationDoc : AppDocBase
    {
        #region Private Fields

        /// <summary>
        /// Set once in the constructor; AppViewFactory reads through it, so every view creation
        /// depends on it.
        /// </summary>
        private readonly IInstrument _instrument;

        #endregion Private Fields

        #region Public Constructors

        public MercuryCalibrationDoc(IInstrument instrument)
        {
            _instrument = instrument;
            // Runs after _instrument is assigned, since AppViewFactory dereferences Instrument.
            CreateDefaultViews();
            HideSingleTab = true;
        }

        #endregion Public Constructors

        #region Private Methods

        private void MercuryCalibrationDoc_LoadProgressChanged(object sender, ProgressChangeEventArgs e)
        {
        }

        #endregion Private Methods

        #region Public Properties

        public IInstrument Instrument
        {
            get { return _instrument; }
        }

        public override int Type
        {
            get { return (int)AppDocType.InstrumentCalibration; }
        }
        public override string Context { get { return "Calibration"; } }

        protected override IAppViewFactory AppViewFactory { get { return Instrument.AppViewFactory; } }

        #endregion Public Properties

        #region IAppDoc

        /// <summary>
        /// Both descriptions are always empty, read under the base lock.
        /// </summary>
        public override string UndoDescription { get { lock (key) { return string.Empty; } } }
        public override string RedoDescription { get { lock (key) { return string.Empty; } } }

        /// <summary>
        /// Every command is refused, so nothing ever enters an undo history; Undo, Redo, CanUndo
        /// and CanRedo below likewise always return false.
        /// </summary>
        public override bool Do(IUndoRedoCommand cmd)
        {
            lock (key)
            {
                return false;
            }
        }

        public override bool Undo()
        {
            lock (key)
            {
                return false;
            }
        }

        public override bool Redo()
        {
            lock (key)
            {
                return false;
            }
        }

        public override bool CanUndo()
        {
            lock (key)
            {
                return false;
            }
        }

        public override bool CanRedo()
        {
            lock (key)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the lock but clears nothing.
        /// </summary>
        public override void Flush()
        {
            lock (key)
            {

            }
        }

        /// <summary>
        /// Unlike the parameterless overload, this one takes no lock and ignores the list.
        /// </summary>
        public override void Flush(List<object> toRemove) { }

        /// <summary>
        /// All three removal checks return false, so the calibration view cannot be closed through
        /// them.
        /// </summary>
        public override bool CanRemoveView(IAppViewSettings view)
        {
            return false;
        }

        public override bool CanRemoveAllViewsButOne(IAppViewSettings view)
        {
            return false;
        }

        public override bool CanRemoveAllViews()
        {
            return false;
        }

        /// <summary>
        /// Handlers passed to add are dropped, so no subscriber is ever called; sealed so
        /// subclasses cannot restore it.
        /// </summary>
        public sealed override event EventHandler<ProgressChangeEventArgs> LoadProgressChanged
        {
            add { }
            remove { }
        }

        public override Image Image16
        {
            get
            {
                return Resources.TableView16;
            }
        }
        #endregion

        #region IAppDoc overrides
        /// <summary>
        /// res is always false at the test, so the result always comes from the base
        /// implementation.
        /// </summary>
        public override bool TweakMenuItem(MenuItemWrapper mi)
        {
            bool res = false;
            if (!res)
                res = base.TweakMenuItem(mi);
            return res;
        }

        public override bool HandleCmd(MenuItemWrapper mi)
        {
            return false;
        }

        /// <summary>
        /// Sealed, so a subclass cannot change what the constructor calls. It creates calibration
        /// view settings through the instrument's factory, adds them, and makes them active.
        /// </summary>
        public override sealed void CreateDefaultViews()
        {
            IAppViewSettings viewSettings = AppViewFactory.CreateViewSettings(AppViewType.AppViewMercuryCalibration);

            AddView(viewSettings);
            ActiveView = viewSettings;
        }
        #endregion
    }
}
