/*
 * Pairs an ADS client with its device configuration, whose ID keys the connection list;
 * CloseConnection disposes the client and swallows any error.
 */
using TwinCAT.Ads;
using TF6420DBSrv.Configuration.BaseObjects;

namespace TF6420DBSrv.Core.Server.OldApi;

internal sealed class AdsDeviceTc2
{
    public AdsDeviceTc2(AdsClient client, ADSDevice dev)
    {
        AdsClient = client;
        AdsDevInfo = dev;
    }

    public AdsClient AdsClient { get; set; }
        
    public ADSDevice AdsDevInfo { get; set; }

    public void CloseConnection()
    {
        try
        {
            AdsClient?.Dispose();
        }
        catch
        {
            // ignored
        }
    }
}
