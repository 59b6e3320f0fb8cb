using System;
using System.IO;
using TF6420DBSrv.DatabaseTypes.Core.Extension;

namespace TF6420DBSrv.ADSCommunication
{
	public class AmsRegisterPort
	{
		public enum AMSPORT_TYPE
		{
			PORTTYPE_INVALID = -1,
			PORTTYPE_ROUTER = 0,
			PORTTYPE_R3PORT = 1,
			PORTTYPE_R0CTRLPORT = 2,
			PORTTYPE_R0TASKPORT = 3,
			PORTTYPE_R0IOPORT = 4,
			PORTTYPE_TPPORT = 5,
			PORTTYPE_R3PORTITF = 6,
			PORTTYPE_R0CTRLPORTITF = 7,
			PORTTYPE_R0TASKPORTITF = 8,
			PORTTYPE_R0IOPORTITF = 9,
			PORTTYPE_TPPORTITF = 16,
			PORTTYPE_MAXVAL = 0xff,
		};

		public const int AMSPORT_NAMESIZE = 31;

		/* ADS-Group 2: PORTDATA */
		public const uint ROUTERADSGRP_PORTDATA = 2;

		/* ADS-Offsets of group ROUTERADSGRP_PORTDATA:*/
		public const uint ROUTERADSOFFS_PORTDATA_ALLPORTS = 1;	/* struct AmsRegisterPort */

        public bool m_bFixedPort { get; set; }
        public UInt16 m_port { get; set; }
        public UInt16 m_queueSize { get; set; }
		public AMSPORT_TYPE m_portType { get; set; }
        public UInt32 m_dwPortAttrib { get; set; }
        public string m_szPortName { get; set; }


		/// <summary>
		/// Fixed wire size of one port entry: bool plus 3 padding bytes, two UInt16, Int32, UInt32
		/// (16 bytes), then 32 bytes left for the name. Callers slice the port table in steps of
		/// this size.
		/// </summary>
		public static int Size { get { return 48; } }

		public AmsRegisterPort(byte[] buffer)
		{
			using (BinaryReader br = new BinaryReader(new System.IO.MemoryStream(buffer)))
            {
                // ------------------struct AmsRegisterPort:----------------------
                // bool  bFixedPort;
                // UInt16 port;         /* Port no. */
                // UInt16 queueSize;    /* Field for the queue length */
                // AMSPORT_TYPE [Int32] portType;       /* Port type */
                // UInt32 dwPortAttrib;    /* Auto/manual allocation of the address of the TwinCAT3-AMS-Port */
                // char szPortName[31 bytes];  /* Name of the TwinCAT3 process, e.g. "IO" */

                m_bFixedPort = br.ReadBoolean();
                // Padding after the bool so that port starts at offset 4.
                br.ReadBytes(3);

                m_port = br.ReadUInt16();
                m_queueSize = br.ReadUInt16();

                int intValue = br.ReadInt32();
				// Enum.ToObject accepts any integer, so values with no named member come through
				// unchanged and no exception is raised.
				m_portType = (AMSPORT_TYPE)Enum.ToObject(typeof(AMSPORT_TYPE), intValue);

                m_dwPortAttrib = br.ReadUInt32();
                // The name takes every byte left after the fixed fields: 48 - 16 = 32 for a
                // standard entry.
                m_szPortName = br.ReadPlcAnsiString((uint)(buffer.Length - br.BaseStream.Position));
            }
		}	
	}
}
