namespace TF6420DBSrv.Core.Server;

/// <summary>
/// What a read/write handler gets: the bytes the client wrote and the request header.
/// </summary>
public class ReadWriteCallbackInfo
{
    public ReadWriteCallbackInfo(ReadOnlyMemory<byte> data, ST_ADSInfo adsInfo)
    {
        Data = data;
        ADSInfo = adsInfo;
    }

    public ReadOnlyMemory<byte> Data { get; }

    public ST_ADSInfo ADSInfo { get; }
}
