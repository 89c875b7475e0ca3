/*
 * Keeps license (MMS) data in step between the MMS server, the connected device and the app, and
 * exposes device operations to callers. After a connection, OnDeviceConnected waits 5 s and calls
 * StartCheckMMSIfNeed, which waits until the server request has finished and a box is connected.
 * If the serial differs from lastActiveEsn, it restarts the server request; otherwise it moves on
 * to CheckMMSData. OnMMSReady handles read results, and writes go through TryToWriteMMS. Deferred
 * work runs as DelayedJob or ConditionJob objects in _jobList.
 */
#region Usings

using System;
using System.Collections.Generic;

using DalviRel.Security.Debug_;
#endregion

namespace DalviRel.Security.iOS
{
    public partial class SecurityWrapper
    {
        #region ActionSubscribing

        /// <summary>
        /// A failed read request marks the license check as failed.
        /// </summary>
        private void GetMMSFailAction(RIPEErrType ripeErrType)
        {
            Service.Logger.LogError("Error during GetMMSData request. License check failed");
            IsLicenseCheckFailed = true;
        }

        /// <summary>
        /// Any code other than RIPE_ERR_NONE is treated as no data on the device. A default record
        /// is unpacked from DefaultMMSWithPractice, stamped with today's date and the local shot
        /// count, and flagged to be written. If the default itself fails to unpack, only the error
        /// is logged.
        /// </summary>
        private void GetMMSCompleteAction(RIPEErrType ripeErrType)
        {
            if (ripeErrType != RIPEErrType.RIPE_ERR_NONE)
            {
                Service.Logger.Log("No Cache, no MMS inside device, write default. ErrCode: " + ripeErrType);

                MMSData defaultMMS = new MMSData();
                string unpackError = defaultMMS.UnpackFromString(DefaultMMSWithPractice);

                if (string.IsNullOrEmpty(unpackError))
                {
                    _device.currentMMSData = defaultMMS;
                    _device.currentMMSData.TotalShotsTakenLastUpdatedDate = DateTime.Today;
                    _device.currentMMSData.TotalShotsTaken = _totalShotsCounter.Value;
                    _device.currentMMSData.FirstUseDate = DateTime.Today;
                    _device.currentMMSData.FirstUseDate.AddDays(3);
                    IsNeedWriteMMSToDevice = true;
                }
                else
                {
                    Service.Logger.LogError("CheckMMSData. Unpack MMS error: " + unpackError);
                }
            }
        }

        /// <summary>
        /// With no network, the server step counts as done at once and the local check goes on.
        /// Otherwise the shot counter is refreshed and the server is asked for the data of
        /// lastActiveEsn.
        /// </summary>
        private void ServerCheckMMSData()
        {
            _isRequestToMMSServerCompleted = false;

            if(Service.NetworkState == NetworkState.NotReachable || Service.NetworkState == NetworkState.Unknow)
            {
                Service.Logger.Log("INTERNET IS OFF");
                _isRequestToMMSServerCompleted = true;
                StartCheckMMSIfNeed();
            }
            else
            {
                _totalShotsCounter.GetFromService();
                _mmsService.GetMMSForEsn(lastActiveEsn, SuccessGetMMSAction, FailGetMMSAction);
            }
        }

        /// <summary>
        /// Success and failure both just mark the request done and retry the check; the server
        /// reply is not used here.
        /// </summary>
        private void FailGetMMSAction(string esn)
        {
            _isRequestToMMSServerCompleted = true;
            StartCheckMMSIfNeed();
        }

        private void SuccessGetMMSAction(string esn, string mms)
        {
            _isRequestToMMSServerCompleted = true;
            StartCheckMMSIfNeed();
        }

        /// <summary>
        /// Both gates must pass, so this can be called from the server callbacks or the connect
        /// timer in either order, and whichever finishes last runs the check.
        /// </summary>
        private void StartCheckMMSIfNeed()
        {
            if (!_isRequestToMMSServerCompleted)
            {
                Service.Logger.Log("Device connected but request to MMS server is not comleted.");
                return;
            }

            if (!_device.IsConnected())
            {
                Service.Logger.Log("Request to MMS server completed but device not connected.");
                return;
            }

            string esn = GetSerial();

            // Example: lastActiveEsn holds one serial and the box reports another. The flag is
            // cleared, the new serial stored and a server request scheduled in 1 s, and the
            // cleared flag makes the check below wait until that request completes.
            if(!lastActiveEsn.Equals(esn))
            {
                _isRequestToMMSServerCompleted = false;
                lastActiveEsn = esn;
                StartDelayedJob(1f, () => ServerCheckMMSData());
            }

            if (_isRequestToMMSServerCompleted && _device.IsConnected())
            {
                CheckMMSData();
            }
        }

        /// <summary>
        /// CheckIfValid - compare MMS on device with MMS in application memory or force write new MMS
        /// </summary>
        private void TryToWriteMMS(string newMMS, bool CheckIfValid = false)
        {
            if (string.IsNullOrEmpty(newMMS))
            {
                return;
            }

            newMMSData = newMMS;

            // With CheckIfValid the write is deferred: OnMMSReady later unpacks newMMSData and
            // writes it only if it is newer than the device's copy.
            if (CheckIfValid)
            {
                Service.Logger.Log("Need to compare with MMSData on device");
                mTryToWriteMMSData = true;
                timeWaitingForHardwareMMSData = ctime;
            }
            else
            {
                Service.Logger.Log("TryToWriteMMS: write on device");
                Service.Logger.Log(newMMS);
                _device.SetMMSData(newMMSData, WriteMMSCompleteAction, WriteMMSFailAction);
            }
        }

        /// <summary>
        /// A failed write counts as a license failure only while the app is launching.
        /// </summary>
        private void WriteMMSFailAction(RIPEErrType ripeErrType)
        {
            if (_launching)
            {
                Service.Logger.LogError("Set MMS Data to device failed. Need restart device and application.");
                IsLicenseCheckFailed = true;
            }
        }

        private void WriteMMSCompleteAction(RIPEErrType ripeErrType)
        {
            Service.Logger.Log("Write MMS was successful");
        }

        #endregion ActionSubscribing

        #region Event Handlers

        /// <summary>
        /// deviceConnectedTime starts the 10 s grace period used by SecurityWrapperErrorCode. If
        /// MMS data is not yet ready, the check is delayed 5 s to let the connection settle.
        /// </summary>
        private void OnDeviceConnected()
        {
            deviceConnectedTime = DateTime.Now;
            if (!isMMSDataReady)
            {
                Service.OnMMSDataStartCheck?.Invoke();

                Service.Logger.Log("Wait while device finish connect");
                StartDelayedJob(5f, () => StartCheckMMSIfNeed());
            }
        }

        private void OnMMSReady()
        {
            timeWaitingForHardwareMMSData = 0f;

            if (mTryToWriteMMSData)
            {
                Service.Logger.Log("OnReady mTryToWriteMMSData");
                mTryToWriteMMSData = false;
                MMSData data = new MMSData();
                string unpackError = data.UnpackFromString(newMMSData);
                if (string.IsNullOrEmpty(unpackError))
                {
                    // The pending data is written only if its TotalShotsTakenLastUpdatedDate is
                    // later than the device's. Equal or older dates, or an unpack error, leave the
                    // device alone.
                    if (DateTime.Compare(data.TotalShotsTakenLastUpdatedDate, _device.currentMMSData.TotalShotsTakenLastUpdatedDate) > 0)
                    {
                        Service.Logger.Log("MMS on device is not equal");
                        _device.SetMMSData(newMMSData, WriteMMSCompleteAction, WriteMMSFailAction);
                    }
                }
            }

            // A record without an ESN verification code takes lastActiveEsn.
            if (string.IsNullOrEmpty(_device.currentMMSData.ESNVerificationCode))
                _device.currentMMSData.ESNVerificationCode = lastActiveEsn;

            _totalShotsCounter.CompareWithServerData();
            Service.OnMMSDataReady?.Invoke();

            // During launch, every ready event leads to a license check.
            if (_launching)
                CheckLicense();
        }

        /// <summary>
        /// Clears every feature flag, then sets a fixed list of bit indexes. The two indexes set by
        /// SetMMSHasNotTrialAccess (4 and 34) are also in this list.
        /// </summary>
        private void SetMMSHasTrialAccess()
        {
            _device.currentMMSData.FeatureFlags.SetAll(false);
            _device.currentMMSData.FeatureFlags.Set(0, true);
            _device.currentMMSData.FeatureFlags.Set(4, true);
            _device.currentMMSData.FeatureFlags.Set(5, true);
            _device.currentMMSData.FeatureFlags.Set(6, true);
            _device.currentMMSData.FeatureFlags.Set(17, true);
            _device.currentMMSData.FeatureFlags.Set(23, true);
            _device.currentMMSData.FeatureFlags.Set(24, true);
            _device.currentMMSData.FeatureFlags.Set(25, true);
            _device.currentMMSData.FeatureFlags.Set(26, true);
            _device.currentMMSData.FeatureFlags.Set(29, true);
            _device.currentMMSData.FeatureFlags.Set(30, true);
            _device.currentMMSData.FeatureFlags.Set(32, true);
            _device.currentMMSData.FeatureFlags.Set(34, true);
        }

        private void SetMMSHasNotTrialAccess()
        {
            _device.currentMMSData.FeatureFlags.SetAll(false);
            _device.currentMMSData.FeatureFlags.Set(4, true);
            _device.currentMMSData.FeatureFlags.Set(34, true);
        }

        /// <summary>
        /// Adds one to the shot counter per hit, whatever the hit state holds.
        /// </summary>
        private void BallHitHandler(RIPEHelperState hitState)
        {
            _totalShotsCounter.Add(1);
        }

        #endregion Event Handlers

        #region Public methods

        /// <summary>
        /// The callbacks are empty; callers get the result through the device's MMS ready event.
        /// </summary>
        public void ReadMMSFromDevice()
        {
            _device.GetMMSData(delegate (RIPEErrType type) { }, delegate (RIPEErrType type) { });
        }

        /// <summary>
        /// Writes at once, without the date comparison.
        /// </summary>
        public void WriteMMSToDevice(string mmsData)
        {
            Service.Logger.Log("WriteMMSToDevice");
            TryToWriteMMS(mmsData);
        }

        public bool IsEventReceived(RIPEEventType ripeEvent)
        {
            return _device.IsEventReceived(ripeEvent);
        }

        /// <summary>
        /// Does nothing when no MMS service exists; the logged list keeps a trailing separator.
        /// </summary>
        public void LoadMMSForESNs(IEnumerable<string> esns)
        {
            if (_mmsService == null)
                return;

            string esnsList = "";
            foreach (string esn in esns)
            {
                esnsList += esn + ", ";
            }

            Service.Logger.Log("Start load MMS for esns: " + esnsList);
            _mmsService.LoadMMSForEsns(esns);
        }

        public string GetSerial()
        {
            return _device.GetSerial();
        }

        public string GetFWVersion()
        {
            return _device.GetFWVersion();
        }

        public void ResetAfterShot()
        {
            _device.ResetRipeValues();
        }

        public void UpdateDeviceHandedness(bool isLefty)
        {
            _device.UpdateDeviceHandedness(isLefty);
        }

        public void SetHasLaunchedShot(bool state)
        {
            _device.SetHasLaunchedShot(state);
        }

        public void SetAlignmentMode(bool on)
        {
            _device.SetAlignmentMode(on);
        }

        public void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle)
        {
            _device.ConnectWiFi(ssid, pass, encryption, out errorHandle);
        }

        public void ConnectAP(out RIPEErrType errorHandle)
        {
            _device.ConnectAP(out errorHandle);
        }

        public void ForceConnectAP()
        {
            _device.ForceConnectAP();
        }

        public RIPEErrType ArmDevice()
        {
            return _device.SendBoxCommand(RIPEBoxCmdType.RIPE_BOX_CMD_ARM);
        }

        public RIPEErrType DisarmDevice()
        {
            return _device.SendBoxCommand(RIPEBoxCmdType.RIPE_BOX_CMD_DISARM);
        }

        public RIPEErrType SendBoxCommand(RIPEBoxCmdType cmdType)
        {
            return _device.SendBoxCommand(cmdType);
        }

        public List<RIPECommBoxDataParamsType> GetDevices()
        {
            return _device.GetDevices();
        }

        public void ConnectToDevice(string boxName)
        {
            _device.ConnectToDevice(boxName);
        }

        /// <summary>
        /// Raises the low-battery warning once per low period. Example: with no error, a connected
        /// box, 8% battery and 12 s since connection, the call returns LowBattery and sets the
        /// latch. The next call finds LowBattery with the latch set and returns None. Later calls
        /// stay None until the battery rises above 10% and clears the latch.
        /// </summary>
        public ErrorWarningCodes SecurityWrapperErrorCode()
        {
            if (_device.errorWarningCode == ErrorWarningCodes.None && _device.IsConnected())
            {
                if (BatteryPercent <= 10f
                    && (DateTime.Now - deviceConnectedTime).TotalSeconds >= 10f
                    && !mWasLowBatChargeEmitted)
                {
                    mWasLowBatChargeEmitted = true;
                    _device.errorWarningCode = ErrorWarningCodes.LowBattery;
                }
                else if (BatteryPercent > 10f)
                {
                    mWasLowBatChargeEmitted = false;
                }
            }
            else if (mWasLowBatChargeEmitted && _device.errorWarningCode == ErrorWarningCodes.LowBattery)
            {
                _device.errorWarningCode = ErrorWarningCodes.None;
            }

            return _device.errorWarningCode;
        }

        #endregion Public methods

        #region Task methods

        public void FireFWUpgradeEvent(bool ended)
        {
            if (!ended)
                _device.FireOnFWUpgradeStartedEvent();
            else
                _device.FireOnFWUpgradeEndedEvent();
        }

        #region Emulator

        /// <summary>
        /// Runs once per MakeShot request, which it clears first. Confidences are set to 1 after
        /// the speed event fires, so that event carries whatever confidences were stored before.
        /// The spin, shot-state and, if CanHitShot, shot-ready events see the new values.
        /// </summary>
        private void EmulateShot()
        {
            if (Service.DebugData.MakeShot)
            {
                Service.DebugData.MakeShot = false;
                Instance.Service.Logger.Log("Start emulating shot on DeviceEmulator");
                _device.m_RIPEState.speedParams_totalSpeed = Instance.Service.DebugData.RipeHelperState.speedParams_totalSpeed;
                _device.m_RIPEState.speedParams_launchAngle = Instance.Service.DebugData.RipeHelperState.speedParams_launchAngle;
                _device.m_RIPEState.speedParams_horizontalAngle = Instance.Service.DebugData.RipeHelperState.speedParams_horizontalAngle;
                _device.m_RIPEState.isSpeedReady = 1;
                _device.FireSpeedReadyEvent();
                _device.m_RIPEState.spinParams_totalSpin = Instance.Service.DebugData.RipeHelperState.spinParams_totalSpin;
                _device.m_RIPEState.spinParams_backSpin = Instance.Service.DebugData.RipeHelperState.spinParams_backSpin;
                _device.m_RIPEState.spinParams_sideSpin = Instance.Service.DebugData.RipeHelperState.spinParams_sideSpin;
                _device.m_RIPEState.spinParams_spinAxis = Instance.Service.DebugData.RipeHelperState.spinParams_spinAxis;
                _device.m_RIPEState.isSpinReady = 1;
                _device.m_RIPEState.speedParams_horizontalAngle_Confidence = 1;
                _device.m_RIPEState.speedParams_launchAngle_Confidence = 1;
                _device.m_RIPEState.speedParams_totalSpeed_Confidence = 1;
                _device.m_RIPEState.spinParams_measurementConfidence = 1;
                _device.FireSpinReadyEvent();
                _device.FireOnShotStateEvent();
                if (CanHitShot)
                {
                    _device.FireOnShotReadyEvent();
                }
            }
        }

        #endregion Emulator

        /// <summary>
        /// Adds each updatable at most once.
        /// </summary>
        private void AddUpdatable(DalviRel.Security.Interfaces.IUpdatable updatable)
        {
            if (_updatablesList.Contains(updatable))
                return;
            _updatablesList.Add(updatable);
        }

        private void RemoveUpdatable(DalviRel.Security.Interfaces.IUpdatable updatable)
        {
            _updatablesList.Remove(updatable);
        }

        /// <summary>
        /// Static so nested classes such as SetMMSCommand can schedule work; it needs _instance to
        /// be set.
        /// </summary>
        private static void StartDelayedJob(float waitTimeInSeconds, Action completeAction)
        {
            _instance._jobList.Add(new DelayedJob(waitTimeInSeconds, completeAction));
        }

        private static void StartConditionJob(Func<bool> condition, Action completeAction)
        {
            _instance._jobList.Add(new ConditionJob(condition, completeAction));
        }

        #endregion Task methods

        #region Task class

        /// <summary>
        /// Base for one-shot jobs: Update runs the action at most once, after which IsComplete
        /// stays true.
        /// </summary>
        private abstract class AbstractJob : DalviRel.Security.Interfaces.IUpdatable
        {
            protected Action _completeAction;
            public abstract void Update();

            public abstract bool IsComplete { get; protected set; }

            public AbstractJob(Action completeAction)
            {
                _completeAction = completeAction;
                IsComplete = false;
            }
        }

        /// <summary>
        /// Measures wall-clock time from construction with DateTime.Now rather than frame deltas.
        /// Example: StartDelayedJob(3, a) runs a on the first Update at least 3 s after the call.
        /// </summary>
        private class DelayedJob : AbstractJob
        {
            private float _waitTime;
            private DateTime _startTime;
            bool _isComplete;

            public DelayedJob(float waitTimeInSeconds, Action completeAction) : base(completeAction)
            {
                _waitTime = waitTimeInSeconds;
                _startTime = DateTime.Now;
            }

            public override bool IsComplete
            {
                get => _isComplete;
                protected set => _isComplete = value;
            }

            public override void Update()
            {
                if (IsComplete)
                    return;

                DateTime now = DateTime.Now;
                if ((now - _startTime).TotalSeconds >= _waitTime)
                {
                    IsComplete = true;
                    _completeAction?.Invoke();
                }
            }
        }

        /// <summary>
        /// Polls the condition on each Update and runs the action once, on the first true result. A
        /// null condition completes without running the action.
        /// </summary>
        private class ConditionJob : AbstractJob
        {
            private Func<bool> _condition;
            private bool _isComplete;

            public override bool IsComplete { get => _isComplete; protected set => _isComplete = value; }

            public ConditionJob(Func<bool> condition, Action jobAction) : base(jobAction)
            {
                _condition = condition;
            }

            public override void Update()
            {
                if (IsComplete)
                    return;

                if (_condition == null)
                {
                    IsComplete = true;
                    return;
                }

                if (_condition())
                {
                    IsComplete = true;
                    _completeAction?.Invoke();
                }
            }
        }

        #endregion Task class
    }
}
