/*
 * Decodes the AMS router's 32-byte status structure into properties. It reads five UInt32
 * counters, a Boolean with three padding bytes, and two mailbox UInt32 values. AMSPORT_ROUTER is
 * the port that TargetRoutes connects to.
 */
using System;
using System.IO;

namespace TF6420DBSrv.ADSCommunication
{
    public class RouterStatusInfo
    {
        /* ADS-Port of AMS-Router */
		public const int AMSPORT_ROUTER = 1;

        /* ADS-Group 1: SYSDATA */
		public const uint ROUTERADSGRP_SYSDATA = 1;

		/* ADS-Offsets of group ROUTERADSGRP_SYSDATA:*/
		public const uint ROUTERADSOFFS_SYSDATA_STATUSINFO = 1;	/* struct AmsRouterStatusInfo */

		public UInt32 maxMem { get; set; }
		public UInt32 maxMemAvail { get; set; }
		public UInt32 regPorts { get; set; }
		public UInt32 regDrivers { get; set; }
		public UInt32 regTrans { get; set; }
		public Boolean debugWindow { get; set; }
		public UInt32 mailboxSize { get; set; }
		public UInt32 mailboxUsedEntrys { get; set; }

		public static int Size { get { return 32; } }

		/// <summary>
		/// BinaryReader throws EndOfStreamException if the memory holds fewer than 32 bytes; any
		/// bytes past 32 are ignored.
		/// </summary>
		public RouterStatusInfo(System.Memory<byte> stream)
		{
            using(BinaryReader br = new BinaryReader(new System.IO.MemoryStream(stream.ToArray())))
            {
                maxMem = br.ReadUInt32();
                maxMemAvail = br.ReadUInt32();
                regPorts = br.ReadUInt32();
                regDrivers = br.ReadUInt32();
                regTrans = br.ReadUInt32();
                debugWindow = br.ReadBoolean();
                // Skips the alignment bytes after the 1-byte Boolean, so mailboxSize starts at
                // offset 24.
                br.ReadBytes(3);
                mailboxSize = br.ReadUInt32();
                mailboxUsedEntrys = br.ReadUInt32();
            }
		}
	}
}
