/*
 * Defines the shared state and event wiring for a launch-monitor device connection, which the
 * concrete Device subclass drives. Subclasses raise each public event through a matching protected
 * Invoker delegate and fill m_RIPEState with speed and spin results. They call the protected
 * helpers here at fixed points: ActionAfterInitialize after the helper library starts, and
 * ActionAfterTurnVisibleReadinessOff after a shot has been delivered. SetMMSDataObject turns a
 * packed MMS string into currentMMSData. The Fire* methods let outside code, such as the shot
 * emulator, raise shot events from whatever m_RIPEState currently holds.
 */
#pragma warning disable 1591

#region Usings
using System;
using System.Collections.Generic;

#endregion

namespace DalviRel.Security.iOS
{
    public partial class SecurityWrapper
    {
        /// <summary>
        /// Base for device back ends. The enclosing SecurityWrapper keeps one instance in _device
        /// and forwards its device operations to it, so the public members here are the surface
        /// that wrapper relies on.
        /// </summary>
        private abstract class AbstractDevice
        {
            /// <summary>
            /// Serial that Device.GetSerial returns when no box is connected or when the cleaned
            /// serial comes out empty.
            /// </summary>
            public const string sNoESN = "NO_ESN";
            /// <summary>
            /// Seconds a trigger sequence may last before HandlingTheLastingShot abandons it and
            /// re-arms. It is counted down with the wrapper's per-frame delta time.
            /// </summary>
            protected const float standardFreezeTime = 12f;

            /// <summary>
            /// Optional listener that CheckPingState calls on each initialized Update with the raw
            /// event code read that frame.
            /// </summary>
            public Action<int> receivePing;
            public MMSData currentMMSData;
            /// <summary>
            /// Last accepted shot state. Speed and spin fields are copied in only on the first
            /// ready flag of a shot, and the isSpeedReady/isSpinReady pair here decides when the
            /// shot is complete.
            /// </summary>
            public RIPEHelperState m_RIPEState;
            public RIPEHelperState oldState;
            public RIPEMMSData m_RIPEMMSData;
            public bool VisibleSpeedReady;
            public bool VisibleSpinReady;
            public ErrorWarningCodes errorWarningCode;
            protected RIPEHelperState m_debugRIPEHelperState;

            /// <summary>
            /// Stays true until the first real event arrives (see CheckPingState), and is set again
            /// when CheckPingState restarts discovery.
            /// </summary>
            public bool initializingRIPE = true;
            public bool canHitShot = false;
            protected bool sentInitFlag = false;
            protected bool initSecondTryDone = false;
            public bool isDiscovering = false;
            protected int oldRIPEPingState = 0;
            /// <summary>
            /// Latch that keeps HandlingEndedShot from delivering the same shot twice. It is
            /// cleared by ResetRipeValues and when a new shot counter arrives.
            /// </summary>
            protected bool m_hasLaunchedShot = false;
            /// <summary>
            /// Countdown for the current trigger sequence. It is reset to standardFreezeTime and
            /// raised to 20 s once speed data arrives.
            /// </summary>
            protected float freezeTimeOut = standardFreezeTime;
            /// <summary>
            /// Idle re-arm countdown. A value of zero or below means no routine re-arm is pending,
            /// and -1 is its resting value.
            /// </summary>
            protected float routineArmTimer = -1f;
            protected bool unfreezingInSpinReady = false;
            /// <summary>
            /// Frame rates written to Service.FrameRate: lowFR when a trigger sequence starts, and
            /// highFR whenever the device is re-armed or spin data ends the sequence.
            /// </summary>
            protected int lowFR = 15;
            protected int highFR = -1;
            protected bool inTriggerSequence = false;
            protected bool recoveringInSpinReady = false;
            protected bool m_shotHandednessIsLefty = false;
            public bool isInitMMSData = false;
            protected float prevBatteryPercent = 0f;

            /// <summary>
            /// Static, so it is shared by every device instance. Once the helper library has been
            /// initialized, a later initRIPEHelper only clears the trigger, speed and spin flags
            /// instead of initializing again.
            /// </summary>
            protected static bool m_initialized = false;

            #region Events

            public abstract event Action<SecurityWrapper.ShotErrorType> OnShotState;
            public abstract event Action<RIPEHelperState> OnShotReady;
            public abstract event Action<RIPEHelperState> OnShotDiscarded;
            public abstract event Action<RIPESpeedParamsType> OnSpeedReady;
            public abstract event Action<RIPESpinParamsType> OnSpinReady;
            public abstract event Action OnInitMMSDataReady;
            public abstract event Action OnMMSDataReady;
            public abstract event Action OnDeviceConnected;
            public abstract event Action OnDeviceDisconnected;
            public abstract event Action OnDeviceFWUpgradeStarted;
            public abstract event Action OnDeviceFWUpgradeEnded;
            public abstract event Action OnTriggerDetected;
            public abstract event Action<RIPEBoxParamsType> OnBoxStatusUpdate;
            public abstract event Action OnDeviceReady;
            public abstract event Action OnDeviceArmed;
            public abstract event Action<ShotMode> OnShotModeChanged;

            /// <summary>
            /// Each Invoker starts with an empty delegate so subclasses can invoke it without a
            /// null check. The event accessors in Device add and remove subscribers on these
            /// fields.
            /// </summary>
            protected Action<SecurityWrapper.ShotErrorType> OnShotStateInvoker = delegate { };
            protected Action<RIPEHelperState> OnShotReadyInvoker = delegate { };
            protected Action<RIPEHelperState> OnShotDiscardedInvoker = delegate { };
            protected Action<RIPESpeedParamsType> OnSpeedReadyInvoker = delegate { };
            protected Action<RIPESpinParamsType> OnSpinReadyInvoker = delegate { };
            protected Action OnInitMMSDataReadyInvoker = delegate { };
            protected Action OnMMSDataReadyInvoker = delegate { };
            protected Action OnDeviceConnectedInvoker = delegate { };
            protected Action OnDeviceDisconnectedInvoker = delegate { };
            protected Action OnDeviceFWUpgradeStartedInvoker = delegate { };
            protected Action OnDeviceFWUpgradeEndedInvoker = delegate { };
            protected Action OnTriggerDetectedInvoker = delegate { };
            protected Action<RIPEBoxParamsType> OnBoxStatusUpdateInvoker = delegate { };
            protected Action OnDeviceReadyInvoker = delegate { };
            protected Action OnDeviceArmedInvoker = delegate { };
            protected Action<ShotMode> OnShotModeChangedInvoker = delegate { };

            #endregion Events

            #region Abstract methods

            public abstract void setTriggersFalse();
            public abstract void OnApplicationPause(bool pauseStatus);
            public abstract void Start();
            public abstract void OnDisable();
            public abstract void UpdateDeviceHandedness(bool isLefty);
            public abstract RIPEErrType SendBoxCommand(RIPEBoxCmdType typeOfCommand);
            public abstract bool IsBoxInApMode();
            public abstract bool BatteryIsCharging();
            public abstract float BatteryPercent();
            public abstract float Roll();
            public abstract float Tilt();
            public abstract void ForceConnectAP();
            public abstract void UpdateFirmware();
            public abstract void SetAlignmentMode(bool on);
            protected abstract void initRIPEHelper();
            public abstract void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle);
            public abstract void ConnectAP(out RIPEErrType errorHandle);
            public abstract void GetMMSData(Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction);
            public abstract void SetMMSData(string data, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction);
            public abstract int SetMMSDataToCaсhe(string data);
            public abstract string GetSerial();
            public abstract List<RIPECommBoxDataParamsType> GetDevices();
            public abstract void ConnectToDevice(string boxName);
            public abstract string GetFWVersion();
            public abstract bool IsConnected();
            public abstract bool IsEventReceived(RIPEEventType ripeEvent);
            public abstract void UnityRipeCallback(string eventNumStr);
            public abstract bool IsFWUpgradeAvailable();
            protected abstract void ActionAfterDiscover();
            public abstract void Update();

            #endregion Abstract methods

            protected AbstractDevice()
            {
            }

            /// <summary>
            /// Read-only view of the handedness last passed to UpdateDeviceHandedness; it is false
            /// until that call.
            /// </summary>
            public bool shotHandednessIsLefty
            {
                get { return m_shotHandednessIsLefty; }
            }

            /// <summary>
            /// Runs from a delayed job two seconds after RIPEHelperInit. Setting m_initialized here
            /// is what lets Device.Update, IsConnected and IsEventReceived start calling the helper
            /// library.
            /// </summary>
            protected void ActionAfterInitialize()
            {
                initializingRIPE = false;
                m_initialized = true;
                Instance.Service.Logger.Log("Action after initialize!");
            }

            /// <summary>
            /// Scheduled three seconds after a shot is delivered. It hides the visible readiness
            /// flags and, through the virtual ResetRipeValues, prepares the state for the next
            /// shot.
            /// </summary>
            protected void ActionAfterTurnVisibleReadinessOff()
            {
                VisibleSpeedReady = VisibleSpinReady = false;
                ResetRipeValues();
            }

            public void SetHasLaunchedShot(bool state)
            {
                m_hasLaunchedShot = state;
            }

            /// <summary>
            /// Clearing both ready flags makes Device copy the next shot's speed and spin values
            /// again. Clearing m_hasLaunchedShot lets HandlingEndedShot fire for that shot.
            /// </summary>
            public virtual void ResetRipeValues()
            {
                Instance.Service.Logger.Log("Reset RIPE values");
                m_RIPEState.isSpeedReady = 0;
                m_RIPEState.isSpinReady = 0;
                m_hasLaunchedShot = false;
            }

            /// <summary>
            /// Requires currentMMSData to exist, which Device.Start creates. Null or empty input
            /// leaves currentMMSData untouched. An unpack error is logged, but the fields are still
            /// logged afterwards in whatever state the unpack left them.
            /// </summary>
            public virtual void SetMMSDataObject(string data)
            {
                string mmsData;
                // While OverrideMMSData is set, the debug data replaces the incoming text entirely
                // and the argument is ignored.
                if (Instance.Service.DebugData.OverrideMMSData)
                {
                    mmsData = Instance.Service.DebugData.MmsData.PackToString(1024);
                    System.Diagnostics.Debug.WriteLine("In SetMMSDataObject. Used MMS data from Debug Panel.");
                }
                else
                {
                    mmsData = data;
                    Instance.Service.Logger.Log("In SetMMSDataObject. Used correct MMS data: \n" + data);
                }

                if (string.IsNullOrEmpty(mmsData))
                    return;

                string unpackError = currentMMSData.UnpackFromString(mmsData);
                if (!string.IsNullOrEmpty(unpackError))
                    Instance.Service.Logger.LogError("MMSData UnpackFromString error: " + unpackError);

                Instance.Service.Logger.Log("In SetMMSDataObject. Current MMS data: \n" + currentMMSData.MembershipExpireDate.ToString("G"));
                Instance.Service.Logger.Log("Total Shots Taken: " + currentMMSData.TotalShotsTaken);
                Instance.Service.Logger.Log("Total Shots Taken LUD: " + currentMMSData.TotalShotsTakenLastUpdatedDate);
            }

            #region Fire events

            /// <summary>
            /// Builds the speed event from m_RIPEState rather than from the helper library.
            /// startBallPositionStatus is always the type's default value here.
            /// </summary>
            public void FireSpeedReadyEvent()
            {
                OnSpeedReadyInvoker(new RIPESpeedParamsType
                {
                    horizontalAngle = m_RIPEState.speedParams_horizontalAngle,
                    horizontalAngleConfidence = m_RIPEState.speedParams_horizontalAngle_Confidence,
                    launchAngle = m_RIPEState.speedParams_launchAngle,
                    launchAngleConfidence = m_RIPEState.speedParams_launchAngle_Confidence,
                    totalSpeed = m_RIPEState.speedParams_totalSpeed,
                    totalSpeedConfidence = m_RIPEState.speedParams_totalSpeed_Confidence,
                    startBallPositionStatus = default(RIPEBoxBallPositionType)
                });
            }

            /// <summary>
            /// Like FireSpeedReadyEvent, but for spin: the payload is taken from the spin fields
            /// currently stored in m_RIPEState.
            /// </summary>
            public void FireSpinReadyEvent()
            {
                OnSpinReadyInvoker(new RIPESpinParamsType
                {
                    backSpin = m_RIPEState.spinParams_backSpin,
                    sideSpin = m_RIPEState.spinParams_sideSpin,
                    spinAxis = m_RIPEState.spinParams_spinAxis,
                    totalSpin = m_RIPEState.spinParams_totalSpin,
                    measurementConfidence = m_RIPEState.spinParams_measurementConfidence
                });
            }

            /// <summary>
            /// Always reports SHOT_SUCCESS without checking confidences, unlike the per-frame path
            /// in Device, which computes the result with GetShotState.
            /// </summary>
            public void FireOnShotStateEvent()
            {
                OnShotStateInvoker(SecurityWrapper.ShotErrorType.SHOT_SUCCESS);
            }

            /// <summary>
            /// Passes m_RIPEState itself with no canHitShot check; callers such as EmulateShot make
            /// that check first.
            /// </summary>
            public void FireOnShotReadyEvent()
            {
                OnShotReadyInvoker(m_RIPEState);
            }

            public void FireOnFWUpgradeStartedEvent()
            {
                Instance.Service.Logger.Log("FireOnFWUpgradeStartedEvent");
                OnDeviceFWUpgradeStartedInvoker();
            }

            public void FireOnFWUpgradeEndedEvent()
            {
                Instance.Service.Logger.Log("FireOnFWUpgradeEndedEvent");
                OnDeviceFWUpgradeEndedInvoker();
            }

            #endregion Fire events
        }
    }
}
