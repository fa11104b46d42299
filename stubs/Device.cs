// Stand-in for the instrument device: the connected instrument, its Cortex (file store, calibrations), nodes, autosampler and transducer.
using System;
using System.Collections.Generic;

namespace CalroVex.InstrumentSupport
{
    public interface IMercuryInstrument { }
    public class INST_ACCESS { }
    public enum InstrumentConnectionState { }
    public enum MercuryNodeRole { }
}

namespace CalroVex.MercuryDeviceSupport
{
    public interface IMercuryNode { }
    public enum MercuryKnownFileType { }
}
