/*
 * Carries the state of one task together with its error details. A new instance starts in Wait
 * with no error, an S_OK code and an empty message. Clear sets the message and code to null and
 * leaves Status and ErrorType unchanged.
 */
using System;
using TF6420DBSrv.Errors;

namespace TF6420DBSrv.Core.Server
{
    public class TaskStatusInfo
    {
        public enum E_Status
        {
            Running,
            Wait,
            Error,
            Done,
            Done_WithData,
            Dispose
        }
        private E_Status _Status = E_Status.Wait;
        public TaskStatusInfo() 
        {
            ErrorType = TF6420DBSrv.Errors.TcDBSrvException.E_ErrorType.noError;
            ErrorID = TF6420DBSrv.Errors.HRESULT.S_OK; 
            ErrorMsg = String.Empty; 
        }
        public E_Status Status 
        { 
            get { return _Status; } 
            set { _Status = value; } 
        }
        public TcDBSrvException.E_ErrorType ErrorType { get; set; }
        public HRESULT ErrorID { get; set; }
        public string ErrorMsg { get; set; }
        public void Clear()
        {
            this.ErrorMsg = null;
            this.ErrorID = null;
        }
    }
}
