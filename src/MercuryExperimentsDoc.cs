/*
 * A document that holds the single experiments view for one instrument. The constructor stores the
 * instrument, then has the instrument's view factory create the experiment view settings, which
 * are added and made active. Undo and redo are inert: descriptions are empty and every action or
 * query returns false. None of its views can be removed, and LoadProgressChanged keeps no
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.Mercury.IO;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;
using System.Windows.Forms;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// Document, which holds Mercury AppViews.
    /// </summary>
    public class MercuryExperimentsDoc : AppDocBase
    {
        #region Private Fields

        /// <summary>
        /// Set once in the constructor; AppViewFactory reads through it for every view this
        /// document creates.
        /// </summary>
        private readonly IInstrument _instrument;

        #endregion Private Fields

        #region Public Constructors

        public MercuryExperimentsDoc(IInstrument instrument)
        {
            // The instrument is stored first because CreateDefaultViews reaches the view factory
            // through Instrument.
            _instrument = instrument;
            CreateDefaultViews();
        }

        #endregion Public Constructors

        #region Private Methods

        private void MercuryExperimentDocs_LoadProgressChanged(object sender, ProgressChangeEventArgs e)
        {
        }

        #endregion Private Methods

        #region Public Properties

        public IInstrument Instrument
        {
            get { return _instrument; }
        }

        /// <summary>
        /// Distinguishes this document from the calibration document, which reports
        /// InstrumentCalibration.
        /// </summary>
        public override int Type
        {
            get { return (int)AppDocType.InstrumentExperiment; }
        }

        /// <summary>
        /// Fixed context string; the calibration document reports "Calibration" instead.
        /// </summary>
        public override string Context { get { return "Experiments"; } }

        protected override IAppViewFactory AppViewFactory { get { return Instrument.AppViewFactory; } }

        #endregion Public Properties

        #region IAppDoc

        /// <summary>
        /// Always empty, read under the base lock.
        /// </summary>
        public override string UndoDescription { get { lock (key) { return string.Empty; } } }
        public override string RedoDescription { get { lock (key) { return string.Empty; } } }

        /// <summary>
        /// Every command is refused, so no undo history builds up; Undo, Redo, CanUndo and CanRedo
        /// also always return false.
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
        /// Both Flush overloads take the lock and do nothing else; the list argument is ignored.
        /// </summary>
        public override void Flush()
        {
            lock (key)
            {

            }
        }

        public override void Flush(List<object> toRemove)
        {
            lock (key)
            {

            }
        }
        /// <summary>
        /// All removal checks return false, so the experiments view cannot be closed through them.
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

        #endregion

        /// <summary>
        /// Subscriptions are discarded, so no handler is ever called; sealed so subclasses cannot
        /// change this.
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

        #region IAppDoc overrides
        /// <summary>
        /// res is false when tested, so the base implementation always supplies the answer.
        /// </summary>
        public override bool TweakMenuItem(MenuItemWrapper mi)
        {
            bool res = false;
            if (!res)
                res = base.TweakMenuItem(mi);
            return res;
        }

        /// <summary>
        /// Handles no menu commands itself.
        /// </summary>
        public override bool HandleCmd(MenuItemWrapper mi)
        {
            return false;
        }

        /// <summary>
        /// Sealed, so the constructor's call cannot be redirected by a subclass. It creates
        /// experiment view settings through the instrument's factory, adds them, and makes them the
        /// active view.
        /// </summary>
        public override sealed void CreateDefaultViews()
        {
            IAppViewSettings viewSettings = AppViewFactory.CreateViewSettings(AppViewType.AppViewMercuryExperiment);

            AddView(viewSettings);
            ActiveView = viewSettings;
        }
        #endregion
    }
}
