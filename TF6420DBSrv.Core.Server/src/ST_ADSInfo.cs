using TwinCAT.Ads;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Header of an ADS request as the handlers see it: kind of request, sender and the request's
/// index group, index offset and lengths.
/// </summary>
public class ST_ADSInfo
{
    public E_ADSType type;
    public AmsAddress addr;
    public uint invokeId;
    public uint iGroup;
    public uint iOffset;
    public uint readLength;
    public uint writeLength;

    public ST_ADSInfo(E_ADSType type, AmsAddress addr, uint invokeId, uint iGroup, uint iOffset, uint readLength)
    {
        this.type = type;
        this.addr = addr;
        this.invokeId = invokeId;
        this.iGroup = iGroup;
        this.iOffset = iOffset;
        this.readLength = readLength;
    }

    public ST_ADSInfo(E_ADSType type, AmsAddress addr, uint invokeId, uint iGroup, uint iOffset, uint readLength, uint writeLength)
        : this(type, addr, invokeId, iGroup, iOffset, readLength)
    {
        this.writeLength = writeLength;
    }
}
