// Stand-in for the system service (AMS port 10000) and the licence service (AMS port 30) of the
// controller runtime.
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;

namespace AdsRuntime
{
    /// <summary>System service: ReadState (Run), ReadDeviceInfo, target description (IG 700/IO 1, XML).</summary>
    internal sealed class SystemService
    {
        private const byte Version = 3, Revision = 1;
        private const ushort Build = 4026;

        private readonly byte[] _targetDescription;

        public SystemService()
        {
            var description = new XElement("TcTargetDesc",
                new XElement("TargetType", RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "LINUX" : RuntimeInformation.OSDescription),
                new XElement("TargetVersion",
                    new XElement("Version", Version), new XElement("Revision", Revision), new XElement("Build", Build)),
                new XElement("Hardware",
                    new XElement("Model", "Runtime stand-in"),
                    new XElement("SerialNo", "0"),
                    new XElement("CPUVersion", RuntimeInformation.ProcessArchitecture.ToString()),
                    new XElement("Date", string.Empty),
                    new XElement("CPUArchitecture", RuntimeInformation.ProcessArchitecture.ToString())),
                new XElement("OsImage",
                    new XElement("ImageDevice", string.Empty),
                    new XElement("ImageVersion", string.Empty),
                    new XElement("ImageLevel", string.Empty),
                    new XElement("OsName", RuntimeInformation.OSDescription),
                    new XElement("OsVersion", Environment.OSVersion.Version.ToString())));
            _targetDescription = Encoding.UTF8.GetBytes(description.ToString(SaveOptions.DisableFormatting) + "\0");
        }

        public byte[] Handle(AmsFrame request)
        {
            switch (request.CommandId)
            {
                case AdsCommand.ReadState:
                    // Always answers Run, unlike a real runtime, which reports whatever state it
                    // is in, such as Config or Stop.
                    return Ads.State(AdsState.Run, 0);
                case AdsCommand.ReadDeviceInfo:
                    return Ads.DeviceInfo("SystemService", Version, Revision, Build);
                case AdsCommand.Read when request.Data.Length >= 12:
                    uint group = BitConverter.ToUInt32(request.Data, 0), offset = BitConverter.ToUInt32(request.Data, 4);
                    if (group == 700 && offset == 1)
                        return Ads.ReadData(_targetDescription, BitConverter.ToInt32(request.Data, 8));
                    return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceInvalidGroup);
                default:
                    return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceServiceNotSupported);
            }
        }
    }

    /// <summary>
    /// Licence service on AMS port 30: every request is refused with ADS error 0x724
    /// (DeviceLicenseNotFound). It never grants a licence.
    /// </summary>
    internal static class LicenseService
    {
        public const uint RefusalCode = (uint)AdsErrorCode.DeviceLicenseNotFound;   // 0x724

        /// <summary>
        /// Ignores the command and its data, unlike the real licence service, which answers for
        /// licences it holds.
        /// </summary>
        public static byte[] Handle(AmsFrame request) => Ads.Error(request.CommandId, RefusalCode);
    }
}
