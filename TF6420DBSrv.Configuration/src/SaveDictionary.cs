using System;
using System.Collections.Generic;
using TF6420DBSrv.Errors;

namespace TF6420DBSrv.Configuration
{

    /// <summary>
    /// Helper class to manage ADS Notification Handle and Client Handle. This class is based on the Dictionary.
    /// It throws Exception if client handle cannot be found.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SaveDictionary<T> : Dictionary<UInt32, T>
    {
        /// <summary>
        /// The only constructor overwrites this default with errorReturnCode.
        /// </summary>
        UInt16 InternalError = 1000;
        /// <summary>
        /// Create a new Instance of Savedictonary
        /// </summary>
        /// <param name="errorReturnCode"></param>
        public SaveDictionary(UInt16 errorReturnCode)
        {
            InternalError = errorReturnCode;
        }
 
        /// <summary>
        /// Read / Write a table entry wich is indentified byc lient handle. If client handle cannot be found an exception will be thrown.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <exception cref="TcDBSrvException"></exception>
        public new T this[UInt32 key]
        {
            get
            {
                if (ContainsKey(key))
                    return base[key];
                else
                    throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_Internal, error: true, InternalError));
            }
            set
            {
                // Only replaces an existing entry. An unknown key is silently ignored, so new
                // entries must go through Add.
                if (ContainsKey(key))
                    base[key] = value;
            }
        }
    }
}
