/*
 * Holds PX4 parameters as their raw 4 wire bytes tagged with a MAVLink type, and decodes them to a
 * double when read. MAVLinkParamList keeps them by name behind a lock, so threads reading and
 * writing see a consistent dictionary.
 */
using MavLinkNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace torsaFen.IxvaRex
{
    public enum ParameterValuesSource { None, Vehicle, StoredSet }

    public class MAVLinkParam
    {
        public string Name;
        public ushort ParamIndex;
        public MavParamType Type;
        /// <summary>
        /// The 4 value bytes as on the wire: PX4 sends an integer as its own bytes, not as a float.
        /// </summary>
        public byte[] data;

        /// <summary>
        /// Unsigned and signed integer types keep 4 integer bytes; every other type, including the
        /// 64-bit ones, is stored as a float. For example, 3 as INT32 gives bytes 03 00 00 00.
        /// </summary>
        public MAVLinkParam(string name, double value, MavParamType type)
        {
            Name = name;
            Type = type;
            switch (type)
            {
                case MavParamType.UINT8: case MavParamType.UINT16: case MavParamType.UINT32:
                    data = BitConverter.GetBytes((uint)value); break;
                case MavParamType.INT8: case MavParamType.INT16: case MavParamType.INT32:
                    data = BitConverter.GetBytes((int)value); break;
                default:
                    data = BitConverter.GetBytes((float)value); break;
            }
        }

        public double Value
        {
            get
            {
                // Reads only the bytes the type needs, so 0xFF in data[0] gives -1 as INT8 and 255
                // as UINT8. Floats widen to double, so 0.1f reads as 0.100000001490116, which is
                // why SafetyProfile compares as float.
                switch (Type)
                {
                    case MavParamType.UINT8: return data[0];
                    case MavParamType.INT8: return (sbyte)data[0];
                    case MavParamType.UINT16: return BitConverter.ToUInt16(data, 0);
                    case MavParamType.INT16: return BitConverter.ToInt16(data, 0);
                    case MavParamType.UINT32: return BitConverter.ToUInt32(data, 0);
                    case MavParamType.INT32: return BitConverter.ToInt32(data, 0);
                    default: return BitConverter.ToSingle(data, 0);
                }
            }
        }
    }

    /// <summary>
    /// The parameters by name.
    /// </summary>
    public class MAVLinkParamList
    {
        private readonly Dictionary<string, MAVLinkParam> byName = new Dictionary<string, MAVLinkParam>();

        public MAVLinkParam this[string name]
        {
            // An unknown name gives null instead of throwing; SafetyProfile.Differences treats
            // that as a missing parameter.
            get { lock (byName) return byName.TryGetValue(name, out MAVLinkParam p) ? p : null; }
            // Assigning an existing name replaces its entry.
            set { lock (byName) byName[name] = value; }
        }

        public MAVLinkParam[] ToArray()
        {
            // Copies the values under the lock, so the caller can iterate while other threads add
            // parameters.
            lock (byName) return byName.Values.ToArray();
        }
    }
}
