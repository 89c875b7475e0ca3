/*
 * Tests the rules that the job tests rest on, one at a time, mostly by reaching private and nested
 * parts of SecurityWrapper through the Harness helpers Get, Set, Call and Nested. Licence day
 * counts, decoding of server records, failing service calls, the shot counter's write and merge
 * rules, discovery, retry limits, MMSData packing and JSONObject are each checked on their own.
 * Tests that need a running wrapper use a Harness with a box or the Emulated helper. They wait
 * with RunUntil or by calling Update directly, and dispose the Harness with a using declaration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using DalviRel.Security;
using DalviRel.Security.iOS;
using DalviRel.Security.JSON;
using Servers;
using Xunit;
using static Security.Tests.Harness;

namespace Security.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// One box whose record has the last name Golfer and 120 shots, as in the job tests.
        /// </summary>
        private static readonly string Boxes = Box("RIPE-Range", "REE321123456", Record("REE321123456", "Golfer", true, 400, 120, -40));

        /// <summary>
        /// Starts a wrapper on the emulator with serial ESN1 and sets lastActiveEsn to it, so the
        /// shot counter works with ESN1 without a discovered box. The caller owns the returned
        /// Harness and must dispose it.
        /// </summary>
        private static Harness Emulated(out SecurityWrapper wrapper)
        {
            var h = new Harness();
            h.Host.DebugData.UseEmulator = true;
            h.Host.DebugData.ESNNumber = "ESN1";
            h.Host.DebugData.RipeHelperState.isBoxConnected = 1;
            wrapper = h.Start();
            Set(wrapper, "lastActiveEsn", "ESN1");
            return h;
        }

        [Fact]
        public void LicenseValidatorOutcomesAndDayCounts()
        {
            using var h = new Harness();
            DateTime now = DateTime.Now;
            Func<DateTime, bool, string, string> check = (expire, registered, esn) =>
            {
                // Calls the nested LicenseValidator with now minus 300 days as its first argument,
                // the given expiry and registration, and two values of 30. The result is returned
                // as "status: body".
                object result = Call(Nested("LicenseValidator"), "Validate", now.AddDays(-300), expire, registered, 30, 30, h.Host, esn);
                return Get(result, "MmsValidationResult") + ": " + Get(result, "Body");
            };

            // The extra hour keeps each date clear of a whole-day boundary. Worked through: expiry
            // in 31 days is valid, and 30 days warns with 30 days left. Ten days past expiry is
            // the grace period with 30 - 10 = 20 days left, 30 days past leaves 0, and 31 days
            // past is expired.
            Assert.StartsWith("MmsValid", check(now.AddDays(31).AddHours(1), true, "E"));
            Assert.Equal("LicenseIsAboutToExpire: You have 30 days to renew your license before subscription features become unavailable.",
                check(now.AddDays(30).AddHours(1), true, "E"));
            Assert.Contains("You have 10 days", check(now.AddDays(10).AddHours(1), true, "E"));
            Assert.Equal("LicenseGracePeriod: You have 20 days to renew your license before subscription features are disabled.",
                check(now.AddDays(-10).AddHours(-1), true, "E"));
            Assert.Contains("You have 0 days", check(now.AddDays(-30).AddHours(-1), true, "E"));
            Assert.StartsWith("LicenseExpired", check(now.AddDays(-31).AddHours(-1), true, "E"));

            // For an unregistered box the 400-day expiry does not make it valid; the days count
            // from a first-use date saved under the serial followed by FirstUseDate. The first
            // check for NEW stores that date.
            Assert.Equal("DeviceNotRegisteredTrial: You have 30 days to register your DalviRel unit before the software is disabled.",
                check(now.AddDays(400), false, "NEW"));
            Assert.NotEqual("", h.Host.Saver.GetString("NEWFirstUseDate"));
            // The saved date is DateTime.ToBinary text. A first use 12 days back leaves 30 - 12 =
            // 18 days, 30 days back leaves 0, and 31 days back blocks the device.
            h.Host.Saver.SetString("OLDFirstUseDate", now.AddDays(-12).AddHours(-1).ToBinary().ToString());
            Assert.Contains("You have 18 days", check(now.AddDays(400), false, "OLD"));
            h.Host.Saver.SetString("OLDFirstUseDate", now.AddDays(-30).AddHours(-1).ToBinary().ToString());
            Assert.Contains("You have 0 days", check(now.AddDays(400), false, "OLD"));
            h.Host.Saver.SetString("OLDFirstUseDate", now.AddDays(-31).AddHours(-1).ToBinary().ToString());
            Assert.StartsWith("DeviceNotRegisteredBlock", check(now.AddDays(400), false, "OLD"));
        }

        [Fact]
        public void ServerRecordIsAcceptedPlainOrEncodedWithTheEsnAndRejectedOtherwise()
        {
            using var h = new Harness();
            var wrapper = new SecurityWrapper(h.Host);
            // MMSService is a non-public nested type and is created with its non-public
            // constructor. GetResult takes the XML and the serial and gives the record through its
            // third, out argument, which is read back from the args array.
            object service = Activator.CreateInstance(Nested("MMSService"), true);
            string packed = Record("REE1", "Golfer", true, 100, 5, -1).PackToString(1024);
            string unregistered = Record("", "New", false, 0, 0, 0).PackToString(1024);
            Func<string, string, string> result = (xml, esn) =>
            {
                var args = new object[] { xml, esn, null };
                return (bool)Call(service, "GetResult", args) ? (string)args[2] : null;
            };
            // Wraps a MembershipData document, with an ESN element only when esn is given, in the
            // base64 response format that ServersStandIn.Base64Xml builds.
            Func<string, string, string> xmlOf = (esn, info) => ServersStandIn.Base64Xml(Encoding.UTF8.GetBytes(
                "<MembershipData>" + (esn == null ? "" : "<ESN>" + esn + "</ESN>") + "<MembershipInfo>" + info + "</MembershipInfo></MembershipData>"));
            // Applies Decode.GetMembershipInfo to the packed record, keyed by the UTF-8 bytes of
            // the key, and writes the result as 0x-prefixed lower-case hex. The service accepts it
            // with the same key, so the transform applied twice with one key gives back the
            // record.
            Func<string, string> encoded = key =>
            {
                byte[] info = Convert.FromHexString(packed);
                byte[] bytes = Encoding.UTF8.GetBytes(key);
                Decode.GetMembershipInfo(ref info, ref bytes);
                return "0x" + Convert.ToHexString(info).ToLowerInvariant();
            };
            var taken = new MMSData();

            // The record is accepted plain or encoded with the box's own serial, and refused when
            // encoded with another serial.
            Assert.Equal(packed, result(xmlOf("REE1", packed), "REE1"));
            Assert.Equal(packed, result(xmlOf("REE1", encoded("REE1")), "REE1"));
            Assert.Null(result(xmlOf("REE1", encoded("REE2")), "REE1"));
            // An unregistered record takes its serial from the ESN element of the XML, or NoESN
            // when there is none.
            taken.UnpackFromString(result(xmlOf("REE9", unregistered), "REE1"));
            Assert.Equal("REE9", taken.ESNVerificationCode);
            taken.UnpackFromString(result(xmlOf(null, unregistered), "REE1"));
            Assert.Equal(wrapper.NoESN, taken.ESNVerificationCode);
            // Bad base64, text that is not XML, a document without MembershipInfo, null input and
            // hex with an odd digit count all make GetResult return false.
            Assert.Null(result("<Response><base64Binary>@@@@</base64Binary></Response>", "REE1"));
            Assert.Null(result("not xml", "REE1"));
            Assert.Null(result(ServersStandIn.Base64Xml(Encoding.UTF8.GetBytes("<MembershipData/>")), "REE1"));
            Assert.Null(result(null, "REE1"));
            Assert.Null(result(xmlOf("REE1", "0xABC"), "REE1"));
        }

        [Fact]
        public void MembershipLookupsAreAnsweredWhenTheServerFailsOrIsBusy()
        {
            using var h = new Harness();
            h.Host.NetworkState = NetworkState.Reachable;
            // With the network marked reachable, requests go to port 9 on the local machine and
            // are expected to fail.
            h.Host.Options.MMSServiceUrl = "http://127.0.0.1:9/";
            new SecurityWrapper(h.Host);
            string answer = null;
            Action<object> run = target =>
            {
                // Calls Update on the target every 10 ms until a callback sets answer or five
                // seconds pass.
                for (DateTime end = DateTime.Now.AddSeconds(5); answer == null && DateTime.Now < end; Thread.Sleep(10))
                    Call(target, "Update");
            };

            object service = Activator.CreateInstance(Nested("MMSService"), true);
            // A lookup for REE1 is queued and started first, so the lookup for REE2 arrives while
            // the service is busy. It must still end in its fail callback with its own serial.
            Call(service, "LoadMMSForEsns", (object)new[] { "REE1" });
            Call(service, "Update");
            Call(service, "GetMMSForEsn", "REE2", (Action<string, string>)((esn, mms) => answer = esn), (Action<string>)(esn => answer = "fail " + esn));
            run(service);
            Assert.Equal("fail REE2", answer);

            answer = null;
            object call = Activator.CreateInstance(Nested("MMSDataService"), true);
            Set(call, "BaseUrl", h.Host.Options.MMSServiceUrl);
            // MMSDataService gets its base URL set directly, and a failed request must reach the
            // fail callback.
            Call(call, "Call", (Action<string>)(data => answer = "success"), (Action)(() => answer = "fail"));
            run(call);
            Assert.Equal("fail", answer);
        }

        [Fact]
        public void ShotCounterWritesTheRecordAtTwoShotsOrFifteenDaysAndKeepsItsCount()
        {
            using var h = Emulated(out SecurityWrapper w);
            object counter = Get(w, "_totalShotsCounter");
            // Reads IsNeedWriteMMSToDevice and clears it, so each check sees only a request made
            // since the previous check.
            Func<bool> takeWrite = () =>
            {
                bool need = (bool)Get(w, "IsNeedWriteMMSToDevice");
                Set(w, "IsNeedWriteMMSToDevice", false);
                return need;
            };
            w.CurrentDeviceMMSData.TotalShotsTaken = 10;

            // Worked through: Set(10) asks for a write. One Add gives 11 with no write, and the
            // record stays at 10. A second Add gives 12, asks for a write, and the record shows
            // 12, so a write comes every two shots.
            Call(counter, "Set", (short)10);
            Assert.True(takeWrite());
            Call(counter, "Add", (short)1);
            Assert.False(takeWrite());
            Assert.Equal(10, w.TotalShotsTaken);
            Call(counter, "Add", (short)1);
            Assert.True(takeWrite());
            Assert.Equal(12, w.TotalShotsTaken);

            Call(counter, "Add", (short)1);
            Assert.False(takeWrite());
            // Moving ClientShotCountDate 15 days back makes the next shot, at 14, ask for a write
            // after only one added shot.
            Set(Get(counter, "Data"), "ClientShotCountDate", DateTime.Now.AddDays(-15));
            Call(counter, "Add", (short)1);
            Assert.True(takeWrite());
            Assert.Equal(14, w.TotalShotsTaken);

            // A new counter instance reads 14 back, so the count is kept outside the instance.
            object reloaded = Activator.CreateInstance(Nested("TotalShotsCounter"), true);
            Assert.Equal((short)14, Get(reloaded, "Value"));
        }

        [Fact]
        public void ShotCounterMergesTheBoxAndTheServerUpwardOnly()
        {
            using var h = Emulated(out SecurityWrapper w);
            object counter = Get(w, "_totalShotsCounter");
            var adds = (Queue<string>)Get(counter, "_addRequestsQueue");
            string date = DateTime.Now.ToString("G");
            // Builds a reply in the shape the counter parses, with column names and a DATA array
            // of rows. Each row carries the same count in its device and client columns, plus the
            // current date.
            Func<string, string> reply = rows => "{\"code\":\"0\",\"status\":\"success\",\"data\":{\"data\":{\"COLUMNS\":[\"esn\",\"deviceShotCount\","
                + "\"deviceShotCountDate\",\"clientShotCount\",\"clientshotCountDate\",\"clientDate\",\"clientUuid\"],\"DATA\":[" + rows + "]}},\"message\":null}";
            Func<int, string> row = count => $"[\"ESN1\",\"{count}\",\"{date}\",\"{count}\",\"{date}\",\"{date}\",\"uuid\"]";
            w.CurrentDeviceMMSData.ESNVerificationCode = "ESN1";
            w.CurrentDeviceMMSData.TotalShotsTaken = 40;
            Get(counter, "Value");

            // A reply that arrives before the record is ready is held: Value stays 0 and the
            // record stays 40. Once isMMSDataReady is set, CompareWithServerData takes the higher
            // 55 for both.
            Call(counter, "ServiceGetRequestResultCallback", reply(row(55)));
            Assert.Equal((short)0, Get(counter, "Value"));
            Assert.Equal(40, w.TotalShotsTaken);
            Set(w, "isMMSDataReady", true);
            Call(counter, "CompareWithServerData");
            Assert.Equal((short)55, Get(counter, "Value"));
            Assert.Equal(55, w.TotalShotsTaken);

            // When the record is higher, its 70 beats the server's 55.
            w.CurrentDeviceMMSData.TotalShotsTaken = 70;
            Call(counter, "CompareWithServerData");
            Assert.Equal((short)70, Get(counter, "Value"));

            // A lower server count of 3 leaves 70 in place and queues one add request to send the
            // higher count up.
            int queued = adds.Count;
            Call(counter, "ServiceGetRequestResultCallback", reply(row(3)));
            Assert.Equal((short)70, Get(counter, "Value"));
            Assert.Equal(queued + 1, adds.Count);

            // An error reply is logged with its code, status and message, and a row with a
            // non-numeric count is ignored; neither changes the value.
            Call(counter, "ServiceGetRequestResultCallback", "{\"code\":401,\"status\":\"error\",\"message\":\"no key\"}");
            Call(counter, "ServiceGetRequestResultCallback", reply(row(99).Replace("\"99\"", "\"many\"")));
            Assert.Equal((short)70, Get(counter, "Value"));
            Assert.Equal(1, h.Logged("code=401, status=error, message=no key"));

            w.CurrentDeviceMMSData.TotalShotsTaken = 90;
            // With no rows, the record's 90 is taken and another add request is queued.
            Call(counter, "ServiceGetRequestResultCallback", reply(""));
            Assert.Equal((short)90, Get(counter, "Value"));
            Assert.Equal(queued + 2, adds.Count);

            // The shots service is made to fail and the serial changes to ESN2. Update is called
            // until no get request is pending or ten seconds pass, and a hit then counts up from
            // the record's 120 to 121.
            h.Host.NetworkState = NetworkState.Reachable;
            h.Host.Options.ShotsServiceUrl = "http://127.0.0.1:9/";
            Set(w, "lastActiveEsn", "ESN2");
            w.CurrentDeviceMMSData.TotalShotsTaken = 120;
            Get(counter, "Value");
            var gets = (Queue<string>)Get(counter, "_getRequestsQueue");
            DateTime end = DateTime.Now.AddSeconds(10);
            while ((gets.Count > 0 || (bool)Get(counter, "_getRequestInProgress")) && DateTime.Now < end)
            {
                Call(counter, "Update");
                System.Threading.Thread.Sleep(10);
            }
            Call(w, "BallHitHandler", new RIPEHelperState());
            Assert.Equal((short)121, Get(counter, "Value"));
        }

        [Fact]
        public void DiscoveryTakesTwinNamesAndReconnectsAfterARefusedConnectAndADrop()
        {
            // Two boxes share one name and both are listed. The count is taken only after the
            // discovery log appears, since connecting can come first.
            using var h = new Harness(Box("RIPE-Twin", "REE1") + Box("RIPE-Twin", "REE2"));
            SecurityWrapper w = h.Start();
            bool connected = false;
            w.addOnDeviceConnectedEventHandler(() => connected = true);
            Assert.True(h.RunUntil(() => connected && h.Logged("Done waiting for discover") > 0, 10));
            Assert.Equal(2, w.GetDevices().Count);

            h.RunUntil(() => false, 0.5f);
            // The box is connected by the shared name while already connected, and the link is
            // then dropped. The wrapper must first lose the connection and then regain it on its
            // own.
            w.ConnectToDevice("RIPE-Twin");
            RIPEStubDropConnection();
            Assert.True(h.RunUntil(() => !w.IsConnected, 3));
            Assert.True(h.RunUntil(() => w.IsConnected, 10));
        }

        [Fact]
        public void ReadingTheRecordRetriesFiveTimesThenFailsTheLicenceCheck()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            bool ready = false;
            w.addOnDeviceReadyEventHandler(() => ready = true);
            Assert.True(h.RunUntil(() => ready, 8));

            // CheckMMSData starts the read, and each Update is given five seconds. Together they
            // produce five logged attempts, after which the licence check counts as failed.
            Call(w, "CheckMMSData");
            for (int i = 0; i < 4; i++)
                w.Update(5f);
            Assert.Equal(5, h.Logged("Trying to send box command"));
            Assert.True(w.IsLicenseCheckFailed);
        }

        [Fact]
        public void WritingTheRecordRetriesFiveTimesThenReportsTheFailure()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            bool connected = false, disconnected = false;
            w.addOnDeviceConnectedEventHandler(() => connected = true);
            w.addOnDeviceDisconnectedEventHandler(() => disconnected = true);
            Assert.True(h.RunUntil(() => connected && h.Logged("Done waiting for discover") == 1, 10));
            h.RunUntil(() => false, 0.5f);
            // Automatic connection is turned off before the drop, so the box stays disconnected
            // and the write attempts cannot reach it.
            h.Host.Options.AutoConnection = false;
            RIPEStubDropConnection();
            Assert.True(h.RunUntil(() => disconnected, 3));

            w.WriteMMSToDevice(w.CurrentDeviceMMSData.PackToString(1024));
            // After five logged attempts the error code becomes ERROR_WRITE_FAILED, and the
            // licence check counts as failed.
            Assert.True(h.RunUntil(() => w.SecurityWrapperErrorCode() == ErrorWarningCodes.ERROR_WRITE_FAILED, 12));
            Assert.Equal(5, h.Logged("Trying to write MMS"));
            Assert.True(w.IsLicenseCheckFailed);
        }

        [Fact]
        public void MMSDataSurvivesPackAndUnpackAndReportsBadInput()
        {
            MMSData record = Record("REE321123456", "Müller", true, 100, 1234, -1);
            record.FirstUseDate = new DateTime(2026, 3, 4, 5, 6, 7);
            record.FeatureFlags.Set(34, true);
            string packed = record.PackToString(1024);
            // A packed record is 1024 upper-case hex characters ending in FFFF. Unpacking ignores
            // trailing NUL characters and returns an empty string on success, and the round trip
            // gives back the same text, the UTF-8 name, the date and the flags.
            Assert.Equal(1024, packed.Length);
            Assert.Equal(packed.ToUpperInvariant(), packed);
            Assert.EndsWith("FFFF", packed);

            var copy = new MMSData();
            Assert.Equal("", copy.UnpackFromString(packed + "\0\0\0"));
            Assert.Equal(packed, copy.PackToString(1024));
            Assert.Equal(("REE321123456", "Müller", true, (short)1234, record.FirstUseDate, record.MembershipExpireDate),
                (copy.ESNVerificationCode, copy.MemberLastName, copy.Registered, copy.TotalShotsTaken, copy.FirstUseDate, copy.MembershipExpireDate));
            Assert.True(copy.FeatureFlags[4] && copy.FeatureFlags[34] && !copy.FeatureFlags[5]);

            // Each bad input returns a message naming the problem (too short, not hex, or a bad
            // date) and leaves the fields from the last good unpack, so the name is still Müller.
            Assert.Contains("too short", copy.UnpackFromString("00FF"));
            Assert.Contains("not hex", copy.UnpackFromString(packed.Substring(0, 100) + "G" + packed.Substring(101)));
            Assert.Contains("date", copy.UnpackFromString(new string('F', 1024)));
            Assert.Equal("Müller", copy.MemberLastName);

            var standard = new MMSData();
            // DefaultMMSWithPractice is a private constant, so its text is read with
            // GetRawConstantValue. It unpacks to an unregistered record with flags 4 and 34 set.
            string defaultRecord = (string)typeof(SecurityWrapper).GetField("DefaultMMSWithPractice", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            Assert.Equal("", standard.UnpackFromString(defaultRecord));
            Assert.Equal("FFFFFFFFFFFF", standard.ESNVerificationCode);
            Assert.False(standard.Registered);
            Assert.True(standard.FeatureFlags[4] && standard.FeatureFlags[34]);
        }

        [Fact]
        public void JSONObjectParsesBuildsAndFlattensAsItsCallersUseIt()
        {
            var reply = new JSONObject("{\"code\":401, \"status\":\"error\",\"message\":\"a \\\"b\\\" \\u00e9\\n\","
                + "\"data\":{\"data\":{\"COLUMNS\":[\"esn\"],\"DATA\":[[\"E1\"]]}},\"ok\":true,\"none\":null}");
            Assert.Equal(401f, reply.GetField("code").n);
            Assert.Equal("error", reply["status"].str);
            Assert.Equal("a \"b\" é\n", reply["message"].str);
            Assert.Equal("E1", reply["data"]["data"]["DATA"].list[0].list[0].str);
            Assert.Null(reply.GetField("missing"));

            var inner = new JSONObject();
            inner.AddField("count", 12);
            inner.AddField("date", "12/14/2026 1:02:03 PM");
            var built = new JSONObject();
            built.AddField("ESN1", inner);
            built.AddField("text", "line\n\"x\"");
            // ToDictionary flattens one level: a string value comes back as its text, while a
            // nested object comes back as JSON text that parses again. A dictionary survives the
            // trip through JSONObject and back unchanged.
            Dictionary<string, string> flat = new JSONObject(built.ToString()).ToDictionary();
            Assert.Equal("line\n\"x\"", flat["text"]);
            Assert.Equal(12f, new JSONObject(flat["ESN1"])["count"].n);
            Assert.Equal(flat, new JSONObject(new JSONObject(flat).ToString()).ToDictionary());
            // Malformed input, here a field with no value, throws FormatException.
            Assert.Throws<FormatException>(() => new JSONObject("{\"a\":}"));
        }
    }
}
