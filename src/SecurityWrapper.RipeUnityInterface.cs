/*
 * Connects a native box library to the app and keeps a per-device shot total in step with the box
 * and a server. RipeUnityInterface gets event codes either from a native callback that passes a
 * GCHandle pointer or as a numeric string, and sends both through HandleRipeEvent. That method
 * updates the connection and shot flags, reads measurement data into shared fields, connects
 * automatically after discovery, and raises the public callbacks. Outgoing commands go through
 * SendBoxCommand, which refuses them until the ripe-ball-ready event has been seen.
 * TotalShotsCounter keeps shot counts per ESN and merges them with the device's persistent data
 * and with server results. Update sends its queued get and add requests to the server one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using DalviRel.Security.Interfaces;
using System.Runtime.InteropServices;

namespace DalviRel.Security.iOS
{
    public partial class SecurityWrapper
    {
		public partial class RipeUnityInterface
		{
            /// <summary>
            /// Set when the firmware-available event arrives, and cleared before each automatic
            /// connect attempt and when a firmware upgrade ends while connected with no discovery
            /// running.
            /// </summary>
            public bool IsFWUpgradeAvailable = false;

            /// <summary>
            /// Maps box name to node ID from the latest discovery list; ConnectToDevice looks names
            /// up here.
            /// </summary>
            private readonly Dictionary<string, uint> _boxesDic = new Dictionary<string, uint>();
            /// <summary>
            /// Every box from the latest discovery list, in list order, including boxes whose names
            /// repeat; GetDevices hands out copies of it.
            /// </summary>
            private readonly List<RIPECommBoxDataParamsType> _boxesList = new List<RIPECommBoxDataParamsType>();
			/// <summary>
			/// True from a connect call that returned RIPE_ERR_NONE until the
			/// connection-established event; while it is set, a discovery-list event does not start
			/// another connection.
			/// </summary>
			private bool _connectingInProgress = false;
            private readonly List<Action<RIPEEventType>> _ripeEventListeners = new List<Action<RIPEEventType>>();

            /// <summary>
            /// The callbacks start as no-op lambdas, so HandleRipeEvent and SendBoxCommand call
            /// them without null checks; assigning null to one would make those calls throw.
            /// </summary>
            public Action OnTriggerDetected = () => {};
            public Action<RIPEBoxParamsType> OnBoxStatusUpdate = (boxParams) => {};
            public Action OnDeviceReady = () => {};
            public Action<ShotMode> OnShotModeChanged = (shotMode) => {};
            public Action OnDeviceArmed = () => {};

            /// <summary>
            /// Pins a 1024-byte buffer so the garbage collector cannot move it while the native
            /// call fills it with the box's persistent data, then frees the handle once the call
            /// returns. The whole buffer is decoded as UTF-8, so unused zero bytes show up as '\0'
            /// characters in MMSData. Returns 1 on RIPE_ERR_NONE and 0 otherwise, and stores the
            /// same value in data.isMMSDataReady.
            /// </summary>
            public int RIPEHelperGetMMSData(out RIPEMMSData data) {
				SecurityWrapper.Instance.Service.Logger.Log("Received ready event ");
				byte[] mmsDataBuffer = new byte[1024];
				GCHandle gcHandle = GCHandle.Alloc(mmsDataBuffer, GCHandleType.Pinned);
				IntPtr arrayRef = gcHandle.AddrOfPinnedObject();
				RIPEErrType rtn = RIPEBoxGetUserPersistentData(RipeHandle, arrayRef);
				gcHandle.Free();
				SecurityWrapper.Instance.Service.Logger.Log("RIPEBoxGetUserPersistentData: " + rtn);
				// The buffer is decoded even when the native call failed, so callers should check
				// the return value before trusting MMSData.
				data.MMSData = System.Text.Encoding.UTF8.GetString(mmsDataBuffer);
				if(rtn == RIPEErrType.RIPE_ERR_NONE) {
					SecurityWrapper.Instance.Service.Logger.Log("!!!!!ReceivedfromBox: ");
					SecurityWrapper.Instance.Service.Logger.Log("!!Data "+System.Text.Encoding.UTF8.GetString(mmsDataBuffer));
				}
				data.isMMSDataReady = rtn == RIPEErrType.RIPE_ERR_NONE ? 1 : 0;
				return data.isMMSDataReady;
			}

			/// <summary>
			/// Copies the bytes into a block of unmanaged memory, hands that block to the native
			/// store call, and frees it afterwards. An empty array throws at data[0].
			/// </summary>
			public RIPEErrType RIPEHelperSetMMSData(byte[] data) {
				SecurityWrapper.Instance.Service.Logger.Log("Setting MMS data");
				GCHandle gcHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
				IntPtr arrayRef = gcHandle.AddrOfPinnedObject();
                // For a byte array the element size is 1, so a 300-byte payload gives size 300.
                int size = Marshal.SizeOf(data[0]) * data.Length;
                // From here on, arrayRef points to the unmanaged copy; this pointer is what the
                // native call receives and what FreeHGlobal releases.
                arrayRef = Marshal.AllocHGlobal(size);
                Marshal.Copy(data, 0, arrayRef, data.Length);

				RIPEErrType rtn = RIPEBoxSetUserPersistentData(RipeHandle, arrayRef, 4283856185u);
				gcHandle.Free();
				Marshal.FreeHGlobal(arrayRef);
				SecurityWrapper.Instance.Service.Logger.Log("RIPEBoxSetUserPersistentData: " + rtn);
				if (RIPEErrType.RIPE_ERR_NONE == rtn) {
					SecurityWrapper.Instance.Service.Logger.Log("RIPEBoxSetUserPersistentData set ok");
					// The command is sent only after the native store succeeds, and its result
					// replaces rtn. The caller therefore sees the command's outcome, for example
					// RIPE_ERR_NODE_INVALID_STATE if the box has not yet signalled ready.
					rtn = SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_SET_USERPERSISTENTDATA);
					SecurityWrapper.Instance.Service.Logger.Log("RIPE_CMD_SET_USERPERSISTENTDATA " + rtn);
				}
				return rtn;
			}

			/// <summary>
			/// Stops the native session first and only then releases it, both on the same handle.
			/// </summary>
			public void OnApplicationQuit() {
				RIPEStop(RipeHandle);
				RIPEDeInit(RipeHandle);
			}

			/// <summary>
			/// The choice is stored before the command is sent, and the command's result is
			/// ignored. IsLefty therefore reports the new value even if SendBoxCommand refused the
			/// command. Returns 1 for left-handed and 0 for right-handed.
			/// </summary>
			public int SetHandedness(bool isLefty) {
				m_isLefty = isLefty;
				if (m_isLefty) {
					SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_LEFT_HANDED);
				} else {
					SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_RIGHT_HANDED);
				}
				return m_isLefty ? 1 : 0;
			}

			public bool IsBoxConnected()
			{
				return isBoxConnected;
			}

			public bool IsLefty()
			{
				return m_isLefty;
			}

			/// <summary>
			/// Goes through SendBoxCommand, so it is refused with RIPE_ERR_NODE_INVALID_STATE until
			/// the device is ready.
			/// </summary>
			public RIPEErrType UpgradeFW()
			{
				SecurityWrapper.Instance.Service.Logger.Log("Start upgrade FW");
				return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_UPGRADE_FW);
			}

			/// <summary>
			/// With no argument it selects standard mode. On success, SendBoxCommand raises
			/// OnShotModeChanged with the matching ShotMode.
			/// </summary>
			public RIPEErrType ChangeShotMode(bool puttingMode = false) {
				SecurityWrapper.Instance.Service.Logger.Log("Game mode changed to " + (puttingMode ? "putting mode" : "normal mode"));			
				if(puttingMode)
					return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_PUTTING_MODE);
				else 
					return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_STANDARD_MODE);
			}

			void Update()
			{
			}

//--------------------------------------------------RIPE info--------------------------------------------------

			public void HandleRipeEvent(RipeUnityInterface ObjRef, RIPEEventType latestEvent) {
				ObjRef.RunListeners(latestEvent);
				RIPEErrType	ret = RIPEErrType.RIPE_ERR_NONE;

				if(latestEvent != RIPEEventType.RIPE_EVT_DATA_BOXSTATUS)
					ObjRef.localDebugMsg("parsing ripe commands " + latestEvent);
                
				// Recorded so that RIPEHelperReturnCurrentEvent can report the most recent event.
				ObjRef.m_Event = latestEvent;
				switch (latestEvent) {
				case RIPEEventType.RIPE_EVT_CONNECTION_ESTABLISHED:
					SecurityWrapper.Instance.Service.Logger.Log("Connected");
					// The AP-mode state is set to -1 until the next box status event supplies
					// isBoxInAPMode.
					ObjRef.m_boxAPModeState = -1;
					ObjRef.isBoxConnected = true;
					ObjRef._connectingInProgress = false;
					break;
				case RIPEEventType.RIPE_EVT_CONNECTION_LOST:
					ObjRef.isBoxConnected = false;
					break;
				case RIPEEventType.RIPE_EVT_DATA_BOXSTATUS:
					// The native call fills m_boxParams by reference; that same struct is what
					// RIPEHelperGetBoxParams copies from later.
					RIPEGetBoxStatusData(ObjRef.RipeHandle, ref ObjRef.m_boxParams);
					ObjRef.m_boxAPModeState = ObjRef.m_boxParams.isBoxInAPMode;
					ObjRef.OnBoxStatusUpdate(ObjRef.m_boxParams);
					break;
				case RIPEEventType.RIPE_EVT_DATA_USERPERSISTENTDATA_READY:
					SecurityWrapper.Instance.Service.Logger.Log("RIPE_EVT_DATA_USERPERSISTENTDATA_READY");
					break;
				case RIPEEventType.RIPE_EVT_DATA_TRIGGERDETECTED:
					SecurityWrapper.Instance.Service.Logger.Log("RIPE_EVT_DATA_TRIGGERDETECTED");
					// A trigger starts a new shot: the counter goes up and both the speed and spin
					// ready flags are cleared, so this shot's measurements are awaited.
					ObjRef.m_shotCounter++;

					ObjRef.isTriggerDetected = true;
					ObjRef.isSpeedReady = false;
					ObjRef.isSpinReady = false;
					ObjRef.OnTriggerDetected();
					break;
				case RIPEEventType.RIPE_EVT_DATA_SPEEDREADY:
					RIPEGetSpeedReadyData(ObjRef.RipeHandle, ref ObjRef.m_speedParams);
					SecurityWrapper.Instance.Service.Logger.Log(string.Format("Speed params: horizontalAngle={0}, launchAngle={1}, totalSpeed={2}, horAngleConfidence={3}, launchAngleConfidence={4}, totalSpeedConfidence={5}", ObjRef.m_speedParams.horizontalAngle, ObjRef.m_speedParams.launchAngle, ObjRef.m_speedParams.totalSpeed, ObjRef.m_speedParams.horizontalAngleConfidence, ObjRef.m_speedParams.launchAngleConfidence, ObjRef.m_speedParams.totalSpeedConfidence));		
					ObjRef.isSpeedReady = true;
					break;
				case RIPEEventType.RIPE_EVT_DATA_SPINREADY:
					// Spin data ends the shot: isTriggerDetected is cleared, and with AutoArm the
					// box is re-armed before the spin values are logged.
					ret = RIPEGetSpinReadyData(ObjRef.RipeHandle, ref ObjRef.m_spinParams);					
					if (SecurityWrapper.Instance.Service.Options.AutoArm)
							ObjRef.SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_ARM_BALL);					
					SecurityWrapper.Instance.Service.Logger.Log(string.Format("Speed params: backSpin={0}, sideSpin={1}, spinAxis={2}, totalSpin={3}, measurementConfidence={4}", ObjRef.m_spinParams.backSpin, ObjRef.m_spinParams.sideSpin, ObjRef.m_spinParams.spinAxis, ObjRef.m_spinParams.totalSpin, ObjRef.m_spinParams.measurementConfidence));				
					ObjRef.isSpinReady = true;
					ObjRef.isTriggerDetected = false;
				break;
				case RIPEEventType.RIPE_EVT_DISCOVER_LIST_READY:					
					// The in-progress flag is cleared first, so StartDiscover can run again even
					// when this event is then ignored because a box is connected or a connection
					// is pending.
					ObjRef.isDiscoveryInProgress = false;					
					if (ObjRef.isBoxConnected || ObjRef._connectingInProgress)
					{
						break;
					}						
					ObjRef.localDebugMsg("Discover list Ready");
					// The native list is catalogued into _boxesList and _boxesDic before any
					// automatic choice is made, so manual selection still works when
					// AutoConnection is off.
					ret = RIPEGetDiscoveredBoxList(ObjRef.RipeHandle, ref ObjRef.m_pboxHeadNode);
					ObjRef.GetAllAvailableDevices(ObjRef.m_pboxHeadNode);

					ObjRef.m_pboxNextNode = ObjRef.m_pboxHeadNode;
					// RIPEIsNodeNULL returns 1 for a null node. An empty list, or AutoConnection
					// being off, leads to the else branch, which calls RIPEDiscover directly and
					// leaves isDiscoveryInProgress false.
					if (1 != RIPEIsNodeNULL(ObjRef.m_pboxNextNode) && SecurityWrapper.Instance.Service.Options.AutoConnection)
					{
						RIPEGetBoxData(ObjRef.m_pboxNextNode, ref ObjRef.m_boxData);
						ObjRef.nodeID = RIPEGetBoxNodeID(ObjRef.m_pboxNextNode); // get node's ID
						SecurityWrapper.Instance.Service.Logger.Log("Head node from RIPEGetBoxNodeID: " + ObjRef.nodeID);
						ObjRef._connectingInProgress = true;
						ObjRef.IsFWUpgradeAvailable = false;
						// Only the head node of the list is tried. If the call returns an error,
						// the pending flag is cleared so that a later discovery list can lead to
						// another attempt.
						ret = RIPEBoxConnect(ObjRef.RipeHandle, ObjRef.nodeID);
						if (ret != RIPEErrType.RIPE_ERR_NONE)
							ObjRef._connectingInProgress = false;
						ObjRef.localDebugMsg("try to connect, result:" + ret);
					}
					else
					{
						ObjRef.localDebugMsg("try to discover");
						ret = RIPEDiscover(ObjRef.RipeHandle);
					}
					break;

				case RIPEEventType.RIPE_EVT_RIPEBALL_READY:
					// From this point SendBoxCommand accepts commands; with AutoArm the first arm
					// command follows at once.
					ObjRef._isBoxReadyToReceiveCommands = true;
					ObjRef.OnDeviceReady();
					if (SecurityWrapper.Instance.Service.Options.AutoArm)
					{
						ret = ObjRef.SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_ARM_BALL);
					}
					ObjRef.isTriggerDetected = false;
				break;

				case RIPEEventType.RIPE_EVT_FW_MECH_AVAILABLE:
					SecurityWrapper.Instance.Service.Logger.Log("FW is available");
					ObjRef.IsFWUpgradeAvailable = true;
					// The upgrade command is sent directly through the native call, so it skips
					// SendBoxCommand's readiness check. It is sent automatically whenever this
					// event arrives.
					ret = RIPESendBoxCommand(ObjRef.RipeHandle, RIPEBoxCmdType.RIPE_CMD_UPGRADE_FW);
					if (ret == RIPEErrType.RIPE_ERR_NONE)
					{
						SecurityWrapper.Instance.Service.Logger.Log("FW was updated");
					}
				break;

				case RIPEEventType.RIPE_EVT_FW_UPGRADE_SUCCEEDED:
				// Success and failure are handled the same way: if the box is still connected and
				// no discovery is running, discovery restarts through StartDiscover, which sets
				// the in-progress flag.
				case RIPEEventType.RIPE_EVT_FW_UPGRADE_FAILED:
					SecurityWrapper.Instance.Service.Logger.Log("FW upgrade ended. Result: " + latestEvent);
					if (ObjRef.isBoxConnected && !ObjRef.isDiscoveryInProgress)
					{
						SecurityWrapper.Instance.Service.Logger.Log("Start Discover after FW upgrade");
						ObjRef.IsFWUpgradeAvailable = false;
						ObjRef.StartDiscover();						
					}						
					break;

				default:
					ObjRef.localDebugMsg("EVT not handled: " + latestEvent);
					break;
				}
			}

            /// <summary>
            /// Native callback path: handle is a GCHandle converted to an IntPtr, and its Target
            /// must be a RipeUnityInterface, otherwise the cast throws. The event is applied to
            /// that object, which need not be this instance.
            /// </summary>
            public void RipeEventHandler(IntPtr handle, RIPEEventType latestEvent) {
                var gch = GCHandle.FromIntPtr(handle);
                RipeUnityInterface ObjRef = (RipeUnityInterface)gch.Target;
                HandleRipeEvent(ObjRef, latestEvent);
            }

            /// <summary>
            /// Parses a decimal event number and casts it to the enum without a range check; a
            /// number with no named case reaches the default branch and is logged as not handled.
            /// Text that does not parse is only logged.
            /// </summary>
            public void RipeUnityEventHandler(string eventNumberStr) {
                RIPEEventType latestEvent;
                int eventNum;
                if (Int32.TryParse(eventNumberStr, out eventNum))
                {
                    latestEvent = (RIPEEventType)eventNum;
                    HandleRipeEvent(this, latestEvent);
                }
                else
                {
                    localDebugMsg("RipeUnityEventHandler Error converting event string : " + eventNumberStr);
                }
            }

            /// <summary>
            /// Clears both collections and then walks the native linked list until RIPEIsNodeNULL
            /// reports a null node, so the collections describe only the latest list. For boxes
            /// named A, B, A, the list holds three entries, the dictionary holds two, and A maps to
            /// the third box's ID.
            /// </summary>
            void GetAllAvailableDevices(IntPtr pheadBoxNode)
            {
                _boxesDic.Clear();
                _boxesList.Clear();

                IntPtr pnode = pheadBoxNode;
                int isNULL = RIPEIsNodeNULL(pnode);
                while (isNULL == 0)
                {
                    var ID = RIPEGetBoxNodeID(pnode);
                    var boxData = new RIPECommBoxDataParamsType();
                    RIPEGetBoxData(pnode, ref boxData);
                    SecurityWrapper.Instance.Service.Logger.Log($"Device: ID={ID}, boxIP={boxData.boxIP}, boxName={boxData.boxName}, adapterIP={boxData.adapterIP}, adapterName={boxData.adapterName}, adapterType={boxData.adapterType}");
                    _boxesList.Add(boxData);
                    // Boxes are keyed by name. A second box with a name already present takes
                    // its place.
                    _boxesDic[boxData.boxName] = ID;

                    pnode = RIPEGetNextNode(pnode);
                    isNULL = RIPEIsNodeNULL(pnode);
                }
            }

            public List<RIPECommBoxDataParamsType> GetDevices()
            {
                // Returns a copy, so callers cannot change the internal list.
                return new List<RIPECommBoxDataParamsType>(_boxesList);
            }

            /// <summary>
            /// An unknown name is ignored with no log. A known name sets the pending-connection
            /// flag, and the flag is reset if the native connect returns an error.
            /// </summary>
            public void ConnectToDevice(string boxName)
            {
                if (_boxesDic.ContainsKey(boxName))
                {
                    SecurityWrapper.Instance.Service.Logger.Log($"Manually connect to device with ID: {_boxesDic[boxName]} and name {boxName}");
                    _connectingInProgress = true;
                    if (RIPEBoxConnect(RipeHandle, _boxesDic[boxName]) != RIPEErrType.RIPE_ERR_NONE)
                        _connectingInProgress = false;
                }
            }

			/// <summary>
			/// Does nothing while a discovery is already running. The flag is cleared when the
			/// discovery-list event arrives, and the native return value is only logged.
			/// </summary>
			public void StartDiscover()
			{
				if(isDiscoveryInProgress)
					return;
				isDiscoveryInProgress = true;
				RIPEErrType	ret = RIPEDiscover(RipeHandle);
				localDebugMsg("RIPEDiscover returned : "+ret);
			}

			public int RIPEHelperReturnCurrentEvent() {
				return (int)m_Event;
			}

			public void StartRifFile() {
			}

			/// <summary>
			/// Every message gets the "+++" prefix before going to the service logger.
			/// </summary>
			public void localDebugMsg(System.Object  msg) {
				SecurityWrapper.Instance.Service.Logger.Log("+++" + msg);
			}

			public RIPEErrType alignmentModeToggle(bool alignmentOn) {
				if (alignmentOn) {
					return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_ENTER_ALIGNMENT_MODE);
				} else {
					return SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_EXIT_ALIGNMENT_MODE);
				}
			}

			/// <summary>
			/// Builds a configuration for node 1 and sets the password only when encryption is
			/// used. It then ends AP mode, applies the configuration and reboots the box, in that
			/// order. Only the reboot command's result is returned; the earlier two results are
			/// not.
			/// </summary>
			public RIPEErrType setWiFiSSID(string ssid, string pass, RIPEEncryptionType encryption) {
				RIPENetworkConfigType configType;
				configType = new RIPENetworkConfigType();
				configType.nodeToConfig = 1;
				configType.SSID = ssid;
				configType.encryptionType = encryption;
				if(encryption != RIPEEncryptionType.RIPE_ENCRYPTION_NONE) {
					configType.password = pass;
				}

				RIPEErrType rtn;

				rtn = SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_END_AP_MODE);

				RIPEBoxSetNetworkConfig(RipeHandle, ref configType);

				rtn = SendBoxCommand(RIPEBoxCmdType.RIPE_CMD_REBOOT_BOX);

				return rtn;
			}

			/// <summary>
			/// Reads static data only while connected; otherwise it returns a default-constructed
			/// struct.
			/// </summary>
			public RIPEBoxStaticParamsType getStaticParams() {
				RIPEBoxStaticParamsType param;
				param = new RIPEBoxStaticParamsType();

				if (IsBoxConnected()) {
					RIPEGetBoxStaticData(RipeHandle, ref param);
				}

				return param;
			}

			/// <summary>
			/// Copies six fields from the last status read by a box status event.
			/// </summary>
			public void RIPEHelperGetBoxParams(out RIPEHelperBoxParams state) {
				state.batteryPercent = m_boxParams.batteryPercent;
				state.boxRoll = m_boxParams.boxRoll;
				state.boxTilt = m_boxParams.boxTilt;
				state.chargingState = m_boxParams.chargingState;
				state.isBoxInAPMode = m_boxParams.isBoxInAPMode;
				state.rssiLevel = m_boxParams.rssiLevel;
			}

			/// <summary>
			/// Refuses every command until the ripe-ball-ready event has set the ready flag,
			/// returning RIPE_ERR_NODE_INVALID_STATE. Mode and arm commands that succeed raise
			/// OnShotModeChanged or OnDeviceArmed; any other command's result is simply returned.
			/// </summary>
			public RIPEErrType SendBoxCommand(RIPEBoxCmdType cmdType)
			{
				if (!_isBoxReadyToReceiveCommands)
				{
					SecurityWrapper.Instance.Service.Logger.LogWarning("Device is not ready to receive box commands, please wait and try again.");
					return RIPEErrType.RIPE_ERR_NODE_INVALID_STATE;
				}

				RIPEErrType result = RIPESendBoxCommand(RipeHandle, cmdType);
				switch (cmdType)
				{
					case RIPEBoxCmdType.RIPE_CMD_STANDARD_MODE:
					case RIPEBoxCmdType.RIPE_CMD_PUTTING_MODE:
                        if (result == RIPEErrType.RIPE_ERR_NONE)
                        {
                            ShotMode newGameMode = (cmdType == RIPEBoxCmdType.RIPE_CMD_STANDARD_MODE) ? ShotMode.NormalMode : ShotMode.PuttingMode;
							OnShotModeChanged(newGameMode);
                        }
						break;
					case RIPEBoxCmdType.RIPE_CMD_ARM_BALL:
                        if (result == RIPEErrType.RIPE_ERR_NONE)
							OnDeviceArmed();
						break;
				}

				return result;
			}
        }

        private partial class TotalShotsCounter:IUpdatable
        {
            #region const fields
            /// <summary>
            /// CheckAndSave writes to MMS once the client count is at least 2 shots ahead of the
            /// device's MMS count, or once 15 or more days have passed since the previous save.
            /// </summary>
            const int TotalShotsThreshold = 2;
            const int TotalShotsThresholdDays = 15;
            const string TotalShotsKey = "TotalShots";
            #endregion

            /// <summary>
            /// The get queue holds ESNs to fetch from the server; the add queue holds parameter
            /// strings sent through CallAdd.
            /// </summary>
            private readonly Queue<string> _getRequestsQueue;
            private readonly Queue<string> _addRequestsQueue;

            /// <summary>
            /// _totalShotsLocal holds records keyed by ESN; _totalShotsServer holds records that
            /// CompareWithServerData merges and then clears.
            /// </summary>
            private Dictionary<string, TotalShotsData> _totalShotsLocal;
            private Dictionary<string, TotalShotsData> _totalShotsServer;

            /// <summary>
            /// Each flag is set when Update starts a request and cleared in that request's
            /// callbacks.
            /// </summary>
            private bool _getRequestInProgress;
            private bool _addRequestInProgress;
            private TotalShotsService _service;

            #region public properties
            public short Value
            {
                get { return Data.ClientShotCount; }
            }

            public DateTime LastSaveDate
            {
                get { return Data.ClientShotCountDate; }
            }

            /// <summary>
            /// Returns the record for lastActiveEsn. When none exists, it adds an empty record and
            /// queues a server get for that ESN, so the first read for a new device also triggers a
            /// fetch.
            /// </summary>
            TotalShotsData Data
            {
                get
                {
                    if (_totalShotsLocal.ContainsKey(SecurityWrapper.Instance.lastActiveEsn))
                        return _totalShotsLocal[SecurityWrapper.Instance.lastActiveEsn];

                    _totalShotsLocal.Add(SecurityWrapper.Instance.lastActiveEsn, new TotalShotsData());
                    // If there is no local data to current device, trying to get data from server
                    GetFromService();
                    return _totalShotsLocal[SecurityWrapper.Instance.lastActiveEsn];
                }
            }
            #endregion

            /// <summary>
            /// _totalShotsLocal is not assigned here; it stays null unless Deserialize assigns it,
            /// and Deserialize runs after the queues and the server dictionary exist.
            /// </summary>
            public TotalShotsCounter()
            {
                _service = new TotalShotsService();
                _getRequestsQueue = new Queue<string>();
                _addRequestsQueue = new Queue<string>();
                _totalShotsServer = new Dictionary<string, TotalShotsData>();

                Deserialize();
            }

            public void GetFromService()
            {
                // Only queues the request; it is sent on a later Update.
                _getRequestsQueue.Enqueue(SecurityWrapper.Instance.lastActiveEsn);
            }

            /// <summary>
            /// Only ever raises the client count. With a device count of 120 and a client count of
            /// 100, it calls Set(120); with a device count of 90, nothing changes.
            /// </summary>
            public void CompareWithDeviceCounter(short deviceTotalShots)
            {
                if (deviceTotalShots > Data.ClientShotCount)
                    Set(deviceTotalShots);
            }

            /// <summary>
            /// Both Set and Add end in CheckAndSave, so every change is saved and may trigger an
            /// MMS update.
            /// </summary>
            public void Set(short val)
            {
                Data.ClientShotCount = val;
                CheckAndSave();
            }

            public void Add(short val)
            {
                Data.ClientShotCount += val;
                CheckAndSave();
            }

            public void Update()
            {
                // Gets and adds share one service, which drops a call while another runs, so at
                // most one request is in flight at a time. The flags are cleared in the service
                // callbacks, so the queues drain one entry per completed request.
                if (_getRequestsQueue.Count > 0 && !_getRequestInProgress && !_addRequestInProgress)
                {
                    _getRequestInProgress = true;
                    var esn = _getRequestsQueue.Dequeue();
                    CallGetRequest(esn);
                }

                // Because a dequeued get has just set its flag, an add starts only on a call where
                // no get was started, so gets take priority.
                if (_addRequestsQueue.Count > 0 && !_addRequestInProgress && !_getRequestInProgress)
                {
                    _addRequestInProgress = true;
                    var addParams = _addRequestsQueue.Dequeue();
                    CallAddRequest(addParams);
                }

                if (_service != null)
                    _service.Update();
            }

            /// <summary>
            /// Runs only when the device is connected and its MMS data is ready. First it raises
            /// the current device's local record to the device's own count. Then it merges each
            /// server record: the higher or equal server value wins, a higher local value is sent
            /// back to the server, and ESNs that are not yet local are added. Finally it clears the
            /// server results and saves.
            /// </summary>
            public void CompareWithServerData()
            {
                if (!SecurityWrapper.Instance.IsConnected || !SecurityWrapper.Instance.isMMSDataReady)
                {
                    SecurityWrapper.Instance.Service.Logger.Log(
                        string.Format("TotalShots. CompareWithServerData stops because : IsDeviceConnected={0}, IsMMSDataReady={1}",
                            SecurityWrapper.Instance.IsConnected, SecurityWrapper.Instance.isMMSDataReady));
                    return;
                }

                // Take device's data if it newer than client's
                foreach (var localData in _totalShotsLocal)
                {
                    if (SecurityWrapper.Instance.CurrentDeviceMMSData.ESNVerificationCode.Equals(localData.Key))
                    {
                        SecurityWrapper.Instance.Service.Logger.Log(string.Format(
                            "TotalShots. CompareWithServerData LocalData: DeviceShotsCount-{0}, DeviceShotsDate-{1}, ClientShotsCount-{2}, ClientShotsDate-{3}",
                            localData.Value.DeviceShotCount, localData.Value.DeviceShotCountDate.ToString("G"),
                            localData.Value.ClientShotCount, localData.Value.ClientShotCountDate.ToString("G")));

                        SecurityWrapper.Instance.Service.Logger.Log(string.Format(
                            "TotalShots. CompareWithServerData DeviceData: DeviceShotsCount-{0}, DeviceShotsDate-{1}",
                            SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken,
                            SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate.ToString("G")));

                        // With a device MMS count of 130, a local device count of 120 and a client
                        // count of 125, both local counts become 130 and take the MMS date.
                        if (SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken > localData.Value.DeviceShotCount)
                        {
                            localData.Value.DeviceShotCount = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken;
                            localData.Value.DeviceShotCountDate = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                        }

                        if (SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken > localData.Value.ClientShotCount)
                        {
                            localData.Value.ClientShotCount = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken;
                            localData.Value.ClientShotCountDate = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                        }
                    }
                }

                if (_totalShotsServer.Count == 0)
                {
                    SecurityWrapper.Instance.Service.Logger.Log("TotalShots. CompareWithServerData stops because count of server data = 0");
                    return;
                }

                foreach (var serverData in _totalShotsServer)
                {
                    SecurityWrapper.Instance.Service.Logger.Log("TotalShots. CompareWithServerData start check for ESN = " + serverData.Key);
                    if (_totalShotsLocal.ContainsKey(serverData.Key))
                    {
                        SecurityWrapper.Instance.Service.Logger.Log("TotalShots. CompareWithServerData - local data with ESN " + serverData.Key + " is available");
                        var localData = _totalShotsLocal[serverData.Key];
                        bool sendToServer = false;

                        SecurityWrapper.Instance.Service.Logger.Log(string.Format(
                            "TotalShots. CompareWithServerData LocalData: DeviceShotsCount-{0}, DeviceShotsDate-{1}, ClientShotsCount-{2}, ClientShotsDate-{3}",
                            localData.DeviceShotCount, localData.DeviceShotCountDate.ToString("G"), 
                            localData.ClientShotCount, localData.ClientShotCountDate.ToString("G")));

                        SecurityWrapper.Instance.Service.Logger.Log(string.Format(
                            "TotalShots. CompareWithServerData ServerData: DeviceShotsCount-{0}, DeviceShotsDate-{1}, ClientShotsCount-{2}, ClientShotsDate-{3}",
                            serverData.Value.DeviceShotCount, serverData.Value.DeviceShotCountDate.ToString("G"),
                            serverData.Value.ClientShotCount, serverData.Value.ClientShotCountDate.ToString("G")));

                        // Taking MMS newer data
                        if (serverData.Value.DeviceShotCount >= localData.DeviceShotCount)
                        {
                            localData.DeviceShotCount = serverData.Value.DeviceShotCount;
                            localData.DeviceShotCountDate = serverData.Value.DeviceShotCountDate;
                        }
                        else
                        {
                            sendToServer = true;
                        }
                        if (serverData.Value.ClientShotCount >= localData.ClientShotCount)
                        {
                            localData.ClientShotCount = serverData.Value.ClientShotCount;
                            localData.ClientShotCountDate = serverData.Value.ClientShotCountDate;
                        }
                        else
                        {
                            sendToServer = true;
                        }

                        // Additional check current device's MMS counter
                        if (SecurityWrapper.Instance.CurrentDeviceMMSData.ESNVerificationCode.Equals(serverData.Key))
                        {
                            // Even after the server merge, a current device MMS count above the
                            // local device count is taken and also marked to be sent.
                            if (SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken > localData.DeviceShotCount)
                            {
                                localData.DeviceShotCount = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken;
                                localData.DeviceShotCountDate = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                                sendToServer = true;
                            }
                        }

                        if (sendToServer)
                        {
                            SecurityWrapper.Instance.Service.Logger.Log("TotalShots. CompareWithServerData - start MakeAddRequest");
                            // Called inside the loop, so several ESNs that differ from the server
                            // can queue several add requests in one pass.
                            MakeAddRequest();
                        }
                    }
                    else
                    {
                        SecurityWrapper.Instance.Service.Logger.Log("TotalShots. CompareWithServerData - local data with ESN " + serverData.Key + " is not available. Just add to local");
                        SecurityWrapper.Instance.Service.Logger.Log(string.Format(
                            "TotalShots. CompareWithServerData ServerData: DeviceShotsCount-{0}, DeviceShotsDate-{1}, ClientShotsCount-{2}, ClientShotsDate-{3}",
                            serverData.Value.DeviceShotCount, serverData.Value.DeviceShotCountDate.ToString("G"),
                            serverData.Value.ClientShotCount, serverData.Value.ClientShotCountDate.ToString("G")));
                        // The server's record object is stored as the local entry.
                        _totalShotsLocal.Add(serverData.Key, serverData.Value);
                    }
                }
                // Cleared so the same server results are not merged twice.
                _totalShotsServer.Clear();

                CheckAndSave();
            }

            /// <summary>
            /// Compares the client count with the device's MMS count and counts the days since the
            /// previous save. For example, client 105 against device 103 gives 2, which meets the
            /// threshold. Client 104 against device 103 meets it only if 15 or more days have
            /// passed. On an update it copies the client count into the MMS data, requests a device
            /// write, syncs the device fields and queues an add. It always serializes at the end.
            /// </summary>
            private void CheckAndSave()
            {
                int deviceShots = SecurityWrapper.Instance._device.currentMMSData.TotalShotsTaken;
                int remainderShots = Data.ClientShotCount - deviceShots;
                DateTime dateTimeNow = DateTime.Now.ToLocalTime();
                int remainderDays = (dateTimeNow - Data.ClientShotCountDate).Days;
                // The date is refreshed on every call, so the 15-day rule measures time since the
                // previous CheckAndSave, not since the last MMS update.
                Data.ClientShotCountDate = dateTimeNow;

                if (remainderShots >= TotalShotsThreshold || remainderDays >= TotalShotsThresholdDays)
                {

                    SecurityWrapper.Instance.Service.Logger.Log("TotalShots. Updating MMS. TotalShots = " + Data.ClientShotCount +
                                                                ", TotalShotsDate = " + dateTimeNow.ToString("G"));
                    SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken = Data.ClientShotCount;
                    SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate = dateTimeNow;

                    SecurityWrapper.Instance.Service.Logger.Log("TotalShots. MMS after update: \n" +
                                                                SecurityWrapper.Instance.CurrentDeviceMMSData.ToString());

                    // Marks the changed MMS data as needing to be written to the device; this
                    // method writes nothing to the device itself.
                    SecurityWrapper.Instance.IsNeedWriteMMSToDevice = true;
                    Data.DeviceShotCount = Data.ClientShotCount;
                    Data.DeviceShotCountDate = dateTimeNow;
                    MakeAddRequest();
                }
                Serialize();
                SecurityWrapper.Instance.Service.Logger.Log("TotalShots after serialize: " + 
                    SecurityWrapper.Instance.Service.Saver.GetString(TotalShotsKey));
            }

            #region CallService
            /// <summary>
            /// The result and failure callbacks clear _getRequestInProgress, which lets Update send
            /// the next queued request.
            /// </summary>
            private void CallGetRequest(string esn)
            {
                _service.CallGet(DevKey, esn, ServiceGetRequestResultCallback, ServiceGetRequestFailAction);
            }

            private void CallAddRequest(string addParams)
            {
                _service.CallAdd(DevKey, addParams, ServiceAddRequestResultCallback, ServiceAddRequestFailAction);
            }

            /// <summary>
            /// On failure, if the device is connected, the current record falls back to the
            /// device's MMS count and date. Reading Data may itself queue another get if the record
            /// is missing. The flag is cleared last, so the queue keeps draining.
            /// </summary>
            private void ServiceGetRequestFailAction()
            {
                SecurityWrapper.Instance.Service.Logger.Log("Total Shots Counter Get Request Failed!");
                if (SecurityWrapper.Instance.IsConnected)
                {
                    Data.ClientShotCount = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken;
                    Data.ClientShotCountDate = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                }
                _getRequestInProgress = false;
            }

            #endregion
        }
    }
}
