/*
 * Drives a platform BLE client through scanning, connecting, service discovery and characteristic
 * discovery, with a Stateless state machine guarding each step. Scan, connect, load and disconnect
 * calls take _mainSyncLock, check CanFire and fire a trigger. The entry and exit actions then
 * attach to the client's events and call into the client. The client's callbacks fire the next
 * trigger, so a session runs Connect → Connecting → Connected → Idle, then LoadEndpoint →
 * DiscoveringServices → DiscoveringCharacteristics → DiscoveredCharacteristics. Reading and
 * writing need DiscoveredCharacteristics. Client errors are mapped to BluetoothErrorCodes on entry
 * to Error, and every transition is reported through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using LibBlueJay.API;
using LibStateless;

namespace LibBlueJay.BLE
{
    /// <summary>
    /// Communication works as such
    /// 1. Receive advertisment from the Registry. If it contains the product, then
    /// 2. Connect to the device.
    /// 3. Start Sending and Receiving commands
    /// </summary>
    public class BLEDevice : IBLEDevice, IBluetoothImplementation
    {
        /// <summary>
        /// Resolved once in InitBLE and never replaced. Every entry and exit action calls into it.
        /// </summary>
        private IBLEClient _bleClient;
        /// <summary>
        /// Starts in Disconnected. All transitions are defined in ConfigureStateMachine.
        /// </summary>
        private Stateless.StateMachine<BLEStates, BLETriggers> _stateMachine;

        /// <summary>
        /// Used by StartScan when the caller passes a null serviceId.
        /// </summary>
        private const string DefaultServiceId = "2d496983-6749-48b6-97bc-082c1948eb1c";

        /// <summary>
        /// Looked up in OnEntryError with the last client code. Several client codes map to
        /// Success, so ErrorOccurred can report Success even though the machine entered Error.
        /// </summary>
        IDictionary<BLEErrorCodes, BluetoothErrorCodes> _errCodesMap = new Dictionary<BLEErrorCodes, BluetoothErrorCodes>
        {
            [BLEErrorCodes.None] = BluetoothErrorCodes.Success,
            [BLEErrorCodes.UnknownError] = BluetoothErrorCodes.UnknownError,
            [BLEErrorCodes.InvalidDevice] = BluetoothErrorCodes.Success,    //means that serviceId doesn't exist in advertiser
            [BLEErrorCodes.FailedToStopDiscoveryOfDevices] = BluetoothErrorCodes.Success,    //not that big of error.
            [BLEErrorCodes.FailedToDiscoverService] = BluetoothErrorCodes.FailedToConnect,
            [BLEErrorCodes.FailedToDiscoverDevice] = BluetoothErrorCodes.FailedToConnect,
            [BLEErrorCodes.FailedToDiscoverCharacteristics] = BluetoothErrorCodes.FailedToConnect,
            [BLEErrorCodes.FailedToWriteToCharacteristics] = BluetoothErrorCodes.FailedToWrite,
            [BLEErrorCodes.FailedToCreateClient] = BluetoothErrorCodes.FailedToConnect,
            [BLEErrorCodes.FailedToConnectToService] = BluetoothErrorCodes.FailedToConnect,
            [BLEErrorCodes.FailedToConnectToDevice] = BluetoothErrorCodes.FailedToConnect,
            [BLEErrorCodes.BluetoothOff] = BluetoothErrorCodes.FailedToConnect
        };

        /// <summary>
        /// Set under the lock by StartScan and copied to the client in OnEntryScanning, so it
        /// affects only the next scan started.
        /// </summary>
        private DeviceTypes _deviceType = DeviceTypes.Any;

        /// <summary>
        /// Serializes trigger firing between public calls and client callbacks. C# lock is
        /// reentrant, so an entry action that fires a nested trigger on the same thread, such as
        /// OnEntryConnected firing ToIdle, does not deadlock.
        /// </summary>
        private object _mainSyncLock = new object();

        /// <summary>
        /// InitBLE throws if no IBLEClient is registered or it is not initialized, so no instance
        /// exists without a usable client.
        /// </summary>
        public BLEDevice()
        {
            InitBLE();
            ConfigureStateMachine();
        }

        /// <summary>
        /// Holds the code from the client's last ErrorOccured callback and is not reset afterwards.
        /// A later entry into Error from ConnectionClosed therefore reports this same stale code,
        /// or Success if the client never reported one.
        /// </summary>
        public BLEErrorCodes ErrorCode { get; private set; }

        /// <summary>
        /// Exact current state, not its superstates. In Idle, State is Idle while
        /// IsInState(Connected) is true.
        /// </summary>
        public BLEStates State
        {
            get { return _stateMachine.State; }
        }

        public bool IsBluetoothEnabled
        {
            get { return _bleClient.IsBluetoothEnabled; }
        }

        public event StateChangeHandler StateChanged;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EquipmentDiscoveredHandler EquipmentDiscovered;
        public event ErrorOccurredHandler ErrorOccurred;
        public event EventHandler<string> ServiceDiscovered;
        public event EventHandler CharacteristicsDiscovered;
        public event CharacteristicsReadCompletedHandler FastCharateristicsReadCompleted;
        public event EventHandler ReliableCharacteristicsWritten;
        public event CharacteristicsReadCompletedHandler ReliableCharateristicsReadCompleted;

        /// <summary>
        /// Stores the device filter, then picks a trigger from the exact state. Disconnected or
        /// Error starts a plain scan, DiscoveredCharacteristics starts a scan that keeps the
        /// connection, and any other state throws.
        /// </summary>
        public void StartScan(DeviceTypes deviceType, string serviceId)
        {
            lock (_mainSyncLock)
            {
                _deviceType = deviceType;

                BLETriggers trigger;
                if(State == BLEStates.Disconnected || State == BLEStates.Error)
                {
                    trigger = BLETriggers.StartScan;

                }else if(State == BLEStates.DiscoveredCharacteristics)
                {
                    trigger = BLETriggers.StartConnectedScan;
                }else
                {
                    Trace.TraceInformation($"BLEDevice::StartScan State Not Valid {_stateMachine.State}");
                    throw new InvalidOperationException();
                }


                // Stateless matches the parameterized trigger on its underlying trigger value, so
                // the serviceId passed to Fire reaches the Scanning or ConnectedScanning entry
                // action.
                var triggerWithParam = new Stateless.StateMachine<BLEStates, BLETriggers>.TriggerWithParameters<string>(trigger);

                if (!_stateMachine.CanFire(triggerWithParam.Trigger))
                    throw new InvalidOperationException();

                // A null serviceId falls back to DefaultServiceId before it reaches
                // _bleClient.StartScanning.
                _stateMachine.Fire(triggerWithParam, serviceId ?? DefaultServiceId);
            }
        }

        public void StartScan(string serviceId)
        {
            StartScan(DeviceTypes.Any, serviceId);
        }

        /// <summary>
        /// Returns false when no scan is running. StopScan returns to Disconnected and
        /// StopConnectedScan to DiscoveredCharacteristics; in both cases OnExitScanning detaches
        /// the handler and stops the client.
        /// </summary>
        public bool StopScan()
        {
            lock(_mainSyncLock)
            {
                BLETriggers trigger;
                if (_stateMachine.State == BLEStates.Scanning)
                {
                    trigger = BLETriggers.StopScan;
                }else if(_stateMachine.State == BLEStates.ConnectedScanning)
                {
                    trigger = BLETriggers.StopConnectedScan;
                }else
                {
                    return false;
                }

                if (_stateMachine.CanFire(trigger))
                {
                    _stateMachine.Fire(trigger);
                    return true;
                }
                    
            }            

            return false;
        }

        /// <summary>
        /// Connect is permitted in Disconnected and Error, and also in Scanning and Connecting,
        /// which inherit it from Disconnected. The returned task is already complete once the
        /// trigger has been fired. The outcome arrives later through Connected (via Idle),
        /// Disconnected or ErrorOccurred.
        /// </summary>
        public Task<bool> Connect(string addr, CancellationToken cancellationToken)
        {
            lock (_mainSyncLock)
            {
                var triggerWithParam = new Stateless.StateMachine<BLEStates, BLETriggers>.TriggerWithParameters<string, CancellationToken>(BLETriggers.Connect);

                if (!_stateMachine.CanFire(triggerWithParam.Trigger))
                    throw new InvalidOperationException();

                // Exceptions thrown by entry or exit actions during Fire are traced and not
                // rethrown, so the caller still gets true.
                try
                {
                    _stateMachine.Fire(triggerWithParam, addr, cancellationToken);

                }catch(Exception ex)
                {
                    Trace.TraceInformation("BLEDevice::Connect " + GetCurrentTimeString() + " Ex " + ex.Message);
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// LoadEndpoint is permitted from Idle and DiscoveredCharacteristics. Entering
        /// DiscoveringServices asks the client for the service, and its callback chains straight
        /// into characteristic discovery. The caller sees ServiceDiscovered and then
        /// CharacteristicsDiscovered.
        /// </summary>
        public void LoadEndpoint(string serviceId)
        {
            lock (_mainSyncLock)
            {
                var triggerWithParam = new Stateless.StateMachine<BLEStates, BLETriggers>.TriggerWithParameters<string>(BLETriggers.DiscoverServices);

                if (!_stateMachine.CanFire(triggerWithParam.Trigger))
                    throw new InvalidOperationException();

                _stateMachine.Fire(triggerWithParam, serviceId);
            }
        }

        /// <summary>
        /// Completes immediately only when already exactly Disconnected. Otherwise it starts a
        /// disconnect whose end is signalled later.
        /// </summary>
        public bool Disconnect()
        {
            lock(_mainSyncLock)
            {
                // Raising Disconnected here lets callers that wait for that event finish even when
                // nothing was connected.
                if(State == BLEStates.Disconnected)
                {
                    //Makes no sense to error here.
                    Disconnected?.Invoke(this, EventArgs.Empty);
                    return true;
                }

                try
                {
                    // Disconnect is permitted only in Idle, DiscoveringServices,
                    // DiscoveringCharacteristics and DiscoveredCharacteristics. True means
                    // Disconnecting was entered, not that the link is closed. Disconnected is
                    // raised once ConnectionClosed fires DisconnectCompleted.
                    if (_stateMachine.CanFire(BLETriggers.Disconnect))
                    {
                        _stateMachine.Fire(BLETriggers.Disconnect);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    
                    Trace.TraceInformation("BLEDevice::Disconnect " + GetCurrentTimeString() + " Exception: " + ex.Message);
                }
            }

            // Reached from states without a Disconnect transition, such as Connecting, Scanning or
            // Error, or when Fire threw.
            return false;
        }

        /// <summary>
        /// Turns on client notifications without changing state. Values come back through
        /// _bleClient_CharacteristicsUpdated as Fast or Reliable read events.
        /// </summary>
        public void StartReadingCharacteristics(ReadWriteQualityTypes qualityType)
        {
            if(State != BLEStates.DiscoveredCharacteristics)
            {
                throw new InvalidOperationException();
            }

            // Fast and Reliable use separate notify characteristics, which
            // _bleClient_CharacteristicsUpdated tells apart by the Fast id.
            string charGuid = qualityType == ReadWriteQualityTypes.Fast ? BLEConstants.FastReadChar : BLEConstants.ReliableReadChar;

            _bleClient.EnableNotification(charGuid);
        }

        /// <summary>
        /// Turns off the same characteristic that StartReadingCharacteristics enabled for this
        /// quality.
        /// </summary>
        public void StopReadingCharacteristics(ReadWriteQualityTypes qualityType)
        {
            if (State != BLEStates.DiscoveredCharacteristics)
            {
                throw new InvalidOperationException();
            }

            string charGuid = qualityType == ReadWriteQualityTypes.Fast ? BLEConstants.FastReadChar : BLEConstants.ReliableReadChar;

            _bleClient.DisableNotification(charGuid);
        }

        /// <summary>
        /// The state is checked once before awaiting, so the write may still run if the state
        /// changes meanwhile. Reliable writes pass true to the client, and the client's
        /// CharacteristicsWritten surfaces as ReliableCharacteristicsWritten.
        /// </summary>
        public async Task StartWritingCharacteristicsAsync(ReadWriteQualityTypes qualityType, byte[] data)
        {
            if (State != BLEStates.DiscoveredCharacteristics)
            {
                throw new InvalidOperationException();
            }

            string charGuid = qualityType == ReadWriteQualityTypes.Fast ? BLEConstants.FastWriteChar : BLEConstants.ReliableWriteChar;
            Trace.WriteLine($"BLEDevice::StartWritingCharacteristicsAsync calling BLEClient");
            await _bleClient.StartWritingCharacteristics(charGuid, data, qualityType == ReadWriteQualityTypes.Reliable);
        }

        public IDictionary<string, string> GetCharacteristicsNameValue(string serviceGuid)
        {
            // ArgumentNullException is thrown for an empty string as well as for null.
            if (string.IsNullOrEmpty(serviceGuid))
                throw new ArgumentNullException("serviceGuid");

            if (_stateMachine.State != BLEStates.DiscoveredCharacteristics)
            {
                throw new InvalidOperationException("The device must be in the characteristics discovered state.");
            }

            return _bleClient.GetCharacteristicsNameValue(serviceGuid);
        }

        /// <summary>
        /// Unlike State, this follows the hierarchy. IsInState(Connected) is true in Idle or
        /// Reading, and IsInState(Disconnected) is true while Scanning or Connecting.
        /// </summary>
        public bool IsInState(BLEStates state)
        {
            return _stateMachine.IsInState(state);
        }

        #region State Machine Calls

        /// <summary>
        /// Only asks the client to close. The state leaves Disconnecting when ConnectionClosed
        /// fires DisconnectCompleted.
        /// </summary>
        private void OnEntryDisconnecting()
        {
            _bleClient.Disconnect();
        }

        private void OnExitDisconnecting()
        {
        }

        /// <summary>
        /// Shared by Scanning and ConnectedScanning. The discovery handler is attached before
        /// scanning starts, so the first advertisement is not missed.
        /// </summary>
        private void OnEntryScanning(string serviceId)
        {
            _bleClient.DeviceType = _deviceType;

            _bleClient.EquipmentDiscovered += _bleClient_EquipmentDiscovered;
            
            _bleClient.StartScanning(serviceId);
        }
        
        private void OnExitScanning()
        {
            _bleClient.EquipmentDiscovered -= _bleClient_EquipmentDiscovered;
            // Passes false only when State reads ConnectedScanning during the exit, which
            // separates a scan run alongside a connection from a plain scan.
            _bleClient.StopScanning(State != BLEStates.ConnectedScanning);
        }

        /// <summary>
        /// Attaches the connect callbacks before StartConnecting, so a quick completion is still
        /// seen.
        /// </summary>
        private void OnEntryConnecting(string address, CancellationToken cancellationToken, Stateless.StateMachine<BLEStates, BLETriggers>.Transition transition)
        {
            // A Connect fired while already Connecting is accepted through the Disconnected
            // superstate and arrives as a re-entry. Skipping it keeps the client from being
            // started a second time.
            if (!transition.IsReentry)
            {
                _bleClient.ConnectionEstablished += _bleClient_ConnectionEstablished;
                _bleClient.ConnectionClosed += _bleClient_ConnectionClosed;
                _bleClient.StartConnecting(address, cancellationToken);
            }
        }

        /// <summary>
        /// Detaches both connect callbacks whatever the destination. OnEntryConnected attaches
        /// ConnectionClosed again for the session.
        /// </summary>
        private void OnExitConnecting(Stateless.StateMachine<BLEStates, BLETriggers>.Transition transition)
        {
            _bleClient.ConnectionEstablished -= _bleClient_ConnectionEstablished;
            _bleClient.ConnectionClosed -= _bleClient_ConnectionClosed;

            // Covers a link that drops during connecting (DeviceDisconnected). Error as a
            // destination is reported through ErrorOccurred instead.
            if (transition.Destination == BLEStates.Disconnected)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// ConnectionClosed is subscribed again here because OnExitConnecting removed it. It stays
        /// subscribed for the whole connected session. A session that ended in Error left these
        /// handlers attached, so each is removed before it is added again.
        /// </summary>
        private void OnEntryConnected()
        {
            // Detaching first keeps each handler attached only once when a previous session never
            // reached OnEntryDisconnected.
            RemoveSessionHandlers();

            _bleClient.ConnectionClosed += _bleClient_ConnectionClosed;
            _bleClient.CharacteristicsUpdated += _bleClient_CharacteristicsUpdated;
            _bleClient.CharacteristicsWritten += _bleClient_CharacteristicsWritten;

            //immediately fire idle since we're connected.
            lock (_mainSyncLock)
            {
                // Fired from inside the Connected entry action, so the machine never rests in
                // plain Connected. Entering Idle then raises Connected.
                if (_stateMachine.CanFire(BLETriggers.ToIdle))
                    _stateMachine.Fire(BLETriggers.ToIdle);
            }
        }

        /// <summary>
        /// Removes the client handlers that OnEntryConnected attaches for a connected session.
        /// </summary>
        private void RemoveSessionHandlers()
        {
            _bleClient.ConnectionClosed -= _bleClient_ConnectionClosed;
            _bleClient.CharacteristicsUpdated -= _bleClient_CharacteristicsUpdated;
            _bleClient.CharacteristicsWritten -= _bleClient_CharacteristicsWritten;
        }

        /// <summary>
        /// Runs on a thread-pool task, so subscribers run outside _mainSyncLock and can call
        /// LoadEndpoint without nesting inside this transition. Connected is raised on every entry
        /// to Idle, including returns through StopDiscovery, ReadCompleted, WriteCompleted,
        /// NotificationReceived and StopNotification.
        /// </summary>
        private void OnEntryIdle()
        {
            Task.Run(() =>
            {
                Connected?.Invoke(this, new EventArgs());
            });
        }

        /// <summary>
        /// The handler is attached before DiscoverService is called, and OnExitDiscoveringServices
        /// removes it, so only one discovery result is acted on.
        /// </summary>
        private void OnEntryDiscoveringServices(string serviceGuid)
        {
            _bleClient.DiscoveredService += _bleClient_DiscoveredService;

            _bleClient.DiscoverService(serviceGuid);
        }

        private void OnExitDiscoveringServices()
        {
            _bleClient.DiscoveredService -= _bleClient_DiscoveredService;
        }

        /// <summary>
        /// The same service string chosen in _bleClient_DiscoveredService is passed here, with null
        /// as the second argument.
        /// </summary>
        private void OnEntryDiscoveringCharacteristics(string serviceGuid)
        {
            _bleClient.DiscoveredCharacteristics += _bleClient_DiscoveredCharacteristics;

            _bleClient.DiscoverCharacteristics(serviceGuid, null);
        }

        private void OnExitDiscoveringCharacteristics()
        {
            _bleClient.DiscoveredCharacteristics -= _bleClient_DiscoveredCharacteristics;
        }

        /// <summary>
        /// Bound only to the CharacteristicsDiscovered trigger, so returning here through
        /// StopConnectedScan does not raise CharacteristicsDiscovered again.
        /// </summary>
        private void OnEntryDiscoveredCharacteristics()
        {
            CharacteristicsDiscovered?.Invoke(this, new EventArgs());
        }

        private void OnEntryReading(string charType)
        {
        }

        private void OnEntryError()
        {
            // Translates the stored client code through _errCodesMap. For example,
            // FailedToConnectToDevice is reported as FailedToConnect.
            ErrorOccurred?.Invoke(this, _errCodesMap[ErrorCode]);
        }

        private void OnEntryDisconnected(Stateless.StateMachine<BLEStates, BLETriggers>.Transition transition)
        {
            // The connected session's handlers are removed from every source, Error too. When
            // coming from Error, the app has already been notified through ErrorOccurred, so
            // Disconnected is not raised again.
            RemoveSessionHandlers();
            if(transition.Source != BLEStates.Error) //error is sent over error notification.
            {
                Disconnected?.Invoke(this, new EventArgs());
            }
        }
        #endregion

        #region Bluetooth Device Events
        /// <summary>
        /// The CanFire check ignores a completion that arrives after Connecting was left, for
        /// example after an error.
        /// </summary>
        private void _bleClient_ConnectionEstablished(object sender, EventArgs e)
        {
            lock (_mainSyncLock)
            {
                if (_stateMachine.CanFire(BLETriggers.ConnectionCompleted))
                    _stateMachine.Fire(BLETriggers.ConnectionCompleted);
            }
        }
        /// <summary>
        /// ServiceDiscovered is raised before the state changes, so its subscribers still see
        /// DiscoveringServices. The service string then becomes the parameter of
        /// DiscoveringCharacteristics.
        /// </summary>
        private void _bleClient_DiscoveredService(object sender, string e)
        {
            ServiceDiscovered?.Invoke(this, e);

            var triggerWithParams = new Stateless.StateMachine<BLEStates, BLETriggers>.TriggerWithParameters<string>(BLETriggers.DiscoverCharacteristics);

            //immediately fire the DiscoverCharacteristics trigger.
            lock (_mainSyncLock)
            {
                if (_stateMachine.CanFire(BLETriggers.DiscoverCharacteristics))
                    _stateMachine.Fire(triggerWithParams, e);
            }
        }
        /// <summary>
        /// The Guid argument is not used. Only the completion matters.
        /// </summary>
        private void _bleClient_DiscoveredCharacteristics(object sender, Guid e)
        {
            lock (_mainSyncLock)
            {
                if (_stateMachine.CanFire(BLETriggers.CharacteristicsDiscovered))
                    _stateMachine.Fire(BLETriggers.CharacteristicsDiscovered);
            }
        }
        /// <summary>
        /// Runs on whatever thread the client raises it on, without the lock, and does not touch
        /// the state machine.
        /// </summary>
        private void _bleClient_CharacteristicsUpdated(Guid characteristic, byte[] value)
        {
            var eventArgs = new BLECharateristicsReadEventArgs()
            {
                Name = characteristic,
                Value = value
            };

            // Guid.ToString yields the lowercase hyphenated form. FastReadChar must be written the
            // same way to match, and every other characteristic counts as Reliable.
            if (BLEConstants.FastReadChar == characteristic.ToString())
            {
                FastCharateristicsReadCompleted?.Invoke(this, eventArgs);
            }
            else
            {
                ReliableCharateristicsReadCompleted?.Invoke(this, eventArgs);
            }
        }

        private void _bleClient_CharacteristicsWritten(object sender, EventArgs e)
        {
            ReliableCharacteristicsWritten?.Invoke(this, e);
        }

        /// <summary>
        /// Raised on a thread-pool task, so subscribers can call StopScan or Connect without
        /// re-entering the scan transition that is running.
        /// </summary>
        private void _bleClient_EquipmentDiscovered(object sender, DeviceFoundEventArgs args)
        {
            Task.Run(() =>
            {
                EquipmentDiscovered?.Invoke(this, args);
            });
        }
        /// <summary>
        /// Handles every way a link ends. From Disconnecting it fires DisconnectCompleted. From
        /// Connecting, or from Connected and its substates, it fires DeviceDisconnected. Otherwise
        /// it falls back to ErrorOccured, and if that is not permitted either, it only traces.
        /// </summary>
        private void _bleClient_ConnectionClosed(object sender, EventArgs e)
        {
            lock (_mainSyncLock)
            {
                // Detached first so one close is handled once. Connecting and Connected attach it
                // again for the next session.
                _bleClient.ConnectionClosed -= _bleClient_ConnectionClosed;
                if (_stateMachine.CanFire(BLETriggers.DisconnectCompleted))
                    _stateMachine.Fire(BLETriggers.DisconnectCompleted);
                else
                if (_stateMachine.CanFire(BLETriggers.DeviceDisconnected))
                    _stateMachine.Fire(BLETriggers.DeviceDisconnected);
                else
                if (_stateMachine.CanFire(BLETriggers.ErrorOccured))
                {
                    Trace.TraceInformation($"BLEDevice::_bleClient_ConnectionClosed Error Couldn't Fire State {_stateMachine.State}. Firing ErrorOccured instead");
                    _stateMachine.Fire(BLETriggers.ErrorOccured);
                }
                else
                {
                    Trace.TraceInformation($"BLEDevice::_bleClient_ConnectionClosed Error Couldn't Fire State {_stateMachine.State}. Silent exit.");
                }
            }
        }
        /// <summary>
        /// The code is stored even when it is None, but only a non-None code drives the machine to
        /// Error. A code reported while in Error moves to Disconnected.
        /// </summary>
        private void _bleClient_ErrorOccured(object sender, BLEErrorCodes e)
        {
            lock (_mainSyncLock)
            {
                ErrorCode = e;
                if (ErrorCode != BLEErrorCodes.None && _stateMachine.CanFire(BLETriggers.ErrorOccured))
                    _stateMachine.Fire(BLETriggers.ErrorOccured);
            }
        }
        /// <summary>
        /// Resolved with the default DependencyService target, which is the global instance.
        /// ErrorOccured stays attached for this object's lifetime.
        /// </summary>
        private void InitBLE()
        {
            _bleClient = Xamarin.Forms.DependencyService.Get<IBLEClient>();
            if (_bleClient == null)
                throw new NotSupportedException("IBLEClient not found.");
            if (!_bleClient.IsInitialized)
                throw new InvalidOperationException("IBLEClient has not yet been initialized. Please call the appropriate platform specific instance of LibBlueJay.Init()");
            _bleClient.ErrorOccured += _bleClient_ErrorOccured;
        }

        #endregion
        /// <summary>
        /// The hierarchy matters here: substates inherit their superstate's permitted transitions.
        /// Every Connected substate accepts DeviceDisconnected, and Scanning and Connecting accept
        /// Connect and StartScan.
        /// </summary>
        private void ConfigureStateMachine()
        {
            _stateMachine = new Stateless.StateMachine<BLEStates, BLETriggers>(BLEStates.Disconnected);

            // Entry runs the session cleanup and, unless coming from Error, raises Disconnected.
            _stateMachine.Configure(BLEStates.Disconnected)
                .OnEntry(t => OnEntryDisconnected(t))
                .Permit(BLETriggers.Connect, BLEStates.Connecting)
                .Permit(BLETriggers.StartScan, BLEStates.Scanning);

            _stateMachine.Configure(BLEStates.Scanning)
                .SubstateOf(BLEStates.Disconnected)
                .OnEntryFrom(_stateMachine.SetTriggerParameters<string>(BLETriggers.StartScan), serviceId => OnEntryScanning(serviceId))
                .OnExit(() => OnExitScanning())
                .Permit(BLETriggers.StopScan, BLEStates.Disconnected)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            // The entry action receives the address and token that Connect passed to Fire, plus
            // the transition used for the re-entry check.
            _stateMachine.Configure(BLEStates.Connecting)
                .SubstateOf(BLEStates.Disconnected)
                .OnEntryFrom(_stateMachine.SetTriggerParameters<string, CancellationToken>(BLETriggers.Connect),
                    (address, cancellationToken, transition) => OnEntryConnecting(address, cancellationToken, transition))
                .OnExit((t) => { OnExitConnecting(t); })
                .Permit(BLETriggers.ConnectionCompleted, BLEStates.Connected)
                .Permit(BLETriggers.DeviceDisconnected, BLEStates.Disconnected)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            // Connected has no ErrorOccured transition of its own. Errors here are handled only by
            // the substates that declare one.
            _stateMachine.Configure(BLEStates.Connected)
                .OnEntry(() => OnEntryConnected())
                .Permit(BLETriggers.ToIdle, BLEStates.Idle)
                .Permit(BLETriggers.DeviceDisconnected, BLEStates.Disconnected);

            _stateMachine.Configure(BLEStates.Idle)
                .SubstateOf(BLEStates.Connected)
                .OnEntry(() => OnEntryIdle())
                .Permit(BLETriggers.DiscoverServices, BLEStates.DiscoveringServices)
                .Permit(BLETriggers.Disconnect, BLEStates.Disconnecting)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            _stateMachine.Configure(BLEStates.ConnectedScanning)
                .SubstateOf(BLEStates.Connected)
                .OnEntryFrom(_stateMachine.SetTriggerParameters<string>(BLETriggers.StartConnectedScan), serviceId => OnEntryScanning(serviceId))
                .OnExit(() => OnExitScanning())
                .Permit(BLETriggers.StopConnectedScan, BLEStates.DiscoveredCharacteristics)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            _stateMachine.Configure(BLEStates.DiscoveringServices)
                .SubstateOf(BLEStates.Connected)
                .OnEntryFrom(_stateMachine.SetTriggerParameters<string>(BLETriggers.DiscoverServices), serviceId => OnEntryDiscoveringServices(serviceId))
                .OnExit(() => OnExitDiscoveringServices())
                .Permit(BLETriggers.StopDiscovery, BLEStates.Idle)
                .Permit(BLETriggers.DiscoverCharacteristics, BLEStates.DiscoveringCharacteristics)
                .Permit(BLETriggers.Disconnect, BLEStates.Disconnecting)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            _stateMachine.Configure(BLEStates.DiscoveringCharacteristics)
                .SubstateOf(BLEStates.Connected)
                .OnEntryFrom(_stateMachine.SetTriggerParameters<string>(BLETriggers.DiscoverCharacteristics), serviceGuid => OnEntryDiscoveringCharacteristics(serviceGuid))
                .OnExit(() => OnExitDiscoveringCharacteristics())
                .Permit(BLETriggers.CharacteristicsDiscovered, BLEStates.DiscoveredCharacteristics)                
                .Permit(BLETriggers.Disconnect, BLEStates.Disconnecting)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            // Also the state that ConnectedScanning returns to through StopConnectedScan.
            _stateMachine.Configure(BLEStates.DiscoveredCharacteristics)
                .SubstateOf(BLEStates.Connected)
                .OnEntryFrom(BLETriggers.CharacteristicsDiscovered, ()=>OnEntryDiscoveredCharacteristics())
                .Permit(BLETriggers.BeginRead, BLEStates.Reading)
                .Permit(BLETriggers.BeginWrite, BLEStates.Writing)
                .Permit(BLETriggers.StartNotification, BLEStates.NotificationStarted)
                .Permit(BLETriggers.DiscoverServices, BLEStates.DiscoveringServices)
                .Permit(BLETriggers.Disconnect, BLEStates.Disconnecting)
                .Permit(BLETriggers.StartConnectedScan, BLEStates.ConnectedScanning)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            _stateMachine.Configure(BLEStates.Reading)
                .SubstateOf(BLEStates.Connected)
                .OnEntryFrom(_stateMachine.SetTriggerParameters<string>(BLETriggers.BeginRead), charType => OnEntryReading(charType))
                .Permit(BLETriggers.ReadCompleted, BLEStates.Idle)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            _stateMachine.Configure(BLEStates.Writing)
                .SubstateOf(BLEStates.Connected)
                .Permit(BLETriggers.WriteCompleted, BLEStates.Idle)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            _stateMachine.Configure(BLEStates.NotificationStarted)
                .SubstateOf(BLEStates.Connected)
                .Permit(BLETriggers.NotificationReceived, BLEStates.Idle)
                .Permit(BLETriggers.StopNotification, BLEStates.Idle)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Error);

            // DeviceDisconnected is inherited from Connected, but ConnectionClosed tries
            // DisconnectCompleted first, so a requested disconnect ends through this transition.
            _stateMachine.Configure(BLEStates.Disconnecting)
                .SubstateOf(BLEStates.Connected)
                .OnEntry(t => OnEntryDisconnecting())
                .OnExit( () => OnExitDisconnecting())
                .Permit(BLETriggers.DisconnectCompleted, BLEStates.Disconnected);

            // A second error while in Error moves to Disconnected. OnEntryDisconnected then removes
            // the handlers but skips the event, because the source is Error.
            _stateMachine.Configure(BLEStates.Error)
                .OnEntry(() => OnEntryError())
                .Permit(BLETriggers.Connect, BLEStates.Connecting)
                .Permit(BLETriggers.StartScan, BLEStates.Scanning)
                .Permit(BLETriggers.ErrorOccured, BLEStates.Disconnected);

            // Runs after every transition. Reaching Disconnected drops any triggers still queued,
            // so an old session does not act on the next one. StateChanged reports the exact
            // destination.
            _stateMachine.OnTransitioned(
                t =>
                {
                    if (t.Destination == BLEStates.Disconnected)
                    {
                        _stateMachine.ClearQueue();
                    }

                    StateChanged?.Invoke(this, new StateEventArgs(t.Destination));
                });
        }

        /// <summary>
        /// Used in trace lines. For example, thread 7 at 9:05:03.042 gives "ThreadId 7 Time
        /// 09:05:03:042".
        /// </summary>
        internal static string GetCurrentTimeString()
        {
            var now = DateTime.Now;

            return $"ThreadId {Thread.CurrentThread.ManagedThreadId} Time {now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}:{now.Millisecond:D3}";
        }
    }

    public class BLEErrorOccuredEventArgs : EventArgs
    {
        public BLEErrorCodes ErrorCode { get; }

        public BLEErrorOccuredEventArgs(BLEErrorCodes errCode)
        {
            ErrorCode = errCode;
        }
    }

    public class StateEventArgs : EventArgs
    {
        public BLEStates State { get; }
        public StateEventArgs(BLEStates state)
        {
            State = state;
        }
    }
}
