/*
 * Runs the game-side security layer around one device object. Start loads or creates a saved
 * client id, picks the emulator or the real device from the debug options, wires its events, and
 * registers the shot counter and membership service as per-frame updatables. It then starts the
 * server membership check. Each Update then drives, in order, the pending jobs, the updatables,
 * the device, emulated shots and any queued membership write. CheckLicense turns the device's
 * current membership record into a status, header and body and ends the launch phase. Start must
 * run before Update or any member that reaches the device, since the device field stays null until
 * then.
 */
using System;
using System.Collections.Generic;
using DalviRel.Security.Interfaces;

namespace DalviRel.Security.iOS
{
    /// <summary>
    /// The game's side of the wrapper: it starts the device, drives the jobs, web services and
    /// device each frame, runs the membership and licence checks, and hands the device's events on.
    /// </summary>
    public partial class SecurityWrapper
    {
        private const string DefaultMMSWithPractice = "00000000000000000000000000000000000000000000000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF001000000004FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
        private const string DevKey = "DalviRelSecurityWrapper";

        /// <summary>
        /// Each constructor overwrites this, so Instance gives the most recently built wrapper, and
        /// null before any is built.
        /// </summary>
        private static SecurityWrapper _instance;

        private AbstractDevice _device;
        private TotalShotsCounter _totalShotsCounter;
        private MMSService _mmsService;
        private readonly List<AbstractJob> _jobList = new List<AbstractJob>();
        private readonly List<IUpdatable> _updatablesList = new List<IUpdatable>();
        private float _deltaTime;
        private float ctime;
        /// <summary>
        /// Starts as the no-ESN marker; CheckMMSData uses it as the cache key, and CheckLicense
        /// passes it to the validator.
        /// </summary>
        private string lastActiveEsn = AbstractDevice.sNoESN;
        private bool _isRequestToMMSServerCompleted;
        private string newMMSData;
        private bool mTryToWriteMMSData;
        private float timeWaitingForHardwareMMSData;
        private DateTime deviceConnectedTime;
        private bool _launching;
        private bool isMMSDataReady;
        private bool mWasLowBatChargeEmitted;
        private string _clientGuid;

        public SecurityWrapper(ISecurityWrapperService service)
        {
            Service = service;
            _instance = this;
        }

        public static SecurityWrapper Instance => _instance;

        public ISecurityWrapperService Service { get; private set; }

        public bool IsLicenseCheckFailed { get; private set; }

        public MmsValidationResult LicenseStatus { get; private set; }

        public string LicenseHeader { get; private set; }

        public string LicenseBody { get; private set; }

        /// <summary>
        /// This and the other members that read the device throw NullReferenceException until Start
        /// has assigned it.
        /// </summary>
        public bool IsConnected => _device.IsConnected();

        public MMSData CurrentDeviceMMSData => _device.currentMMSData;

        public float BatteryPercent => _device.BatteryPercent();

        public bool CanHitShot
        {
            get => _device.canHitShot;
            set => _device.canHitShot = value;
        }

        public short TotalShotsTaken => CurrentDeviceMMSData.TotalShotsTaken;

        public DateTime TotalShotsLastSaveDate => CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;

        public string NoESN => AbstractDevice.sNoESN;

        /// <summary>
        /// Update acts on this only while the device is connected, so a write requested while
        /// disconnected waits for the first connected frame; the flag is cleared before the write
        /// starts.
        /// </summary>
        private bool IsNeedWriteMMSToDevice { get; set; }

        private string SelectedMMSService => Service.Options.MMSServiceUrl;

        public void Start()
        {
            // A missing or empty saved id gets a new GUID that is saved back under the same key,
            // so later starts read it again.
            _clientGuid = Service.Saver.GetString("ClientGuid");
            if (string.IsNullOrEmpty(_clientGuid))
            {
                _clientGuid = Guid.NewGuid().ToString();
                Service.Saver.SetString("ClientGuid", _clientGuid);
            }

            // The cast gives both branches of the conditional the common type AbstractDevice.
            _device = Service.DebugData.UseEmulator ? (AbstractDevice)new DeviceEmulator() : new Device();
            _device.Start();
            // Handlers are attached after the device's Start returns, so they only see events
            // raised later.
            _device.OnDeviceConnected += OnDeviceConnected;
            // Delegates run in the order they were added, so the ready flag is already true when
            // OnMMSReady runs.
            _device.OnMMSDataReady += () => isMMSDataReady = true;
            _device.OnMMSDataReady += OnMMSReady;
            _device.OnShotReady += BallHitHandler;

            // Both get an Update call every frame after the jobs, in the order they were added.
            _totalShotsCounter = new TotalShotsCounter();
            AddUpdatable(_totalShotsCounter);
            _mmsService = new MMSService();
            AddUpdatable(_mmsService);

            // Stays true until CheckLicense has stored a result.
            _launching = true;
            ServerCheckMMSData();
        }

        public void Update(float deltaTime)
        {
            _deltaTime = deltaTime;
            // ctime adds up seconds across all Update calls, while _deltaTime keeps only the last
            // frame's step.
            ctime += deltaTime;

            // Iterating over a copy lets a job or updatable add or remove entries during its own
            // update without breaking the loop; jobs added here first run next frame.
            foreach (AbstractJob job in _jobList.ToArray())
                job.Update();
            _jobList.RemoveAll(job => job.IsComplete);

            foreach (IUpdatable updatable in _updatablesList.ToArray())
                updatable.Update();

            _device.Update();

            // Only the emulator produces shots this way.
            if (_device is DeviceEmulator)
                EmulateShot();

            if (IsNeedWriteMMSToDevice && IsConnected)
            {
                IsNeedWriteMMSToDevice = false;
                // The device's own current record is packed and written back, so the write carries
                // whatever changed in it since it was read.
                TryToWriteMMS(CurrentDeviceMMSData.PackToString(1024));
            }
        }

        public void OnApplicationPause(bool pauseStatus)
        {
            _device.OnApplicationPause(pauseStatus);
        }

        public void OnDisable()
        {
            _device.OnDisable();
        }

        /// <summary>
        /// Unity's UnitySendMessage calls this with each native event number.
        /// </summary>
        public void UnityRipeCallback(string eventNumStr)
        {
            _device.UnityRipeCallback(eventNumStr);
        }

        /// <summary>
        /// The cached record for the last active ESN is written first, flagged true, and only then
        /// is the device asked for its own data, whose outcome goes to the complete or fail action.
        /// </summary>
        private void CheckMMSData()
        {
            TryToWriteMMS(_mmsService.GetMMSFromCache(lastActiveEsn), true);
            _device.GetMMSData(GetMMSCompleteAction, GetMMSFailAction);
        }

        /// <summary>
        /// Only the trial, block and expired results change trial access; any other result leaves
        /// it as it was but is still stored and logged. For example, DeviceNotRegisteredTrial calls
        /// SetMMSHasTrialAccess and then becomes LicenseStatus. The two 30 values go straight to
        /// the validator.
        /// </summary>
        private void CheckLicense()
        {
            MMSData record = CurrentDeviceMMSData;
            LicenseValidationResult result = LicenseValidator.Validate(record.MembershipPackDate, record.MembershipExpireDate,
                record.Registered, 30, 30, Service, lastActiveEsn);

            if (result.MmsValidationResult == MmsValidationResult.DeviceNotRegisteredTrial)
                SetMMSHasTrialAccess();
            else if (result.MmsValidationResult == MmsValidationResult.DeviceNotRegisteredBlock
                || result.MmsValidationResult == MmsValidationResult.LicenseExpired)
                SetMMSHasNotTrialAccess();

            LicenseStatus = result.MmsValidationResult;
            LicenseHeader = result.Header;
            LicenseBody = result.Body;
            Service.Logger.Log("License check: " + LicenseStatus + ". " + LicenseHeader + ". " + LicenseBody);
            _launching = false;
        }

        #region Device events

        /// <summary>
        /// Each adder attaches straight to the current device's event, so it needs Start first, and
        /// its handler stays on that device object.
        /// </summary>
        public void addOnDeviceConnectedEventHandler(Action handler) { _device.OnDeviceConnected += handler; }

        public void addOnDeviceDisconnectedEventHandler(Action handler) { _device.OnDeviceDisconnected += handler; }

        public void addOnDeviceReadyEventHandler(Action handler) { _device.OnDeviceReady += handler; }

        public void addOnDeviceArmedEventHandler(Action handler) { _device.OnDeviceArmed += handler; }

        public void addOnTriggerDetectedEventHandler(Action handler) { _device.OnTriggerDetected += handler; }

        public void addOnSpeedReadyEventHandler(Action<RIPESpeedParamsType> handler) { _device.OnSpeedReady += handler; }

        public void addOnSpinReadyEventHandler(Action<RIPESpinParamsType> handler) { _device.OnSpinReady += handler; }

        public void addOnShotStateEventHandler(Action<ShotErrorType> handler) { _device.OnShotState += handler; }

        public void addOnShotReadyEventHandler(Action<RIPEHelperState> handler) { _device.OnShotReady += handler; }

        public void addOnShotDiscardedEventHandler(Action<RIPEHelperState> handler) { _device.OnShotDiscarded += handler; }

        public void addOnMMSDataReadyEventHandler(Action handler) { _device.OnMMSDataReady += handler; }

        public void addOnBoxStatusUpdateEventHandler(Action<RIPEBoxParamsType> handler) { _device.OnBoxStatusUpdate += handler; }

        public void addOnShotModeChangedEventHandler(Action<ShotMode> handler) { _device.OnShotModeChanged += handler; }

        public void addOnDeviceFWUpgradeStartedEventHandler(Action handler) { _device.OnDeviceFWUpgradeStarted += handler; }

        public void addOnDeviceFWUpgradeEndedEventHandler(Action handler) { _device.OnDeviceFWUpgradeEnded += handler; }

        /// <summary>
        /// This one goes to a static event on Device, so it works before Start and even when the
        /// emulator is in use.
        /// </summary>
        public void addOnRIPELoadSucceedEventHandler(Action handler) { Device.RIPELoadSucceed += handler; }

        public bool IsBoxInApMode() => _device.IsBoxInApMode();

        public bool BatteryIsCharging() => _device.BatteryIsCharging();

        public float Roll() => _device.Roll();

        public float Tilt() => _device.Tilt();

        public void UpdateFirmware() => _device.UpdateFirmware();

        public bool IsFWUpgradeAvailable() => _device.IsFWUpgradeAvailable();

        public void setTriggersFalse() => _device.setTriggersFalse();

        /// <summary>
        /// The device's integer result is passed back unchanged.
        /// </summary>
        public int SetMMSDataToCache(string data) => _device.SetMMSDataToCaсhe(data);

        #endregion Device events
    }
}
