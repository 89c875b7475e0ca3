using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using DalviRel.Security;
using DalviRel.Security.Configuration;
using DalviRel.Security.Debug_;
using DalviRel.Security.Interfaces;
using DalviRel.Security.iOS;
using DalviRel.Security.JSON;

namespace UnityHost
{
    /// <summary>
    /// What Unity does for SecurityWrapper and no more: the game's service, the native
    /// UnitySendMessage delivered at the start of each frame, and the frame loop.
    /// </summary>
    public class Host : ISecurityWrapperService
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnitySendMessageFn(string gameObject, string method, string message);

        [DllImport("__Internal")]
        private static extern void RIPEStubSetUnitySendMessage(UnitySendMessageFn fn);

        private static readonly ConcurrentQueue<(string method, string message)> Messages = new ConcurrentQueue<(string, string)>();
        private static readonly UnitySendMessageFn SendMessage = (gameObject, method, message) =>
        {
            if (gameObject == "SecurityWrapper")
                Messages.Enqueue((method, message));
        };

        public Host(string persistentDataPath)
        {
            PersistentDataPath = persistentDataPath;
            Directory.CreateDirectory(persistentDataPath);
            Saver = new FileSaver(Path.Combine(persistentDataPath, "prefs.json"));
        }

        public ILogger Logger { get; set; } = new ConsoleLogger();
        public ISaver Saver { get; }
        public DebugData DebugData { get; } = new DebugData();
        public SecurityWrapperOptions Options { get; } = new SecurityWrapperOptions();
        public NetworkState NetworkState { get; set; } = NetworkState.Reachable;
        public string PersistentDataPath { get; }
        public int FrameRate { get; set; } = 60;
        public Action OnMMSDataStartCheck { get; set; }
        public Action OnMMSDataReady { get; set; }

        public SecurityWrapper Wrapper { get; private set; }

        public SecurityWrapper Start()
        {
            while (Messages.TryDequeue(out _))
            {
            }
            if (!DebugData.UseEmulator)
                RIPEStubSetUnitySendMessage(SendMessage);
            Wrapper = new SecurityWrapper(this);
            Wrapper.Start();
            return Wrapper;
        }

        public void Frame(float deltaTime)
        {
            while (Messages.TryDequeue(out var message))
            {
                if (message.method == nameof(SecurityWrapper.UnityRipeCallback))
                    Wrapper.UnityRipeCallback(message.message);
            }
            Wrapper.Update(deltaTime);
        }

        /// <summary>
        /// Runs frames in real time until the condition holds or the time is up; true when it held.
        /// </summary>
        public bool RunUntil(Func<bool> done, float seconds)
        {
            float frameTime = 1f / 60;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (done())
                    return true;
                System.Threading.Thread.Sleep((int)(frameTime * 1000));
                Frame(frameTime);
            }
            return done();
        }

        public class ConsoleLogger : ILogger
        {
            public bool Verbose = true;

            public void Log(string message)
            {
                if (Verbose)
                    Console.WriteLine("  log: " + message);
            }

            public void LogError(string message) { Console.WriteLine("  error: " + message); }

            public void LogWarning(string message) { Console.WriteLine("  warning: " + message); }
        }

        /// <summary>
        /// PlayerPrefs' part: string values kept in memory and written to one file on each change.
        /// </summary>
        private class FileSaver : ISaver
        {
            private readonly string _path;
            private readonly Dictionary<string, string> _prefs;

            public FileSaver(string path)
            {
                _path = path;
                _prefs = File.Exists(path) ? new JSONObject(File.ReadAllText(path)).ToDictionary() : new Dictionary<string, string>();
            }

            public string GetString(string key, string defaultValue = "")
            {
                return _prefs.TryGetValue(key, out string value) ? value : defaultValue;
            }

            public void SetString(string key, string value)
            {
                _prefs[key] = value;
                File.WriteAllText(_path, new JSONObject(_prefs).ToString());
            }
        }
    }
}
