using System.Runtime.InteropServices;

namespace DalviRel.Security
{
    public enum RIPEErrType
    {
        RIPE_ERR_NONE = 0,
        RIPE_NO_ERROR = RIPE_ERR_NONE,
        eRIPEErr_None = RIPE_ERR_NONE,
        RE_SUCCESSFUL = RIPE_ERR_NONE,
        RE_ERR_FAILED = 1,
        eRIPEErr_NotEnoughMemory = 2,
        RIPE_ERR_NODE_INVALID_STATE = 3
    }

    public enum RIPEEventType
    {
        RE_SEARCH_DEVICE_NEXT = 0,
        RIPE_EVT_CONNECTION_ESTABLISHED = 1,
        RIPE_EVT_CONNECTION_LOST = 2,
        RIPE_EVT_DISCOVER_LIST_READY = 3,
        RE_SEARCH_DEVICE_DONE = RIPE_EVT_DISCOVER_LIST_READY,
        RIPE_EVT_RIPEBALL_READY = 4,
        RIPE_EVT_DATA_TRIGGERDETECTED = 5,
        RE_EVENT_TRIGGER = RIPE_EVT_DATA_TRIGGERDETECTED,
        RIPE_EVT_DATA_SPEEDREADY = 6,
        RIPE_EVT_DATA_SPINREADY = 7,
        RIPE_EVT_DATA_USERPERSISTENTDATA_READY = 8,
        RE_SEND_USER_DATA_DONE = RIPE_EVT_DATA_USERPERSISTENTDATA_READY,
        eUnityScriptEvt_MMSDataReceived = RIPE_EVT_DATA_USERPERSISTENTDATA_READY,
        RIPE_EVT_FW_MECH_AVAILABLE = 9,
        RIPE_EVT_FW_UPGRADE_SUCCEEDED = 10,
        RIPE_EVT_FW_UPGRADE_FAILED = 11,
        RE_SEND_REPORT_CHUNK = 12,
        RIPE_EVT_DATA_BOXSTATUS = 28,
        RE_EVENT_STATUS_CHANGE = RIPE_EVT_DATA_BOXSTATUS,
        eUnityScriptEvt_BoxStatus = RIPE_EVT_DATA_BOXSTATUS
    }

    public enum RIPEBoxCmdType
    {
        RIPE_CMD_ARM_BALL = 0,
        RIPE_BOX_CMD_ARM = RIPE_CMD_ARM_BALL,
        ARM_TRIGGER = RIPE_CMD_ARM_BALL,
        RIPE_BOX_CMD_DISARM = 1,
        DISARM_TRIGGER = RIPE_BOX_CMD_DISARM,
        RIPE_CMD_RIGHT_HANDED = 2,
        RIGHTHANDED_CMD = RIPE_CMD_RIGHT_HANDED,
        RIPE_CMD_LEFT_HANDED = 3,
        GET_SECURITY_PARAMS_CMD = 4,
        eBoxComm_UpdateMMSDataFromBox = GET_SECURITY_PARAMS_CMD,
        RIPE_CMD_SET_USERPERSISTENTDATA = 5,
        RIPE_CMD_UPGRADE_FW = 6,
        RIPE_CMD_PUTTING_MODE = 7,
        RIPE_CMD_STANDARD_MODE = 8,
        RIPE_CMD_ENTER_ALIGNMENT_MODE = 9,
        RIPE_CMD_EXIT_ALIGNMENT_MODE = 10,
        AP_MODE_CMD = 11,
        RIPE_CMD_END_AP_MODE = 12,
        RIPE_CMD_REBOOT_BOX = 13
    }

    public enum RIPEEncryptionType
    {
        RIPE_ENCRYPTION_NONE = 0,
        RIPE_ENCRYPTION_WEP = 1,
        RIPE_ENCRYPTION_WPA = 2
    }

    public enum RIPEOperationModeType
    {
        RIPE_OPERATION_MODE_NORMAL = 0
    }

    public enum RIPEBoxBallPositionType
    {
        RIPE_BALL_POSITION_OK = 0
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPESpeedParamsType
    {
        public float horizontalAngle;
        public float launchAngle;
        public float totalSpeed;
        public float horizontalAngleConfidence;
        public float launchAngleConfidence;
        public float totalSpeedConfidence;
        public RIPEBoxBallPositionType startBallPositionStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPESpinParamsType
    {
        public float backSpin;
        public float sideSpin;
        public float spinAxis;
        public float totalSpin;
        public float measurementConfidence;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEBoxParamsType
    {
        public float batteryPercent;
        public float boxRoll;
        public float boxTilt;
        public int chargingState;
        public int isBoxInAPMode;
        public float rssiLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEVersion
    {
        public float majorVer;
        public float minorVer;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RIPEBoxStaticParamsType
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string boxSerialNumber;
        public RIPEVersion boxFWVersionInfo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RIPECommBoxDataParamsType
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string boxIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string boxName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string adapterIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string adapterName;
        public int adapterType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RIPENetworkConfigType
    {
        public int nodeToConfig;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string SSID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string password;
        public RIPEEncryptionType encryptionType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEPointInSpaceType
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEFlightParamsType
    {
        public RIPEPointInSpaceType[] pts;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPENodeParams
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RIPEEngineParamsType
    {
    }

    public struct RIPEHelperState
    {
        public int isBoxConnected;
        public int isSpeedReady;
        public int isSpinReady;
        public int isTriggerDetected;
        public int shotCounter;
        public float speedParams_totalSpeed;
        public float speedParams_totalSpeed_Confidence;
        public float speedParams_launchAngle;
        public float speedParams_launchAngle_Confidence;
        public float speedParams_horizontalAngle;
        public float speedParams_horizontalAngle_Confidence;
        public float spinParams_backSpin;
        public float spinParams_sideSpin;
        public float spinParams_spinAxis;
        public float spinParams_totalSpin;
        public float spinParams_measurementConfidence;
        public float flightParams_carry;
        public float flightParams_maxHeight;
    }

    public struct RIPEHelperBoxParams
    {
        public float batteryPercent;
        public float boxRoll;
        public float boxTilt;
        public int chargingState;
        public int isBoxInAPMode;
        public float rssiLevel;
    }

    public struct RIPEMMSData
    {
        public int isMMSDataReady;
        public string MMSData;
    }

    public enum ErrorWarningCodes
    {
        ALL = -1,
        None = ALL,
        LowBattery = 1,
        ERROR_WRITE_FAILED = 2
    }

    public enum ShotMode
    {
        NormalMode,
        PuttingMode
    }

    public static class RIPE
    {
        public static RIPEErrType ReturnErrorByIntCode(int code)
        {
            return (RIPEErrType)code;
        }
    }
}
