/*
 * Emulates the measuring box from values in Instance.Service.DebugData and defines a box command
 * that requests MMS data and waits for the matching event. It also covers license files stored as
 * base64 XML and license validation by date. A per-ESN MMS string cache is persisted as JSON
 * through Service.Saver, and an HTTP client fetches MMS data from a web service and is polled for
 * its result. The emulator's Update polls debug connection state and raises connect and disconnect
 * events on each change; its MMS methods fill currentMMSData and then raise OnMMSDataReady.
 * LicenseValidator reads and rewrites LicenseFile dates, and the third Validate overload turns
 * registration and expiration dates into a header, body and status.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using DalviRel.Security.Interfaces;
using DalviRel.Security.JSON;
using System.Text;

namespace DalviRel.Security.iOS
{
    public partial class SecurityWrapper
    {
        private partial class GetMMSCommand : BaseCommand
        {
            /// <summary>
            /// EventCallback compares each incoming event against this value; only the
            /// MMS-data-received event marks the command done.
            /// </summary>
            private RIPEEventType _eventType = RIPEEventType.eUnityScriptEvt_MMSDataReceived;

            /// <summary>
            /// _onDataReadyEvent is raised in Update before completeAction, so listeners for ready
            /// data run before the completion callback.
            /// </summary>
            public GetMMSCommand(RipeUnityInterface ripeUnityInterface, Action<RIPEErrType> completeAction,
                Action<RIPEErrType> failAction, Action onDataReadyEvent)
                : base(ripeUnityInterface, completeAction, failAction)
            {
                _onDataReadyEvent = onDataReadyEvent;
            }

            /// <summary>
            /// Each call counts one attempt and sends the MMS update command. A successful send
            /// normally leaves the command running until EventCallback reports the data. Any other
            /// result ends it at once.
            /// </summary>
            public override void Start()
            {
                // _repeated persists across Start calls, so the log shows the attempt number, for
                // example (3) on the third call.
                _repeated++;
                Instance.Service.Logger.Log(string.Format("({0}) Trying to send box command: {1}",
                    _repeated, RIPEBoxCmdType.eBoxComm_UpdateMMSDataFromBox));
                _result = _ripeInterface.SendBoxCommand(RIPEBoxCmdType.eBoxComm_UpdateMMSDataFromBox);
                if (_result == RIPEErrType.eRIPEErr_None)
                {
                    // Once _repeated reaches 5, even a successful send ends the command: it is
                    // marked complete and the fail callback receives eRIPEErr_None.
                    if (_repeated >= 5)
                    {
                        IsComplete = true;
                        if (_failAction != null)
                            _failAction(_result);
                        
                        return;
                    }
                    
                    // The command stays incomplete here, so completion depends on Update seeing
                    // _done after the MMS event arrives.
                    _started = true;
                    return;
                }
                // A non-None send result ends the command, and the error code is passed to
                // completeAction rather than failAction.
                IsComplete = true;
                if (_completeAction != null)
                    _completeAction(_result);
            }

            public override void Update()
            {
                base.Update();

                // _done is set only by EventCallback. The data-ready event, then the completion
                // callback, then IsComplete run in that order.
                if (_done)
                {
                    if (_onDataReadyEvent != null)
                        _onDataReadyEvent();
                    
                    if (_completeAction != null)
                        _completeAction(_result);
                    
                    IsComplete = true;
                }
            }

            /// <summary>
            /// Events of any other type are ignored, and nothing here clears _done once it is set.
            /// </summary>
            public override void EventCallback(RIPEEventType evtType)
            {
                if (evtType == _eventType)
                    _done = true;
            }
        }


        /// <summary>
        /// Replaces real hardware with a device whose connection, box parameters, serial and MMS
        /// data come from Instance.Service.DebugData. Most hardware operations are empty or return
        /// fixed values.
        /// </summary>
        private class DeviceEmulator : AbstractDevice
        {
            /// <summary>
            /// Each event here forwards add and remove to the matching base-class invoker delegate.
            /// That delegate is the one the emulator calls, for example OnDeviceConnectedInvoker in
            /// HandlingBoxConnectedEvent.
            /// </summary>
            public override event Action<ShotErrorType> OnShotState
            {
                add { this.OnShotStateInvoker += value; }
                remove { this.OnShotStateInvoker -= value; }
            }

            public override event Action<RIPEHelperState> OnShotReady
            {
                add { this.OnShotReadyInvoker += value; }
                remove { this.OnShotReadyInvoker -= value; }
            }

            public override event Action<RIPEHelperState> OnShotDiscarded
            {
                add { this.OnShotDiscardedInvoker += value; }
                remove { this.OnShotDiscardedInvoker -= value; }
            }

            public override event Action<RIPESpeedParamsType> OnSpeedReady
            {
                add { this.OnSpeedReadyInvoker += value; }
                remove { this.OnSpeedReadyInvoker -= value; }
            }

            public override event Action<RIPESpinParamsType> OnSpinReady
            {
                add { this.OnSpinReadyInvoker += value; }
                remove { this.OnSpinReadyInvoker -= value; }
            }

            public override event Action OnMMSDataReady
            {
                add { this.OnMMSDataReadyInvoker += value; }
                remove { this.OnMMSDataReadyInvoker -= value; }
            }

            public override event Action OnInitMMSDataReady
            {
                add { this.OnInitMMSDataReadyInvoker += value; }
                remove { this.OnInitMMSDataReadyInvoker -= value; }
            }

            public override event Action OnDeviceConnected
            {
                add { this.OnDeviceConnectedInvoker += value; }
                remove { this.OnDeviceConnectedInvoker -= value; }
            }

            public override event Action OnDeviceDisconnected
            {
                add { this.OnDeviceDisconnectedInvoker += value; }
                remove { this.OnDeviceDisconnectedInvoker -= value; }
            }

            public override event Action OnDeviceFWUpgradeStarted
            {
                add { this.OnDeviceFWUpgradeStartedInvoker += value; }
                remove { this.OnDeviceFWUpgradeStartedInvoker -= value; }
            }

            public override event Action OnDeviceFWUpgradeEnded
            {
                add { this.OnDeviceFWUpgradeEndedInvoker += value; }
                remove { this.OnDeviceFWUpgradeEndedInvoker -= value; }
            }

            public override event Action OnTriggerDetected
            {
                add { this.OnTriggerDetectedInvoker += value; }
                remove { this.OnTriggerDetectedInvoker -= value; }
            }

            public override event Action<RIPEBoxParamsType> OnBoxStatusUpdate
            {
                add { this.OnBoxStatusUpdateInvoker += value; }
                remove { this.OnBoxStatusUpdateInvoker -= value; }
            }

            public override event Action OnDeviceReady
            {
                add { this.OnDeviceReadyInvoker += value; }
                remove { this.OnDeviceReadyInvoker -= value; }
            }

            public override event Action OnDeviceArmed
            {
                add { this.OnDeviceArmedInvoker += value; }
                remove { this.OnDeviceArmedInvoker -= value; }
            }

            public override event Action<ShotMode> OnShotModeChanged
            {
                add { this.OnShotModeChangedInvoker += value; }
                remove { this.OnShotModeChangedInvoker -= value; }
            }


            public DeviceEmulator()
            {
            }

            /// <summary>
            /// Only the trigger-sequence flag is cleared; no event is raised.
            /// </summary>
            public override void setTriggersFalse()
            {
                this.inTriggerSequence = false;
            }

            public override void OnApplicationPause(bool pauseStatus)
            {
            }

            /// <summary>
            /// Returns eRIPEErr_None for every command without sending anything.
            /// </summary>
            public override RIPEErrType SendBoxCommand(RIPEBoxCmdType typeOfCommand)
            {
                return RIPEErrType.eRIPEErr_None;
            }

            /// <summary>
            /// No devices can be discovered, so callers get an empty list rather than null.
            /// </summary>
            public override List<RIPECommBoxDataParamsType> GetDevices()
            {
                return new List<RIPECommBoxDataParamsType>();
            }

            public override void ConnectToDevice(string boxName)
            {
            }

            public override void UnityRipeCallback(string eventNumStr)
            {
            }

            protected override void ActionAfterDiscover()
            {
            }

            /// <summary>
            /// Order matters: initRIPEHelper resets m_RIPEState on first use, then a fresh MMSData
            /// receives unpacked data, and the ready flag is cleared so a later SetMMSDataReady can
            /// proceed.
            /// </summary>
            public override void Start()
            {
                this.errorWarningCode = ErrorWarningCodes.ALL;
                this.initRIPEHelper();
                this.currentMMSData = new MMSData();
                this.m_RIPEMMSData.isMMSDataReady = 0;
            }

            public override void OnDisable()
            {
            }

            public override void UpdateDeviceHandedness(bool isLefty)
            {
                this.m_shotHandednessIsLefty = isLefty;
            }

            /// <summary>
            /// Gated on m_RIPEState, which Update copies from debug data. Until an Update sees the
            /// box connected, this logs and returns false even when DebugData says connected.
            /// </summary>
            public override bool IsBoxInApMode()
            {
                if (m_RIPEState.isBoxConnected == 1)
                {
                    return Instance.Service.DebugData.RipeHelperBoxParams.isBoxInAPMode == 1;
                }

                Instance.Service.Logger.Log("box not connected");
                return false;
            }

            /// <summary>
            /// Returns true only when both the local state says connected and the debug
            /// chargingState equals 1.
            /// </summary>
            public override bool BatteryIsCharging()
            {
                if (m_RIPEState.isBoxConnected == 1)
                    return Instance.Service.DebugData.RipeHelperBoxParams.chargingState == 1;

                return false;
            }

            /// <summary>
            /// Reports 0 while disconnected; otherwise it returns the debug batteryPercent as set,
            /// with no range check here.
            /// </summary>
            public override float BatteryPercent()
            {
                if (m_RIPEState.isBoxConnected == 1)
                    return Instance.Service.DebugData.RipeHelperBoxParams.batteryPercent;

                return 0;
            }

            public override float Roll()
            {
                return 0;
            }

            public override float Tilt()
            {
                return 0;
            }

            public override void ForceConnectAP()
            {
            }

            public override void UpdateFirmware()
            {
            }

            public override bool IsFWUpgradeAvailable()
            {
                return false;
            }

            public override void SetAlignmentMode(bool on)
            {
            }

            /// <summary>
            /// Runs its body once; m_initialized also gates Update and IsEventReceived, so the
            /// emulator does nothing until Start has called this.
            /// </summary>
            protected override void initRIPEHelper()
            {
                if (!m_initialized)
                {
                    this.m_RIPEState = default(RIPEHelperState);
                    this.m_RIPEState.isBoxConnected = 0;
                    this.initializingRIPE = false;
                    m_initialized = true;
                    return;
                }
            }

            /// <summary>
            /// Whatever the arguments, the out parameter is set to eRIPEErr_NotEnoughMemory and
            /// nothing else happens.
            /// </summary>
            public override void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle)
            {
                errorHandle = RIPEErrType.eRIPEErr_NotEnoughMemory;
            }

            /// <summary>
            /// Reports eRIPEErr_NotEnoughMemory unconditionally, like ConnectWiFi.
            /// </summary>
            public override void ConnectAP(out RIPEErrType errorHandle)
            {
                errorHandle = RIPEErrType.eRIPEErr_NotEnoughMemory;
            }

            /// <summary>
            /// Stages the debug MMS data as a packed string and clears the ready flag. It schedules
            /// SetMMSDataReady for a delay of 1 to parse the string and raise OnMMSDataReady.
            /// </summary>
            public override void GetMMSData(Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
                m_RIPEMMSData.isMMSDataReady = 0;
                m_RIPEMMSData.MMSData = Instance.Service.DebugData.MmsData.PackToString();
                StartDelayedJob(1f, SetMMSDataReady);

                // completeAction runs synchronously, before the delayed job has marked the data
                // ready.
                completeAction(RIPEErrType.eRIPEErr_None);
            }

            /// <summary>
            /// With UseMMSService on, the caller's string is stored; otherwise the debug data is
            /// packed instead and data is ignored. The data is then parsed and OnMMSDataReady is
            /// raised immediately.
            /// </summary>
            public override void SetMMSData(string data, Action<RIPEErrType> completeAction,
                Action<RIPEErrType> failAction)
            {
                if (Instance.Service.DebugData.UseMMSService)
                    m_RIPEMMSData.MMSData = data;
                else
                    m_RIPEMMSData.MMSData = Instance.Service.DebugData.MmsData.PackToString();

                // Setting the flag to 1 here makes any pending SetMMSDataReady from GetMMSData
                // return early, so the ready event is not raised a second time for that request.
                m_RIPEMMSData.isMMSDataReady = 1;

                if (m_RIPEMMSData.isMMSDataReady == 1)
                {
                    SetMMSDataObject(this.m_RIPEMMSData.MMSData);
                    OnMMSDataReadyInvoker();
                }

                completeAction(RIPEErrType.eRIPEErr_None);
            }

            /// <summary>
            /// Stores and parses data the same way as SetMMSData, but without the UseMMSService
            /// choice or a callback, and returns 1.
            /// </summary>
            public override int SetMMSDataToCaсhe(string data)
            {
                m_RIPEMMSData.MMSData = data;
                m_RIPEMMSData.isMMSDataReady = 1;
                SetMMSDataObject(m_RIPEMMSData.MMSData);
                OnMMSDataReadyInvoker();

                return 1;
            }

            /// <summary>
            /// The debug ESN is read first but returned only when IsConnected is true; otherwise
            /// the callers get AbstractDevice.sNoESN.
            /// </summary>
            public override string GetSerial()
            {
                string eSNNumber = Instance.Service.DebugData.ESNNumber;
                if (!IsConnected())
                {
                    return AbstractDevice.sNoESN;
                }

                return eSNNumber;
            }

            public override string GetFWVersion()
            {
                return "Emulator";
            }

            /// <summary>
            /// Reads DebugData.RipeHelperState directly rather than m_RIPEState, so it can report
            /// connected before Update has raised OnDeviceConnected.
            /// </summary>
            public override bool IsConnected()
            {
                if (IsEventReceived(RIPEEventType.eUnityScriptEvt_BoxStatus))
                {
                    if (Instance.Service.DebugData.RipeHelperState.isBoxConnected == 1)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Once initialized, only the BoxStatus event counts as received; before initialization
            /// every event reports false.
            /// </summary>
            public override bool IsEventReceived(RIPEEventType ripeEvent)
            {
                if (m_initialized)
                {
                    return RIPEEventType.eUnityScriptEvt_BoxStatus == ripeEvent;
                }

                return false;
            }

            /// <summary>
            /// Polls the debug connection flag on each call and turns changes into connect or
            /// disconnect events. It then pings receivePing with the BoxStatus event number.
            /// </summary>
            public override void Update()
            {
                if (!m_initialized)
                    return;

                RIPEHelperState ripeHelperState = Instance.Service.DebugData.RipeHelperState;
                
                // The handlers compare against m_RIPEState, so an event fires only on a change.
                // For example, 0 then 1 then 1 raises OnDeviceConnected once.
                if (ripeHelperState.isBoxConnected == 1)
                {
                    HandlingBoxConnectedEvent(ripeHelperState);
                }
                else
                {
                    HandlingBoxDisconnectedEvent(ripeHelperState);
                }
                
                if (receivePing != null)
                {
                    receivePing((int)RIPEEventType.eUnityScriptEvt_BoxStatus);
                }
            }

            /// <summary>
            /// Clears the speed and spin ready flags and the launched-shot flag so the next shot's
            /// readiness is tracked from zero; the connection state is untouched.
            /// </summary>
            public override void ResetRipeValues()
            {
                Instance.Service.Logger.Log("Reset RIPE values");
                this.m_RIPEState.isSpeedReady = 0;
                this.m_RIPEState.isSpinReady = 0;
                this.m_hasLaunchedShot = false;
            }

            /// <summary>
            /// Raises OnDeviceConnected only on the 0 to 1 transition, then records the connected
            /// state.
            /// </summary>
            private void HandlingBoxConnectedEvent(RIPEHelperState newRIPEState)
            {
                if (m_RIPEState.isBoxConnected == 0)
                {
                    Instance.Service.Logger.Log("Device Emulator Connected!");
                    OnDeviceConnectedInvoker();
                }
                m_RIPEState.isBoxConnected = 1;
            }

            /// <summary>
            /// Raises OnDeviceDisconnected only on the 1 to 0 transition and resets
            /// errorWarningCode to 0, which Start had set to ALL.
            /// </summary>
            private void HandlingBoxDisconnectedEvent(RIPEHelperState newRipeState)
            {
                if (m_RIPEState.isBoxConnected == 1)
                {
                    m_RIPEState.isBoxConnected = 0;
                    OnDeviceDisconnectedInvoker();
                    errorWarningCode = 0;
                }
            }

            /// <summary>
            /// With UseMMSService on, the string is unpacked into currentMMSData and a non-empty
            /// error string is logged. Otherwise the debug MMS struct is copied in and data is not
            /// read.
            /// </summary>
            public override void SetMMSDataObject(string data)
            {
                if (Instance.Service.DebugData.UseMMSService)
                {
                    var errorStr = currentMMSData.UnpackFromString(data);
                    if (!string.IsNullOrEmpty(errorStr))
                        Instance.Service.Logger.LogError("DeviceEmulator. Unpack to MMS Error : " + errorStr);
                }
                else
                    currentMMSData.SetData = Instance.Service.DebugData.MmsData.MmsDataStruct;
            }

            /// <summary>
            /// Runs from the delayed job started by GetMMSData. The early return makes it a no-op
            /// when SetMMSData or SetMMSDataToCaсhe already marked the data ready.
            /// </summary>
            private void SetMMSDataReady()
            {
                if (m_RIPEMMSData.isMMSDataReady != 0)
                    return;

                m_RIPEMMSData.isMMSDataReady = 1;
                SetMMSDataObject(this.m_RIPEMMSData.MMSData);
                Instance.Service.Logger.Log("name" + currentMMSData.MemberLastName);
                Instance.Service.Logger.Log("PackDate" + currentMMSData.MembershipPackDate);
                Instance.Service.Logger.Log("ExpireDate" + currentMMSData.MembershipExpireDate);
                OnMMSDataReadyInvoker();
            }
        }

        /// <summary>
        /// Holds the four license values parsed from an XML document and keeps that document. The
        /// date setters write back into the document, so Serialize saves updated dates.
        /// </summary>
        private class LicenseFile
        {
            /// <summary>
            /// These element names are used only by the date setters; parsing in ParseDecodedFile
            /// reads children by position instead.
            /// </summary>
            private const string DevKeyName = "DevKey";
            private const string EsnName = "ESN";
            private const string LastLicCheckName = "LastLicenseCheckDate";
            private const string ExpDateName = "ExpirationDate";

            /// <summary>
            /// Source of truth for Serialize. The date setters edit it in place, and the copy
            /// constructor clones it so copies do not share it.
            /// </summary>
            private XmlDocument _decodedLicenseFile;

            private string _devKey;
            private string _esn;

            private DateTime _lastLicenseCheckDate;
            private DateTime _expirationDate;
            
            private bool _isValidDecoded;
            
            /// <summary>
            /// No document is loaded, so IsValidDecoded is false and the date setters have no
            /// document to write into.
            /// </summary>
            public LicenseFile()
            {
                IsValidDecoded = false;
            }

            /// <summary>
            /// Parses the given text at once. A malformed XML string makes LoadXml throw out of
            /// this constructor.
            /// </summary>
            public LicenseFile(string encodedLicenseFile, string publicKey, string esn)
            {
                Init(encodedLicenseFile, publicKey, esn);
            }

            /// <summary>
            /// The XML document is deep-copied through LoadXml of its InnerXml, so setting dates on
            /// the copy leaves the source document unchanged.
            /// </summary>
            public LicenseFile(LicenseFile licenseFile)
            {
                this._devKey = licenseFile._devKey;
                this._esn = licenseFile._esn;
                this._lastLicenseCheckDate = licenseFile._lastLicenseCheckDate;
                this._expirationDate = licenseFile._expirationDate;
                this._decodedLicenseFile = new XmlDocument();
                this._decodedLicenseFile.LoadXml(licenseFile._decodedLicenseFile.InnerXml);
                
                IsValidDecoded = licenseFile.IsValidDecoded;
            }

            public bool IsValidDecoded
            {
                get { return _isValidDecoded; }
                private set
                {
                    _isValidDecoded = value;
                }
            }

            public string DevKey
            {
                get { return _devKey; }
            }

            public string Esn
            {
                get { return _esn; }
            }

            /// <summary>
            /// Besides the field, the element named LastLicenseCheckDate receives the value's Ticks
            /// as decimal text, the format ParseDecodedFile reads back.
            /// </summary>
            public DateTime LastLicenseCheckDate
            {
                get { return _lastLicenseCheckDate; }
                set
                {
                    _lastLicenseCheckDate = value;
                    var dateStr = _lastLicenseCheckDate.Ticks.ToString();
                    _decodedLicenseFile.DocumentElement[LastLicCheckName].InnerText = dateStr;
                }
            }

            /// <summary>
            /// Writes the expiration value's Ticks into the ExpirationDate element the same way.
            /// </summary>
            public DateTime ExpirationDate
            {
                get { return _expirationDate; }
                set
                {
                    _expirationDate = value;
                    var dateStr = _expirationDate.Ticks.ToString();
                    _decodedLicenseFile.DocumentElement[ExpDateName].InnerText = dateStr;
                }
            }

            /// <summary>
            /// The flag is cleared before parsing so that an exception from LoadXml leaves the file
            /// marked invalid.
            /// </summary>
            private void Init(string encodedLicenseFile, string publicKey, string esn)
            {
                IsValidDecoded = false;
                this.Decode(encodedLicenseFile, publicKey, esn);
            }

            /// <summary>
            /// The given text goes to ParseDecodedFile unchanged, and its result becomes
            /// IsValidDecoded.
            /// </summary>
            private void Decode(string encodedFile, string publicKey, string esn)
            {
                var decodedFile = encodedFile;

                IsValidDecoded = ParseDecodedFile(decodedFile);
            }

            /// <summary>
            /// Loads the XML and reads exactly four root children by position: dev key, ESN, last
            /// check date, expiration date. Returns false on a different count or a parse error.
            /// </summary>
            private bool ParseDecodedFile(string decodedFile)
            {
                _decodedLicenseFile = new XmlDocument();
                _decodedLicenseFile.LoadXml(decodedFile);

                var root = _decodedLicenseFile.DocumentElement;

                var childsCount = root.ChildNodes.Count;
                // A root with three or five children is rejected before any field is touched, so
                // earlier field values remain.
                if (childsCount != 4)
                    return false;

                try
                {
                    var node = root.ChildNodes[0];
                    _devKey = node.InnerText;

                    node = root.ChildNodes[1];
                    _esn = node.InnerText;

                    node = root.ChildNodes[2];
                    string text = node.InnerText;
                    // Non-numeric text makes long.Parse throw, which the catch turns into false.
                    // Fields already assigned above keep their new values.
                    _lastLicenseCheckDate = GetDateTime(long.Parse(text));

                    node = root.ChildNodes[3];
                    text = node.InnerText;
                    _expirationDate = GetDateTime(long.Parse(text));
                }
                catch (Exception ex)
                {
                    Instance.Service.Logger.LogError("Error during parsing license file. Msg: " + ex.Message);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Adds the given tick count to DateTime.MinValue, which is tick 0, and converts to
            /// local time. For example, 864000000000 ticks gives one day after MinValue. The
            /// Unspecified kind is treated as UTC by ToLocalTime.
            /// </summary>
            private DateTime GetDateTime(long unixTime)
            {
                DateTime result;
                var start = new DateTime(DateTime.MinValue.Ticks);
                start = start.AddTicks(unixTime);
                result = start.ToLocalTime();
                return result;
            }

            /// <summary>
            /// Saves the current XML as UTF-8 bytes, encoded as base64, into a file named license
            /// under PersistentDataPath. Deserialize reverses these steps.
            /// </summary>
            public void Serialize(string publicKey, string esn)
            {
                var plainText = _decodedLicenseFile.InnerXml;
                var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                string base64 = System.Convert.ToBase64String(plainTextBytes);
                var savePath = Path.Combine(Instance.Service.PersistentDataPath, "license");
                // FileMode.Create truncates an existing file, so each save replaces the previous
                // license completely.
                using (FileStream fos = new FileStream(savePath, FileMode.Create))
                {
                    BinaryWriter writer = new BinaryWriter(fos, Encoding.UTF8);
                    try
                    {
                        // BinaryWriter.Write(string) prefixes the string with its length, which is
                        // what BinaryReader.ReadString in Deserialize expects.
                        writer.Write(base64);
                        writer.Flush();
                    }
                    catch (Exception exc)
                    {
                        Instance.Service.Logger.LogError("Failed to serialize license file. Reason: " + exc.Message);
                    }
                }
            }

            /// <summary>
            /// Reads the length-prefixed base64 string, decodes it to UTF-8 XML and reinitializes
            /// this object from it. Any failure is logged and leaves the previous state in place.
            /// </summary>
            public void Deserialize(string publicKey, string esn)
            {
                var filePath = Path.Combine(Instance.Service.PersistentDataPath, "license");

                // OpenOrCreate creates an empty file when none exists; ReadString then throws at
                // end of stream, and the catch logs it.
                using (FileStream file = new FileStream(filePath, FileMode.OpenOrCreate))
                {
                    BinaryReader reader = new BinaryReader(file, Encoding.UTF8);
                    try
                    {
                        var base64 = reader.ReadString();
                        var data = System.Convert.FromBase64String(base64);
                        var text = System.Text.Encoding.UTF8.GetString(data);
                        Init(text, publicKey, esn);
                    }
                    catch (Exception exc)
                    {
                        Instance.Service.Logger.LogError("Failed to deserialize license file. Reason: " + exc.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Carries the outcome of a validation; Header and Body stay null unless a branch of the
        /// third Validate overload sets them.
        /// </summary>
        private class LicenseValidationResult
        {
            public string Header { get; set; }
            public string Body { get; set; }
            public MmsValidationResult MmsValidationResult { get; set; }

            public LicenseValidationResult()
            {
            }
        }

        /// <summary>
        /// Compares license dates against the current local time. The first two overloads update
        /// the local LicenseFile; the third builds a status message from membership dates.
        /// </summary>
        private static class LicenseValidator
        {
            private const int AlertPeriod = 30;

            /// <summary>
            /// Shared static settings; each call to the third Validate overwrites both with its
            /// grace arguments before using them.
            /// </summary>
            private static int _gracePeriod = 30;
            private static int _registerExpirationPeriod = 30;

            /// <summary>
            /// The returned result's properties are not set here. The work is done on
            /// localLicenseFile: the server's last-check date is copied in when it lies in the
            /// past. Only then is the server's expiration date copied in as well.
            /// </summary>
            public static LicenseValidationResult Validate(LicenseFile localLicenseFile, LicenseFile serverLicenseFile)
            {
                LicenseValidationResult result = new LicenseValidationResult();

                if (!localLicenseFile.IsValidDecoded || !serverLicenseFile.IsValidDecoded)
                {
                    string error = "";
                    error += !localLicenseFile.IsValidDecoded ? "[LocalLicenseFile]" : "";
                    error += !serverLicenseFile.IsValidDecoded ? "[ServerLicenseFile]" : "";
                    
                    return result;
                }

                if (!CheckLastLicenseCheckDate(localLicenseFile, serverLicenseFile))
                    return result;

                if (!CheckExpirationDate(localLicenseFile, serverLicenseFile))
                {

                }
                return result;
            }

            /// <summary>
            /// When the last-check date lies in the past it is stamped with now; a future date
            /// stops before the expiration comparison. The result's properties are not set.
            /// </summary>
            public static LicenseValidationResult Validate(LicenseFile localLicenseFile)
            {
                LicenseValidationResult result = new LicenseValidationResult();

                if (!localLicenseFile.IsValidDecoded)
                {
                    return result;
                }

                if (!CheckLastLicenseCheckDate(localLicenseFile))
                    return result;

                if (!CheckExpirationDate(localLicenseFile))
                {
                }

                return result;
            }

            /// <summary>
            /// Chooses a status in this order: unregistered devices get a trial or block result
            /// from their first-use date. Registered ones are compared against expirationDate for
            /// valid, about-to-expire, grace-period or expired.
            /// </summary>
            public static LicenseValidationResult Validate(DateTime membershipPackDate, DateTime expirationDate,
                bool isRegistered,
                int newSystemGraceDays, int graceDays, ISecurityWrapperService Service, string esn)
            {
                LicenseValidationResult result = new LicenseValidationResult();

                result.MmsValidationResult = MmsValidationResult.MmsValid;
                // These overwrite the static periods, so later calls of other methods see the most
                // recent values.
                _registerExpirationPeriod = newSystemGraceDays;
                _gracePeriod = graceDays;

                DateTime now = DateTime.Now.ToLocalTime();


                // membershipPackDate is not consulted; an unregistered device is judged only by
                // how long ago it was first used.
                if (!isRegistered)
                {
                    // The first-use time is stored per ESN, so each device serial has its own
                    // trial start.
                    string firstLogKey = String.Format("{0}FirstUseDate", esn);
                    string firstLogTtime = Service.Saver.GetString(firstLogKey, string.Empty);

                    // The first validation for an ESN records now as the trial start, giving a
                    // difference of 0 on that call.
                    if (string.IsNullOrEmpty(firstLogTtime))
                    {
                        firstLogTtime = DateTime.Now.ToBinary().ToString();
                        Service.Saver.SetString(firstLogKey, firstLogTtime);
                    }

                    // The stored text is a ToBinary value, so FromBinary restores both ticks and
                    // kind. Non-numeric stored text makes Convert.ToInt64 throw.
                    long temp = Convert.ToInt64(firstLogTtime);
                    DateTime lastPlayedDate = DateTime.FromBinary(temp);
                    // TimeSpan.Days truncates toward zero, so 12 days and 20 hours counts as 12.
                    int difference = (now - lastPlayedDate).Days;

                    // Example with newSystemGraceDays 30: a difference of 31 blocks, while 30
                    // still falls to the trial branch and reports 0 days left.
                    if (difference > _registerExpirationPeriod)
                    {
                        result.MmsValidationResult = MmsValidationResult.DeviceNotRegisteredBlock;
                        result.Header = string.Format("30 Day Trial Period has ended");
                        result.Body =
                            string.Format(
                                "You must register your DalviRel unit to re-enable software.");


                        return result;
                    }

                    result.MmsValidationResult = MmsValidationResult.DeviceNotRegisteredTrial;
                    result.Header = string.Format("30 Day Trial Period");
                    // With a 30-day period and a difference of 12, the body reports 18 days left.
                    result.Body =
                        string.Format(
                            "You have {0} days to register your DalviRel unit before the software is disabled.",
                            _registerExpirationPeriod - difference);

                    return result;
                }

                // An expiration exactly equal to now matches neither branch, so the result stays
                // MmsValid with null Header and Body.
                if (expirationDate > now)
                {
                    // Example: 10 days and 5 hours ahead gives 10, which is within the 30-day
                    // alert period; 45 days ahead reports the license as valid.
                    int difference = (expirationDate - now).Days;
                    if (difference <= AlertPeriod)
                    {
                        result.MmsValidationResult = MmsValidationResult.LicenseIsAboutToExpire;
                        result.Header = string.Format("Your License is About to Expire");
                        result.Body =
                            string.Format(
                                "You have {0} days to renew your license before subscription features become unavailable.",
                                difference);
                    }
                    else
                    {
                        result.MmsValidationResult = MmsValidationResult.MmsValid;
                        result.Header = string.Format("Your License is Valid");
                        result.Body = string.Format("Everything is up to date");
                    }
                }
                else if (expirationDate < now)
                {
                    // Example with graceDays 30: expired 3 days ago gives the grace status with 27
                    // days left, while 31 days ago gives LicenseExpired.
                    int difference = (now - expirationDate).Days;
                    if (difference > _gracePeriod)
                    {
                        result.MmsValidationResult = MmsValidationResult.LicenseExpired;
                        result.Header = string.Format("Your License has Expired");
                        result.Body = string.Format("Renew your license, subscription features are disabled.");
                    }
                    else
                    {
                        result.MmsValidationResult = MmsValidationResult.LicenseGracePeriod;
                        result.Header = string.Format("Your License has Expired");
                        result.Body =
                            string.Format(
                                "You have {0} days to renew your license before subscription features are disabled.",
                                _gracePeriod - difference);
                    }
                }

                return result;
            }

            /// <summary>
            /// Accepts the server's last-check date only when it lies before now. The setter also
            /// writes it into the local XML; a future server date returns false and changes
            /// nothing.
            /// </summary>
            private static bool CheckLastLicenseCheckDate(LicenseFile localLicenseFile, LicenseFile serverLicenseFile)
            {
                DateTime now = DateTime.Now.ToLocalTime();

                if (serverLicenseFile.LastLicenseCheckDate < now)
                {
                    localLicenseFile.LastLicenseCheckDate = serverLicenseFile.LastLicenseCheckDate;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A past last-check date is advanced to now and the XML is updated; a date in the
            /// future returns false, leaving it as is.
            /// </summary>
            private static bool CheckLastLicenseCheckDate(LicenseFile localLicenseFile)
            {
                DateTime now = DateTime.Now.ToLocalTime();

                if (localLicenseFile.LastLicenseCheckDate < now)
                {
                    localLicenseFile.LastLicenseCheckDate = now;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The server's expiration date is copied into the local file before the check, so the
            /// local file is updated even when the result is false.
            /// </summary>
            private static bool CheckExpirationDate(LicenseFile localLicenseFile, LicenseFile serverLicenseFile)
            {
                DateTime now = DateTime.Now.ToLocalTime();

                localLicenseFile.ExpirationDate = serverLicenseFile.ExpirationDate;

                if (localLicenseFile.ExpirationDate < now)
                    return false;

                return true;
            }

            /// <summary>
            /// Returns false when the local expiration date is already in the past, with no change
            /// to the file.
            /// </summary>
            private static bool CheckExpirationDate(LicenseFile localLicenseFile)
            {
                DateTime now = DateTime.Now.ToLocalTime();

                if (localLicenseFile.ExpirationDate < now)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Keeps one MMS string per ESN, base64-encoded from UTF-32 bytes. The whole dictionary is
        /// stored as JSON under the MMSCache key after each change.
        /// </summary>
        private class MMSCache
        {
            private const string SaveKey = "MMSCache";
            private Dictionary<string, string> _cacheDic;

            private static MMSCache _instance;

            /// <summary>
            /// Created on first access, which also loads the saved dictionary; later accesses
            /// return the same instance.
            /// </summary>
            public static MMSCache CacheInstance
            {
                get
                {
                    if (_instance == null)
                        _instance = new MMSCache();
                    return _instance;
                }
            }

            /// <summary>
            /// Private so instances come only from CacheInstance; the saved data is loaded once,
            /// here.
            /// </summary>
            private MMSCache()
            {
                Deserialize();
            }

            /// <summary>
            /// Encodes the text and stores it under the ESN, replacing any previous entry, then
            /// saves everything. Example: "ab" becomes 8 UTF-32 bytes and the base64 text
            /// YQAAAGIAAAA=.
            /// </summary>
            public void Add(string esn, string mmsData)
            {
                var base64 = Convert.ToBase64String(Encoding.UTF32.GetBytes(mmsData));

                if (_cacheDic.ContainsKey(esn))
                    _cacheDic[esn] = base64;
                else
                    _cacheDic.Add(esn, base64);

                Serialize();
            }

            /// <summary>
            /// Saves only when an entry was actually removed; an unknown ESN returns false without
            /// writing.
            /// </summary>
            public bool Remove(string esn)
            {
                if (_cacheDic.ContainsKey(esn))
                {
                    var result = _cacheDic.Remove(esn);
                    if (result)
                        Serialize();

                    return result;
                }

                return false;
            }

            /// <summary>
            /// Returns the decoded MMS string, or null when the key is absent or its stored value
            /// fails to decode; assigning goes through Add and is saved.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    try
                    {
                        if (_cacheDic.ContainsKey(key))
                            return Encoding.UTF32.GetString(Convert.FromBase64String(_cacheDic[key]));
                    }
                    catch (Exception)
                    {
                        // Only the in-memory entry is dropped; the saved JSON still holds it until
                        // the next Add or Remove saves the dictionary.
                        _cacheDic.Remove(key);
                    }


                    return null;
                }
                set { Add(key, value); }
            }

            /// <summary>
            /// The whole dictionary is rewritten on each change rather than just the changed entry.
            /// </summary>
            private void Serialize()
            {
                var flat = new JSONObject(_cacheDic);
                var data = flat.ToString();

                Instance.Service.Saver.SetString(SaveKey, data);
            }

            /// <summary>
            /// An empty or missing saved value starts an empty dictionary; otherwise the JSON
            /// object's pairs become the dictionary.
            /// </summary>
            private void Deserialize()
            {
                var data = Instance.Service.Saver.GetString(SaveKey, string.Empty);

                if (string.IsNullOrEmpty(data))
                    _cacheDic = new Dictionary<string, string>();
                else
                {
                    JSONObject json = new JSONObject(data);
                    _cacheDic = json.ToDictionary();
                }
            }
        }

        /// <summary>
        /// Passed as the AsyncState of BeginGetResponse so ResponseCallback can recover the
        /// HttpWebRequest that started the call.
        /// </summary>
        private class RequestState
        {
            // This class stores the State of the request.
            public const int BUFFER_SIZE = 8096;
            public StringBuilder requestData;
            public byte[] bufferRead;
            public WebRequest request;
            public WebResponse response;
            public Stream responseStream;

            public RequestState()
            {
                bufferRead = new byte[BUFFER_SIZE];
                requestData = new StringBuilder("");
                request = null;
                responseStream = null;
            }
        }

        /// <summary>
        /// Builds a GET URL from BaseUrl and the stored parameters and starts an asynchronous
        /// request. It then relies on Update being called repeatedly to report the response text or
        /// a failure.
        /// </summary>
        private class MMSDataService : IWebService, IUpdatable
        {
            /// <summary>
            /// Compared against waitingTime, which Update grows by Instance._deltaTime; reaching it
            /// reports a timeout through the fail callback.
            /// </summary>
            private const float waitTime = 25f;

            private const string DefaultService = "http://service.example/comm/services/MMS.asmx/";
            private HttpWebRequest request;
            private float waitingTime = 0f;

            private bool _Started;
            private bool _isDone;
            private string _result;
            private string _error;
            public string BaseUrl { get; set; }

            /// <summary>
            /// Accumulates across SetParams calls; a key set again keeps its latest value.
            /// </summary>
            private readonly Dictionary<string, string> _callParams;

            private Action<string> _callResult;
            private Action _failAction;

            public MMSDataService()
            {
                this.BaseUrl = DefaultService;
                this._callParams = new Dictionary<string, string>();
                this._Started = false;
            }

            /// <summary>
            /// Merges the given pairs into the stored parameters, overwriting equal keys; the
            /// result is true in every case.
            /// </summary>
            public bool SetParams(Dictionary<string, string> callParams)
            {
                foreach (KeyValuePair<string, string> keyValue in callParams)
                {
                    _callParams[keyValue.Key] = keyValue.Value;
                }

                return true;
            }

            /// <summary>
            /// Fails at once when the network is disabled, and returns silently while a request is
            /// already started. Otherwise it stores the callbacks, builds the URL and begins the
            /// request.
            /// </summary>
            public void Call(Action<string> resultCallback, Action failAction)
            {
                if (Instance.Service.NetworkState == NetworkState.Disabled)
                {
                    if (failAction != null)
                        failAction();
                    return;
                }

                if (this._Started)
                {
                    return;
                }

                _callResult = resultCallback;
                _failAction = failAction;

                string url = this.BaseUrl;

                Instance.Service.Logger.Log("number of params :" + _callParams.Count);

                // The entry keyed request becomes the path segment followed by ?, and others
                // become name=value& pairs. For example, request=GetData and esn=123 give BaseUrl
                // + GetData?esn=123&. This relies on request being enumerated first.
                foreach (string param in this._callParams.Keys)
                {
                    if (param == "request")
                    {
                        url += _callParams[param] + "?";
                    }
                    else
                    {
                        url += param + "=" + _callParams[param] + "&";
                    }
                }

                // Drops the single trailing & from the example above, giving GetData?esn=123; a
                // URL with no other parameters keeps its trailing ?.
                if (url.LastIndexOf('&') == url.Length - 1)
                {
                    url = url.Remove(url.Length - 1);
                }

                Instance.Service.Logger.Log(url);

                try
                {
                    request = (HttpWebRequest)HttpWebRequest.Create(url);
                    RequestState requestState = new RequestState();
                    requestState.request = request;


                    // BeginGetResponse returns immediately; ResponseCallback runs later on another
                    // thread and sets _result or _error and then _isDone, which Update reads.
                    request.BeginGetResponse(new AsyncCallback(ResponseCallback), requestState);
                    this._Started = true;
                    this._isDone = false;
                }
                catch (WebException e)
                {
                    // A synchronous WebException is reported the same way as a failed response:
                    // _error is set and _isDone lets Update call the fail callback.
                    this._isDone = true;
                    this._Started = false;
                    this._error = e.Message;
                }
            }


            /// <summary>
            /// Finishes the request, reads the whole body as text and closes the response. Any
            /// exception is logged and stored in _error, and _isDone is set in both cases.
            /// </summary>
            private void ResponseCallback(IAsyncResult ar)
            {
                try
                {
                    // State of request is asynchronous.
                    RequestState requestState = (RequestState)ar.AsyncState;
                    HttpWebRequest req = (HttpWebRequest)requestState.request;

                    HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(ar);

                    Stream responseStream = response.GetResponseStream();

                    StreamReader streamReader = new StreamReader(responseStream);

                    _result = streamReader.ReadToEnd();
                    response.Close();
                    _isDone = true;
                }
                catch (Exception ex)
                {
                    Instance.Service.Logger.LogError(ex.Message);
                    _error = ex.Message;
                    _isDone = true;
                }
            }


            /// <summary>
            /// Checks the timeout first, then dispatches a finished call: an empty _error passes
            /// the response text to the result callback, and otherwise the fail callback runs.
            /// </summary>
            public void Update()
            {
                // Accumulates the frame delta from Instance on each call, regardless of whether a
                // request has been started.
                waitingTime += Instance._deltaTime;
                
                if (waitingTime >= waitTime)
                {
                    Instance.Service.Logger.Log("Receiving MMS from server waiting timeout.");
                    if (_failAction != null)
                        _failAction();
                    return;
                }

                // _isDone is set either by ResponseCallback or by the WebException path in Call.
                if (_isDone)
                {
                    if (string.IsNullOrEmpty(_error))
                    {
                        _callResult(_result);
                    }
                    else
                    {
                        Instance.Service.Logger.Log(_error);
                        if (_failAction != null)
                            _failAction();
                    }
                }
            }
        }
    }
}
