/*
 * Pairs a raw byte buffer with a tag saying what kind of value the bytes hold; the object is fixed
 * once constructed because both setters are private.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    public class ParameterValueInfo
    {
        public enum ValueType
        {
            e_StandardDatatype,
            e_OneByteValue,
            e_StringValue,
            e_ByteStreamValue,
            e_StructValue,
        }

        public ParameterValueInfo(byte[] v, ValueType t)
        {
            Value = v;
            Type = t;
        }
        
        

        public ValueType Type { get; private set; }
        public byte[] Value { get; private set; }

        /// <summary>
        /// Byte length of Value, or 0 when the buffer is null, so callers need no null check before
        /// sizing.
        /// </summary>
        public int Size 
        {
            get 
            {
                if (Value != null)
                {
                    return Value.Length;
                }
                return 0;
            }
        }
    }
}
