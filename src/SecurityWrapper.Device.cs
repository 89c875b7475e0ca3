/*
 * Implements the device back end on top of the RIPEHelper* calls and the RipeUnityInterface held
 * in ripeInterface. Start creates the interface, the box parameters and currentMMSData, then
 * initializes the helper, but nothing in Update runs until the delayed ActionAfterInitialize sets
 * m_initialized. Each Update then advances pending MMS read commands, runs the auto-arm timers,
 * and reads the helper state and the current event code. It passes them through the event handlers
 * in a fixed order, ending with HandlingEndedShot, which delivers a shot once both speed and spin
 * are stored. MMS writes go through SetMMSCommand, which retries on its own schedule.
 */
using System;
using System.Text;
using System.Collections.Generic;
using DalviRel.Security.Interfaces;
using ILogger = DalviRel.Security.Interfaces.ILogger;

namespace DalviRel.Security.iOS
{
    public partial class SecurityWrapper
    {
        private partial class Device: AbstractDevice
        {
			/// <summary>
			/// Last event code that was logged, so Update logs each new event once instead of every
			/// frame.
			/// </summary>
			private int prevRipePingState = 0;

			/// <summary>
			/// MMS read commands driven by Update. GetMMSData adds each read command here, and the
			/// foreach in Update casts every entry to GetMMSCommand.
			/// </summary>
			private readonly List<BaseCommand> _deviceCommandList = new List<BaseCommand>();

            /// <summary>
            /// The connection and firmware events store handlers on the base Invoker fields. The
            /// trigger, box status, ready, armed and shot-mode events pass handlers straight to
            /// ripeInterface, so those can only be subscribed after Start has created it.
            /// </summary>
            override public event Action OnDeviceConnected
            {
                add{OnDeviceConnectedInvoker += value;}
                remove{OnDeviceConnectedInvoker -= value;}
            }
            
            override public event Action OnDeviceDisconnected
            {
                add{OnDeviceDisconnectedInvoker += value;}
                remove{OnDeviceDisconnectedInvoker -= value;}
            }

            override public event Action OnDeviceFWUpgradeStarted
            {
                add {OnDeviceFWUpgradeStartedInvoker += value;}
                remove {OnDeviceFWUpgradeStartedInvoker -= value;}
            }

            override public event Action OnDeviceFWUpgradeEnded
            {
                add {OnDeviceFWUpgradeEndedInvoker += value;}
                remove {OnDeviceFWUpgradeEndedInvoker -= value;}
            }

            override public event Action OnTriggerDetected
            {
                add {
                    ripeInterface.OnTriggerDetected += value;
                }
                remove{
                    ripeInterface.OnTriggerDetected -=value;
                }
            }
            
            override public event Action<RIPEBoxParamsType> OnBoxStatusUpdate
            {
                add{ripeInterface.OnBoxStatusUpdate+= value;}
                remove{ripeInterface.OnBoxStatusUpdate-= value;}
            }

            override public event Action OnDeviceReady
            {
                add {ripeInterface.OnDeviceReady+= value;}
                remove {ripeInterface.OnDeviceReady-= value;}
            }

            override public event Action OnDeviceArmed
            {
                add {ripeInterface.OnDeviceArmed+= value;}
                remove {ripeInterface.OnDeviceArmed-= value;}
            }

            override public event Action<ShotMode> OnShotModeChanged
            {
                add {ripeInterface.OnShotModeChanged += value;}
                remove{ripeInterface.OnShotModeChanged -= value;}
            }

            /// <summary>
            /// Ends any trigger sequence locally and clears the trigger flag in the helper library.
            /// </summary>
            override public void setTriggersFalse()
            {
                inTriggerSequence= false;
                setTriggerToFalse();
            }

            override public void OnApplicationPause(bool pauseStatus)
            {
                if (!pauseStatus)
                {
                    if (!inTriggerSequence)
                    {
                        Instance.Service.Logger.Log("re-arming ripe from pause");
                    }
                }
            }

            override public RIPEErrType SendBoxCommand(RIPEBoxCmdType cmdType)
            {
                return RIPEHelperSendBoxCommand(cmdType);
            }

            /// <summary>
            /// Must run before the other members, because it creates ripeInterface, _boxParams and
            /// currentMMSData, which they use without a null check. errorWarningCode starts as ALL,
            /// the same value HandlingBoxConnectedEvent restores after a disconnect.
            /// </summary>
            override public void Start()
            {
                Instance.Service.Logger.Log("target framerate is " + Instance.Service.FrameRate);
                errorWarningCode = ErrorWarningCodes.ALL;
                ripeInterface = new RipeUnityInterface();
                _boxParams = new RIPEHelperBoxParams();
                _boxParams.chargingState = 0;
                _boxParams.batteryPercent = 0;
                _boxParams.isBoxInAPMode = 0;

                currentMMSData = new MMSData();
                initRIPEHelper();
            }

            public void Awake()
            {
                
            }

            override public void OnDisable()
            {
                Instance.Service.Logger.Log("On application quit");
                ripeInterface.OnApplicationQuit();
            }

            /// <summary>
            /// Stores the flag for shotHandednessIsLefty, then tells the helper library which hand
            /// to use.
            /// </summary>
            override public void UpdateDeviceHandedness(bool isLefty)
            {
                m_shotHandednessIsLefty = isLefty;
                if (m_shotHandednessIsLefty)
                {
                    RIPEHelperSwitchLeftHand();
                }
                else
                {
                    RIPEHelperSwitchRightHand();
                }
            }

            /// <summary>
            /// Reads the cached _boxParams, which change only when a status-change event refreshes
            /// them in HandlingBoxStatusEvent. A value of 1 means AP mode; any other value gives
            /// false.
            /// </summary>
            override public bool IsBoxInApMode()
            {
                Instance.Service.Logger.Log("IsBoxInApMode: " + _boxParams.isBoxInAPMode);
                if (_boxParams.isBoxInAPMode == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
               
            }

            /// <summary>
            /// Like the other battery and orientation getters, this reads cached box parameters.
            /// chargingState and batteryPercent stay at the 0 set in Start until the first
            /// status-change event.
            /// </summary>
            override public bool BatteryIsCharging()
            {
                return _boxParams.chargingState == 1;
            }

            override public float BatteryPercent()
            {
                return _boxParams.batteryPercent;
            }

            override public float Roll()
            {
                return _boxParams.boxRoll;
            }

            override public float Tilt()
            {
                return _boxParams.boxTilt;
            }

            /// <summary>
            /// Discards the error code that ConnectAP reports.
            /// </summary>
            override public void ForceConnectAP()
            {
                RIPEErrType errType = RIPEErrType.RE_ERR_FAILED;
                ConnectAP(out errType);
            }

            /// <summary>
            /// The started event fires before the upgrade call. The ended event is raised by a
            /// timer 30 seconds later, not by any result from ripeInterface.
            /// </summary>
            override public void UpdateFirmware()
            {
                Instance.Service.Logger.Log("OnDeviceFWUpgradeStarted event");
                OnDeviceFWUpgradeStartedInvoker.Invoke(); //event

                ripeInterface.UpgradeFW();
                StartDelayedJob(30, FireFWUpgradeEnded);

            }

            void FireFWUpgradeEnded()
            {
                Instance.Service.Logger.Log("OnDeviceFWUpgradeEnded event");
                OnDeviceFWUpgradeEndedInvoker.Invoke(); //event
            }

            override public bool IsFWUpgradeAvailable()
            {
                return ripeInterface.IsFWUpgradeAvailable;
            }

            override public void SetAlignmentMode(bool on)
            {
                Instance.Service.Logger.Log("Alignment: " + on);
                RIPEHelperToggleAlignmentMode(on);
            }


#region ripe interface methods
            /// <summary>
            /// While m_initialized is false, it creates a fresh m_RIPEState, starts the helper
            /// library and schedules ActionAfterInitialize 2 s later; until then Update does
            /// nothing. Once the library is running, later calls only clear the trigger, speed and
            /// spin flags.
            /// </summary>
            protected override void  initRIPEHelper ()
            {
			  if (!m_initialized)
                {
                m_RIPEState = new RIPEHelperState();
                int iRes = RIPEHelperInit();
                Instance.Service.Logger.Log("RIPEHelperInit returned : " + iRes);
                    StartDelayedJob(2.0f, ActionAfterInitialize);                   
                }
                else
               {
                    setTriggerToFalse();
                    setSpeedToFalse();
                    setSpinToFalse();                   
                }
            }

            /// <summary>
            /// Runs 3 s after a finished device search (see HandlingBoxDiscoveredEvent) and starts
            /// box discovery.
            /// </summary>
            protected override void ActionAfterDiscover()
            {
                Instance.Service.Logger.Log("Done waiting for discover");
                RIPEDiscoverBoxes();
            }

            protected void ActionAfterFWUpdate()
            {
                OnDeviceFWUpgradeEndedInvoker.Invoke();
            }

            override public void Update()
            {
                // No helper call is made before ActionAfterInitialize has run.
                if (!m_initialized) return;
				RIPEHelperState newRIPEState;
				Int32 ripePingState = Int32.MinValue;
				
                // Completed commands are unhooked from ripeInterface inside the loop but removed
                // from the list only afterwards, because changing a List during foreach throws.
                foreach (GetMMSCommand command in _deviceCommandList)
                {
                    command.Update();
                    if (command.IsComplete)
                    {
                        ripeInterface.RemoveEventListener(command.EventCallback);
                        Instance.Service.Logger.Log("Removed command " + command + " from update list");
                    }
                }
                _deviceCommandList.RemoveAll(command => command.IsComplete);


				newRIPEState = new RIPEHelperState();
               
                ripePingState = int.MinValue;

                // Runs the auto-arm timers before this frame's state and event are read.
                HandlingTheLastingShot();

                RIPEHelperGetState(out newRIPEState); //read from stm
                
				// The status-change event is never logged, and other codes are logged only when
				// they differ from the last logged code.
				ripePingState = RIPEHelperReturnCurrentEvent ();
				if( ripePingState != (int)RIPEEventType.RE_EVENT_STATUS_CHANGE 
					&& ripePingState != prevRipePingState)
				{								
					Instance.Service.Logger.Log("New event: " + ripePingState);	
					prevRipePingState = ripePingState;
				}

				// Order matters. CheckPingState may restart discovery, and the trigger handler
				// adjusts timers and frame rate. The connection handlers copy speed and spin into
				// m_RIPEState before HandlingEndedShot checks them at the end of the same frame.
				HandlingBoxFWUpgradeEvent(ripePingState);
				HandlingBoxDiscoveredEvent(ripePingState);
				HandlingBoxStatusEvent(ripePingState);
				CheckPingState(ripePingState);
				HandlingTriggerEvent(ripePingState, newRIPEState);
				
				if (newRIPEState.isBoxConnected == 1)
				{
					HandlingBoxConnectedEvent(newRIPEState);
				}
				else
				{						
					HandlingBoxDisconnectedEvent(newRIPEState);
				}
				
				HandlingEndedShot();				
            }

            /// <summary>
            /// Active only when the AutoArm option is on. Two countdowns use Instance._deltaTime:
            /// freezeTimeOut limits a trigger sequence, and routineArmTimer re-arms the device
            /// after a quiet period.
            /// </summary>
            void HandlingTheLastingShot()
            {                
                if(Instance.Service.Options.AutoArm == false) return;
                
                // A trigger sequence that outlives freezeTimeOut is abandoned. Example: a trigger
                // with no speed data leaves the timeout at 12 s, so after about 12 s of frames all
                // three flags are cleared, the device is re-armed, the frame rate goes to highFR
                // and the timeout resets to 12.
                if (freezeTimeOut > 0 && inTriggerSequence)
                {
                    freezeTimeOut -= Instance._deltaTime;
                    if (freezeTimeOut <= 0)
                    {
                        inTriggerSequence = false;
                        Instance.Service.Logger.Log("Unfreeze TIMEOUT " + Instance.Service.FrameRate);
                        freezeTimeOut = standardFreezeTime;
                        Instance.Service.Logger.Log("Reset the shot");
                        setTriggerToFalse();
                        setSpeedToFalse();
                        setSpinToFalse();

                        RIPEHelperArm();
                        Instance.Service.FrameRate = highFR;

                    }
                }

                // The routine re-arm counts down only outside a trigger sequence, and on expiry
                // sets the timer to -1 so it stops. During a sequence the else branch holds the
                // timer at 12 s, so the countdown starts fresh when the sequence ends.
                if (routineArmTimer > 0 && !inTriggerSequence)
                {
                    routineArmTimer -= Instance._deltaTime;
                    if (routineArmTimer <= 0)
                    {
                        Instance.Service.Logger.Log("Unfreeze ROUTINE " + Instance.Service.FrameRate);
                        routineArmTimer = -1f;
                        freezeTimeOut = standardFreezeTime;
                        setTriggerToFalse();
                        RIPEHelperArm();
                        Instance.Service.FrameRate = highFR;

                        unfreezingInSpinReady = false;
                    }
                }
                else if (inTriggerSequence) routineArmTimer = 12.0f;

                // Counts the same timer again. If the block above left it positive, this block
                // subtracts another frame's delta time; if it reaches zero here, the device is
                // re-armed and the timer restarts at 12 s instead of stopping.
                if (routineArmTimer > 0 && !inTriggerSequence)
                {
                    routineArmTimer -= Instance._deltaTime;
                    if (routineArmTimer <= 0)
                    {
                        Instance.Service.Logger.Log("(2)routineArmTimer <= 0, Unfreeze ROUTINE " + Instance.Service.FrameRate);
                        routineArmTimer = 12.0f;                       
                        setTriggerToFalse();
                        RIPEHelperArm();
                        Instance.Service.FrameRate = highFR;
                    }

                }  
            }

            /// <summary>
            /// A finished device search starts box discovery 3 s later unless one is already
            /// pending. isDiscovering is cleared by the next status-change event, which lets a
            /// later search result start another discovery.
            /// </summary>
            void HandlingBoxDiscoveredEvent(int ripePingState)
            {
                if (ripePingState == (int) RIPEEventType.RE_SEARCH_DEVICE_DONE)
                {
                    if (ripePingState != (int) RIPEEventType.RE_SEND_REPORT_CHUNK && !isDiscovering)
                    {
                        Instance.Service.Logger.Log("DISCOVER from update");
                        isDiscovering = true;
                        StartDelayedJob(3.0f, ActionAfterDiscover);

                    }
                }
                            
                if (ripePingState == (int) RIPEEventType.RE_EVENT_STATUS_CHANGE && isDiscovering)
                {                                        
                    Instance.Service.Logger.Log("Ripe ping 28 done DISCOVERING");
                    isDiscovering = false;
                }
            }

            /// <summary>
            /// Box parameters are refreshed only on status-change events. Battery changes are
            /// logged only when they move more than one point from the last logged value. Example:
            /// with 50 logged, a reading of 50.8 is skipped and 50 stays the reference; a reading
            /// of 51.2 is logged and becomes the new reference.
            /// </summary>
            void HandlingBoxStatusEvent(int ripePingState)
            {
                if (ripePingState == (int) RIPEEventType.RE_EVENT_STATUS_CHANGE)
                {
                    RIPEHelperGetBoxParams(out _boxParams);
                    if (Math.Abs(prevBatteryPercent - _boxParams.batteryPercent) > 1)
                    {
                        Instance.Service.Logger.Log("Battery percent changed from " + prevBatteryPercent + " to " + _boxParams.batteryPercent);
                        prevBatteryPercent = _boxParams.batteryPercent;
                    }
                }
            }

            /// <summary>
            /// On a user-data-done event, reads MMS data only if none is marked ready.
            /// isInitMMSData routes the first read to OnInitMMSDataReady and clears itself. That
            /// path also resets isMMSDataReady so the next read fetches again. The normal path
            /// leaves it at 1, so later events skip reading until GetMMSData resets it.
            /// </summary>
            private void HandlingUserDataReadyEvent(int ripePingState)
            {
                if (ripePingState == (int) RIPEEventType.RE_SEND_USER_DATA_DONE)
                {
                    if (m_RIPEMMSData.isMMSDataReady == 0)
                    {
                        RIPEHelperGetMMSData(out m_RIPEMMSData);
                        Instance.Service.Logger.Log(" try to read from device");
                        if (m_RIPEMMSData.isMMSDataReady == 1)
                        {
                            if (isInitMMSData)
                            {
                                Instance.Service.Logger.Log(" reading old info from device completed");
                                isInitMMSData = false;
                                SetMMSDataObject(m_RIPEMMSData.MMSData); 
                                OnInitMMSDataReadyInvoker.Invoke();
                                m_RIPEMMSData.isMMSDataReady = 0;
                            }
                            else
                            {
                                Instance.Service.Logger.Log("iphone: reading from device completed");
                                SetMMSDataObject(m_RIPEMMSData.MMSData);
                                OnMMSDataReadyInvoker.Invoke();
                            }

                        }
                    }
                }
            }

            void HandlingBoxFWUpgradeEvent(int ripePingState)
            {


            }

            /// <summary>
            /// Any code other than int.MinValue and RE_SEARCH_DEVICE_NEXT counts as a real ping and
            /// ends the init phase.
            /// </summary>
            void CheckPingState(int ripePingState)
            {
                if( ripePingState > int.MinValue 
					&& ripePingState != (int) RIPEEventType.RE_SEARCH_DEVICE_NEXT 
					&& initializingRIPE)
                {
                    Instance.Service.Logger.Log("good ripe ping");
                    initializingRIPE = false;
                }

                // RIPELoadSucceed is raised at most once, on the first real ping, and sentInitFlag latches
                // this.
                if (RIPELoadSucceed != null && ripePingState > int.MinValue 
					&& ripePingState != (int) RIPEEventType.RE_SEARCH_DEVICE_NEXT 
					&& !sentInitFlag)
				{
					Instance.Service.Logger.Log("sending ACTION from HARWARE DONE, ping state is " + ripePingState);
                    RIPELoadSucceed();
                    sentInitFlag = true;
                }
                else if (!(ripePingState > int.MinValue))
					Instance.Service.Logger.Log("RIPE LOAD SUCCEED IS NULL, ping state is " + ripePingState);
                    

                // No ping, or still searching, outside an init phase restarts discovery.
                // initSecondTryDone is never set in this class, so this retry can repeat every
                // time initializingRIPE is cleared.
                if (!initializingRIPE
						&& (ripePingState <= int.MinValue 
						|| ripePingState == (int) RIPEEventType.RE_SEARCH_DEVICE_NEXT) 
						&& !initSecondTryDone)
                {
					Instance.Service.Logger.Log("ripe helper NOT pinging, trying again");
					Instance.Service.Logger.Log("initializingRIPE " + initializingRIPE);
					Instance.Service.Logger.Log("ripePingState " + ripePingState);
					Instance.Service.Logger.Log("initSecondTry " + initSecondTryDone);
                    initializingRIPE = true;
                    RIPEDiscoverBoxes();                   
                }

                // receivePing gets every event code checked here, whether or not it was a real
                // ping.
                if (receivePing != null)
                {
                    receivePing(ripePingState);
                }
            }

            /// <summary>
            /// Either a trigger event or the state's trigger flag starts a sequence and lowers the
            /// frame rate; the second check is skipped when the first has already set
            /// inTriggerSequence. Speed data extends the sequence timeout to 20 s. Spin data ends
            /// the sequence, restores highFR and resets both timers.
            /// </summary>
            void HandlingTriggerEvent(int ripePingState, RIPEHelperState newRIPEState)
            {
                if (ripePingState == (int) RIPEEventType.RE_EVENT_TRIGGER && !inTriggerSequence)
                {
                    Instance.Service.Logger.Log("TriggerDetected with int. other flag is " + newRIPEState.isTriggerDetected);
                    inTriggerSequence = true;
                    Instance.Service.FrameRate = lowFR;
                }
            	
				if (newRIPEState.isTriggerDetected == 1 && !inTriggerSequence)
				{
                    inTriggerSequence = true;
                    Instance.Service.FrameRate = lowFR;
                    Instance.Service.Logger.Log("Trigger detected state. framerate is " + Instance.Service.FrameRate);
                }

				if (newRIPEState.isSpeedReady == 1)
				{
                    freezeTimeOut = 20f;
				}

				if (newRIPEState.isSpinReady == 1)
				{	
                    // Spin ready that arrives outside a trigger sequence schedules a re-arm after
                    // 0.5 s, but the lines below overwrite the timer to 12 s in the same pass.
                    if (!inTriggerSequence && !unfreezingInSpinReady)
                    {
                        Instance.Service.Logger.Log("Unfreeze  in spinready " + Instance.Service.FrameRate);
                        unfreezingInSpinReady = true;
                        routineArmTimer = 0.5f;
                    }
                    
                    Instance.Service.FrameRate = highFR;
                    inTriggerSequence = false;
                    freezeTimeOut = standardFreezeTime;
                    routineArmTimer = 12f;
				}   
            }

            /// <summary>
            /// Runs 3 s after a connection. While ripeInterface reports a firmware upgrade as
            /// available, the connected event is withheld.
            /// </summary>
            private void FireConnectedEvent()
            {
                if (ripeInterface.IsFWUpgradeAvailable)
                {
                    Instance.Service.Logger.Log("FireConnectedEvent. IsFWUpgradeAvailable = true, Wait for FW upgrade");
                }
                else
                    OnDeviceConnectedInvoker.Invoke();
            }

			/// <summary>
			/// Called each frame while the helper reports a connected box. Example of one shot:
			/// shotCounter changes from 4 to 5, so both stored ready flags clear. When the new
			/// state first shows isSpeedReady 1, the speed fields are copied and OnSpeedReady
			/// fires. Later frames with the flag still 1 are ignored because the stored flag is
			/// already 1.
			/// </summary>
			void HandlingBoxConnectedEvent(RIPEHelperState newRIPEState)
			{
				// The disconnect handler sets the code to 0; reconnecting restores ALL, the value
				// Start uses.
				if (errorWarningCode == 0)
				{
					errorWarningCode = ErrorWarningCodes.ALL;
				}
				
				// The connected event is scheduled only on the transition from disconnected, not
				// on every connected frame.
				if( m_RIPEState.isBoxConnected == 0)
				{
                    StartDelayedJob(3f, FireConnectedEvent);				
				}
				m_RIPEState.isBoxConnected = 1;


				if (newRIPEState.shotCounter != m_RIPEState.shotCounter)
				{
					m_RIPEState.shotCounter = newRIPEState.shotCounter;
					m_RIPEState.isSpeedReady = 0;
					m_RIPEState.isSpinReady = 0;
					m_hasLaunchedShot = false;
				}
				
				if ( newRIPEState.isSpeedReady == 1
					&& m_RIPEState.isSpeedReady != 1)
				{
	                Instance.Service.Logger.Log("Device: set speed params");
	                
					m_RIPEState.speedParams_totalSpeed = newRIPEState.speedParams_totalSpeed;
					m_RIPEState.speedParams_totalSpeed_Confidence = newRIPEState.speedParams_totalSpeed_Confidence;
					m_RIPEState.speedParams_launchAngle = newRIPEState.speedParams_launchAngle;
					m_RIPEState.speedParams_launchAngle_Confidence = newRIPEState.speedParams_launchAngle_Confidence;
					m_RIPEState.speedParams_horizontalAngle = newRIPEState.speedParams_horizontalAngle;
					m_RIPEState.speedParams_horizontalAngle_Confidence = newRIPEState.speedParams_horizontalAngle_Confidence;
					m_RIPEState.isSpeedReady = 1;
					
				    // The event payload is ripeInterface.m_speedParams, not the fields just copied
				    // into m_RIPEState.
				    OnSpeedReadyInvoker.Invoke(ripeInterface.m_speedParams);
				}


				if ( newRIPEState.isSpinReady == 1
					&& m_RIPEState.isSpinReady != 1)
				{
	                Instance.Service.Logger.Log("Device: set spin params");
	                
	                
					m_RIPEState.spinParams_totalSpin = newRIPEState.spinParams_totalSpin;
					m_RIPEState.spinParams_backSpin = newRIPEState.spinParams_backSpin;
					m_RIPEState.spinParams_sideSpin = newRIPEState.spinParams_sideSpin;
					m_RIPEState.spinParams_spinAxis = newRIPEState.spinParams_spinAxis;
					m_RIPEState.spinParams_measurementConfidence = newRIPEState.spinParams_measurementConfidence;
					m_RIPEState.isSpinReady = 1;
					
                    // As with speed, the payload comes from ripeInterface.m_spinParams.
                    OnSpinReadyInvoker.Invoke(ripeInterface.m_spinParams);
				}
			}

            /// <summary>
            /// Fires the disconnected event once per transition, because isBoxConnected is cleared
            /// before the next frame checks it.
            /// </summary>
            void HandlingBoxDisconnectedEvent(RIPEHelperState newRipeState)
            {
                if (m_RIPEState.isBoxConnected == 1)
                  {
                    m_RIPEState.isBoxConnected = 0;
                    OnDeviceDisconnectedInvoker.Invoke();
					errorWarningCode = 0;
                }
            }
			
			/// <summary>
			/// Checks confidences in a fixed order and returns the first that is zero or negative.
			/// Example: a total speed confidence of 0.9 and a launch angle confidence of 0 give
			/// SHOT_LAUNCH_ANGLE_CONFIDENCE_NOT_VALID, whatever the later checks would find.
			/// </summary>
			ShotErrorType GetShotState(RIPEHelperState state)
			{
                if (state.speedParams_totalSpeed_Confidence <= 0f)
                    return ShotErrorType.SHOT_TOTAL_SPEED_CONFIDENCE_NOT_VALID;
                else if (state.speedParams_launchAngle_Confidence <= 0f)
                    return ShotErrorType.SHOT_LAUNCH_ANGLE_CONFIDENCE_NOT_VALID;
                else if (state.speedParams_horizontalAngle_Confidence <= 0f)
                    return ShotErrorType.SHOT_HORIZONTAL_ANGLE_CONFIDENCE_NOT_VALID;
                else if (state.spinParams_measurementConfidence <= 0f)
                    return ShotErrorType.SHOT_MEASUREMENT_CONFIDENCE_NOT_VALID;
                else
                   return ShotErrorType.SHOT_SUCCESS;
			}

            /// <summary>
            /// Delivers a shot once both stored ready flags are 1; m_hasLaunchedShot stops repeats
            /// until the state is reset.
            /// </summary>
            void HandlingEndedShot()
            {
                if (m_RIPEState.isSpeedReady == 1 && m_RIPEState.isSpinReady == 1 && !m_hasLaunchedShot)
                {
                    m_hasLaunchedShot = true;
                    
                    Instance.Service.Logger.Log("Can Hit value "+canHitShot);
                    Instance.Service.Logger.Log($"spin ready {m_RIPEState.isSpinReady}: backSpin={m_RIPEState.spinParams_backSpin}, sideSpin={m_RIPEState.spinParams_sideSpin}, spinAxis={m_RIPEState.spinParams_spinAxis}, totalSpin={m_RIPEState.spinParams_totalSpin}, measurementConfidence={m_RIPEState.spinParams_measurementConfidence}");
                    Instance.Service.Logger.Log($"speed ready {m_RIPEState.isSpeedReady}: horizontalAngle={m_RIPEState.speedParams_horizontalAngle}, launchAngle={m_RIPEState.speedParams_launchAngle}, totalSpeed={m_RIPEState.speedParams_totalSpeed}, horAngleConfidence={m_RIPEState.speedParams_horizontalAngle_Confidence}, launchAngleConfidence={m_RIPEState.speedParams_launchAngle_Confidence}, totalSpeedConfidence={m_RIPEState.speedParams_totalSpeed_Confidence}");
                    Instance.Service.Logger.Log("lauched shot "+m_hasLaunchedShot);
                    OnShotStateInvoker.Invoke(GetShotState(m_RIPEState));
					// Validity also needs a positive total speed, which GetShotState does not
					// check. Example: a speed of 0 with all confidences positive reports
					// SHOT_SUCCESS on OnShotState and is still discarded here.
					bool isValidShot = m_RIPEState.speedParams_totalSpeed > 0f
						&& m_RIPEState.spinParams_measurementConfidence > 0f
						&& m_RIPEState.speedParams_totalSpeed_Confidence > 0f
						&& m_RIPEState.speedParams_launchAngle_Confidence > 0f
						&& m_RIPEState.speedParams_horizontalAngle_Confidence > 0f;
                    if (!isValidShot)
                    {
                        Instance.Service.Logger.Log("Shot was bad. Ignore.");
                        OnShotDiscardedInvoker.Invoke(m_RIPEState);
                    }

                    // A valid shot is reported as ready only while canHitShot is set; otherwise it
                    // is neither ready nor discarded.
                    if (canHitShot && isValidShot)
                    {
                        OnShotReadyInvoker.Invoke(m_RIPEState);
                    }

                    // Three seconds later, ActionAfterTurnVisibleReadinessOff calls
                    // ResetRipeValues, which clears m_hasLaunchedShot so the next shot can be
                    // delivered.
                    StartDelayedJob(3, ActionAfterTurnVisibleReadinessOff);

                }

            }
            /// <summary>
            /// Unlike the base version, this also clears the speed and spin flags in the helper
            /// library through setSpeedToFalse and setSpinToFalse.
            /// </summary>
            override public void ResetRipeValues()
            {
                Instance.Service.Logger.Log("Reset RIPE values");
                m_RIPEState.isSpeedReady = 0;
                m_RIPEState.isSpinReady = 0;
                
                setSpeedToFalse();
                setSpinToFalse();

                m_hasLaunchedShot = false;

            }	
			

			/// <summary>
			/// errorHandle is set to RE_ERR_FAILED first because an out parameter must be assigned.
			/// The real value comes from mapping the helper's integer result with
			/// RIPE.ReturnErrorByIntCode, as in ConnectAP.
			/// </summary>
			override public void ConnectWiFi(string ssid, string pass, int encryption, out RIPEErrType errorHandle)
			{
				Instance.Service.Logger.Log("Connect Wifi Called");
                errorHandle = RIPEErrType.RE_ERR_FAILED;
				Int32 iRes = RIPEHelperConnectWiFi( ssid, pass, encryption );
                errorHandle = RIPE.ReturnErrorByIntCode(iRes);
				Instance.Service.Logger.Log("RIPEHelperConnectWiFi returned : " + iRes);
                
			}
		
			override public void ConnectAP(out RIPEErrType errorHandle)
			{
                errorHandle = RIPEErrType.RE_ERR_FAILED;
				Int32 iRes = RIPEHelperConnectAPMode();
                errorHandle = RIPE.ReturnErrorByIntCode(iRes);
				Instance.Service.Logger.Log("RIPEHelperConnectAP returned : " + iRes);
			}

            /// <summary>
            /// Clearing isMMSDataReady lets OnMMSDataReadyEvent read fresh data. The command is
            /// both listed for Update and subscribed to ripeInterface events, and Update
            /// unsubscribes and drops it once IsComplete is set.
            /// </summary>
            override public void GetMMSData(Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
                m_RIPEMMSData.isMMSDataReady = 0;
                Instance.Service.Logger.Log("sending request to read from device");
				GetMMSCommand getMMSCommand=new GetMMSCommand(ripeInterface, completeAction, failAction, OnMMSDataReadyEvent);
				_deviceCommandList.Add(getMMSCommand);
                ripeInterface.AddRipeEventListener(getMMSCommand.EventCallback);
                getMMSCommand.Start();
                
            }

            /// <summary>
            /// Passed to each GetMMSCommand as its data-ready callback. It reads from the helper
            /// only while no data is marked ready, and raises the event only if the read produced
            /// ready data.
            /// </summary>
            void OnMMSDataReadyEvent() 
            {
                if (m_RIPEMMSData.isMMSDataReady == 0)
                {
                    Instance.Service.Logger.Log(" try to read from device");
                    RIPEHelperGetMMSData(out m_RIPEMMSData);
                    if (m_RIPEMMSData.isMMSDataReady == 1)
                    {
                        Instance.Service.Logger.Log("iphone: reading from device completed");
                        SetMMSDataObject(m_RIPEMMSData.MMSData);
                        OnMMSDataReadyInvoker.Invoke();
                    }
                }
            }

            /// <summary>
            /// The text is stored before writing, so SetMMSCompleteAction unpacks exactly what was
            /// sent. The device's handlers are appended to the caller's delegates, so they run
            /// after the caller's own. This command is not put in _deviceCommandList; it retries
            /// itself through delayed jobs.
            /// </summary>
            override public void SetMMSData(string data, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
            {
				m_RIPEMMSData.MMSData = data;
				byte[] byteData = Encoding.UTF8.GetBytes(data);
				Instance.Service.Logger.Log("MMS data length = " + byteData.Length);
                Instance.Service.Logger.Log("SetMMSData: writing on device: " + data);
				
				
				completeAction+=SetMMSCompleteAction;
				failAction+=SetMMSFailAction;
				
				SetMMSCommand setMMSCommand = new SetMMSCommand(ripeInterface, completeAction, failAction, byteData);
				setMMSCommand.Start();
			}

            /// <summary>
            /// Leaves the write failure visible to callers through errorWarningCode.
            /// </summary>
            private void SetMMSFailAction(RIPEErrType ripeErrType)
            {
                Instance.Service.Logger.Log("SetMMSData: ERROR_WRITE_FAILED");
                errorWarningCode = ErrorWarningCodes.ERROR_WRITE_FAILED;
            }

            /// <summary>
            /// Treats the written text as the current data: it marks the data ready, unpacks it
            /// into currentMMSData and raises OnMMSDataReady.
            /// </summary>
            void SetMMSCompleteAction(RIPEErrType ripeErrType)
            {
                m_RIPEMMSData.isMMSDataReady = 1;
				SetMMSDataObject(m_RIPEMMSData.MMSData);
				OnMMSDataReadyInvoker.Invoke();
                Instance.Service.Logger.Log("iphone: writing to device completed");
            }

            /// <summary>
            /// Has the same effect as a successful write, without touching the device, and always
            /// returns 1.
            /// </summary>
            override public int SetMMSDataToCaсhe(string data)
            {
                m_RIPEMMSData.MMSData = data;
                m_RIPEMMSData.isMMSDataReady = 1;
                SetMMSDataObject(m_RIPEMMSData.MMSData);
                OnMMSDataReadyInvoker.Invoke();
                Instance.Service.Logger.Log("Setting MMS to cache");
                return 1; //TRUE
            }
            #endregion        
            
            /// <summary>
            /// Returns sNoESN when no box is connected or when cleaning leaves nothing.
            /// </summary>
            override public string GetSerial()
            {  
                string serial = string.Empty; 

                if (!IsConnected())
                {
					Instance.Service.Logger.Log("RIPEHelperGetSerial returned : NO_ESN");
                    return sNoESN;
                }

                serial = RIPEHelperGetSerial();

				Instance.Service.Logger.Log("RIPEHelperGetSerial returned : " + serial);

                if (serial.Length > 0)
                {
                    // Removes every character that is not a letter, digit or '-'. After a removal,
                    // i steps back, so the character that moved into index i is checked too.
                    for (int i = 0; i < serial.Length; i++)
                    {
                        // Example: 'AB 12-c!' loses the space and the '!', giving 'AB12-c'.
                        // char.IsLetterOrDigit also keeps non-ASCII letters.
                        if (!char.IsLetterOrDigit(serial[i]))
                        {
							if (serial[i] != '-')
							{
	                            serial = serial.Remove(i, 1);
	                            i--;
							}
                        }
                    }

                }


                if (serial == string.Empty || serial == null)
                {
                    serial = sNoESN;
                }

                return serial;
            }

            /// <summary>
            /// Returns an empty string while no box is connected.
            /// </summary>
            override public string GetFWVersion()
            {
                if (!IsConnected())
                    return string.Empty;

                return RIPEHelperGetFWVersion();
            }

            override public List<RIPECommBoxDataParamsType> GetDevices()
            {
                return RIPEHelperGetDevices();
            }


            override public void ConnectToDevice(string boxName)
            {
                RIPEHelperConnectToDevice(boxName);
            }

            /// <summary>
            /// Queries the helper state on each call instead of using the cached m_RIPEState, and
            /// returns false before initialization.
            /// </summary>
            override public bool IsConnected()
            {
                if (!m_initialized)
                {
                    return false;
                }
                else
                {
		            RIPEHelperState currentState = new RIPEHelperState();
		            RIPEHelperGetState(out currentState);                    
		            if (currentState.isBoxConnected == 1)
		            {
		                return true;
		            }
		            else
		                return false;
                }
            }

            /// <summary>
            /// Returns true only if the event current at this moment matches; an event that came
            /// and went between calls is not seen.
            /// </summary>
            override public bool IsEventReceived(RIPEEventType ripeEvent)
            {
                if (!m_initialized)
                    return false;
                int ripePingState = RIPEHelperReturnCurrentEvent();
                if (ripePingState == (int)ripeEvent)
                    return true;
                else
                    return false;
            }
            
            

            /// <summary>
            /// Forwards a string event code to ripeInterface for handling.
            /// </summary>
            override public void UnityRipeCallback(string eventNumStr)
            {             
                ripeInterface.RipeUnityEventHandler(eventNumStr);
            }

        }
        
        /// <summary>
        /// Shared retry frame for device commands. Once a command is started, Update adds the frame
        /// delta to _waitTime and calls Start again every WaitTime (5) seconds until IsComplete is
        /// set.
        /// </summary>
        private class BaseCommand : IUpdatable
		{
			protected const int RepeatCount = 5;
			protected const float WaitTime = 5;
			protected RipeUnityInterface _ripeInterface;
			protected Action<RIPEErrType> _completeAction;
			protected Action<RIPEErrType> _failAction;
			protected int _repeated;
			protected float _waitTime;
			protected bool _started;
			protected bool _isComplete;
			protected RIPEErrType _result;

			public bool IsComplete
			{
				get { return _isComplete; }
				protected set { _isComplete = value; }
			}


            public BaseCommand(RipeUnityInterface ripeUnityInterface, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction)
			{
				_ripeInterface = ripeUnityInterface;
				_completeAction = completeAction;
				_failAction = failAction;
			}

			public virtual void Start()
			{
				
			}

			public virtual void Update()
			{
				if (_started && !IsComplete)
				{
				    if (_started)
				    {
                        _waitTime += Instance._deltaTime;
    					if (_waitTime >= WaitTime)
    					{
    						_waitTime = 0;
    						Start();
    					}
				    }

				}
						
			}

			public virtual void EventCallback(RIPEEventType evtType)
			{
			}
		}

		/// <summary>
		/// Writes MMS bytes through ripeInterface, retrying a failed write after 2 s for up to
		/// RepeatCount attempts.
		/// </summary>
		private class SetMMSCommand : BaseCommand
		{
			/// <summary>
			/// UTF-8 bytes of the MMS text, built by Device.SetMMSData.
			/// </summary>
			private byte[] _data;
			
			public SetMMSCommand(RipeUnityInterface ripeUnityInterface, Action<RIPEErrType> completeAction, Action<RIPEErrType> failAction, byte[] data) 
				: base(ripeUnityInterface, completeAction, failAction)
			{
				_data = data;
			}
			
			/// <summary>
			/// Each call is one attempt. Example: if attempts 1 to 4 fail, each schedules another;
			/// the 5th failure calls the fail action and marks the command complete. On success,
			/// IsComplete is set before the complete action runs.
			/// </summary>
			public override void Start()
			{
				_repeated ++;
				Instance.Service.Logger.Log(string.Format("({0}) Trying to write MMS.", _repeated));
				_result = _ripeInterface.RIPEHelperSetMMSData(_data);
				if (_result != RIPEErrType.RE_SUCCESSFUL)
				{
					if( _repeated >= RepeatCount)
					{
						if (_failAction != null) _failAction(_result);
						IsComplete = true;
					}
					else
					{
						Instance.Service.Logger.Log("Write MMS failed. Next try after 2 seconds.");
						StartDelayedJob(2, Start);
					}
				}
				else
				{
					IsComplete = true;
					if (_completeAction != null) _completeAction(_result);
				}
			}

			public override void EventCallback(RIPEEventType evtType)
			{
   			}
		}

        private partial class GetMMSCommand : BaseCommand
		{
			private Action _onDataReadyEvent;
			private bool _done;				
		}
    }
}
