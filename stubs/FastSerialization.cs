// Stand-in for the fast binary serialisation helpers.
using System;
using System.Collections.Generic;

namespace CalroVex.CommonComponents.General.FastSerialization
{
    public interface IFastSerializationLog { }
    public interface IVeryFastSerializable { }
    public interface IVeryFastSerializableObjectFactory { }
}
