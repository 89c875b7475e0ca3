/*
 * Implements the real device's low-level calls by forwarding each one to ripeInterface, so the
 * rest of the class talks to the box through these private wrappers. Most return the interface's
 * result unchanged; a few cast it to int so callers get a plain code, and out parameters are
 * filled by the interface directly. The overridden events keep subscribers in invoker members
 * rather than in storage of their own, so anything added through the SecurityWrapper adders lands
 * there. RIPELoadSucceed is static, so its handlers are shared by every Device.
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
        /// Have all realization for defined devices.
        /// </summary>
        private partial class Device : AbstractDevice
        {
            #region Prepare to Dispose

            /// <summary>
            /// RIPELoadSucceed should be invoked no matter what scene we are loading
            /// </summary>
            public static event Action RIPELoadSucceed;

            #endregion Prepare to Dispose

            private RIPEHelperBoxParams _boxParams;

            #region RipeMethods
            /// <summary>
            /// Every wrapper dereferences this with no null check, so it must be assigned before
            /// any of them is called.
            /// </summary>
            private SecurityWrapper.RipeUnityInterface ripeInterface;
            private int RIPEHelperInit()
            {
                return ripeInterface.RIPEHelperInit();
            }

            private int RIPEHelperConnectWiFi(string ssid, string pass, int encryption)
            {
                // The connection result is cast to int, as are the AP-mode and alignment results
                // below.
                return (int)ripeInterface.RIPEHelperConnectWiFi(ssid, pass, encryption);
            }

            private int RIPEHelperSwitchRightHand()
            {
                // Handedness is a single flag: false selects the right hand, true the left.
                return ripeInterface.SetHandedness(false);
            }

            private int RIPEHelperSwitchLeftHand()
            {
                return ripeInterface.SetHandedness(true);
            }

            private RIPEErrType RIPEHelperArm()
            {
                return ripeInterface.armBox();
            }

            private RIPEErrType RIPEHelperDisarm()
            {
                return ripeInterface.disarmBox();
            }

            private RIPEErrType RIPEHelperSendBoxCommand(RIPEBoxCmdType cmdType)
            {
                return ripeInterface.SendBoxCommand(cmdType);
            }

            private int RIPEHelperConnectAPMode()
            {
                return (int)ripeInterface.RIPEHelperConnectAPMode();
            }

            private string RIPEHelperGetSerial()
            {
                return ripeInterface.RIPEHelperGetSerial();
            }

            private string RIPEHelperGetFWVersion()
            {
                return ripeInterface.RIPEHelperGerFWVersion();
            }

            /// <summary>
            /// The out state is handed straight to the interface to fill.
            /// </summary>
            private void RIPEHelperGetState(out RIPEHelperState state)
            {
                ripeInterface.RIPEHelperGetState(out state);
            }

            private int RIPEHelperToggleAlignmentMode(bool isOn)
            {
                return (int)ripeInterface.alignmentModeToggle(isOn);
            }

            private void RIPEHelperGetBoxParams(out RIPEHelperBoxParams state)
            {
                ripeInterface.RIPEHelperGetBoxParams(out state);
            }

            private int RIPEHelperTryToGetMMSData()
            {
                return ripeInterface.RIPEHelperTryToGetMMSData();
            }

            private int RIPEHelperGetMMSData(out RIPEMMSData data)
            {
                return ripeInterface.RIPEHelperGetMMSData(out data);
            }

            /// <summary>
            /// Unlike the other wrappers, this one is public and logs first; the log goes through
            /// SecurityWrapper.Instance, so it throws NullReferenceException if no wrapper has been
            /// constructed.
            /// </summary>
            public RIPEErrType RIPEHelperSetMMSData(byte[] data)
            {
                Instance.Service.Logger.Log("RIPEHelperSetMMSData ");
                return ripeInterface.RIPEHelperSetMMSData(data);
            }

            private List<RIPECommBoxDataParamsType> RIPEHelperGetDevices()
            {
                return ripeInterface.GetDevices();
            }

            private void RIPEHelperConnectToDevice(string boxName)
            {
                ripeInterface.ConnectToDevice(boxName);
            }

            private void setTriggerToFalse()
            {
                ripeInterface.setTriggerToFalse();
            }

            private void setSpinToFalse()
            {
                ripeInterface.setSpinToFalse();
            }

            private void setSpeedToFalse()
            {
                ripeInterface.setSpeedToFalse();
            }

            private RIPEVersion RIPEHelperGetAppSDK()
            {
                return ripeInterface.RIPEHelperGetAppSDK();
            }

            private int RIPEHelperReturnCurrentEvent()
            {
                return ripeInterface.RIPEHelperReturnCurrentEvent();
            }

            private void RIPEDiscoverBoxes()
            {
                ripeInterface.StartDiscover();
            }

            #endregion RipeMethods

            #region Events

            /// <summary>
            /// Subscribers added or removed here are kept in OnShotStateInvoker; the other
            /// overrides below follow the same pattern, each with its own invoker.
            /// </summary>
            public override event Action<SecurityWrapper.ShotErrorType> OnShotState
            {
                add { OnShotStateInvoker += value; }
                remove { OnShotStateInvoker -= value; }
            }

            /// <summary>
            /// SecurityWrapper.Start attaches BallHitHandler here, so it sits in OnShotReadyInvoker
            /// together with any handler added later through addOnShotReadyEventHandler.
            /// </summary>
            public override event Action<RIPEHelperState> OnShotReady
            {
                add { OnShotReadyInvoker += value; }
                remove { OnShotReadyInvoker -= value; }
            }

            public override event Action<RIPEHelperState> OnShotDiscarded
            {
                add { OnShotDiscardedInvoker += value; }
                remove { OnShotDiscardedInvoker -= value; }
            }

            public override event Action<RIPESpeedParamsType> OnSpeedReady
            {
                add { OnSpeedReadyInvoker += value; }
                remove { OnSpeedReadyInvoker -= value; }
            }

            public override event Action<RIPESpinParamsType> OnSpinReady
            {
                add { OnSpinReadyInvoker += value; }
                remove { OnSpinReadyInvoker -= value; }
            }

            /// <summary>
            /// Start's two subscribers, the ready flag and OnMMSReady, end up in
            /// OnMMSDataReadyInvoker in that order.
            /// </summary>
            public override event Action OnMMSDataReady
            {
                add { OnMMSDataReadyInvoker += value; }
                remove { OnMMSDataReadyInvoker -= value; }
            }

            /// <summary>
            /// This event has a separate invoker, so handlers on OnMMSDataReady do not receive it
            /// through these accessors.
            /// </summary>
            public override event Action OnInitMMSDataReady
            {
                add { OnInitMMSDataReadyInvoker += value; }
                remove { OnInitMMSDataReadyInvoker -= value; }
            }

            #endregion Events
        }
    }
}
