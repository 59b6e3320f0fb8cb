/*
 * Kinds of ADS request: read, write, notification and device queries.
 */
namespace TF6420DBSrv.Core.Server;

public enum E_ADSType
{
    eADS_Read,
    eADS_ReadWrite,
    eADS_Write,

    eADS_Notification,

    eADS_ReadDevInfo,
    eADS_ReadState
};
