/*
 * Drives SecurityWrapper end to end, the way the game uses it. Each test builds a Harness from box
 * descriptions and calls Start to get the wrapper. It then registers handlers that set flags or
 * fill lists, and asserts only after RunUntil has seen those flags. Box, Record and the RIPEStub
 * calls come in through the static import of Harness and decide what the wrapper discovers and
 * receives. Handlers are registered right after Start and before any wait, so events raised during
 * the waits are seen; the load event in the first test shows that even loading happens after Start
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviRel.Security;
using DalviRel.Security.iOS;
using Xunit;
using static Security.Tests.Harness;

namespace Security.Tests
{
    /// <summary>
    /// One test a job, through SecurityWrapper as the game uses it, with the box's stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Two boxes, discovered in this order. Only the first carries a membership record, with
        /// the last name Golfer and 120 shots taken, as the membership test asserts. The second has
        /// no record, which the trial test relies on.
        /// </summary>
        private static readonly string Boxes =
            Box("RIPE-Range", "REE321123456", Record("REE321123456", "Golfer", true, 400, 120, -40))
            + Box("RIPE-Garage", "REE321654321");

        /// <summary>
        /// Fires a shot with the given speed and confidence and fixed launch values; the fourth
        /// argument comes back as spinParams_backSpin, which the shot test checks against 2900.
        /// True means the box accepted the shot with result 0, and a disarmed box refuses it, as
        /// the command test shows.
        /// </summary>
        private static bool Hit(float speed = 62.5f, float confidence = 0.9f)
        {
            return RIPEStubHitBall(speed, 14, -1.5f, 2900, 300, confidence) == 0;
        }

        [Fact]
        public void StartLoadsTheSdkAndConnectsTheFirstBoxArmed()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            bool loaded = false, ready = false, armed = false, connected = false;
            w.addOnRIPELoadSucceedEventHandler(() => loaded = true);
            w.addOnDeviceReadyEventHandler(() => ready = true);
            w.addOnDeviceArmedEventHandler(() => armed = true);
            w.addOnDeviceConnectedEventHandler(() => connected = true);

            // Connected is awaited last of the four events, so once it is seen the load, ready and
            // armed flags must already be set, and the first discovered box must be the one
            // connected.
            Assert.True(h.RunUntil(() => connected, 10));
            Assert.True(loaded && ready && armed);
            Assert.Equal("REE321123456", w.GetSerial());
        }

        [Fact]
        public void DiscoversTheBoxesAndConnectsOneByName()
        {
            using var h = new Harness(Boxes);
            // With automatic connection off the wrapper only discovers, so the test can see both
            // boxes in discovery order and pick one itself.
            h.Host.Options.AutoConnection = false;
            SecurityWrapper w = h.Start();

            Assert.True(h.RunUntil(() => w.GetDevices().Count == 2, 8));
            Assert.Equal(new[] { "RIPE-Range", "RIPE-Garage" }, w.GetDevices().Select(box => box.boxName));
            Assert.False(w.IsConnected);
            // ConnectToDevice takes a box name, not a serial; the serial of the chosen box is
            // checked once the connection is made.
            w.ConnectToDevice("RIPE-Garage");
            Assert.True(h.RunUntil(() => w.IsConnected, 5));
            Assert.Equal("REE321654321", w.GetSerial());
        }

        [Fact]
        public void ShotIsReportedDiscardedOrWithheld()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            var ready = new List<RIPEHelperState>();
            var states = new List<SecurityWrapper.ShotErrorType>();
            int discarded = 0, armed = 0;
            // The box re-arms after each shot it handles, so the armed count runs one ahead of the
            // shots: the first arm comes with the connection, and counts of 2, 3 and 4 mark the
            // end of each later shot.
            w.addOnDeviceArmedEventHandler(() => armed++);
            w.addOnShotStateEventHandler(states.Add);
            w.addOnShotReadyEventHandler(ready.Add);
            w.addOnShotDiscardedEventHandler(shot => discarded++);

            Assert.True(h.RunUntil(() => armed == 1, 8));
            Assert.True(Hit());
            Assert.True(h.RunUntil(() => states.Count == 1 && armed == 2, 3));
            Assert.Equal(SecurityWrapper.ShotErrorType.SHOT_SUCCESS, states[0]);
            Assert.Equal(62.5f, ready.Single().speedParams_totalSpeed);
            Assert.Equal(2900f, ready.Single().spinParams_backSpin);

            // A confidence of 0 makes the shot invalid: the state event reports
            // SHOT_TOTAL_SPEED_CONFIDENCE_NOT_VALID and the shot goes to the discarded handler
            // instead of the ready handler.
            Assert.True(Hit(60, 0));
            Assert.True(h.RunUntil(() => states.Count == 2 && armed == 3, 3));
            Assert.Equal(SecurityWrapper.ShotErrorType.SHOT_TOTAL_SPEED_CONFIDENCE_NOT_VALID, states[1]);
            Assert.Equal(1, discarded);

            // A zero speed is reported as SHOT_SUCCESS in the state event yet still goes to the
            // discarded handler. The single entry left in ready at the end shows it never reached
            // the ready handler.
            Assert.True(Hit(0));
            Assert.True(h.RunUntil(() => states.Count == 3 && armed == 4, 3));
            Assert.Equal(SecurityWrapper.ShotErrorType.SHOT_SUCCESS, states[2]);
            Assert.Equal(2, discarded);

            // With CanHitShot false the wrapper still reports a shot state, but the shot neither
            // reaches the ready handler nor counts as discarded; it is withheld.
            w.CanHitShot = false;
            Assert.True(Hit());
            Assert.True(h.RunUntil(() => states.Count == 4, 3));
            Assert.Single(ready);
            Assert.Equal(2, discarded);
        }

        [Fact]
        public void EmulatorConnectsFromTheDebugDataAndMakesAShot()
        {
            // No boxes are given. The emulator path takes the serial, the connected flag and the
            // membership record from DebugData, all set before Start.
            using var h = new Harness();
            var debug = h.Host.DebugData;
            debug.UseEmulator = true;
            debug.ESNNumber = "EMU000000001";
            debug.RipeHelperState.isBoxConnected = 1;
            debug.MmsData = Record("EMU000000001", "Emulated", true, 200, 7, -1);
            SecurityWrapper w = h.Start();
            var shots = new List<RIPEHelperState>();
            w.addOnShotReadyEventHandler(shots.Add);

            // The test treats a non-null LicenseHeader as the end of the licence check, and only
            // then asserts the status and the record taken from DebugData.MmsData.
            Assert.True(h.RunUntil(() => w.LicenseHeader != null, 12));
            Assert.Equal(SecurityWrapper.MmsValidationResult.MmsValid, w.LicenseStatus);
            Assert.Equal("Emulated", w.CurrentDeviceMMSData.MemberLastName);
            Assert.Equal("EMU000000001", w.GetSerial());

            // The emulator sends the values in DebugData.RipeHelperState as a shot once MakeShot
            // is set, then clears MakeShot, which the last assertion checks.
            debug.RipeHelperState.speedParams_totalSpeed = 50;
            debug.MakeShot = true;
            Assert.True(h.RunUntil(() => shots.Count == 1, 2));
            Assert.Equal(50f, shots[0].speedParams_totalSpeed);
            Assert.False(debug.MakeShot);
        }

        [Fact]
        public void BoxCommandsArmModesHandednessAlignmentAndRefusedBeforeReady()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            var modes = new List<ShotMode>();
            int armed = 0;
            w.addOnDeviceArmedEventHandler(() => armed++);
            w.addOnShotModeChangedEventHandler(modes.Add);

            // Before the box is ready both calls are refused. DisarmDevice returns
            // RIPE_ERR_NODE_INVALID_STATE, SetAlignmentMode only logs, and the log holds one
            // refusal for each.
            Assert.Equal(RIPEErrType.RIPE_ERR_NODE_INVALID_STATE, w.DisarmDevice());
            w.SetAlignmentMode(true);
            Assert.Equal(2, h.Logged("not ready to receive box commands"));

            Assert.True(h.RunUntil(() => armed == 1, 8));
            Assert.Equal(RIPEErrType.RIPE_ERR_NONE, w.DisarmDevice());
            Assert.False(Hit());
            // The hit before this failed because the box was disarmed. ArmDevice raises the armed
            // event before it returns, since the count is already 2 with no wait.
            Assert.Equal(RIPEErrType.RIPE_ERR_NONE, w.ArmDevice());
            Assert.Equal(2, armed);
            Assert.True(Hit());

            Assert.Equal(RIPEErrType.RIPE_ERR_NONE, w.SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_PUTTING_MODE));
            Assert.Equal(RIPEErrType.RIPE_ERR_NONE, w.SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_STANDARD_MODE));
            Assert.Equal(new[] { ShotMode.PuttingMode, ShotMode.NormalMode }, modes);

            // Handedness is held by the private ripeInterface inside the private _device field, so
            // the test reaches it through reflection.
            var ripe = (SecurityWrapper.RipeUnityInterface)Get(Get(w, "_device"), "ripeInterface");
            w.UpdateDeviceHandedness(true);
            Assert.True(ripe.IsLefty());
            // Once the box is ready, alignment changes are no longer refused, so the refusal count
            // stays at the two logged earlier.
            w.SetAlignmentMode(true);
            w.SetAlignmentMode(false);
            Assert.Equal(2, h.Logged("not ready to receive box commands"));
        }

        [Fact]
        public void AccessPointAndWiFiSetup()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            int ready = 0;
            bool disconnected = false;
            w.addOnDeviceReadyEventHandler(() => ready++);
            w.addOnDeviceDisconnectedEventHandler(() => disconnected = true);
            Assert.True(h.RunUntil(() => ready == 1, 8));

            // Switching to access point mode reports its error through the out argument at once,
            // while IsBoxInApMode turns true only later, so the test waits for it.
            w.ConnectAP(out RIPEErrType error);
            Assert.Equal(RIPEErrType.RIPE_ERR_NONE, error);
            Assert.True(h.RunUntil(() => w.IsBoxInApMode(), 3));

            // Joining a network makes the box disconnect and come back ready a second time, out of
            // access point mode. The settings it received are then read back through
            // RIPEStubGetNetworkConfig, whose result 0 is expected.
            w.ConnectWiFi("HomeNet", "secret", (int)RIPEEncryptionType.RIPE_ENCRYPTION_WPA, out error);
            Assert.Equal(RIPEErrType.RIPE_ERR_NONE, error);
            Assert.True(h.RunUntil(() => disconnected && ready == 2 && !w.IsBoxInApMode(), 5));
            var config = new RIPENetworkConfigType();
            Assert.Equal(0, RIPEStubGetNetworkConfig(ref config));
            Assert.Equal("HomeNet", config.SSID);
            Assert.Equal("secret", config.password);
            Assert.Equal(RIPEEncryptionType.RIPE_ENCRYPTION_WPA, config.encryptionType);
        }

        [Fact]
        public void BoxStatusAndLowBatteryWarning()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            var statuses = new List<RIPEBoxParamsType>();
            bool connected = false;
            w.addOnBoxStatusUpdateEventHandler(statuses.Add);
            w.addOnDeviceConnectedEventHandler(() => connected = true);
            Assert.True(h.RunUntil(() => connected, 10));
            // The box first reports 85 percent and not charging; both the status event and
            // BatteryPercent carry that value.
            Assert.Equal(85f, statuses.Last().batteryPercent);
            Assert.Equal(85f, w.BatteryPercent);
            Assert.False(w.BatteryIsCharging());

            RIPEStubSetBattery(8);
            Assert.True(h.RunUntil(() => w.BatteryPercent == 8, 2));
            // A low battery right after connecting gives no warning. Moving deviceConnectedTime 11
            // seconds back makes it count; the warning is returned once, and later calls give
            // None.
            Assert.Equal(ErrorWarningCodes.None, w.SecurityWrapperErrorCode());
            Set(w, "deviceConnectedTime", DateTime.Now.AddSeconds(-11));
            Assert.Equal(ErrorWarningCodes.LowBattery, w.SecurityWrapperErrorCode());
            Assert.Equal(ErrorWarningCodes.None, w.SecurityWrapperErrorCode());
            Assert.Equal(ErrorWarningCodes.None, w.SecurityWrapperErrorCode());

            RIPEStubSetBattery(50);
            Assert.True(h.RunUntil(() => w.BatteryPercent == 50, 2));
            // Rising to 50 and then falling to 9 brings the warning back, so the recovery re-arms
            // it.
            Assert.Equal(ErrorWarningCodes.None, w.SecurityWrapperErrorCode());
            RIPEStubSetBattery(9);
            Assert.True(h.RunUntil(() => w.BatteryPercent == 9, 2));
            Assert.Equal(ErrorWarningCodes.LowBattery, w.SecurityWrapperErrorCode());
        }

        [Fact]
        public void SerialIsCleanedAndFirmwareVersionRead()
        {
            using var h = new Harness(Box("RIPE-Range", "#*REE321-123456"));
            SecurityWrapper w = h.Start();
            bool connected = false;
            w.addOnDeviceConnectedEventHandler(() => connected = true);
            // The box reports its serial with a leading # and *. Until it connects, GetSerial
            // gives NoESN and GetFWVersion an empty string.
            Assert.Equal(w.NoESN, w.GetSerial());
            Assert.Equal("", w.GetFWVersion());

            Assert.True(h.RunUntil(() => connected, 10));
            // The # and * are stripped but the dash is kept.
            Assert.Equal("REE321-123456", w.GetSerial());
            // The expected text is built with ToString("N3") on the same number, so it has three
            // decimals and the current culture's separator, matching the wrapper's text.
            Assert.Equal((1.25).ToString("N3"), w.GetFWVersion());
        }

        [Fact]
        public void OfferedFirmwareIsUpgradedBeforeTheBoxCountsAsConnected()
        {
            // The box offers firmware 1.5. The upgrade shows as available first, and the box
            // counts as connected only afterwards, when the offer is gone and the version reads
            // 1.5 with three decimals.
            using var h = new Harness(Box("RIPE-Range", "REE321123456", offer: "1.5"));
            SecurityWrapper w = h.Start();
            bool connected = false, started = false;
            w.addOnDeviceConnectedEventHandler(() => connected = true);
            w.addOnDeviceFWUpgradeStartedEventHandler(() => started = true);

            Assert.True(h.RunUntil(() => w.IsFWUpgradeAvailable(), 8));
            Assert.True(h.RunUntil(() => connected, 6));
            Assert.False(w.IsFWUpgradeAvailable());
            Assert.Equal((1.5).ToString("N3"), w.GetFWVersion());

            // UpdateFirmware raises the upgrade-started event before it returns, since started is
            // checked with no wait.
            w.UpdateFirmware();
            Assert.True(started);
        }

        [Fact]
        public void MembershipRecordIsReadFromAndWrittenToTheBox()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            int ready = 0;
            w.addOnMMSDataReadyEventHandler(() => ready++);
            Assert.True(h.RunUntil(() => w.LicenseHeader != null, 15));
            Assert.Equal("Golfer", w.CurrentDeviceMMSData.MemberLastName);
            // The last name and the 120 shots come from the Record given for the first box in
            // Boxes.
            Assert.Equal(120, w.TotalShotsTaken);

            MMSData changed = w.CurrentDeviceMMSData.MmsDataStruct;
            // The last name is changed and written to the box. The local name is then set to
            // Local, so seeing Changed after the next read proves the value came from the box.
            changed.MemberLastName = "Changed";
            w.WriteMMSToDevice(changed.PackToString(1024));
            w.CurrentDeviceMMSData.MemberLastName = "Local";
            // The ready count is taken before the read, so the wait reacts to the event raised by
            // this read and not an earlier one.
            int written = ready;
            w.ReadMMSFromDevice();
            Assert.True(h.RunUntil(() => ready > written, 3));
            Assert.Equal("Changed", w.CurrentDeviceMMSData.MemberLastName);
        }

        /// <summary>
        /// Server membership rows for three serials; the first matches the first box in Boxes, and
        /// the other two are only bulk-loaded later.
        /// </summary>
        private const string Members =
            "REE321123456 yes Server -300 200 -300 150 0 4,34\n"
            + "REE100000001 yes Grace -380 -10 -380 10 -20 4,34\n"
            + "REE100000002 yes Lapsed -420 -60 -420 5 -70 4,34\n";

        [Fact]
        public void NewerServerRecordIsWrittenToTheBoxCachedAndBulkLoaded()
        {
            using var h = new Harness(Boxes, Members);
            SecurityWrapper w = h.Start();
            int ready = 0;
            w.addOnMMSDataReadyEventHandler(() => ready++);
            Func<string> cache = () => h.Host.Saver.GetString("MMSCache");

            Assert.True(h.RunUntil(() => w.LicenseHeader != null, 20));
            // The server row replaces the box's Golfer record and is stored in the saver under
            // MMSCache. After the local name is set to Local, a fresh read from the box still
            // gives Server, so the server record was written to the box.
            Assert.Equal("Server", w.CurrentDeviceMMSData.MemberLastName);
            Assert.Contains("REE321123456", cache());
            w.CurrentDeviceMMSData.MemberLastName = "Local";
            int before = ready;
            w.ReadMMSFromDevice();
            Assert.True(h.RunUntil(() => ready > before, 3));
            Assert.Equal("Server", w.CurrentDeviceMMSData.MemberLastName);

            // LoadMMSForESNs fetches records for serials that are not connected and adds them to
            // the same cache.
            w.LoadMMSForESNs(new[] { "REE100000001", "REE100000002" });
            Assert.True(h.RunUntil(() => cache().Contains("REE100000001") && cache().Contains("REE100000002"), 5));
        }

        [Fact]
        public void BoxWithoutRecordGetsTheDefaultRecordAndATrial()
        {
            using var h = new Harness(Box("RIPE-Garage", "REE321654321"));
            SecurityWrapper w = h.Start();
            int ready = 0;
            w.addOnMMSDataReadyEventHandler(() => ready++);

            Assert.True(h.RunUntil(() => w.LicenseHeader != null, 20));
            // A box with no record is treated as unregistered with a 30-day trial, and the licence
            // check is not counted as failed.
            Assert.Equal(SecurityWrapper.MmsValidationResult.DeviceNotRegisteredTrial, w.LicenseStatus);
            Assert.Contains("30 days", w.LicenseBody);
            Assert.False(w.IsLicenseCheckFailed);
            // Before the record is read back, the wrapper's in-memory record has feature flags 0
            // and 32 set.
            Assert.True(w.CurrentDeviceMMSData.FeatureFlags[0] && w.CurrentDeviceMMSData.FeatureFlags[32]);

            int before = ready;
            w.ReadMMSFromDevice();
            Assert.True(h.RunUntil(() => ready > before, 3));
            // The record read from the box is unregistered and first used today, with flag 0 clear
            // and flags 4 and 34 set.
            Assert.False(w.CurrentDeviceMMSData.Registered);
            Assert.Equal(DateTime.Today, w.CurrentDeviceMMSData.FirstUseDate);
            Assert.False(w.CurrentDeviceMMSData.FeatureFlags[0]);
            Assert.True(w.CurrentDeviceMMSData.FeatureFlags[4] && w.CurrentDeviceMMSData.FeatureFlags[34]);
        }

        [Fact]
        public void ShotsAreCountedSavedAndSyncedWithTheServer()
        {
            using var h = new Harness(Boxes, Members);
            SecurityWrapper w = h.Start();
            int armed = 0;
            w.addOnDeviceArmedEventHandler(() => armed++);
            Assert.True(h.RunUntil(() => w.LicenseHeader != null, 20));
            // The server's shot row for the box must exist before the starting count is taken, so
            // the increase is measured from an already synced value.
            Assert.True(h.RunUntil(() => h.Servers.ShotRow("REE321123456") != null, 5));
            short before = w.TotalShotsTaken;

            // Two hits, each awaited until the box re-arms, so the shots are handled one at a
            // time.
            for (int i = 0; i < 2; i++)
            {
                int count = armed;
                Assert.True(Hit());
                Assert.True(h.RunUntil(() => armed > count, 3));
            }
            string expected = (before + 2).ToString();
            // The server row, TotalShotsTaken and the TotalShots JSON in the saver must all show
            // the count two above where it started.
            Assert.True(h.RunUntil(() => h.Servers.ShotRow("REE321123456")["clientShotCount"] == expected, 5));
            Assert.Equal(before + 2, w.TotalShotsTaken);
            Assert.Contains("\"clientTotalShots\":" + expected, h.Host.Saver.GetString("TotalShots"));
        }

        [Fact]
        public void NativeEventsArriveThroughUnityRipeCallback()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            int statuses = 0;
            bool ready = false;
            w.addOnBoxStatusUpdateEventHandler(status => statuses++);
            w.addOnDeviceReadyEventHandler(() => ready = true);
            Assert.True(h.RunUntil(() => ready, 8));

            int before = statuses;
            // UnityRipeCallback takes the event number as text and handles it before returning, so
            // the status count rises with no wait.
            w.UnityRipeCallback("28");
            Assert.Equal(before + 1, statuses);
            Assert.True(w.IsEventReceived(RIPEEventType.RIPE_EVT_DATA_BOXSTATUS));
            // Text that is not a number is logged once and leaves the event received earlier in
            // place.
            w.UnityRipeCallback("twenty-eight");
            Assert.True(w.IsEventReceived(RIPEEventType.RIPE_EVT_DATA_BOXSTATUS));
            Assert.Equal(1, h.Logged("Error converting event string"));
            // An event number with no handler is still recorded as received and logged as not
            // handled.
            w.UnityRipeCallback("77");
            Assert.True(w.IsEventReceived((RIPEEventType)77));
            Assert.Equal(1, h.Logged("EVT not handled: 77"));
        }

        [Fact]
        public void PauseResumesAndQuitStopsTheBox()
        {
            using var h = new Harness(Boxes);
            SecurityWrapper w = h.Start();
            int statuses = 0;
            w.addOnBoxStatusUpdateEventHandler(status => statuses++);
            Assert.True(h.RunUntil(() => statuses > 0, 8));

            // Only resuming from pause re-arms the box; pausing alone logs no re-arm.
            w.OnApplicationPause(true);
            Assert.Equal(0, h.Logged("re-arming ripe from pause"));
            w.OnApplicationPause(false);
            Assert.Equal(1, h.Logged("re-arming ripe from pause"));

            w.OnDisable();
            // The short run lets updates already under way finish. After that the count is fixed
            // and must not change over the next 1.5 seconds, which shows that status reports have
            // stopped.
            h.RunUntil(() => false, 0.2f);
            int after = statuses;
            h.RunUntil(() => false, 1.5f);
            Assert.Equal(after, statuses);
        }
    }
}
