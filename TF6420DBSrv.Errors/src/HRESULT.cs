using System;
using TF6420DBSrv.Errors.Core.Resources;

namespace TF6420DBSrv.Errors
{
    /// <summary>
    /// Result code in the HRESULT layout: bit 31 error flag, bits 16-26 facility, bits 0-15 code.
    /// </summary>
    public class HRESULT
    {
        /// <summary>
        /// The facility numbers are those of the ErrorMessages key families (F1811_C*, ...).
        /// </summary>
        public enum E_Facility
        {
            eUNDEF = 0,
            eTcDBSrv_ADSDev = 1811,
            eTcDBSrv_Internal = 1891,
            eTcDBSrv_DB = 1892,
            eTcDbSrv_NoSqlDB = 1894
        }

        public HRESULT(int value)
        {
            Value = value;
        }

        public HRESULT(E_Facility facility, bool error, ushort code)
        {
            Value = (error ? unchecked((int)0x80000000) : 0) | ((int)facility << 16) | code;
        }

        public static HRESULT S_OK
        {
            get { return new HRESULT(0); }
        }

        public static HRESULT E_UnknownInternalError
        {
            get { return new HRESULT(E_Facility.eTcDBSrv_Internal, true, 1000); }
        }

        public int Value { get; }

        public ushort Code
        {
            get { return (ushort)(Value & 0xFFFF); }
        }

        public E_Facility Facility
        {
            get { return (E_Facility)((Value >> 16) & 0x7FF); }
        }

        public override string ToString()
        {
            return string.Format("0x{0:X8}", Value);
        }
    }

    /// <summary>
    /// Looks the text of a result code up in the ErrorMessages resources (key F{facility}_C{code}).
    /// </summary>
    public class ErrorMessage
    {
        public string GetErrorMsg(HRESULT hr)
        {
            if (hr == null)
            {
                return string.Empty;
            }
            return ErrorMessages.ResourceManager.GetString(string.Format("F{0}_C{1}", (int)hr.Facility, hr.Code), ErrorMessages.Culture) ?? string.Empty;
        }
    }
}
