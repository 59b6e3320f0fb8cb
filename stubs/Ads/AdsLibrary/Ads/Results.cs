// Stand-in for the ADS library's result classes returned by the asynchronous client calls and by
// the server handlers.
namespace TwinCAT.Ads
{
    /// <summary>Outcome of an ADS call: the ADS return code and the invoke id.</summary>
    public class ResultAds
    {
        public ResultAds(AdsErrorCode errorCode, uint invokeId)
        {
            ErrorCode = errorCode;
            InvokeId = invokeId;
        }

        public AdsErrorCode ErrorCode { get; }

        public uint InvokeId { get; }

        public bool Succeeded => ErrorCode == AdsErrorCode.NoError;

        public void ThrowOnError()
        {
            if (!Succeeded)
                throw new AdsErrorException("ADS call failed", ErrorCode);
        }

        public static ResultAds CreateSuccess(uint invokeId) => new ResultAds(AdsErrorCode.NoError, invokeId);

        public static ResultAds CreateError(AdsErrorCode errorCode) => new ResultAds(errorCode, 0);
    }

    /// <summary>Result carrying a value.</summary>
    public class ResultValue<T> : ResultAds
    {
        public ResultValue(AdsErrorCode errorCode, T value, uint invokeId = 0) : base(errorCode, invokeId)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>Result of a read value (primitive, string or raw bytes).</summary>
    public class ResultAnyValue : ResultValue<object>
    {
        public ResultAnyValue(AdsErrorCode errorCode, object value, uint invokeId = 0) : base(errorCode, value, invokeId) { }
    }

    /// <summary>Result of ReadDeviceInfo.</summary>
    public class ResultDeviceInfo : ResultValue<DeviceInfo>
    {
        public ResultDeviceInfo(AdsErrorCode errorCode, DeviceInfo deviceInfo, uint invokeId = 0) : base(errorCode, deviceInfo, invokeId) { }

        public DeviceInfo DeviceInfo => Value;

        public AdsVersion Version => Value?.Version;
    }

    /// <summary>Result of ReadState.</summary>
    public class ResultReadDeviceState : ResultValue<StateInfo>
    {
        public ResultReadDeviceState(AdsErrorCode errorCode, StateInfo state, uint invokeId = 0) : base(errorCode, state, invokeId) { }

        public StateInfo State => Value;

        public static ResultReadDeviceState CreateSuccess(StateInfo state) => new ResultReadDeviceState(AdsErrorCode.NoError, state);
    }

    /// <summary>Result of a client read into a caller buffer.</summary>
    public class ResultRead : ResultAds
    {
        public ResultRead(AdsErrorCode errorCode, int readBytes, uint invokeId = 0) : base(errorCode, invokeId)
        {
            ReadBytes = readBytes;
        }

        public int ReadBytes { get; }
    }

    /// <summary>Result of a write.</summary>
    public class ResultWrite : ResultAds
    {
        public ResultWrite(AdsErrorCode errorCode, uint invokeId) : base(errorCode, invokeId) { }
    }

    /// <summary>Answer of a server to a Read request.</summary>
    public class ResultReadBytes : ResultAds
    {
        public ResultReadBytes(AdsErrorCode errorCode, Memory<byte> data, uint invokeId) : base(errorCode, invokeId)
        {
            Data = data;
        }

        public Memory<byte> Data { get; }

        public static ResultReadBytes CreateError(AdsErrorCode errorCode, uint invokeId) => new ResultReadBytes(errorCode, Memory<byte>.Empty, invokeId);
    }

    /// <summary>Answer of a server to a ReadWrite request.</summary>
    public class ResultReadWriteBytes : ResultAds
    {
        public ResultReadWriteBytes(AdsErrorCode errorCode, Memory<byte> data, uint invokeId) : base(errorCode, invokeId)
        {
            Data = data;
        }

        public Memory<byte> Data { get; }

        public static ResultReadWriteBytes CreateError(AdsErrorCode errorCode, uint invokeId) => new ResultReadWriteBytes(errorCode, Memory<byte>.Empty, invokeId);
    }
}
