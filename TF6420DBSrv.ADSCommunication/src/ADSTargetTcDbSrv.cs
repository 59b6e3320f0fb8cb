/*
 * Probes a remote ADS target for the database service and reports its state, and can also poll
 * that state in the background. CheckTcDBSrvRoute and CheckTcDBSrvRouteAsync read the router
 * status and the registered-port table through the AMS router, check whether ADSSrvPort is among
 * the registrations, and read a description text from the system service port. Only when the port
 * was found do they call the matching state check, which reads device info, ADS state and version
 * from ADSSrvPort and turns them into a TcDBSrvState plus display text. For background polling,
 * AddTcDBSrvStateNotification starts a thread-pool loop and RemoveTcDBSrvStateNotification stops
 * it through the shared cts field. Each pass of the loop raises TcDBSeverStateChanged with a
 * TcDBSrvStateArgs.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.DatabaseTypes.Core.Extension;
using TF6420DBSrv.DBTypeDefinition;
using TwinCAT;
using TwinCAT.Ads;

namespace TF6420DBSrv.ADSCommunication
{
    /// <summary>
    /// Event payload for TcDBSeverStateChanged, pairing the enum state with the same display texts
    /// that CheckTcDBSrvState produces for it.
    /// </summary>
    public class TcDBSrvStateArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only code in this assembly creates these; inside this class that is
        /// OnTcDBSrvStateChanged.
        /// </summary>
        internal TcDBSrvStateArgs(TF6420Target.TcDBSrvState state)
        {
            this.State = state;
            // Gives each state its display text; none and unknown values get an empty string.
            switch (state)
            {
                case TF6420Target.TcDBSrvState.ready:
                    this.StrState = "Ready";
                    break;
                case TF6420Target.TcDBSrvState.autoLog:
                    this.StrState = "AutoLog Mode";
                    break;
                case TF6420Target.TcDBSrvState.noLicense:
                    this.StrState = "No License";
                    break;
                case TF6420Target.TcDBSrvState.init:
                    this.StrState = "Init";
                    break;
                case TF6420Target.TcDBSrvState.invalid:
                    this.StrState = "Invalid";
                    break;
                default:
                    this.StrState = "";
                    break;
            }
        }

        public TF6420Target.TcDBSrvState State { get; private set; }

        /// <summary>
        /// The polling loop passes only enum values, so this text is never "Timeout"; a none state
        /// from the loop shows as an empty string.
        /// </summary>
        public string StrState { get; private set; }
    }

    public class TF6420Target
    {
        /// <summary>
        /// Async methods cannot have ref or out parameters, so CheckTcDBSrvStateAsync returns its
        /// version text, state text, state and updated info together in this struct.
        /// </summary>
        public struct ResultCheckTcDbSrvState
        {
            public string strVersion;
            public string strState;
            public TcDBSrvState eState;
            
            /// <summary>
            /// Assigned only on the success path of CheckTcDBSrvStateAsync; the error paths never
            /// set it.
            /// </summary>
            public TargetDeviceInfo TargetDeviceInfo;
            /// <summary>
            /// Spelled as it stands; callers test this before using TargetDeviceInfo.
            /// </summary>
            public bool Succeded;
        }
        
        public enum TcDBSrvState
        {
            none = 0,
            ready = 1,
            autoLog = 2,
            noLicense = 3,
            init = 4,
            /// <summary>
            /// Has no explicit value, so it takes the next one after init, which is 5.
            /// </summary>
            invalid
        }


        /// <summary>
        /// Synchronous probe: reads the router status and port table, looks for a port 21372
        /// registration, then reads the device description from port 10000. Any failure returns an
        /// info marked unreachable and without the service.
        /// </summary>
        public static TargetDeviceInfo CheckTcDBSrvRoute(TargetRouteInfo targetInfo)
        {

            // The using block disposes the client on every exit, including the return from the
            // catch below.
            using (AdsClient adsClient = new AdsClient())
            {
                // Stays false when the router lists no registration for ADSSrvPort; the
                // description is still read in that case.
                Boolean TcDBSrvFound = false;
                Memory<byte> routerStatusMemory = null;
                Memory<byte> registerPortsMemory = null;
                Memory<byte> targetDescriptionMemory = null;

                try
                {
                    // The first connection goes to the router port of the target, because the
                    // status and port table come from the router.
                    adsClient.Connect(targetInfo.netID, RouterStatusInfo.AMSPORT_ROUTER);
                    // Short 750 ms timeout so unreachable targets fail fast while many routes are
                    // being probed.
                    adsClient.Timeout = 750;

                    routerStatusMemory = new byte[RouterStatusInfo.Size].AsMemory();
                    adsClient.Read(RouterStatusInfo.ROUTERADSGRP_SYSDATA, RouterStatusInfo.ROUTERADSOFFS_SYSDATA_STATUSINFO, routerStatusMemory);

                    // regPorts from this status decides both the size of the next read and how
                    // many entries the loop parses.
                    RouterStatusInfo routerInfo = new RouterStatusInfo(routerStatusMemory);

                    // Port table size follows the reported registration count, e.g. 20 ports * 48
                    // = 960 bytes.
                    registerPortsMemory = new byte[routerInfo.regPorts * AmsRegisterPort.Size].AsMemory();
                    // Any exception thrown by a read in this try ends in the catch and gives an
                    // unreachable result.
                    adsClient.Read(AmsRegisterPort.ROUTERADSGRP_PORTDATA, AmsRegisterPort.ROUTERADSOFFS_PORTDATA_ALLPORTS, registerPortsMemory);

                    // Stops at the first registration on port 21372, the port the service is later
                    // contacted on.
                    for (int i = 0; i < routerInfo.regPorts; i++)
                    {
                        var buffer = new Byte[AmsRegisterPort.Size];
                        // Entry i begins at i * AmsRegisterPort.Size bytes, so entry 2 starts
                        // right after the first two entries; the array created on the line above
                        // is only used for its Length before ToArray replaces it.
                        buffer = registerPortsMemory.Span.Slice(i * buffer.Length, buffer.Length).ToArray();
                        AmsRegisterPort port = new AmsRegisterPort(buffer);

                        // Only the port number of each registration is compared; no other field of
                        // the entry affects the result.
                        if (port.m_port == ADSSrvConstants.ADSSrvPort)
                        {
                            TcDBSrvFound = true;
                            break;
                        }
                    }

                    // The second Connect on the same client goes to port 10000 for the description
                    // read.
                    adsClient.Connect(targetInfo.netID, (int)AmsPort.SystemService);
                    // A fixed 2048-byte buffer is used, so only the first 2048 bytes of the
                    // description are read.
                    targetDescriptionMemory = new byte[2048].AsMemory();
                    adsClient.Read(700U, 1U, targetDescriptionMemory);

                    var ms = new System.IO.MemoryStream(targetDescriptionMemory.ToArray());
                    string tDescription = String.Empty;
                    // StreamReader without an explicit encoding decodes as UTF-8, unlike the route
                    // names, which use AdsProtocolEncoding.
                    using (var sread = new System.IO.StreamReader(ms))
                    {
                        tDescription = sread.ReadToEnd();
                    }
                    ms.Close();
                    ms.Dispose();

                    // Keeps the text before the first NUL; with no NUL, IndexOf gives -1 and
                    // Substring throws, ending in the catch path.
                    tDescription = tDescription.Substring(0, tDescription.IndexOf('\0'));
                    // The fourth argument is true here and false in the catch, which is what
                    // separates targets that answered from ones that did not.
                    TargetDeviceInfo tInfo = new TargetDeviceInfo(targetInfo.PcName, targetInfo.netID, tDescription, true, TcDBSrvFound);

                    // CheckTcDBSrvState catches its own exceptions, so a failing state query never
                    // turns a reachable target into the unreachable result below.
                    if (tInfo.TcDBSrvAvailable)
                        TF6420Target.CheckTcDBSrvState(ref tInfo);

                    return tInfo;
                }

                catch (Exception)
                {
                    // Keeps the name and NetID so the caller can still show which route failed.
                    return new TargetDeviceInfo(targetInfo.PcName, targetInfo.netID, String.Empty, false, false);
                }
            }
        }

        /// <summary>
        /// Convenience overload that throws away the version and state outputs and only updates
        /// tDInfo.
        /// </summary>
        public static void CheckTcDBSrvState(ref TargetDeviceInfo tDInfo)
        {
            String temp;
            TF6420Target.TcDBSrvState tempState;

            // The same variable receives both text outputs; its value is thrown away, so which
            // write lands last does not matter.
            CheckTcDBSrvState(ref tDInfo, out temp, out temp, out tempState);
        }

        /// <summary>
        /// Reads device info, state and version from port 21377-independent port 21372. The ADS
        /// state decides the mapping: Run uses DeviceState 1 to 3, Init gives init, anything else
        /// invalid.
        /// </summary>
        public static void CheckTcDBSrvState(ref TargetDeviceInfo tDInfo, out String strVersion, out String strState, out TF6420Target.TcDBSrvState eState)
        {
            DeviceInfo devInfo = DeviceInfo.Empty;
            StateInfo stateInfo = new StateInfo();

            // Defaults are set before the try, so every exit leaves the out parameters with a
            // value.
            strVersion = String.Empty;
            strState = String.Empty;
            eState = TcDBSrvState.none;

            try
            {
                using (AdsClient adsClient = new AdsClient())
                {

                    // Connects straight to the service port; this overload does not look at the
                    // router at all.
                    adsClient.Connect(tDInfo.TargetNetID, ADSSrvConstants.ADSSrvPort);
                    // 2000 ms, longer than the 750 ms probe timeout, because the target is already
                    // known to answer.
                    adsClient.Timeout = 2000;
                    // If the device info or state read throws, the version and state mapping are
                    // skipped and one of the catch blocks runs.
                    devInfo = adsClient.ReadDeviceInfo();
                    stateInfo = adsClient.ReadState();
                    try
                    {
                        // Prefers the four-part version from the service itself; if that read
                        // throws, falls back to the three-part ADS device version.
                        var Version = GetTcDBSrvVersion(adsClient);
                        strVersion = String.Format("{0}: V{1}.{2}.{3}.{4}", devInfo.Name, Version.Major, Version.Minor, Version.Build, Version.Revision);
                    }
                    catch
                    {
                        // The fields are written in the order Version, Revision, Build, so Version
                        // 1, Revision 2, Build 3 gives "Srv: V1.2.3".
                        strVersion = String.Format("{0}: V{1}.{2}.{3}", devInfo.Name, devInfo.Version.Version, devInfo.Version.Revision, devInfo.Version.Build);
                    }
                    
                    if (stateInfo.AdsState == AdsState.Run)
                    {
                        switch (stateInfo.DeviceState)
                        {
                            case 1:
                                strState = "Ready";
                                eState = TcDBSrvState.ready;
                                break;
                            case 2:
                                strState = "AutoLog Mode";
                                eState = TcDBSrvState.autoLog;
                                break;
                            case 3:
                                strState = "No License";
                                eState = TcDBSrvState.noLicense;
                                break;
                            // A running device whose DeviceState is outside 1 to 3 gets empty
                            // text, and eState stays none.
                            default:
                                strState = "";
                                break;
                        }
                    }
                    else if (stateInfo.AdsState == AdsState.Init)
                    {
                        strState = "Init";
                        eState = TcDBSrvState.init;
                    }
                    else
                    {
                        strState = "Invalid";
                        eState = TcDBSrvState.invalid;
                    }
                }
                // tDInfo is updated only on success; on failure it keeps its earlier values.
                tDInfo.TargetSystemDevInfo = devInfo;
                tDInfo.TargetSystemStateInfo = stateInfo;
            }
            catch (AdsErrorException exc)
            {
                // A timeout is shown as "Timeout" but reported as init. Other ADS errors leave the
                // state at none.
                if ((Int32)exc.ErrorCode == (Int32)AdsErrorCode.DeviceTimeOut)
                {
                    strState = "Timeout";
                    // A timeout uses init, the same enum value as a device in the ADS Init state,
                    // but with different text.
                    eState = TcDBSrvState.init;
                }
                else
                {
                    strState = "";
                }
                // These reset local copies only; they never reach tDInfo because the assignments
                // above are skipped.
                devInfo = new DeviceInfo("", AdsVersion.Empty);
                stateInfo.AdsState = AdsState.Invalid;
                stateInfo.DeviceState = 0;
                strVersion = "";
            }
            catch (Exception)
            {
                // Any non-ADS exception leaves eState at none and both texts empty.
                strState = "";
                strVersion = "";
                devInfo = new DeviceInfo("", AdsVersion.Empty);
                stateInfo.AdsState = AdsState.Invalid;
                stateInfo.DeviceState = 0;
            }
        }



        /// <summary>
        /// Unlike the state checks, this wrapper catches nothing: connect, timeout and read
        /// exceptions reach the caller, and adsVersion is null when the reply is not 16 bytes.
        /// </summary>
        public static void GetTcDBSrvVersion(TF6420DBSrv.ADSCommunication.TargetDeviceInfo tDInfo, out System.Version adsVersion)
        {
            adsVersion = null;
            using (AdsClient adsClient = new AdsClient())
            {
                adsClient.Connect(tDInfo.TargetNetID, ADSSrvConstants.ADSSrvPort);
                adsClient.Timeout = 2000;

                adsVersion = GetTcDBSrvVersion(adsClient);
            }
        }
        /// <summary>
        /// Reads four Int32 fields from 16 bytes at 0x10000002/0; any other length returns null,
        /// and the caller then throws on Version.Major and uses the fallback.
        /// </summary>
        private static System.Version GetTcDBSrvVersion(AdsClient client)
        {
            System.Version version = null;
            Memory<byte> data = new Memory<byte>(new Byte[16]);

            // Read returns the number of bytes actually received, which the length check below
            // depends on.
            Int32 bytesRead = client.Read(ADSSrvConstants.ADSREAD_VERSION, 0x00000000, data);

            if (bytesRead == 16)
            {
                Int32 major = 0;
                Int32 minor = 0;
                Int32 build = 0;
                Int32 revision = 0;
                // Each field is checked for zero before it is assigned, but since zero is the
                // default the result is the same as a plain read.
                if (BitConverter.ToInt32(data.Span.Slice(0, 4)) != 0)
                    major = BitConverter.ToInt32(data.Span.Slice(0, 4));

                if (BitConverter.ToInt32(data.Span.Slice(4, 4)) != 0)
                    minor = BitConverter.ToInt32(data.Span.Slice(4, 4));

                if (BitConverter.ToInt32(data.Span.Slice(8, 4)) != 0)
                    build = BitConverter.ToInt32(data.Span.Slice(8, 4));

                if (BitConverter.ToInt32(data.Span.Slice(12, 4)) != 0)
                    revision = BitConverter.ToInt32(data.Span.Slice(12, 4));

                // The Version constructor throws for a negative field; that exception reaches the
                // caller, which then uses the fallback text.
                version = new Version(major, minor, build, revision);
            }
            return version;
        }

        #region Async / Await ADS communication
        /// <summary>
        /// Async form of CheckTcDBSrvRoute. A target whose description was read is returned as
        /// reachable, updated by the state query when that succeeds; every other path returns an
        /// unreachable info.
        /// </summary>
        public static async Task<TargetDeviceInfo> CheckTcDBSrvRouteAsync(TargetRouteInfo targetInfo, CancellationToken cancel)
        {
            // The linked source makes cancellation of the caller's token cancel every ReadAsync
            // below; the resulting exception ends in the catch.
            CancellationTokenSource localCTS = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            using (AdsClient tcclient = new AdsClient())
            {
                Boolean TcDBSrvFound = false;
                try
                {
                    tcclient.Connect(new AmsAddress(targetInfo.netID, RouterStatusInfo.AMSPORT_ROUTER));

                    tcclient.Timeout = 750;

                    Memory<byte> routerStatusMemory = new byte[RouterStatusInfo.Size].AsMemory();
                    // ReadAsync reports failure in the ResultRead instead of throwing, so
                    // Succeeded is tested after each read.
                    ResultRead resultRead = await tcclient.ReadAsync(RouterStatusInfo.ROUTERADSGRP_SYSDATA, RouterStatusInfo.ROUTERADSOFFS_SYSDATA_STATUSINFO, routerStatusMemory, localCTS.Token);

                    RouterStatusInfo routerInfo = null;

                    // If the router status read fails, everything else is skipped and the method
                    // falls through to the unreachable result at the end.
                    if (resultRead.Succeeded)
                    {
                        routerInfo = new RouterStatusInfo(routerStatusMemory);

                        Memory<byte> registerPortsMemory = new byte[routerInfo.regPorts * AmsRegisterPort.Size].AsMemory();
                        resultRead = await tcclient.ReadAsync(AmsRegisterPort.ROUTERADSGRP_PORTDATA, AmsRegisterPort.ROUTERADSOFFS_PORTDATA_ALLPORTS, registerPortsMemory, localCTS.Token);

                        // A failed port-table read leaves TcDBSrvFound false, but the description
                        // is still read, so the target can still come back reachable without the
                        // service.
                        if (resultRead.Succeeded)
                        {
                            for (int i = 0; i < routerInfo.regPorts; i++)
                            {
                                var buffer = new Byte[AmsRegisterPort.Size];
                                buffer = registerPortsMemory.Span.Slice(i * buffer.Length, buffer.Length).ToArray();
                                AmsRegisterPort port = new AmsRegisterPort(buffer);

                                if (port.m_port == ADSSrvConstants.ADSSrvPort)
                                {
                                    TcDBSrvFound = true;
                                    break;
                                }
                            }
                        }

                        // Disconnect before reconnecting to port 10000 for the description read.
                        tcclient.Disconnect();
                        tcclient.Connect(new AmsAddress(targetInfo.netID, AmsPort.SystemService));

                        Memory<byte> targetDescriptionMemory = new byte[2048].AsMemory();
                        resultRead = await tcclient.ReadAsync(700U, 1U, targetDescriptionMemory, localCTS.Token);

                        // A failed description read also falls through to the unreachable result
                        // at the end.
                        if (resultRead.Succeeded)
                        {
                            var ms = new System.IO.MemoryStream(targetDescriptionMemory.ToArray());
                            String tDescription = String.Empty;
                            using (var sread = new System.IO.StreamReader(ms))
                            {
                                tDescription = await sread.ReadToEndAsync();
                            }
                            ms.Close();
                            ms.Dispose();

                            // Text after the first NUL is dropped; if there is no NUL, Substring
                            // throws and the catch returns the unreachable result.
                            tDescription = tDescription.Substring(0, tDescription.IndexOf('\0'));
                            TargetDeviceInfo tInfo = new TargetDeviceInfo(targetInfo.PcName, targetInfo.netID, tDescription, true, TcDBSrvFound);

                            if (tInfo.TcDBSrvAvailable)
                            {
                                // The state query shares the linked token, so a cancel during it
                                // stops the probe as well.
                                var resultTcDBSrvState = await TF6420Target.CheckTcDBSrvStateAsync(tInfo, localCTS.Token);
                                // When the state query fails, tInfo is still returned, marked
                                // reachable and with the service found, but without device or
                                // state info.
                                if (resultTcDBSrvState.Succeded)
                                {
                                    return resultTcDBSrvState.TargetDeviceInfo;
                                }
                            }
                            return tInfo;
                        }

                    }

                }
                catch (Exception)
                {
                    return new TargetDeviceInfo(targetInfo.PcName, targetInfo.netID, String.Empty, false, false);
                }
                finally
                {
                    // Runs after returns and the catch as well, so the connection never stays
                    // open.
                    if (tcclient.IsConnected)
                        tcclient.Disconnect();
                }

                // Reached only when the router status read or the description read did not
                // succeed.
                return new TargetDeviceInfo(targetInfo.PcName, targetInfo.netID, String.Empty, false, false);
            }
        }

        /// <summary>
        /// The result counts as successful only if the whole query finishes; errors leave Succeded
        /// false and TargetDeviceInfo null.
        /// </summary>
        public static async Task<ResultCheckTcDbSrvState> CheckTcDBSrvStateAsync(TargetDeviceInfo tDInfo, CancellationToken cancel)
        {
            // Cancelling the caller's token cancels the reads below; the cancellation exception
            // lands in the general catch.
            CancellationTokenSource localCTS = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            TF6420Target.ResultCheckTcDbSrvState result = new ResultCheckTcDbSrvState();

            DeviceInfo devInfo = DeviceInfo.Empty;
            StateInfo stateInfo = new StateInfo();

            result.strVersion = String.Empty;
            result.strState = String.Empty;
            result.eState = TcDBSrvState.none;
            // Succeded is set to true only at the end of the try, so any exception leaves it
            // false.
            result.Succeded = false;

            try
            {
                using (AdsClient tcclient = new AdsClient())
                {

                    tcclient.Connect(tDInfo.TargetNetID, ADSSrvConstants.ADSSrvPort);
                    tcclient.Timeout = 2000;

                    // The result is checked with ThrowOnError, so a failed read lands in the
                    // AdsErrorException catch.
                    ResultDeviceInfo resultDevInfo = await tcclient.ReadDeviceInfoAsync(localCTS.Token);
                    // A failed read throws AdsErrorException, as the synchronous reads do.
                    resultDevInfo.ThrowOnError();
                    devInfo = resultDevInfo.DeviceInfo;

                    ResultReadDeviceState resultStateInfo = await tcclient.ReadStateAsync(localCTS.Token);
                    resultStateInfo.ThrowOnError();
                    stateInfo = resultStateInfo.State;

                    try
                    {
                        // A null version from the reader makes Version.Major throw, and the catch
                        // then builds the three-part fallback text.
                        var Version = await TF6420Target.GetTcDbSrvVersionAsync(tcclient, localCTS.Token);
                        result.strVersion = String.Format("{0}: V{1}.{2}.{3}.{4}", devInfo.Name, Version.Major, Version.Minor, Version.Build, Version.Revision);
                    }
                    catch
                    {
                        result.strVersion = String.Format("{0}: V{1}.{2}.{3}", devInfo.Name, devInfo.Version.Version, devInfo.Version.Revision, devInfo.Version.Build);
                    }

                    // The same mapping as the synchronous CheckTcDBSrvState, so both paths give
                    // the same texts for the same device state.
                    if (stateInfo.AdsState == AdsState.Run)
                    {
                        switch (stateInfo.DeviceState)
                        {
                            case 1:
                                result.strState = "Ready";
                                result.eState = TcDBSrvState.ready;
                                break;
                            case 2:
                                result.strState = "AutoLog Mode";
                                result.eState = TcDBSrvState.autoLog;
                                break;
                            case 3:
                                result.strState = "No License";
                                result.eState = TcDBSrvState.noLicense;
                                break;
                            default:
                                result.strState = "";
                                break;
                        }
                    }
                    else if (stateInfo.AdsState == AdsState.Init)
                    {
                        result.strState = "Init";
                        result.eState = TcDBSrvState.init;
                    }
                    else
                    {
                        result.strState = "Invalid";
                        result.eState = TcDBSrvState.invalid;
                    }
                }
                // tDInfo came in as a plain parameter, so the updated object is handed back
                // through result.TargetDeviceInfo.
                tDInfo.TargetSystemDevInfo = devInfo;
                tDInfo.TargetSystemStateInfo = stateInfo;
                result.Succeded = true;
                result.TargetDeviceInfo = tDInfo;
            }
            catch (AdsErrorException exc)
            {
                // A timeout is reported as init with the text "Timeout", while Succeded stays
                // false.
                if ((Int32)exc.ErrorCode == (Int32)AdsErrorCode.DeviceTimeOut)
                {
                    result.strState = "Timeout";
                    result.eState = TcDBSrvState.init;
                }
                else
                {
                    result.strState = "";
                }
                devInfo = new DeviceInfo("", AdsVersion.Empty);
                stateInfo.AdsState = AdsState.Invalid;
                stateInfo.DeviceState = 0;
                result.strVersion = "";
            }
            catch (Exception)
            {
                result.strState = "";
                result.strVersion = "";
                devInfo = new DeviceInfo("", AdsVersion.Empty);
                stateInfo.AdsState = AdsState.Invalid;
                stateInfo.DeviceState = 0;
            }

            // Every path returns the struct; callers must check Succeded before they trust the
            // state or the info.
            return result;
        }

        /// <summary>
        /// Exceptions from Connect or the read are not caught here, so the caller has to handle
        /// them; the result is null when the reply is not a full 16 bytes.
        /// </summary>
        public static async Task<System.Version> GetTcDbSrvVersionAsync(TargetDeviceInfo tDInfo, CancellationToken cancellation)
        {
            CancellationTokenSource localCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

            System.Version version = null;
            using (AdsClient client = new AdsClient())
            {
                client.Connect(new AmsAddress(tDInfo.TargetNetID, ADSSrvConstants.ADSSrvPort));
                client.Timeout = 2000;

                version = await GetTcDbSrvVersionAsync(client, localCTS.Token);
            }

            return version;
        }

        /// <summary>
        /// Reads the same 16-byte reply as the synchronous reader, four Int32; any other length or a
        /// failed read returns null.
        /// </summary>
        private static async Task<System.Version> GetTcDbSrvVersionAsync(AdsClient client, CancellationToken cancellation)
        {
            CancellationTokenSource localCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

            System.Version version = null;

            Byte[] readMemory = new byte[16]; // 4 * 4 (Int32)
            ResultRead result = await client.ReadAsync(ADSSrvConstants.ADSREAD_VERSION, 0x00000000, readMemory.AsMemory(), localCTS.Token);

            // Both checks are needed: a successful read can still return fewer than 16 bytes.
            if ((result.Succeeded) && (result.ReadBytes == 16))
            {
                Int32 major = 0;
                Int32 minor = 0;
                Int32 build = 0;
                Int32 revision = 0;

                // BinaryReader always reads little-endian, whatever the host, so the four fields
                // come out in that order: major, minor, build, revision.
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream(readMemory))
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(memStream, AdsProtocolEncoding.Encoding, true))
                {
                    major = reader.ReadInt32();
                    minor = reader.ReadInt32();
                    build = reader.ReadInt32();
                    revision = reader.ReadInt32();

                    // A negative field makes the Version constructor throw, and the caller's catch
                    // then uses the fallback text.
                    version = new Version(major, minor, build, revision);
                }

            }

            return version;
        }
        #endregion

        #region Get Target State as e vent basis

        /// <summary>
        /// Raised from the polling thread on every pass, so one subscription receives a state
        /// roughly once per poll interval.
        /// </summary>
        public event EventHandler<TcDBSrvStateArgs> TcDBSeverStateChanged;

        /// <summary>
        /// Builds an AmsNetId from the text and hands it to the overload below.
        /// </summary>
        public void AddTcDBSrvStateNotification(String TargetNetID)
        {
            AddTcDBSrvStateNotification(new AmsNetId(TargetNetID));
        }

        public void AddTcDBSrvStateNotification(AmsNetId TargetNetID)
        {
            // A previous loop is cancelled before its source is replaced, so only one loop polls.
            this.cts?.Cancel();
            this.cts = new CancellationTokenSource();
            // WaitCallback takes a single object, so the NetID and token are packed in an array
            // that ReadState unpacks by index 0 and 1.
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.ReadState), new object[] { TargetNetID, cts.Token });
        }

        private void ReadState(Object obj)
        {
            AmsNetId TargetNetID = (AmsNetId)((object[])obj)[0];
            // The token is copied into the loop, so a later replacement of the cts field does not
            // affect a loop that is already running.
            CancellationToken cancelRequest = (CancellationToken)((object[])obj)[1];

            // Polls until cancelled and raises the event on every pass, not only on changes;
            // subscribers must check for differences themselves.
            while (!cancelRequest.IsCancellationRequested)
            {
                try
                {
                    using (AdsClient adsClient = new AdsClient())
                    {
                        // A new client is created and disposed on every pass, so a target that
                        // restarts is reconnected on the next pass.
                        adsClient.Connect(TargetNetID, ADSSrvConstants.ADSSrvPort);
                        adsClient.Timeout = 1000;
                        // If this read throws, the state read and the event are skipped for this
                        // pass.
                        var devInfo = adsClient.ReadDeviceInfo();

                        {
                            var stateInfo = adsClient.ReadState();

                            // Stays none when the device runs with a DeviceState outside 1 to 3,
                            // and the event is still raised with that value.
                            TcDBSrvState eState = TcDBSrvState.none;

                            if (stateInfo.AdsState == AdsState.Run)
                            {
                                switch (stateInfo.DeviceState)
                                {
                                    case 1:
                                        eState = TcDBSrvState.ready;
                                        break;
                                    case 2:
                                        eState = TcDBSrvState.autoLog;
                                        break;
                                    case 3:
                                        eState = TcDBSrvState.noLicense;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if (stateInfo.AdsState == AdsState.Init)
                            {
                                eState = TcDBSrvState.init;
                            }
                            else
                            {
                                eState = TcDBSrvState.invalid;
                            }

                            // Raised inside the try, so an exception thrown by a subscriber is
                            // swallowed by the catch below and the loop keeps going.
                            this.OnTcDBSrvStateChanged(eState);
                        }
                    }  
                    // The sleep sits inside the try, so after an exception the next pass starts at
                    // once with no pause, and an unreachable target is retried continuously.
                    Thread.Sleep(750);
                }
                catch (Exception)
                {
                }

            }
        }

        /// <summary>
        /// Only cancels the token; the loop checks it at the top of each pass, so a pass already
        /// running can still raise one more event.
        /// </summary>
        public void RemoveTcDBSrvStateNotification()
        {
            if (this.cts != null)
            {
                this.cts.Cancel();
            }
        }

        /// <summary>
        /// Protected, so derived classes can raise the event with a state of their own.
        /// </summary>
        protected void OnTcDBSrvStateChanged(TF6420Target.TcDBSrvState eState)
        {
            if (this.TcDBSeverStateChanged != null)
            {
                // Runs on the thread-pool worker thread; UI subscribers have to marshal back to
                // their own thread.
                this.TcDBSeverStateChanged(this, new TcDBSrvStateArgs(eState));
            }
        }
        #endregion

        /// <summary>
        /// Null until the first AddTcDBSrvStateNotification call; RemoveTcDBSrvStateNotification
        /// checks for that before cancelling.
        /// </summary>
        private System.Threading.CancellationTokenSource cts;
    }
}
