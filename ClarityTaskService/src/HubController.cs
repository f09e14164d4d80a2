/*
 * Keeps a SignalR connection from this task service to a server hub and turns hub messages into
 * calls on an IHubEventHandler. InitializeSignalR builds the connection and the proxy, registers
 * the message handlers in generateProxy, starts the connection without waiting, and then hooks the
 * connection events. When the connection closes, OnHubClosed drops it and builds a new one unless
 * Kill was called. The first Connected state sends InitialHello, and the server's InitialHello
 * reply completes the handshake reported by PingBackSuccess. Pause makes most handlers ignore
 * server commands until Resume or a rebuild, and Check repairs a lost connection when polled.
 */
using Clarity.SysUtils;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

namespace ClarityTaskService
{
    class HubController
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This is the parameter object for SendDiagnosticsSupport2. Server names the target as a
        /// machine-and-processor string, which isIntendedForMe checks.
        /// </summary>
        public class SendDiagnosticParams
        {
            public string EmailTo { get; set; }
            public string EmailFrom { get; set; }
            public int TaskId { get; set; }
            public string CaseNo { get; set; }
            public string Msg { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Server { get; set; }
        }

        /// <summary>
        /// Tracks handshake progress for one connection. Initialized is set when the connection
        /// first reports connected, and Connected is set when the server's InitialHello arrives.
        /// </summary>
        internal class InitializationState
        {
            public InitializationState()
            {
                Connected = false;
                Initialized = false;
            }

            public bool Connected { get; set; }
            public bool Initialized { get; set; }
        }

        //
        // **** SignalR 
        //
        private const string MessagingHubProxy = "TaskServerMessaging";
        private string _serverURI;
        private string _serverName;
        private bool _traceSignalR;
        private string _clarityProcessorName;
        private string _uniqueTaskServerID;
        /// <summary>
        /// This field is replaced on each rebuild, and the handlers call Invoke on it rather than
        /// on the proxy they were registered on.
        /// </summary>
        private IHubProxy _hubProxy;
        private HubConnection _hubConnection;
        private IHubEventHandler _handleEvents;

        /// <summary>
        /// This is true only after both halves of the handshake on the current connection, and
        /// false again once OnHubClosed clears the state.
        /// </summary>
        public bool PingBackSuccess
        {
            get
            {
                return (_initializationState != null && _initializationState.Connected && _initializationState.Initialized);
            }
        }

        /// <summary>
        /// Null means no handshake has started on the current connection; the state-changed handler
        /// creates it once per connection.
        /// </summary>
        private InitializationState _initializationState = null;
        private bool _isPaused = false;
        private bool _isKilled = false;
        /// <summary>
        /// Neither flag is changed in this class, so OnHubClosed always stops the old connection
        /// and builds a new one instead of restarting it.
        /// </summary>
        private bool _Cleanup = true;
        private bool _hardRestart = true;

        /// <summary>
        /// The constructor only stores settings; nothing connects until Start.
        /// </summary>
        public HubController(string machineName, string serverName, string serverURI, string clarityProcessorName, IHubEventHandler handleEvents, bool traceSignalR = false)
        {
            Process currentProc = Process.GetCurrentProcess();
            // The ID joins the machine name and this process id with '*', for example "WS07*4120".
            // It is sent in the connection query string and with every reply, and it stays
            // distinct for each service process on one machine.
            _uniqueTaskServerID = machineName + "*" + currentProc.Id.ToString();
            _serverURI = serverURI;
            _serverName = serverName;
            _traceSignalR = traceSignalR;
            _clarityProcessorName = clarityProcessorName;
            _handleEvents = handleEvents;
        }

        /// <summary>
        /// This method is called after the controller has been created
        /// to initialize the local variables
        /// </summary>
        internal void Init() { initHub(); }

        /// <summary>
        /// This method initiates the connection on the controller to the server
        /// </summary>
        internal void Start() { InitializeSignalR(); }

        /// <summary>
        /// Pause only sets a flag. The connection stays open, and CheckMessaging and InitialHello
        /// are still answered.
        /// </summary>
        internal void Pause()
        {
            pauseHubConnection();
        }

        private void initHub()
        {
            _isPaused = false;
        }


        /// <summary>
        /// Occurs when a message sent via the Hub Connection is received
        /// </summary>
        /// <param name="obj"></param>
        private void _hubConnection_Received(string obj)
        {
            _log.Debug("==> SR_MESSAGING_MESSAGING_EVENT_RECEIVED " + _hubConnection.ConnectionId + " MESSAGE RECEIVED from " + obj);
        }

        /// <summary>
        /// Occurs when SignalR Hub Connection State is Changed.
        /// </summary>
        /// <param name="obj"></param>
        private void _hubConnection_StateChanged(StateChange obj)
        {
            // Only the first Connected state of a connection sends the hello, because the state
            // object stays non-null until OnHubClosed clears it; later reconnects do not repeat
            // it.
            if (obj.NewState.ToString().ToLower() == "connected" && _initializationState == null)
            {
                _initializationState = new InitializationState()
                {
                    Initialized = true
                };
                _log.Info("Sending Messenging Initial Hello to " + _serverName);
                // The server's InitialHello callback in generateProxy completes the handshake by
                // setting Connected.
                _hubProxy.Invoke("InitialHello", _uniqueTaskServerID);
            }
        }

        /// <summary>
        /// Occurs when a none responsive event is triggered
        /// </summary>
        private void _hubConnection_ConnectionSlow()
        {
            _log.Warn("==> SR_MESSAGING_MESSAGING_EVENT_CONNECTION_SLOW " + _hubConnection.ConnectionId + " ");
        }

        /// <summary>
        /// Occurs when the Hub Connection is closed
        /// </summary>
        private void OnHubClosed()
        {
            _log.Debug("==> SR_MESSAGING_MESSAGING_EVENT_CLOSED " + _serverName + ":" + _hubConnection.ConnectionId + " Closed Hub connection");
            // With a hard restart, the old connection's handlers are detached before Stop, so
            // stopping it does not raise this handler again. A fresh connection is then built
            // unless Kill has run.
            if (_hardRestart)
            {
                FreeHubEvents();
                if (_hubConnection != null)
                {
                    if (_Cleanup == true)
                        _hubConnection.Stop();
                }

                _hubConnection = null;
                // Clearing the state makes PingBackSuccess false and lets the next connection send
                // its own InitialHello.
                _initializationState = null;

                if (!_isKilled)
                    InitializeSignalR();
            }
            else
                StartHubController();
        }


        internal void Kill()
        {
            try
            {
                _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection?.ConnectionId + " Kill Hub connection to server " + _hubConnection?.State.ToString());
                // The flag keeps OnHubClosed from building a new connection.
                _isKilled = true;
                FreeHubEvents();
                // Stop runs on a pool thread, so Kill returns without waiting for the connection
                // to shut down.
                if (_hubConnection != null)
                    System.Threading.Tasks.Task.Run(() => { _hubConnection.Stop(); });
            }
            catch (Exception ex)
            {
                _log.Error("==> SR_MESSAGING Exception closing hub connection: " + ex.ToString());
            }
        }

        internal void Close()
        {
            try
            {
                _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection?.ConnectionId + " Close Hub connection to server " + _hubConnection?.State.ToString());
                // Unlike Kill, Close stops the connection synchronously and leaves _isKilled
                // unset.
                if (_hubConnection != null)
                {
                    FreeHubEvents();
                    _hubConnection.Stop();
                }
            }
            catch (Exception ex)
            {
                _log.Error("==> SR_MESSAGING Exception closing hub connectin to server: " + _serverName + " Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Occurs when an error occurs on the Hub Connection
        /// </summary>
        /// <param name="obj"></param>
        private void _hubConnection_Error(Exception obj)
        {
            _log.Warn(String.Format("==> SR_MESSAGING_MESSAGING_EVENT_ERROR {0} : State = {1}, Error={2}", _hubConnection.ConnectionId, _hubConnection.State, obj.ToString()));
        }

        private void InitializeSignalR()
        {
            // Each new connection starts unpaused, so a Pause does not survive a rebuild.
            _isPaused = false;

            // This check runs before any connection is created, and the exception propagates to
            // whichever of Start, Check or OnHubClosed called in.
            if (String.IsNullOrEmpty(_serverURI))
                throw new ArgumentNullException("Server URI is null or empty.");

            _log.Debug("==> SR_MESSAGING Initialize SignalR connection to " + _serverURI);

            // A failure building the connection or the proxy is only logged, and the steps after
            // it run with whatever fields were set.
            try
            {
                // The unique ID travels in the connection's query string as taskServer=<id>.
                _hubConnection = new HubConnection(_serverURI, "taskServer=" + _uniqueTaskServerID);
                if (_traceSignalR)
                {
                    _hubConnection.TraceLevel = Microsoft.AspNet.SignalR.Client.TraceLevels.All;
                    _hubConnection.TraceWriter = new TraceWriter("WindowsTaskService-SignalRHub", (m) =>
                    {
                        _log.Info(m);
                    });
                }
                // The proxy and its handlers must exist before Start, because the SignalR client
                // does not allow hub proxies to be added once the connection has started.
                _hubProxy = generateProxy();
            }
            catch (Exception ex)
            {
                _log.Info("==> SR_MESSAGING Exception creating HubConnection to server: " + ex.ToString());
            }

            // StartHubController is async void and returns at its first await, so the events below
            // are attached while the start is still under way.
            StartHubController();
            CreateHubEvents();

            _log.Debug("==> SR_MESSAGING listening to KillTask, SendDiagnostics, UpgradeProcessor, GlobalConfigurationChange ");
            _log.Debug("==> SR_MESSAGING Sending hello to " + _serverURI + " from " + _uniqueTaskServerID);
        }

        /// <summary>
        /// Exceptions from Start are caught here, because an async void method gives its caller no
        /// task to observe them on.
        /// </summary>
        private async void StartHubController()
        {
            if (_hubConnection == null)
                return;

            try
            {
                _log.Debug("==> SR_MESSAGING Start Hub " + _uniqueTaskServerID);
                await _hubConnection.Start();
            }
            catch (Exception ex)
            {
                _log.Info("==> SR_MESSAGING Exception starting HubConnection to server. " + ex.ToString() );
            }
        }

        /// <summary>
        /// Detaches every handler that CreateHubEvents attaches; the two lists must stay in step,
        /// or an old connection keeps calling into this controller.
        /// </summary>
        private void FreeHubEvents()
        {
            if (_hubConnection == null)
                return;

            _hubConnection.Closed -= OnHubClosed;
            _hubConnection.Received -= _hubConnection_Received;
            _hubConnection.ConnectionSlow -= _hubConnection_ConnectionSlow;
            _hubConnection.StateChanged -= _hubConnection_StateChanged;
            _hubConnection.Error -= _hubConnection_Error;
            _hubConnection.Reconnected -= _hubConnection_Reconnected;
        }

        private void CreateHubEvents()
        {
            if (_hubConnection == null)
                return;

            _hubConnection.Closed += OnHubClosed;
            _hubConnection.Received += _hubConnection_Received;
            _hubConnection.ConnectionSlow += _hubConnection_ConnectionSlow;
            _hubConnection.StateChanged += _hubConnection_StateChanged;
            _hubConnection.Error += _hubConnection_Error;
            _hubConnection.Reconnected += _hubConnection_Reconnected;

            // This overrides the level only when tracing was not requested; with tracing on, the
            // All level set in InitializeSignalR stays.
            if (!_traceSignalR)
                _hubConnection.TraceLevel = Microsoft.AspNet.SignalR.Client.TraceLevels.StateChanges;
        }

        private void _hubConnection_Reconnected()
        {
            _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection.ConnectionId + " Reconnected Hub connection");
        }


        internal void Resume()
        {
            _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection?.ConnectionId + " Resume Hub connection");
            _isPaused = false;
        }

        private void pauseHubConnection()
        {
            _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection?.ConnectionId + " Pause Hub connection");
            _isPaused = true;
        }

        /// <summary>
        /// Builds the proxy for the messaging hub and registers one handler per server message
        /// name. Every handler except InitialHello and CheckMessaging first passes skipMessage, so
        /// those handlers drop their message while paused.
        /// </summary>
        private IHubProxy generateProxy()
        {
            if (_hubConnection == null)
                throw new NullReferenceException("Unable to generate proxy with null hub connection to server " + _serverName);

            IHubProxy hubProxy = _hubConnection.CreateHubProxy(MessagingHubProxy);

            if (hubProxy == null)
                throw new NullReferenceException("Invalid hub proxy for :" + MessagingHubProxy + " on server " + _serverName);

            //
            // define call back function when we get an UpgradeProcessor message from the server
            //
            hubProxy.On<string>("UpgradeProcessor", (serverProcessorName) =>
            {
                string machineName = System.Environment.MachineName;
                if (skipMessage("UpgradeProcessor " + serverProcessorName + " : " + machineName))
                    return;

                // The test is a case-insensitive containment check, so the processor name "ws07-a"
                // matches machine "WS07", as would any name that includes it.
                if (!serverProcessorName.ToLower().Contains(machineName.ToLower()))
                {
                    _log.Info("Update Task was not sent to my processor. Skipping!");
                    return;
                }

                try
                {
                    // The receipt goes out before RunUpdate is called; if the send fails, it is
                    // logged and the update still runs.
                    _hubProxy.Invoke("UpgradeProcessorReceived", _uniqueTaskServerID);
                }
                catch (Exception invEx)
                {
                    _log.Info("=> SR MESSAGING: Unable to send received message back!", invEx);
                }
                // RunUpdate receives the full processor name sent by the server, not this
                // machine's name.
                _handleEvents.RunUpdate(serverProcessorName);
            });

            //
            // define call back function when we get a KillTask2 (with clarity process name) message from the server
            //
            hubProxy.On<int, int, string>("KillTask2", (taskId, procId, serverProcessorName) =>
            {
                if (skipMessage("Kill Task2"))
                    return;

                // KillTask2 carries a target and acts only when its machine and processor both
                // match this service. Plain KillTask has no target and acts whenever the
                // controller is not paused.
                if (!isIntendedForMe(serverProcessorName))
                    return;

                onKillTaskMessage(taskId, procId);
            });

            //
            // define call back function when we get a KillTask message from the server
            //
            hubProxy.On<int, int>("KillTask", (taskId, procId) =>
            {
                if (skipMessage("Kill Task"))
                    return;

                onKillTaskMessage(taskId, procId);
            });

            //
            // define call back function when we get a Globalconfiguration Changed message
            //
            hubProxy.On("GlobalConfigurationChange", () =>
            {
                if (skipMessage("Global Configuration Change"))
                    return;

                try
                {
                    _hubProxy.Invoke("GlobalConfigurationChangeReceived", _uniqueTaskServerID);
                }
                catch (Exception invEx)
                {
                    _log.Info("=> SR MESSAGING: Unable to send received message back!", invEx);
                }

                // The refresh runs after the receipt, and onGlobalConfigurationChange logs any
                // exception it raises.
                onGlobalConfigurationChange();

            });
            //
            // define call back function when we get a SendDiagnosticsDetailed message from the server
            //
            hubProxy.On("SendDiagnosticsDetailed", (int taskId, string emailFrom, string emailTo, string caseNo, string msg) =>
            {
                if (skipMessage("Send Diagnostics Detailed"))
                    return;

                onSendDiagnosticsDetailedMessage(taskId, emailFrom, emailTo, caseNo, msg);
            });

            //
            // define call back function when we get a SendDiagnosticsSupport message from the server
            //
            hubProxy.On("SendDiagnosticsSupport", (int taskId, string emailFrom, string emailTo, string caseNo, string msg, string firstName, string lastName) =>
            {
                if (skipMessage("Send Diagnostics Support"))
                    return;

                onSendDiagnosticsSupportMessage(taskId, emailFrom, emailTo, caseNo, msg, firstName, lastName);
            });

            //
            // define call back function when we get a SendDiagnosticsSupport2 message (with the target server) from the server
            //
            hubProxy.On("SendDiagnosticsSupport2", (SendDiagnosticParams p) =>
            {
                if (skipMessage("Send Diagnostics Support"))
                    return;

                if (!isIntendedForMe(p.Server))
                    return;

                onSendDiagnosticsSupportMessage(p.TaskId, p.EmailFrom, p.EmailTo, p.CaseNo, p.Msg, p.FirstName, p.LastName);
            });

            //
            // define call back function when we get a Hello message from the server.  This is called back when we first start the 
            // connection or refresh into the client.
            //
            hubProxy.On("InitialHello", (string host) =>
            {
                // The handler runs first. Connected is then set only if the state object exists,
                // which means the local Connected state change has already happened on this
                // connection.
                _handleEvents.InitialHello(host);
                if (_initializationState != null)
                    _initializationState.Connected = true;
            });

            hubProxy.On("CheckMessaging", () =>
            {
                try
                {
                    // This answers the server's messaging check. It does not go through
                    // skipMessage, so it replies even while paused.
                    _hubProxy.Invoke("MessagingOk", _uniqueTaskServerID);
                }
                catch (Exception invEx)
                {
                    _log.Info("=> SR MESSAGING: Unable to send MessagingOk message back!", invEx);
                }
            });

            // 
            // done
            //
            return hubProxy;
        }

        /// <summary>
        /// Accepts a message only when the target string, parsed by TaskMachineAndServerName, gives
        /// this machine's name (compared without case) and exactly this service's processor name
        /// (compared with case).
        /// </summary>
        private bool isIntendedForMe(string serverFromMessaging)
        {
            if (String.IsNullOrEmpty(serverFromMessaging))
            {
                _log.Error("SR MESSAGE SERVER not in the correct format (it is null or empty)");
                return false;
            }

            TaskMachineAndServerName machineAndServer = new TaskMachineAndServerName(serverFromMessaging);
            if (String.Compare(machineAndServer.MachineName, Environment.MachineName, true) != 0)
            {
                _log.Debug("SR MESSAGE not intended for me " + serverFromMessaging);
                return false;
            }

            if (machineAndServer.ClarityProcessorType != _clarityProcessorName)
            {
                _log.Debug("SR MESSAGE not intended for me " + serverFromMessaging);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Logs every incoming message and returns true while paused, which makes the caller drop
        /// the message; nothing is queued for later.
        /// </summary>
        private bool skipMessage(string messageName)
        {

            _log.Debug("==> SR_MESSAGING Hub connection message " + messageName.ToUpper());
            if (_isPaused)
            {
                _log.Info("==> SR_MESSAGING Ignoring " + messageName + " message from host.  Task Tray is being configured.");
                return true;
            }
            return false;
        }

        private void onSendDiagnosticsSupportMessage(int taskId, string emailFrom, string emailTo, string caseNo, string msg, string firstName, string lastName)
        {
            try
            {
                // The receipt is sent only when the handler reports success, so a false result
                // leaves the server without one.
                if (_handleEvents.SendDiagnosticsSupport(taskId, emailFrom, emailTo, caseNo, msg, firstName, lastName))
                {
                    try
                    {
                        _hubProxy.Invoke("SendDiagnosticsReceived", _uniqueTaskServerID, taskId);
                    }
                    catch (Exception invEx)
                    {
                        _log.Info("=> SR MESSAGING: Unable to send received message back!", invEx);
                    }

                }
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception during send diagnostics for connectionID : " + _hubConnection.ConnectionId + " Exception details: " + e);
            }
        }

        private void onSendDiagnosticsDetailedMessage(int taskId, string emailFrom, string emailTo, string caseNo, string msg)
        {
            try
            {
                if (_handleEvents.SendDiagnostics(taskId, emailFrom, emailTo, caseNo, msg))
                {
                    try
                    {
                        _hubProxy.Invoke("SendDiagnosticsReceived", _uniqueTaskServerID, taskId);
                    }
                    catch (Exception invEx)
                    {
                        _log.Info("=> SR MESSAGING: Unable to send received message back!", invEx);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("==> SR_MESSAGING Exception during send diagnostics for connectionID : " + _hubConnection.ConnectionId + " Exception details: " + e);
            }
        }

        private void onGlobalConfigurationChange()
        {
            try
            {
                _handleEvents.GlobalConfigurationChange();
            }
            catch (Exception en)
            {
                _log.Error("==> SR_MESSAGING Exception during global configuration change refresh. Details: " + en.Message);
            }
        }

        /// <summary>
        /// If the receipt send throws here, the outer block catches it and logs it as a kill
        /// failure.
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
            catch (Exception en)
            {
                _log.Error("==> SR_MESSAGING Exception during kill task : " + taskId.ToString() + ". Details: " + en.Message);
            }
        }

        /// <summary>
        /// Repairs the connection when polled: a Disconnected connection goes through the same path
        /// as a Closed event, and a missing connection is rebuilt.
        /// </summary>
        internal void Check()
        {
            if (_hubConnection != null)
            {
                _log.Debug("==> SR_MESSAGING " + _serverName + ":" + _hubConnection.ConnectionId + " CHECK STATE " + _hubConnection.State.ToString());

                // Only Disconnected triggers a repair; the Connecting and Reconnecting states are
                // left to the library.
                if (_hubConnection.State == ConnectionState.Disconnected)
                    OnHubClosed();
            }
            else
            {
                _log.Warn("==> SR_MESSAGING " + _serverName + " CHECK STATE ERROR - NO HUB CONNECTION!");
                InitializeSignalR();
            }
        }
    }
}
