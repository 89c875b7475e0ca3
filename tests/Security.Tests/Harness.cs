/*
 * Sets up one isolated SecurityWrapper run per test. The constructor clears static state left by
 * earlier tests and creates a Host in a fresh temp folder, logging into a list with the network
 * marked unreachable. It also writes the boxes file and points the native side at it. When members
 * are given, it starts ServersStandIn on a free loopback port, points the Host's service URLs
 * there and marks the network reachable. Tests then call Start, drive frames with RunUntil and
 * count log lines with Logged. Parallel test runs are off for the assembly, since each Harness
 * resets statics shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using DalviRel.Security;
using DalviRel.Security.Interfaces;
using DalviRel.Security.iOS;
using Servers;
using UnityHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Starts SecurityWrapper the way one app start does: the code's static state fresh, the
    /// box's stand-in reading this test's boxes, the servers' stand-in on a free loopback port
    /// when the test gives members, and the network off otherwise.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Covers public and private, instance and static members, so the helpers below reach
        /// private fields.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Called once in the constructor with this Harness's boxes.txt path.
        /// </summary>
        [DllImport("__Internal")] private static extern void RIPEStubSetBoxFile(string path);
        [DllImport("__Internal")] public static extern int RIPEStubHitBall(float speed, float launchAngle, float horizontalAngle, float backSpin, float sideSpin, float confidence);
        [DllImport("__Internal")] public static extern void RIPEStubSetBattery(float percent);
        [DllImport("__Internal")] public static extern void RIPEStubDropConnection();
        [DllImport("__Internal")] public static extern int RIPEStubGetNetworkConfig(ref RIPENetworkConfigType config);

        /// <summary>
        /// Each Harness gets a new GUID folder, so tests do not share boxes or members files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "SecurityTests", Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        public readonly List<string> Log = new List<string>();
        public readonly ServersStandIn Servers;

        public Harness(string boxes = "", string members = null)
        {
            // These are reset before the Host is built. Clearing RIPELoadSucceed also drops
            // handlers that earlier tests attached through addOnRIPELoadSucceedEventHandler.
            SetStatic(Nested("AbstractDevice"), "m_initialized", false);
            SetStatic(Nested("MMSCache"), "_instance", null);
            SetStatic(Nested("Device"), "RIPELoadSucceed", null);
            Host = new Host(Dir) { Logger = new ListLogger(Log), NetworkState = NetworkState.NotReachable };
            File.WriteAllText(Path.Combine(Dir, "boxes.txt"), boxes);
            RIPEStubSetBoxFile(Path.Combine(Dir, "boxes.txt"));
            // Without members, Servers stays null and the network stays unreachable.
            if (members == null)
                return;
            File.WriteAllText(Path.Combine(Dir, "members.txt"), members);
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so ServersStandIn can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The no-op Log keeps the server's per-request lines out of the test output.
            Servers = new ServersStandIn(port, Path.Combine(Dir, "members.txt")) { Log = line => { } };
            Servers.Start();
            Host.NetworkState = NetworkState.Reachable;
            Host.Options.MMSServiceUrl = Servers.MMSServiceUrl;
            Host.Options.ShotsServiceUrl = Servers.ShotsServiceUrl;
        }

        public SecurityWrapper Wrapper => Host.Wrapper;

        /// <summary>
        /// CanHitShot is switched on right after Host.Start, so every test begins with it set.
        /// </summary>
        public SecurityWrapper Start()
        {
            SecurityWrapper wrapper = Host.Start();
            wrapper.CanHitShot = true;
            return wrapper;
        }

        public bool RunUntil(Func<bool> done, float seconds = 15)
        {
            return Host.RunUntil(done, seconds);
        }

        /// <summary>
        /// Counts lines that contain the text as a substring; for example, a log holding one
        /// "License check: ..." line gives 1 for "License check". The lock is the same one
        /// ListLogger takes.
        /// </summary>
        public int Logged(string text)
        {
            lock (Log)
                return Log.Count(line => line.Contains(text));
        }

        /// <summary>
        /// The null checks let Dispose run when the Host has no wrapper or when no servers were
        /// started.
        /// </summary>
        public void Dispose()
        {
            Wrapper?.OnDisable();
            Servers?.Dispose();
        }

        /// <summary>
        /// A box line for the stand-in's box file.
        /// </summary>
        public static string Box(string name, string serial, MMSData record = null, string firmware = "1.25", float battery = 85, string offer = "")
        {
            // With the defaults, Box("A", "7") gives "A 7 1.25 85 - \n": a missing record is
            // written as a dash, and an empty offer leaves a trailing space.
            return $"{name} {serial} {firmware} {battery} {(record == null ? "-" : record.PackToString(1024))} {offer}\n";
        }

        /// <summary>
        /// The pack and first-use dates are 100 days back, while expireDays and shotsDays count
        /// from today, so expireDays -1 gives a membership that expired yesterday. Feature flag 4
        /// is always set.
        /// </summary>
        public static MMSData Record(string esn, string name, bool registered, int expireDays, short shots, int shotsDays)
        {
            var record = new MMSData
            {
                ESNVerificationCode = esn,
                MemberLastName = name,
                Registered = registered,
                MembershipPackDate = DateTime.Today.AddDays(-100),
                MembershipExpireDate = DateTime.Today.AddDays(expireDays),
                FirstUseDate = DateTime.Today.AddDays(-100),
                TotalShotsTaken = shots,
                TotalShotsTakenLastUpdatedDate = DateTime.Today.AddDays(shotsDays),
            };
            record.FeatureFlags.Set(4, true);
            return record;
        }

        /// <summary>
        /// Private nested types such as Device are found because the flags include NonPublic.
        /// </summary>
        public static Type Nested(string name) => typeof(SecurityWrapper).GetNestedType(name, All);

        /// <summary>
        /// Walks up the base types because private members declared on a base class are not
        /// returned for a derived type; at each level a field wins over a property.
        /// </summary>
        public static object Get(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, All);
                if (field != null)
                    return field.GetValue(target);
                PropertyInfo property = type.GetProperty(name, All);
                if (property != null)
                    return property.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        public static void Set(object target, string name, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, All);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
                PropertyInfo property = type.GetProperty(name, All);
                if (property != null)
                {
                    property.SetValue(target, value);
                    return;
                }
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        /// <summary>
        /// Looks only on the given type; an unknown name makes GetField return null, and the call
        /// then throws NullReferenceException.
        /// </summary>
        public static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, All).SetValue(null, value);
        }

        /// <summary>
        /// Calls a method by name and argument count; ref arguments come back in args.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Errors and warnings get a prefix so Logged can count them separately, and every add
        /// locks the shared list.
        /// </summary>
        private class ListLogger : ILogger
        {
            private readonly List<string> _lines;

            public ListLogger(List<string> lines)
            {
                _lines = lines;
            }

            public void Log(string message) { Add(message); }

            public void LogError(string message) { Add("error: " + message); }

            public void LogWarning(string message) { Add("warning: " + message); }

            private void Add(string message)
            {
                lock (_lines)
                    _lines.Add(message);
            }
        }
    }
}
