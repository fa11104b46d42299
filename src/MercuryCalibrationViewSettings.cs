/*
 * Settings for the calibration view. ConnectView and DisconnectView attach and detach the tab that
 * displays them. Fast serialization brackets an empty body between the helper's header calls,
 * under type id 13575 and version 1.
 */
using System;
using System.IO;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.Mercury.IO;
using CalroVex.Utils;

namespace CalroVex.Mercury.General
{
    public class MercuryCalibrationViewSettings : AppViewSettingsBase
    {
        #region Constructors

        public MercuryCalibrationViewSettings() : base(AppViewType.AppViewMercuryCalibration) { }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// PhysicalView holds the tab until DisconnectView sets it back to null.
        /// </summary>
        public void ConnectView(IAppView tab)
        {
            PhysicalView = tab;
        }

        public void DisconnectView()
        {
            PhysicalView = null;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Passed to both helpers together with Version; the experiments view settings use a
        /// different id, 13569.
        /// </summary>
        private short ObjectTypeId
        {
            get { return 13575; }
        }

        private byte Version
        {
            get { return 1; }
        }

        #endregion Properties

        #region fast serialization

        /// <summary>
        /// The body is read, and PostRead called, only when PreRead succeeds; the method returns
        /// PreRead's result and ignores FastReadContent's.
        /// </summary>
        public override bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            lock (Key)
            {
                FastSerializationReadHelper2 helper =
                    new FastSerializationReadHelper2(
                        ObjectTypeId, Version, reader, log, this);

                byte thisVersion;
                int thisByteCount;

                var readOK = helper.PreRead(out thisVersion, out thisByteCount);

                if (readOK)
                {
                    FastReadContent(reader, log, thisVersion, thisByteCount, o);
                    helper.PostRead();
                }
                return readOK;
            }
        }

        /// <summary>
        /// PreWrite must come before the body and PostWrite after it, so that the helper brackets
        /// the content.
        /// </summary>
        public override void FastWrite(BinaryWriter writer, object o)
        {
            lock (Key)
            {
                FastSerializationWriteHelper2 helper = new FastSerializationWriteHelper2(
                    ObjectTypeId, Version, writer);

                helper.PreWrite();

                FastWriteContent(writer, o);

                helper.PostWrite();
            }
        }

        /// <summary>
        /// Reads nothing and always returns true, so the helper's header is the whole record.
        /// </summary>
        private bool FastReadContent(BinaryReader reader, IFastSerializationLog log, byte thisVersion, int thisByteCount, object o)
        {
            return true;
        }

        private void FastWriteContent(BinaryWriter writer, object o)
        {
        }

        #endregion fast serialization
    }
}
