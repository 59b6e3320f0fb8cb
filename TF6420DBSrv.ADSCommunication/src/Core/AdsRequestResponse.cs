using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using TF6420DBSrv.Configuration.BaseObjects;
using Errors = TF6420DBSrv.Errors;
using TwinCAT.Ads;


namespace TF6420DBSrv.ADSCommunication.Core
{
    #region BaseClass
    /// <summary>
    /// Class for the Ads request (AdsReq) and response (AdsResp) structures.
    /// </summary>
    public class AdsReqResponse
    {
        #region Data

        /// <summary>
        /// Memory for the stuct data
        /// 
        /// With every derivation form this class have to be adapted to the Ads definition
        /// </summary>
        protected byte[] memory;

        #endregion

        #region Ctor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="responseLength">The requested data length for a ADS response</param>
        public AdsReqResponse(UInt32 responseLength)
        {
            // The buffer size is fixed at construction. Every later copy is clipped to this
            // length.
            this.memory = new byte[responseLength];

            this.ADSReturnCode = AdsErrorCode.NoError;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Overall ReturnData read (no indexgroup, offset, etc). Will be override with an the derived 
        /// class to protect the header data from beeng omitted as return value
        /// </summary>
        public virtual byte[] ReturnData
        {
            get { return this.memory; }
        }

        /// <summary>
        /// Ads Return state for the AdsDevice.Read / AdsDevice.Write function
        /// </summary>
        public AdsErrorCode ADSReturnCode { get; set; }

        /// <summary>
        /// Set the Return data based on the derived classes mimiced return data structures.
        /// </summary>
        /// <param name="data"></param>
        public virtual void SetReturnData(byte[] data)
        {
            if (data != null)
            {
                // Data longer than the buffer is cut off at the buffer length. Shorter data leaves
                // the remaining bytes unchanged.
                if (data.Length <= ReturnData.Length)
                {
                    data.CopyTo(this.ReturnData, 0);
                }
                else
                {
                    data.AsSpan().Slice(0, ReturnData.Length).ToArray().CopyTo(this.ReturnData, 0);
                }
            }
        }

        /// <summary>
        /// Get the memory raw data over the entire lenght (header+data)
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            return this.memory;
        }

        #endregion
    }
    #endregion

    #region AdsStatus
    /// <summary>
    /// Ads status structure
    /// </summary>
    /// <remarks>
    /// <pre>
    /// <code>   
    ///   [StructLayout(LayoutKind.Explicit, Size = 10)]
    ///   public struct RETWRITE_STAT
    ///   {
    ///       [FieldOffset(0)]
    ///       public UInt32 dwErrorID;       // Errorcode
    ///       [FieldOffset(4)]
    ///       public UInt32 dwThreadKey;     // Internal ID of thread
    ///       [FieldOffset(8)]
    ///       public UInt16 wStatus;         // Actual status of thread
    ///   }
    ///
    ///   [StructLayout(LayoutKind.Explicit, Size = 96)]
    ///   struct RETWRITE_STAT <- Return value of write commands
    ///   {
    ///        [FieldOffset(0)]
    ///        unsigned int dwErrorID;     V1.11.0089 and higher 
    ///        [FieldOffset(4)]
    ///        unsigned int dwThreadKey;   V1.11.0089 and higher !!changed with V1.08.0072
    ///        [FieldOffset(8)]
    ///        unsigned short wStatus  ;   V1.11.0089 and higher (0= thread running, 1= thread waits, 2= thread was terminated by an error
    ///                                                              3=thread has done its job)
    ///        [FieldOffset(10)]
    ///        unsigned char Reserved[44]; V1.07.0073 and higher 
    /// 
    ///        [FieldOffset(54)]
    ///        char ArrivedString[128]     V1.11.0089 and higher
    /// }
    /// </code>
    /// </pre>
    /// </remarks>
    public class AdsStatusReqResponse : AdsReqResponse
    {
        
        /// <summary>
        /// Stored in 2 bytes at offset 8. Done_WithData and Dispose extend the 0 to 3 range
        /// described in the layout above.
        /// </summary>
        public enum E_Status : int
        {
            Running = 0,    //<- 0= thread running
            Wait = 1,       //<- 1= thread waits
            Error = 2,      //<- 2= thread was terminated by an error
            Done = 3,       //<- 3=thread has done its job
            Done_WithData = 4,
            Dispose = 0x05
        }
        
        /// <summary>
        /// 4 bytes of error id, 4 bytes of thread key and 2 bytes of status. Return data begins at
        /// byte 10.
        /// </summary>
        private const int HeaderLength = 10;

        #region Ctor

        public AdsStatusReqResponse() : base(HeaderLength)
        {
            this.ErrorID = Errors.HRESULT.S_OK;
            this.Status = E_Status.Running;
            // ErrorType and ErrorMsg are kept only in memory and are not written into the byte
            // buffer.
            this.ErrorType = Errors.TcDBSrvException.E_ErrorType.noError;
            this.ErrorMsg = string.Empty;

            this.ThreadKey = 0;
        }

        /// <summary>
        /// The length is raised to at least the header size, so the header fields always fit. For
        /// example, 4 becomes 10.
        /// </summary>
        public AdsStatusReqResponse(UInt32 responseLength) : base(responseLength < HeaderLength ? (UInt32)HeaderLength : responseLength)
        {
            this.ErrorID = Errors.HRESULT.S_OK;
            this.Status = E_Status.Running;
            this.ErrorType = Errors.TcDBSrvException.E_ErrorType.noError;
            this.ErrorMsg = string.Empty;

            this.ThreadKey = 0;
        }

        #endregion

        /// <summary>
        /// The ADS commands error information. Report if the commands tread processing had errors or not.
        /// </summary>
        public Errors.HRESULT ErrorID
        {
            get
            {
                // Read from bytes 0 to 3 in host byte order, as BitConverter does.
                return new Errors.HRESULT(BitConverter.ToInt32(new ArraySegment<byte>(this.memory, 0, 4)));
            }
            set
            {
                BitConverter.GetBytes(value.Value).CopyTo(this.memory, 0);
            }
        }

        /// <summary>
        /// Checkin key received from the Ads server to check if the
        /// right ADS command processing is queryed
        /// </summary>
        public UInt32 ThreadKey
        {
            get
            {
                return BitConverter.ToUInt32(new ArraySegment<byte>(this.memory, 4, 4));
            }
            set
            {
                BitConverter.GetBytes(value).CopyTo(this.memory, 4);
            }
        }

        /// <summary>
        /// The ADS commands processing status
        /// </summary>
        public E_Status Status
        {
            get
            {
                // Read as a 16-bit value and cast without checking; values outside the enum come
                // through as undefined E_Status.
                return (E_Status)BitConverter.ToInt16(new ArraySegment<byte>(this.memory, 8, 2));
            }
            set
            {
                BitConverter.GetBytes((Int16)value).CopyTo(this.memory, 8);
            }
        }

        #region Methods
        
        /// <summary>
        /// Overall ReturnData read (no indexgroup, offset, etc). 
        /// </summary>
        public override byte[] ReturnData
        {
             get 
             {
                 // Returns a copy. Writing into the returned array does not change the buffer; use
                 // SetReturnData for that.
                 ArraySegment<byte> dataSpan = new ArraySegment<byte>(this.memory, HeaderLength, this.memory.Length - HeaderLength);
                 return dataSpan.ToArray();
             }
        }

        /// <summary>
        /// Set the Return data based on the derived classes mimiced return data structures.
        /// </summary>
        /// <param name="data"></param>
        public override void SetReturnData(byte[] data)
        {
            if (data != null)
            {
                ArraySegment<byte> dataSpan = new ArraySegment<byte>(this.memory, HeaderLength, this.memory.Length - HeaderLength);

                // ReturnData builds a fresh copy on every call here, but only its length is used.
                // The data is clipped to the area after the header, and the header bytes are never
                // overwritten.
                if (data.Length <= ReturnData.Length)
                {
                    data.CopyTo(dataSpan.AsMemory());
                }
                else
                {
                    data.AsSpan().Slice(0, ReturnData.Length).ToArray().CopyTo(dataSpan.AsMemory());
                }                
            }
        }

        #endregion

        /// <summary>
        /// Information about the error type value.
        /// </summary>
        public TF6420DBSrv.Errors.TcDBSrvException.E_ErrorType ErrorType { get; set; }
        /// <summary>
        /// The error message descriping the fault.
        /// </summary>
        public string ErrorMsg { get; set; }

        /// <summary>
        /// Set an error state of the Responce-Status byte
        /// </summary>
        /// <param name="ex">Exception, general or a TcDBSrvException</param>
        public void SetErrorState(Exception ex)
        {
            // A TcDBSrvException keeps its own code and type. Any other exception is reported as
            // an unknown internal error of type Internal.
            Errors.TcDBSrvException e = ex as Errors.TcDBSrvException;
            if (e != null)
            {
                this.ErrorID = e.ErrorCode;
                this.ErrorType = e.ErrorType;
            }
            else
            {
                this.ErrorID = Errors.HRESULT.E_UnknownInternalError;
                this.ErrorType = Errors.TcDBSrvException.E_ErrorType.InternalError;
            }

            this.Status = E_Status.Error;
            // The message comes from ex, so a null ex throws here.
            this.ErrorMsg = ex.Message;
        }
        
        public void SetErrorState(Errors.HRESULT errID, Errors.TcDBSrvException.E_ErrorType errType, E_Status state, string errMsg)
        {
            this.ErrorID = errID;
            this.ErrorType = errType;
            this.Status = state;
            this.ErrorMsg = errMsg;
        }
    }
    #endregion
}
