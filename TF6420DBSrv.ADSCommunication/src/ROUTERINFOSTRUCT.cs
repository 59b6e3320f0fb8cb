using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TwinCAT.Ads;

namespace TF6420DBSrv.ADSCommunication
{
    /// <summary>
    /// Router port information structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct ROUTERINFOSTRUCT
    {
        /// <summary>
        /// Reserved 
        /// </summary>
        public UInt32 reserved1;
        /// <summary>
        /// Local adssrv port
        /// </summary>
        public System.UInt16 port;
        /// <summary>
        /// Queue size of the port
        /// </summary>
        public System.Int16 queueSize;
        /// <summary>
        /// Port type
        /// </summary>
        public Int16 portType;
        /// <summary>
        /// System reserved
        /// </summary>
        public Int16 reserved2;
        /// <summary>
        /// TwinCAT system device port attribute
        /// </summary>
        public System.Int16 portAttr;
        /// <summary>
        /// System reserved
        /// </summary>
        public Int16 reserved3;
        /// <summary>
        /// name of the system device
        /// </summary>
        public string name;
        /// <summary>
        /// System reserved
        /// </summary>
        public uint reserved4;
        /// <summary>
        /// AmsNetId of the router.
        /// </summary>
        public AmsNetId netId;
    }
    
}
