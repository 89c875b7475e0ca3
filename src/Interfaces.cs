using System;
using DalviRel.Security.Configuration;
using DalviRel.Security.Debug_;

namespace DalviRel.Security
{
    public enum NetworkState
    {
        Unknow,
        Reachable,
        NotReachable,
        CAN_NOT_REACH = NotReachable,
        Disabled = NotReachable,
        CONNECTED_NOT_REACHABLE = NotReachable
    }
}

namespace DalviRel.Security.Interfaces
{
    public interface IUpdatable
    {
        void Update();
    }

    public interface ILogger
    {
        void Log(string message);
        void LogError(string message);
        void LogWarning(string message);
    }

    public interface ISaver
    {
        string GetString(string key, string defaultValue = "");
        void SetString(string key, string value);
    }

    public interface ISecurityWrapperService
    {
        ILogger Logger { get; }
        ISaver Saver { get; }
        DebugData DebugData { get; }
        SecurityWrapperOptions Options { get; }
        NetworkState NetworkState { get; }
        string PersistentDataPath { get; }
        int FrameRate { get; set; }
        Action OnMMSDataStartCheck { get; }
        Action OnMMSDataReady { get; }
    }
}

namespace DalviRel.Security.Configuration
{
    public class SecurityWrapperOptions
    {
        public bool AutoArm = true;
        public bool AutoConnection = true;
        public string MMSServiceUrl = "http://service.example/comm/services/MMS.asmx/";
        public string ShotsServiceUrl = "https://shots.example/api4/dalvirel/session/";
    }
}

namespace DalviRel.Security.Debug_
{
    public class DebugData
    {
        public bool UseEmulator;
        public bool OverrideMMSData;
        public bool UseMMSService;
        public bool MakeShot;
        public string ESNNumber = "";
        public MMSData MmsData = new MMSData();
        public RIPEHelperState RipeHelperState;
        public RIPEHelperBoxParams RipeHelperBoxParams;
    }
}
