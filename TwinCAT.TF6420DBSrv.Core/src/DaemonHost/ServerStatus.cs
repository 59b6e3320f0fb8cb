/*
 * Immutable snapshot pairing a timestamp with an ADS state and a liveness flag.
 */
using System;
using TwinCAT.Ads;

namespace TwinCAT.TF6420DBSrv.Core.DaemonHost
{
    public record ServerStatus(
        DateTime Timestamp,
        AdsState State,
        bool IsAlive
    );
}
