/*
 * Reads the AMS router's table of registered routes on a TwinCAT PC over ADS and keeps the routes
 * of one port type as a list of name and NetID pairs. ReadTargetRoutes connects to the router
 * port, reads a fixed-size block and hands it to CreateTargetRouteList. That method clears the
 * shared list, puts a "<Local>" entry for the queried NetID first, then decodes 200 fixed-width
 * records. After a read, callers look entries up by NetID, remove them by index, or show them
 * through ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Linq;
using TwinCAT.Ads;
using TF6420DBSrv.ADSCommunication;
using TF6420DBSrv.DBTypeDefinition;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace TF6420DBSrv.ADSCommunication
{
    public class TargetRouteInfo
    {
        public string PcName;
        public AmsNetId netID;
        /// <summary>
        /// Every constructor call in this file passes 0 here.
        /// </summary>
        public Byte countRuntimes;

        public TargetRouteInfo(string name, AmsNetId id, byte runtimes)
        {
            PcName = name;
            netID = id;
            countRuntimes = runtimes;
        }

        public TargetRouteInfo(string name, string netid, byte runtimes)
        {
            PcName = name;
            netID = new AmsNetId(netid);
            countRuntimes = runtimes;
        }
        public override string ToString()
        {
            // The name comes first, then five spaces, then the NetID in parentheses, for example
            // "CX1     (5.1.2.3.1.1)".
            return String.Format("{1}     ({0})", netID.ToString(), PcName);
        }
    }
    public class TargetRoutes
    {
        const int MaxRemotePcs = 200;
        const int MAX_ROUTE_NAME_LEN = 32;
        /// <summary>
        /// This is the number of 58-byte router records that are requested and then decoded, so it
        /// sets both the buffer size and the loop count.
        /// </summary>
        private int RegRemotePcs
        {
            get { return MaxRemotePcs; }
        }

        List<TargetRouteInfo> _TargetRouteList = new List<TargetRouteInfo>();
        public List<TargetRouteInfo> TargetRoutesList
        {
            get { return this._TargetRouteList; }
        }

        /// <summary>
        /// Read AMS-Routes on given TwinCAT Runtime PC
        /// </summary>
        /// <param name="netID">NetID of TwinCAT Runtime PC to read TargetRoutes</param>
        public async Task ReadTargetRoutes(string netID, CancellationToken ct)
        {
            CancellationTokenSource localCTS = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // A null or empty string falls back to the fixed local NetID "127.0.0.1.1.1".
            if (String.IsNullOrEmpty(netID)) netID = "127.0.0.1.1.1";
            await this.ReadTargetRoutes(new AmsNetId(netID), localCTS.Token);
            
        }

        /// <summary>
        /// Read AMS-Routes on given TwinCAT Runtime PC
        /// </summary>
        /// <param name="netID">NetID of TwinCAT Runtime PC to read TargetRoutes</param>
        public async Task ReadTargetRoutes(AmsNetId netID, CancellationToken ct)
        {
            // The token passed to ReadAsync is linked to ct, so cancelling the caller's token also
            // cancels the router read.
            CancellationTokenSource localCTS = CancellationTokenSource.CreateLinkedTokenSource(ct);

            try
            {
                using (AdsClient tcclient = new AdsClient())
                {
                    // Each record is 58 bytes: 32 for the name plus 26 for the numeric fields and
                    // the 6-byte NetID. With 200 records the buffer is 11600 bytes, and it must
                    // match the offsets used in CreateTargetRouteList.
                    Memory<byte> buffer = new byte[this.RegRemotePcs * (MAX_ROUTE_NAME_LEN + 4 + 2 + 2 + 2 + 2 + 2 + 2 + 4 + 6)].AsMemory();

                    tcclient.Connect(new AmsAddress(netID, RouterStatusInfo.AMSPORT_ROUTER));
                    // Reads index group 3, offset 1 from the router port into the whole buffer.
                    // Any error code other than NoError is turned into a TcTargetRoutesException.
                    ResultRead result = await tcclient.ReadAsync(3U, 1U, buffer, localCTS.Token);
                    if (result.ErrorCode != AdsErrorCode.NoError)
                        throw new TcTargetRoutesException("Reading target routes failed: " + result.ErrorCode.ToString());

                    // TargetNetID is set only after the list has been rebuilt, so a failed read or
                    // parse leaves it at its earlier value.
                    this.CreateTargetRouteList(buffer.ToArray(), netID.ToString() == "" ? AmsNetId.Local : new AmsNetId(netID));
                    this.TargetNetID = netID.ToString();
                }
            }
            catch
            {
                // Every exception, including cancellation, is swallowed here. A list that is
                // already filled is kept as it is. An empty list gets only the "<Local>" entry, so
                // callers always have at least one entry.
                if (_TargetRouteList.Count == 0)
                    _TargetRouteList.Add(new TargetRouteInfo("<Local>", netID.ToString() == "" ? AmsNetId.Local : new AmsNetId(netID), 0));
            }
        }

        /// <summary>
        /// Holds the NetID of the last read that finished, or null before any read has finished.
        /// </summary>
        public string TargetNetID { get; private set; }

        /// <summary>
        /// Get TargetRouteInfo by its NetID
        /// </summary>
        /// <param name="netID">NetID to find</param>
        public TargetRouteInfo GetTargetRouteByNetID(string netID)
        {
            AmsNetId netid = null;
            // An unparseable string returns null without an exception; otherwise the lookup goes
            // through the AmsNetId overload.
            if(AmsNetId.TryParse(netID, out netid))
            {
                return this.GetTargetRouteByNetID(new AmsNetId(netID));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get TargetRouteInfo by its NetID
        /// </summary>
        /// <param name="netID">NetID to find</param>
        public TargetRouteInfo GetTargetRouteByNetID(AmsNetId netID)
        {
            // Returns the first entry whose NetID matches with the == operator, or null if none
            // does.
            return this._TargetRouteList.Find(r => r.netID == netID);
        }

        /// <summary>
        /// Create TargetRouteList for given local PC
        /// </summary>
        /// <param name="byteStream"></param>
        private void CreateTargetRouteList(byte[] byteStream)
        {
            this.CreateTargetRouteList(byteStream, AmsNetId.Local);
        }

        /// <summary>
        /// Create TargetRouteList for given PC NetId
        /// </summary>
        /// <param name="byteStream">Byte stream read from the AMS router</param>
        /// <param name="localNetId">NetID of PC to create TargetRoutes for</param>
        private void CreateTargetRouteList(byte[] byteStream, AmsNetId localNetId)
        {
            ROUTERINFOSTRUCT regRoutes;
            StreamReader readerRouteName;
            Int32 currIndex = 0;

            // Clearing first means each read replaces the list; the "<Local>" entry is then always
            // at index 0.
            this._TargetRouteList.Clear();
            if(localNetId != null)
                this._TargetRouteList.Add(new TargetRouteInfo("<Local>", localNetId, 0));

            // Walks all 200 record slots whether or not the router filled them, and advances
            // currIndex by exactly 58 bytes per record.
            for (int i = 0; i < this.RegRemotePcs; i++)
            {
                regRoutes = new ROUTERINFOSTRUCT();

                regRoutes.reserved1 = BitConverter.ToUInt32(byteStream, currIndex);
                currIndex = currIndex + 4;
                regRoutes.port = BitConverter.ToUInt16(byteStream, currIndex);
                currIndex = currIndex + 2;
                regRoutes.queueSize = BitConverter.ToInt16(byteStream, currIndex);
                currIndex = currIndex + 2;
                regRoutes.portType = BitConverter.ToInt16(byteStream, currIndex);
                currIndex = currIndex + 2;
                regRoutes.reserved2 = BitConverter.ToInt16(byteStream, currIndex);
                currIndex = currIndex + 2;
                regRoutes.portAttr = BitConverter.ToInt16(byteStream, currIndex);
                currIndex = currIndex + 2;
                regRoutes.reserved3 = BitConverter.ToInt16(byteStream, currIndex);
                currIndex = currIndex + 2;
                // The name field is always 32 bytes wide. It is decoded with the ADS protocol
                // encoding and cut at the first NUL character, then the index skips the full 32
                // bytes.
                readerRouteName = new StreamReader(new MemoryStream(byteStream, currIndex, MAX_ROUTE_NAME_LEN), AdsProtocolEncoding.Encoding);
                regRoutes.name = readerRouteName.ReadToEnd();
                readerRouteName.Close();
                regRoutes.name = regRoutes.name.Remove(regRoutes.name.IndexOf('\0'), regRoutes.name.Length - regRoutes.name.IndexOf('\0'));
                currIndex = currIndex + MAX_ROUTE_NAME_LEN;
                regRoutes.reserved4 = BitConverter.ToUInt32(byteStream, currIndex);
                currIndex = currIndex + 4;
                // The 6 bytes are copied in order into the NetID, for example bytes 5,1,2,3,1,1
                // give "5.1.2.3.1.1".
                regRoutes.netId = new AmsNetId(new Byte[] { byteStream[currIndex], byteStream[currIndex + 1], byteStream[currIndex + 2], byteStream[currIndex + 3], byteStream[currIndex + 4], byteStream[currIndex + 5] });
                currIndex = currIndex + 6;

                // Only records with port type PORTTYPE_TPPORT (5) and port attribute 2 become list
                // entries; all others are decoded and dropped.
                if (regRoutes.portType == (Int16)AmsRegisterPort.AMSPORT_TYPE.PORTTYPE_TPPORT && regRoutes.portAttr == 2)
                {
                    this._TargetRouteList.Add(new TargetRouteInfo(regRoutes.name, regRoutes.netId, 0));
                }
            }
        }

        /// <summary>
        /// Remove AMS-Router at given index from list
        /// </summary>
        /// <param name="index">index of route</param>
        public void RemoveRoute(Int32 index)
        {
            // An index at or beyond Count is ignored, but a negative index reaches RemoveAt, which
            // throws ArgumentOutOfRangeException. Index 0 removes the "<Local>" entry.
            if (this._TargetRouteList.Count > index)
            {
                this._TargetRouteList.RemoveAt(index);
            }
        }

        public class TcTargetRoutesException : System.Exception
        {
            public TcTargetRoutesException(string Message)
                : base(Message)
            {
            }

            public TcTargetRoutesException(string Message, System.Exception innerException)
               : base(Message, innerException)
            {
            }
        }
    }
}
