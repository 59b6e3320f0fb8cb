/*
 * Enums classify a record value's storage kind and a verification outcome; a struct holds a
 * value's size, type name, decimal places and that outcome.
 */
using System;

namespace TF6420DBSrv.Data
{
    public enum E_RecordValueType
    {
        e_StandardDatatype,
        e_OneByteValue,
        e_StringValue,
        e_ByteStreamValue,
        e_StructValue
    }

    public enum E_VerifyResult
    {
        e_unchecked,
        e_check_OK,
        e_check_Failed,
        e_check_TypeWarning,
        e_check_TypeError,
        e_check_SizeWarning,
        e_check_SizeError
    }

    public struct ST_VerifyDataInfo
    {
        public Int32 Size;
        public string Type;
        public Int16 Decimalplaces;
        /// <summary>
        /// Defaults to e_unchecked, the enum's zero member.
        /// </summary>
        public E_VerifyResult Result;
    }
}
