/*
 * Holds the settings that tie one Mercury signal to instrument types, calibration types, node role
 * and other variables by Guid. The signal id is fixed at construction. Every other setting starts
 * at a default, false or an empty list, and callers or derived classes change it afterwards.
 */
using System;
using System.Collections.Generic;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.InstrumentSupport;
using CalroVex.Variables;

namespace CalroVex.Mercury.General
{
    public abstract class MercuryVariableAssociations : IMercuryVariableAssociations
    {
        private readonly int _signal;

        public MercuryVariableAssociations(int signal)
        {
            _signal = signal;
            IsModulation = false;
            Node = MercuryNodeRole.Internal;
            IsServiceDiagnostic = false;
            IsRequired = false;
            // The lists start empty rather than null, so callers can add entries straight away.
            CalibrationTypes = new List<CalibrationTypes>();
            AssociatedVariables = new List<Guid>();
            InstrumentTypes = new List<InstrumentType>();
            IsRaw = false;
            NormalUserPermitted = false;   // default to false, for BC of custom variables
        }

        public int SignalId { get { return _signal; } }

        public bool IsModulation { get; set; }
        public MercuryNodeRole Node { get; set; }
        public bool IsRequired { get; set; }
        public List<CalibrationTypes> CalibrationTypes { get; set; }
        public List<Guid> AssociatedVariables { get; set; }
        /// <summary>
        /// Only derived classes may replace this list, but any caller can still add to or remove
        /// from the list it returns.
        /// </summary>
        public List<InstrumentType> InstrumentTypes { get; protected set; }
        public bool IsRaw { get; set; }
        public bool NormalUserPermitted { get; set; }
        public bool IsServiceDiagnostic { get; set; }
    }
}
