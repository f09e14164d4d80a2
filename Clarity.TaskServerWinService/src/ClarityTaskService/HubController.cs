/*
 * Keeps a SignalR connection from this task server to the host's messaging hub and turns hub
 * messages into calls on the event handler. Start builds the connection and registers the message
 * handlers on its proxy, then starts it and subscribes to connection events. Once connected, it
 * sends InitialHello with an id made of the machine name and process id. When the connection
 * closes, or Check finds it disconnected, it is torn down and rebuilt unless Kill was called.
 * Pause makes incoming commands be ignored until Resume.
 */
using log4net;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ClarityTaskService
{
    internal class HubController
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created on the first connected state of each connection with Initialized true; Connected
        /// turns true when the host's InitialHello reply arrives. It is reset to null on rebuild so
        /// the next connection says hello again.
        /// </summary>
        internal class InitializationState
        {
            public InitializationState()
            {
                Connected  = false;
                Initialized = false;
            }
            public bool Connected { get; set; }
            public bool Initialized { get; set; }
        }
        const String MessagingHubProxy = "TaskServerMessaging";
        string _serverURI;
        string _serverName;
        bool _traceSignalR;
        string _clarityProcessorName;
        string _uniqueTaskServerID;

        IHubProxy _hubProxy;
        HubConnection _hubConnection;
        IHubEventHandler _handleEvents;
        InitializationState _initializationState;
        bool _isPaused;
        bool _isKilled;

        /// <summary>
        /// True only after the host has answered the hello on the current connection; a rebuild
        /// makes it false again.
        /// </summary>
        public bool PingBackSuccess
        {
            get
            {
                return ( _initializationState != null && _initializationState.Connected && _initializationState.Initialized);
            }
        }
        /// <summary>
        /// With _hardRestart true, OnHubClosed discards and rebuilds the connection; with it false,
        /// it only restarts the existing connection. _Cleanup decides whether the old connection is
        /// stopped first.
        /// </summary>
        bool _Cleanup = true;
        bool _hardRestart = true;

        public HubController(String machineName, String serverName, String serverURI, String clarityProcessorName, IHubEventHandler handleEvents, bool traceSignalR = false)
        {
            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // For example, machine BUILD01 with process 4312 gives "BUILD01*4312". This id goes in
            // the connection query string and in every acknowledgement, which tells apart several
            // servers on one machine.
            _uniqueTaskServerID = machineName + "*" + currentProcess.Id.ToString();
            this._serverURI = serverURI;
            this._serverName = serverName;
            this._traceSignalR = traceSignalR;
            this._clarityProcessorName = clarityProcessorName;
            _handleEvents = handleEvents;
        }
        /// <summary>
        /// Only clears the pause flag; no connection is made until Start.
        /// </summary>
        internal void Init()
        {
            initHub();
        }

        internal void Start()
        {
            InitializeSignalR();
        }

        internal void Pause()
        {
            pauseHubConnection();
        }

        private void initHub()
        {
            _isPaused = false;
        }

        private void _hubConnection_Received(string obj)
        {
            _log.Debug("==> SR_MESSAGING_MESSAGING_EVENT_RECEIVED " + _hubConnection.ConnectionId + " MESSAGE RECEIVED from " + obj);
        }

        private void _hubConnection_StateChanged(StateChange obj)
        {
            // The state is compared as lowercase text. Because the state object is null only on a
            // fresh connection, the hello is sent once per connection. The invoke is discarded, so
            // a failed hello is not observed here.
            if (obj.NewState.ToString().ToLower()== "connected" && _initializationState == null   )
            {
                _initializationState = new InitializationState { Initialized = true };
                _log.Info("Sending Messenging Initial Hello to " + _serverName);
                _ = this._hubProxy.Invoke("InitialHello", _uniqueTaskServerID);
            }
        }

        private void _hubConnection_ConnectionSlow()
        {
            _log.Warn("==> SR_MESSAGING_MESSAGING_EVENT_CONNECTION_SLOW " + _hubConnection.ConnectionId + " ");
        }

        private void OnHubClosed()
        {
            _log.Debug("==> SR_MESSAGING_MESSAGING_EVENT_CLOSED " + _serverName + ":" + _hubConnection.ConnectionId + " Closed Hub connection" );
            // Events are unhooked before Stop so that stopping the old connection does not call
            // back into this method.
            if (_hardRestart)
            {
                FreeHubEvents();
                if (_hubConnection != null && _Cleanup)
                    _hubConnection.Stop();
                _hubConnection = null;
                _initializationState = null;
                // After Kill, a close ends messaging for good instead of reconnecting.
                if (!_isKilled)
                    InitializeSignalR();

            }
            else
            {
                // The soft path keeps the same connection, events and proxy, and only starts it
                // again.
                StartHubController();

            }
        }

        /// <summary>
        /// Marks the controller killed before stopping, so no later close or check rebuilds the
        /// connection. Stop runs on a background task, so Kill returns without waiting for the
        /// disconnect.
        /// </summary>
        internal void Kill()
        {
            try
            {
                _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection?.ConnectionId + " Kill Hub connection to server " + _hubConnection?.State.ToString());
                _isKilled = true;
                FreeHubEvents();
                if (_hubConnection != null)
                    Task.Run(() => { _hubConnection.Stop(); });

            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception closing hub connection: " + e.ToString());
            }
        }
        /// <summary>
        /// Stops synchronously and unhooks events, but leaves _isKilled false. A later Check
        /// therefore sees Disconnected and rebuilds the connection.
        /// </summary>
        internal void Close()
        {
            try
            {
                _log.Debug("==> SR_MESSAGING " + _serverName + ":" +  _hubConnection?.ConnectionId + " Close Hub connection to server " + _hubConnection?.State.ToString());
                if (_hubConnection != null)
                {
                    FreeHubEvents();
                    _hubConnection.Stop();
                }
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception closing hub connectin to server: " + _serverName + " Exception: " + e.ToString());
            }
        }
        private void _hubConnection_Error(Exception obj)
        {
            _log.Warn(String.Format("==> SR_MESSAGING_MESSAGING_EVENT_ERROR {0} : State = {1}, Error={2}", _hubConnection.ConnectionId, _hubConnection.State, obj.ToString()));
        }
        /// <summary>
        /// The missing-URI exception propagates to whoever called Start, Check or the close
        /// handler. Errors while building the connection are only logged; if the connection could
        /// not be created, starting it and hooking its events are both skipped.
        /// </summary>
        private void InitializeSignalR()
        {
            
            _isPaused = false;
            if (String.IsNullOrEmpty(_serverURI))
            {
                throw new ArgumentNullException("Server URI is null or empty.");
            }

            _log.Debug("==> SR_MESSAGING Initialize SignalR connection to " + _serverURI);
            try
            {
                // The task server id travels as a query string on every request of this
                // connection.
                _hubConnection = new HubConnection(_serverURI, "taskServer=" + _uniqueTaskServerID);

                if (_traceSignalR)
                {
                    _hubConnection.TraceLevel = TraceLevels.All;
                    _hubConnection.TraceWriter = new Clarity.SysUtils.TraceWriter("WindowsTaskService-SignalRHub", (m) => _log.Info(m));
                }
                
                // Handlers must be on the proxy before the connection starts, because the SignalR
                // client does not accept new hub proxies once started.
                _hubProxy = generateProxy();
            }
            catch (Exception e)
            {

                _log.Info("==> SR_MESSAGING Exception creating HubConnection to server: " + e.ToString());
            }

           
            // async void returns at its first await, so the event subscriptions below are added
            // while the connection is still starting. Start failures are logged inside the method,
            // not thrown here.
            StartHubController();
        
            CreateHubEvents(); //this needs to be after init so that if init exception events will not be registered

            _log.Debug("==> SR_MESSAGING listening to KillTask, SendDiagnostics, UpgradeProcessor, GlobalConfigurationChange ");
            _log.Debug("==> SR_MESSAGING Sending hello to " + _serverURI + " from " + _uniqueTaskServerID);
           
        }

        /// <summary>
        /// Does nothing when building the connection failed and left it null.
        /// </summary>
        async void StartHubController()
        {
            if (_hubConnection == null)
                return;

            try
            {
                _log.Debug("==> SR_MESSAGING Start Hub " + _uniqueTaskServerID);
                
                await _hubConnection.Start();
            }
            catch (Exception e)
            {
                _log.Info("==> SR_MESSAGING Exception starting HubConnection to server. " + e.ToString());
            }
        }

        /// <summary>
        /// Must mirror CreateHubEvents exactly; a handler left attached would keep firing on an
        /// abandoned connection.
        /// </summary>
        private void FreeHubEvents()
        {
            if (_hubConnection == null) return;
            _hubConnection.Closed -= OnHubClosed;
            _hubConnection.Received -= _hubConnection_Received;
            _hubConnection.ConnectionSlow -= _hubConnection_ConnectionSlow;
            _hubConnection.StateChanged -= _hubConnection_StateChanged;
            _hubConnection.Error -= _hubConnection_Error;
            _hubConnection.Reconnected -= _hubConnection_Reconnected;
        }

        private void CreateHubEvents()
        {
            if (_hubConnection == null) return;
            _hubConnection.Closed += OnHubClosed;
            _hubConnection.Received += _hubConnection_Received;
            _hubConnection.ConnectionSlow += _hubConnection_ConnectionSlow;
            _hubConnection.StateChanged += _hubConnection_StateChanged;
            _hubConnection.Error += _hubConnection_Error;
            _hubConnection.Reconnected += _hubConnection_Reconnected;

            // Without full tracing requested, the trace level drops to state changes only.
            if (!_traceSignalR)
                _hubConnection.TraceLevel = TraceLevels.StateChanges;

        }

        private void _hubConnection_Reconnected()
        {
            _log.Debug("==> SR_MESSAGING " + _serverName + ":" +  _hubConnection.ConnectionId + " Reconnected Hub connection" );
        }

        internal void Resume()
        {
            _log.Debug("==> SR_MESSAGING " + _serverName + ":" +  _hubConnection?.ConnectionId + " Resume Hub connection" );
            _isPaused = false;
        }

        private void pauseHubConnection()
        {
            _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection?.ConnectionId + " Pause Hub connection" );
            _isPaused = true;
        }

        private IHubProxy generateProxy() //initialize hub and proxy
        {
            if (_hubConnection == null) throw new NullReferenceException("Unable to generate proxy with null hub connection to server " + _serverName);
            var hubProxy = _hubConnection.CreateHubProxy(MessagingHubProxy);

            if (hubProxy == null) throw new NullReferenceException("Invalid hub proxy for :TaskServerMessaging on server " + _serverName);

            // Matches when the sent name contains this machine's name, ignoring case. For example,
            // "BUILD01\Win" matches machine build01. The acknowledgement goes out before the
            // update runs.
            hubProxy.On("UpgradeProcessor", (string serverProcessorName) =>
            {
                string machine = Environment.MachineName;
                if (skipMessage("UpgradeProcessor " + serverProcessorName + " : " + machine)) return;

                if (!serverProcessorName.ToLower().Contains(machine.ToLower()))
                {
                    _log.Info("Update Task was not sent to my processor. Skipping!");
                    return;
                }
                try { _hubProxy.Invoke("UpgradeProcessorReceived", _uniqueTaskServerID); } catch (Exception e) { _log.Info("=> SR MESSAGING: Unable to send received message back!", e); }
                _handleEvents.RunUpdate(serverProcessorName);
            });
            // The newer form names its target server and is filtered by isIntendedForMe; the older
            // KillTask below has no target and is handled by every server that receives it.
            hubProxy.On("KillTask2", (int taskId, int procId, string serverProcessorName) =>
            {
                if (skipMessage("Kill Task2")) return;
                if (!isIntendedForMe(serverProcessorName)) return;
                onKillTaskMessage(taskId, procId);
            });
            hubProxy.On("KillTask", (int taskId, int procId) =>
            {
                if (skipMessage("Kill Task")) return;
                onKillTaskMessage(taskId, procId);
            });
            hubProxy.On("GlobalConfigurationChange", () =>
            {
                if (skipMessage("Global Configuration Change")) return;

                try { _hubProxy.Invoke("GlobalConfigurationChangeReceived", _uniqueTaskServerID); } catch (Exception e) { _log.Info("=> SR MESSAGING: Unable to send received message back!", e); }
                onGlobalConfigurationChange();
            });
            // Carries no target name, so every unpaused server handles it.
            hubProxy.On("SendDiagnosticsDetailed", (int taskId, string emailFrom, string emailTo, string caseNo, string msg) =>
            {
                if (skipMessage("Send Diagnostics Detailed")) return;
                onSendDiagnosticsDetailedMessage(taskId, emailFrom, emailTo, caseNo, msg);
            });
            hubProxy.On("SendDiagnosticsSupport", (int taskId, string emailFrom, string emailTo, string caseNo, string msg, string firstName, string lastName) =>
            {
                if (skipMessage("Send Diagnostics Support")) return;
                onSendDiagnosticsSupportMessage(taskId, emailFrom, emailTo, caseNo, msg, firstName, lastName);
            });

            // Unlike the older form, the target comes inside the parameter object and is checked
            // before handling.
            hubProxy.On("SendDiagnosticsSupport2", (SendDiagnosticParams p) =>
            {
                if (skipMessage("Send Diagnostics Support")) return;
                if (!isIntendedForMe(p.Server)) return;
                onSendDiagnosticsSupportMessage(p.TaskId, p.EmailFrom, p.EmailTo, p.CaseNo, p.Msg, p.FirstName, p.LastName);
            });


            // Not subject to pause. Setting Connected here is what completes PingBackSuccess for
            // the current connection.
            hubProxy.On("InitialHello", (String host) =>
            {
                _handleEvents.InitialHello(host);
                if (_initializationState != null)
                    _initializationState.Connected = true;
            });

            // A liveness probe that is answered even while paused, since it skips skipMessage.
            hubProxy.On("CheckMessaging", () =>
            {
                try { _hubProxy.Invoke("MessagingOk", _uniqueTaskServerID); } catch (Exception e) { _log.Info("=> SR MESSAGING: Unable to send MessagingOk message back!", e); }
            });

            return hubProxy;
        }

        /// <summary>
        /// For example, "BUILD01\Win" on machine build01 with processor name "Win" returns true.
        /// The machine name is compared ignoring case, while the processor name must match exactly.
        /// A name without a backslash leaves both parts null, which fails the machine comparison.
        /// </summary>
        private bool isIntendedForMe(string serverFromMessaging)
        {
            if( string.IsNullOrEmpty(serverFromMessaging) )
            {
                _log.Error("SR MESSAGE SERVER not in the correct format (it is null or empty)");
                return false;
            }
            TaskMachineAndServerName serv = new TaskMachineAndServerName(serverFromMessaging);

            if (String.Compare(serv.MachineName, System.Environment.MachineName, true) != 0)
            {
                _log.Debug("SR MESSAGE not intended for me " + serverFromMessaging);
                return false;
            }

            if (serv.ClarityProcessorType != _clarityProcessorName)
            {
                _log.Debug("SR MESSAGE not intended for me " + serverFromMessaging);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs every message, then ignores it while paused; callers run this check before their
        /// target check.
        /// </summary>
        private bool skipMessage(string messageName)
        {
            _log.Debug("==> SR_MESSAGING Hub connection message " + messageName.ToUpper());
            if (_isPaused)
            {
                //this will happen if the user has the tray configuration open while messages are flowing
                _log.Info("==> SR_MESSAGING Ignoring " + messageName + " message from host.  Task Tray is being configured.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// An acknowledgement is sent only when the handler reports success; a failed
        /// acknowledgement is logged without undoing the work.
        /// </summary>
        private void onSendDiagnosticsSupportMessage(int taskId, string emailFrom, string emailTo, string caseNo, string msg, string firstName, string lastName)
        {
            try
            {
                if (_handleEvents.SendDiagnosticsSupport(taskId, emailFrom, emailTo, caseNo, msg, firstName, lastName))
                {
                    try { _hubProxy.Invoke("SendDiagnosticsReceived", _uniqueTaskServerID, taskId); } catch (Exception e) { _log.Info("=> SR MESSAGING: Unable to send received message back!", e); }
                }
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception during send diagnostics for connectionID : " + _hubConnection.ConnectionId + " Exception details: " + e?.ToString());
            }
        }
        private void onSendDiagnosticsDetailedMessage(int taskId, string emailFrom, string emailTo, string caseNo, string msg)
        {
            try
            {
                if (_handleEvents.SendDiagnostics(taskId, emailFrom, emailTo, caseNo, msg))
                {
                    try { _hubProxy.Invoke("SendDiagnosticsReceived", _uniqueTaskServerID, taskId); } catch (Exception e) { _log.Info("=> SR MESSAGING: Unable to send received message back!", e); }
                }
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception during send diagnostics for connectionID : " + _hubConnection.ConnectionId + " Exception details: " + e?.ToString());
            }
        }
        private void onGlobalConfigurationChange()
        {
            try
            {
                _handleEvents.GlobalConfigurationChange();
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception during global configuration change refresh. Details: " + e.Message);
            }
        }

        /// <summary>
        /// The acknowledgement is sent only when the handler reports the kill succeeded; any error,
        /// including from the invoke, lands in the catch below.
        /// </summary>
        private void onKillTaskMessage(int taskId, int procId)
        {
            try
            {
                if (_handleEvents.KillTask(taskId, procId))
                {
                    _hubProxy.Invoke("KillTaskReceived", _uniqueTaskServerID, taskId);
                }
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception during kill task : " + taskId.ToString() + ". Details: " + e.Message);
            }
        }

        /// <summary>
        /// When a connection exists, only the Disconnected state triggers the close path and a
        /// rebuild; connecting and reconnecting states are left alone. With no connection at all,
        /// it builds a new one, which can throw if no server URI is set.
        /// </summary>
        internal void Check()
        {
            if (_hubConnection != null)
            {
                _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection.ConnectionId + " CHECK STATE " + _hubConnection.State.ToString());
                if (_hubConnection.State == ConnectionState.Disconnected  )
                {
                    OnHubClosed();
                }
           
            }
            else
            {
                _log.Warn("==> SR_MESSAGING " + _serverName + " CHECK STATE ERROR - NO HUB CONNECTION!");
                InitializeSignalR();
            }
        }

        /// <summary>
        /// Filled from the single object argument of SendDiagnosticsSupport2. Server names the
        /// target as machine\processor.
        /// </summary>
        public class SendDiagnosticParams
        {
            public string EmailTo { get; set; }
            public string EmailFrom{ get; set;}
            public int TaskId { get; set; }
            public string CaseNo { get; set; }
            public string Msg { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Server { get; set; }
        }
    }

    /// <summary>
    /// Splits a target name of the form machine\processor. Parts after the second are ignored; for
    /// example, "HOST\Win\x" gives HOST and Win. With fewer than two parts, both properties stay
    /// null.
    /// </summary>
    class TaskMachineAndServerName
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
 
        public string MachineName { get; set; }
        public string ClarityProcessorType { get; set; }

        public TaskMachineAndServerName(string serverProcessorName)
        {

            // A null name would throw here, which is why isIntendedForMe rejects null or empty
            // names before constructing this.
            var fromList = serverProcessorName.Split('\\');
            if (fromList.Length < 2)
            {
                _log.Error("SR MESSAGE SERVER not in the correct format " + serverProcessorName);
                return;
            }
            MachineName = fromList[0];
            ClarityProcessorType = fromList[1];
        }

    }
}
