/*
 * Each member is its own bit, so one outcome can combine several results by bitwise OR.
 */
using System;
namespace TF6420DBSrv.DBTypeDefinition
{
    [Flags]
    public enum ValidationResult
    {
        /// <summary>
        /// Zero sets no bit, so test it by equality, since HasFlag(NotValidated) is always true.
        /// </summary>
        NotValidated = 0x0,
        Valid = 0x1,
        NotFound = 0x2,
        Remaining = 0x4,
        ContainsNotFound = 0x8,
        ContainsRemaining = 0x10,
        DifferentType = 0x20,
        DifferentLength = 0x40,
        Warning = 0x80,
        Error = 0x100
    }
}
