// Stand-in for the ADS library's basic ADS types: error codes, states, data type ids, versions,
// device/state info and the ADS error exception. Numeric values follow the public ADS
// documentation.
namespace TwinCAT.Ads
{
    /// <summary>ADS return codes (public ADS error code list).</summary>
    public enum AdsErrorCode : uint
    {
        NoError = 0x0,
        InternalError = 0x1,
        TargetPortNotFound = 0x6,
        TargetMachineNotFound = 0x7,
        RouterPortAlreadyInUse = 0x506,
        DeviceError = 0x700,
        DeviceServiceNotSupported = 0x701,
        DeviceInvalidGroup = 0x702,
        DeviceInvalidOffset = 0x703,
        DeviceInvalidSize = 0x705,
        DeviceInvalidData = 0x706,
        DeviceBusy = 0x708,
        DeviceSymbolNotFound = 0x710,
        DeviceInvalidState = 0x712,
        DeviceTimeOut = 0x719,
        DeviceLicenseNotFound = 0x724,
        DeviceLicenseInvalid = 0x727,
        /// <summary>Same documented code as <see cref="DeviceLicenseInvalid"/>.</summary>
        LicenseInvalid = 0x727,
        ClientInvalidParameter = 0x741,
        ClientSyncTimeOut = 0x745,
        ClientPortNotOpen = 0x748,
    }

    /// <summary>ADS states (public ADSSTATE values).</summary>
    public enum AdsState : short
    {
        Invalid = 0,
        Init = 3,
        Start = 4,
        Run = 5,
        Stop = 6,
        Shutdown = 12,
        Stopping = 17,
    }

    /// <summary>ADS data type ids (public ADST_* values).</summary>
    public enum AdsDataTypeId
    {
        ADST_VOID = 0,
        ADST_INT16 = 2,
        ADST_INT32 = 3,
        ADST_REAL32 = 4,
        ADST_REAL64 = 5,
        ADST_INT8 = 16,
        ADST_UINT8 = 17,
        ADST_UINT16 = 18,
        ADST_UINT32 = 19,
        ADST_INT64 = 20,
        ADST_UINT64 = 21,
        ADST_STRING = 30,
        ADST_WSTRING = 31,
        ADST_REAL80 = 32,
        ADST_BIT = 33,
        ADST_BIGTYPE = 65,
    }

    /// <summary>Thrown by the synchronous client calls when the target answers with an error.</summary>
    public class AdsErrorException : Exception
    {
        public AdsErrorException(string message, AdsErrorCode errorCode)
            : base($"{message} ({errorCode}, 0x{(uint)errorCode:X})")
        {
            ErrorCode = errorCode;
        }

        public AdsErrorCode ErrorCode { get; }
    }

    /// <summary>Version of an ADS device as carried by ReadDeviceInfo: version, revision, build.</summary>
    public class AdsVersion
    {
        public AdsVersion(int major, int minor, int build)
        {
            Version = major;
            Revision = minor;
            Build = build;
        }

        public static AdsVersion Empty { get; } = new AdsVersion(0, 0, 0);

        public int Version { get; }

        public int Revision { get; }

        public int Build { get; }

        /// <summary>The same version as a <see cref="System.Version"/> (major.minor.build).</summary>
        public System.Version ConvertToStandard() => new System.Version(Version, Revision, Build);

        public override string ToString() => $"{Version}.{Revision}.{Build}";
    }

    /// <summary>Name and version of an ADS device.</summary>
    public class DeviceInfo
    {
        public DeviceInfo(string name, AdsVersion version)
        {
            Name = name;
            Version = version;
        }

        public static DeviceInfo Empty { get; } = new DeviceInfo(string.Empty, AdsVersion.Empty);

        public string Name { get; }

        public AdsVersion Version { get; }

        public override string ToString() => $"{Name} {Version}";
    }

    /// <summary>ADS state and device state of an ADS device.</summary>
    public class StateInfo
    {
        public StateInfo() { }

        public StateInfo(AdsState adsState, short deviceState)
        {
            AdsState = adsState;
            DeviceState = (ushort)deviceState;
        }

        public AdsState AdsState { get; set; }

        public ushort DeviceState { get; set; }

        public override string ToString() => $"{AdsState} ({DeviceState})";
    }
}
