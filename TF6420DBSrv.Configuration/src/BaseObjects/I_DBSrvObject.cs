/*
 * Base contract giving each configuration object a settable uint ID and a read-only object type.
 */
namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface I_DBSrvObject
    {
        uint ID { get; set; }

        E_DBSrvObjType Type { get; }
    }
}
