/*
 * Acts as the client-side proxy for the exam service. Each interface method opens a fresh channel
 * from one lazily built, certificate-configured channel factory, runs a single server call through
 * CallServer, closes the channel, and maps endpoint-missing and timeout failures to
 * connection-lost notifications on the supplied handlers. When handlers are given, the constructor
 * also starts a background thread that registers this workplace with the server, then polls for
 * server-side events on every pass and dispatches them to the handlers on the thread pool. The
 * registration state, the IsConnected flag and the two "already shown" flags are shared between
 * that polling thread and whichever threads call the public methods, and disposing sets a stop
 * event that ends the polling loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using Forward.Toolkit;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.WMI;
using NLog;
using NetExamClient.Properties;
using NetExamClient.Settings;
using WCF = SharedNetExam.WCF;
using SharedNetExam.WCF.Events;
#pragma warning disable 618

namespace NetExamClient.Service
{
    /// <summary>
    /// Implements <see cref="WCF.INetExamService"/> interface and represents client service
    /// </summary>
    internal class NetExamServiceClient : WCF.INetExamService, IDisposable
    {
        #region RegistrationStatus enum

        /// <summary>
        /// State of client registration on server
        /// </summary>
        private enum RegistrationStatus
        {
            /// <summary>
            /// In process of registration
            /// </summary>
            NotRegistered,
            /// <summary>
            /// Successfully registered
            /// </summary>
            Success,
            /// <summary>
            /// Registration rejected
            /// </summary>
            Rejected,
            /// <summary>
            /// Client misconfigurated (bad workplace number)
            /// </summary>
            Misconfigurated,
            /// <summary>
            /// Client is already registered
            /// </summary>
            AlreadyRegistered
        }

        #endregion

        #region Fields

        /// <summary>
        /// Shared by all instances; every failure path below logs here before it rethrows or
        /// swallows the exception.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives all connection, registration and server-event notifications; when it is null,
        /// no polling thread is started.
        /// </summary>
        private readonly IServerEventHandlers _eventHandlers;
        /// <summary>
        /// Drives the polling loop: NotRegistered triggers TryRegister and Success enables event
        /// fetching. It is written by the polling thread, by GetServerSideEvents when the server
        /// reports the client unknown, and by OnConnectionEstablished on caller threads, and it
        /// only ever holds NotRegistered or Success.
        /// </summary>
        private RegistrationStatus _registrationStatus = RegistrationStatus.NotRegistered;
        private readonly IServiceSettings _serviceSettings;
        /// <summary>
        /// Holds the workplace number as text; it is sent as the client identifier when polling for
        /// events and when checking whether re-registration is needed.
        /// </summary>
        private readonly string _id;
        /// <summary>
        /// Null when no handlers were passed, which Dispose checks before joining.
        /// </summary>
        private readonly Thread _serverSideEventsThread;
        /// <summary>
        /// Starts unset; Dispose sets it to stop polling, and the loop sets it itself once
        /// registration has been rejected too many times.
        /// </summary>
        private readonly ManualResetEventSlim _eventsThreadStopEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Base for the operation timeout of event polling, which GetServerSideEvents stretches by
        /// half, so 3 s becomes 4.5 s.
        /// </summary>
        private readonly TimeSpan _serverSideEventsFetchTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Built on first use, not in the constructor, so creating the client touches neither the
        /// certificate resource nor the network; CallServer can invalidate it to obtain a new
        /// factory after the old one was disposed.
        /// </summary>
        private readonly Forward.Toolkit.LazyEx<ChannelFactory<WCF.INetExamService>> _service;
        /// <summary>
        /// Looked up once per instance; the polling loop reads a CommunicationException's HResult
        /// through it to choose between a connection-lost notice and a short retry.
        /// </summary>
        private readonly PropertyInfo _hresult = typeof(Exception).GetProperty("HResult", BindingFlags.Instance | BindingFlags.Public);

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the settings and handlers and prepares the lazy factory; with non-null handlers
        /// it also starts the polling thread, so registration begins as soon as the object exists.
        /// </summary>
        public NetExamServiceClient(Uri address, IServerEventHandlers handlers, IServiceSettings serviceSettings)
        {
            _eventHandlers = handlers;
            _serviceSettings = serviceSettings;
            // Computed once here, so later changes to WorkPlaceNum do not alter Id or the polling
            // id, although TryRegister reads WorkPlaceNum again on each attempt.
            _id = _serviceSettings.WorkPlaceNum.ToString();
            _service = new LazyEx<ChannelFactory<WCF.INetExamService>>(() =>
            {
                ChannelFactory<WCF.INetExamService> factory = new ChannelFactory<WCF.INetExamService>(SharedNetExam.SrvParams.SrvBinding, CreateEndpointAddress(address));
                // Credentials are set right after construction and before any CreateChannel,
                // because a WCF factory's credentials cannot be changed once it has opened.
                InitializeCredentials(factory.Credentials);
                return factory;
            });


            // Without handlers there is nobody to notify, so the client then works only as a plain
            // request proxy, with no event subscriptions and no polling thread.
            if (_eventHandlers == null)
                return;

            (this as ICommunicationObject).Do(x =>
            {
                x.Closed += this.OnChannelCorrupted;
                x.Faulted += this.OnChannelCorrupted;
            });

            // A background thread does not keep the process alive, so an undisposed client does
            // not block application exit.
            _serverSideEventsThread = new Thread(ManageServerSideEvents) {IsBackground = true};
            _serverSideEventsThread.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Refers if client is connected to server
        /// </summary>
        public bool IsConnected { get; private set; }

        #endregion

        #region INetExamService Members (implemented)

        /// <summary>
        /// Workplace number
        /// </summary>
        public string Id => _id;

        /// <summary>
        /// Stops server check thread
        /// </summary>
        void IDisposable.Dispose()
        {
            // The loop sees this only at the top of its next pass, so a pass that is already
            // sleeping or waiting on the server keeps running for a while.
            _eventsThreadStopEvent.Set();
            var thread = _serverSideEventsThread;
            if (thread == null) return;
            // Waits up to one second for the loop to notice the stop event; a pass sleeping its
            // 1000 ms interval or still opening a channel (up to 30 s) can overrun this, and the
            // thread is then aborted.
            if (!thread.Join(1000))
                thread.Abort();
        }

        /// <summary>
        /// Asks the server to register this computer; every failure is rethrown after logging, and
        /// a lost endpoint or a timeout also clears IsConnected.
        /// </summary>
        public System.Boolean Initialize(System.String computerName, System.String pcUniqueId)
        {
            try
            {
                var result = false;

                CallServer(
                    x =>
                    {
                        // Sleeps half a second on the already opened channel before each
                        // Initialize call, so every call takes at least 500 ms.
                        System.Threading.Thread.Sleep(500);
                        result = x.Initialize(computerName, pcUniqueId);
                    });

                // Reached only when the call returned; it flips IsConnected on the first success
                // and fires the matching handler event.
                OnConnectionEstablished();

                return result;
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                // CallServer also reports channel-open timeouts as EndpointNotFoundException, so
                // this branch covers both an unreachable server and one that did not accept the
                // connection within 30 s.
                Logger.Error("[{0}] Initialize: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                // Only a timeout of the operation itself lands here, because open timeouts were
                // already converted by CallServer.
                Logger.Error("[{0}] Initialize: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                // Any other failure, including fault replies from the server, is logged and
                // rethrown without touching IsConnected.
                Logger.Error(exception, "Initialize");
                throw;
            }
        }

        /// <summary>
        /// Follows the same sequence, 500 ms pause and failure handling as Initialize; the polling
        /// loop calls the same server operation directly and reads a true answer as "registration
        /// needed".
        /// </summary>
        [DebuggerStepThrough]
        public System.Boolean CanInitialize(System.String computerName, System.String pcUniqueId)
        {
            try
            {
                var result = false;

                CallServer(
                    x =>
                    {
                        System.Threading.Thread.Sleep(500);
                        result = x.CanInitialize(computerName, pcUniqueId);
                    });

                OnConnectionEstablished();

                return result;
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] CanInitialize: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] CanInitialize: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "CanInitialize");
                throw;
            }
        }

        /// <summary>
        /// A missing endpoint is logged and swallowed here, so the caller learns of it only through
        /// IsConnected and the handler event; a timeout is still rethrown.
        /// </summary>
        public void ItIsMe(WCF.ClientInfo clientInfo)
        {
            try
            {
                CallServer(x => x.ItIsMe(clientInfo));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] ItIsMe: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] ItIsMe: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "ItIsMe");
                throw;
            }
        }

        /// <summary>
        /// Handles failures like ItIsMe: a missing endpoint is swallowed, while timeouts and other
        /// failures propagate.
        /// </summary>
        public void Unregister(System.String id)
        {
            try
            {
                CallServer(x => x.Unregister(id));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] Unregister: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] Unregister: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "Unregister");
                throw;
            }
        }

        /// <summary>
        /// Unlike the other send methods, this rethrows a missing endpoint, so callers see every
        /// failure to deliver an answer.
        /// </summary>
        public void SendUserAnswer(System.String id, System.Int32 questionNum, System.Boolean isBonus, System.Collections.Generic.IEnumerable<WCF.AnswerContract> answers)
        {
            try
            {
                CallServer(x => x.SendUserAnswer(id, questionNum, isBonus, answers));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] SendUserAnswer: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] SendUserAnswer: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "SendUserAnswer");
                throw;
            }
        }

        /// <summary>
        /// Fills the list inside the callback because CallServer returns nothing; a missing
        /// endpoint yields an empty list instead of an exception, so an empty result can mean
        /// either no images or no server.
        /// </summary>
        public System.Collections.Generic.List<WCF.ImageContract> GetImages(System.String id, System.Boolean bonusTicket)
        {
            try
            {
                Logger.Debug($"[{_serviceSettings.WorkPlaceNum}] GetImages");
                var images = new List<WCF.ImageContract>();
                // AddRange throws ArgumentNullException if the server returns null, which then
                // reaches the general catch below and is rethrown.
                CallServer(x => images.AddRange(x.GetImages(id, bonusTicket)));
                OnConnectionEstablished();
                return images;
            }

            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetImages: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
                return new List<WCF.ImageContract>();
            }

            catch (TimeoutException)
            {
                Logger.Error("[{0}] GetImages: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "SendActiveBonusBlock");
                throw;
            }
        }
        public IAsyncResult BeginGetImages(string id, bool bonusTicket, AsyncCallback callback, object asyncState)
            => throw new Exception("BeginGetImages");
        public List<WCF.ImageContract> EndGetImages(IAsyncResult result)        
            => throw new Exception("EndGetImages");
        
        /// <summary>
        /// Follows the same pattern as GetImages for the hash list: an empty list on a missing
        /// endpoint, and a rethrow for timeouts and everything else.
        /// </summary>
        public List<Guid> GetImagesHashes(string id, bool bonusTicket)
        {
            try
            {
                Logger.Debug($"[{_serviceSettings.WorkPlaceNum}] GetImagesHashes");
                var guids = new List<Guid>();
                CallServer(x => guids.AddRange(x.GetImagesHashes(id, bonusTicket)));
                OnConnectionEstablished();
                return guids;
            }

            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetImagesHashes: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
                return new List<Guid>();
            }

            catch (TimeoutException)
            {
                Logger.Error("[{0}] GetImagesHashes: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "SendActiveBonusBlock");
                throw;
            }
        }

        /// <summary>
        /// Fetches the images for the given hashes; as with GetImages, an unreachable server gives
        /// an empty list.
        /// </summary>
        public List<WCF.ImageContract> GetImage(Guid[] guids, bool bonusTicket)
        {
            try
            {
                var images = new List<WCF.ImageContract>();
                CallServer(x => images.AddRange(x.GetImage(guids, bonusTicket)));
                OnConnectionEstablished();
                return images;
            }

            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetImage: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
                return new List<WCF.ImageContract>();
            }

            catch (TimeoutException)
            {
                Logger.Error("[{0}] GetImage: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "SendActiveBonusBlock");
                throw;
            }
        }

        /// <summary>
        /// A missing endpoint is swallowed here without an error log entry; only OnConnectionLost
        /// records it.
        /// </summary>
        public void SendActiveBonusBlock(System.String id, List<System.Int32> blocks)
        {
            try
            {
                Logger.Debug($"[{_serviceSettings.WorkPlaceNum}] SendActiveBonusBlock: no endpoint");
                CallServer(x => x.SendActiveBonusBlock(id, blocks));
                OnConnectionEstablished();
            }

            catch (EndpointNotFoundException)
            {
                OnConnectionLost();
            }

            catch (TimeoutException)
            {
                Logger.Error("[{0}] SendActiveBonusBlock: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "SendActiveBonusBlock");
                throw;
            }
        }

        /// <summary>
        /// Treats status reports as best effort when the server is unreachable: the endpoint
        /// failure is swallowed, while timeouts still propagate.
        /// </summary>
        public void SendClientStatus(System.String id, WCF.ClientTestingStatus status)
        {
            try
            {
                CallServer(x => x.SendClientStatus(id, status));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] SendClientStatus: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] SendClientStatus: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "SendClientStatus");
                throw;
            }
        }

        /// <summary>
        /// Uses the same best-effort handling as SendClientStatus: a missing endpoint is swallowed
        /// and a timeout is rethrown.
        /// </summary>
        public void Reregister(System.String id)
        {
            try
            {
                CallServer(x => x.Reregister(id));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] Reregister: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] Reregister: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "Reregister");
                throw;
            }
        }

        /// <summary>
        /// Uses the same best-effort handling: a missing endpoint only clears IsConnected, while
        /// timeouts and other failures propagate.
        /// </summary>
        public void SetViewQuestion(System.String id, System.Guid questionId, Int32 questionNum, System.Boolean isBonus, System.Boolean value)
        {
            try
            {
                CallServer(x => x.SetViewQuestion(id, questionId, questionNum, isBonus, value));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] SetViewQuestion: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] SetViewQuestion: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "SetViewQuestion");
                throw;
            }
        }

        /// <summary>
        /// Falls back to the local clock when the server cannot be reached, so callers receive a
        /// time in either case and cannot tell which clock it came from.
        /// </summary>
        public System.DateTime ServerTime
        {
            get
            {
                try
                {
                    DateTime result = DateTime.Now;

                    CallServer(
                        x =>
                        {
                            result = x.ServerTime;
                        });

                    OnConnectionEstablished();

                    return result;
                }

                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    Logger.Error("[{0}] ServerTime.get: no endpoint", _serviceSettings.WorkPlaceNum);
                    OnConnectionLost();
                    return DateTime.Now;
                }

                catch (System.TimeoutException)
                {
                    Logger.Error("[{0}] ServerTime: timeout", _serviceSettings.WorkPlaceNum);
                    OnConnectionLost();

                    throw;
                }

                catch (System.Exception exception)
                {
                    Logger.Error(exception, "ServerTime.get");
                    throw;
                }
            }
        }

        /// <summary>
        /// Refreshes IsConnected cheaply: success raises the established or restored event on a
        /// transition, and an unreachable endpoint raises connection lost without throwing, while a
        /// timeout still throws.
        /// </summary>
        [DebuggerStepThrough]
        public void Ping()
        {
            try
            {
                CallServer(x => x.Ping());
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] Ping: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] Ping: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "Ping");
                throw;
            }
        }

        /// <summary>
        /// Uses the same best-effort handling as Ping: a missing endpoint is swallowed and a
        /// timeout is rethrown.
        /// </summary>
        public void ResetTimer(String id)
        {
            try
            {
                CallServer(x => x.ResetTimer(id));
                OnConnectionEstablished();
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] ResetTimer: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] ResetTimer: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "ResetTimer");
                throw;
            }
        }

        /// <summary>
        /// As an explicit implementation, this is reachable only through the interface; a success
        /// does not call OnConnectionEstablished and a missing endpoint is rethrown. The polling
        /// thread does not use this method and calls GetEvents on the channel directly in
        /// GetServerSideEvents.
        /// </summary>
        EventBase[] WCF.INetExamService.GetEvents(System.String id)
        {
            EventBase[] events = null;

            try
            {
                CallServer(
                    x =>
                    {
                        events = x.GetEvents(id);
                    });
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetEvents: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] GetEvents: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "GetEvents");
                throw;
            }

            return events;
        }

        /// <summary>
        /// Returns null when the endpoint is missing, so callers must treat null as "no connection"
        /// as well as whatever a null reply from the server means.
        /// </summary>
        public SharedNetExam.TicketDetails GetTicketDetails(System.String id)
        {
            try
            {
                Logger.Debug("[{0}] GetTicketDetails", id);
                SharedNetExam.TicketDetails details = null;
                CallServer(x => { details = x.GetTicketDetails(id); });
                OnConnectionEstablished();
                return details;
            }

            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetServerVersion: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
                return null;
            }

            catch (TimeoutException)
            {
                Logger.Error("[{0}] GetServerVersion: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "GetServerVersion");
                throw;
            }
        }

        /// <summary>
        /// On a missing endpoint this returns the enum's default value, which callers cannot tell
        /// apart from a server that really reports that value.
        /// </summary>
        public SharedNetExam.EServerVersion GetServerVersion()
        {
            try
            {
                Logger.Debug("[{0}] GetServerVersion", _serviceSettings.WorkPlaceNum);
                var version = default(SharedNetExam.EServerVersion);
                CallServer(x => { version = x.GetServerVersion(); });
                OnConnectionEstablished();
                return version;
            }

            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetServerVersion: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();
                return default(SharedNetExam.EServerVersion);
            }

            catch (TimeoutException)
            {
                Logger.Error("[{0}] GetServerVersion: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "GetServerVersion");
                throw;
            }
        }

        /// <summary>
        /// Set when the polling loop has announced a lost connection, so that the next successful
        /// pass rechecks the registration and the announcement is made only once per outage.
        /// </summary>
        private Boolean _hasShownConnectionLost;
        /// <summary>
        /// Set when the loop has announced a busy server after a timeout; the next successful pass
        /// clears it and announces that the server is available again.
        /// </summary>
        private Boolean _hasShownServerBusy;

        /// <summary>
        /// Runs the background thread's loop. On each pass it first rechecks the registration after
        /// an outage, tries to register if not registered, and fetches and dispatches events if
        /// registered, then clears the outage flags. The kind of failure sets the sleep before the
        /// next pass: 100 ms normally, 1000 ms after a rejection or a lost endpoint, 0 after a
        /// timeout and 500 ms after other communication errors.
        /// </summary>
        private void ManageServerSideEvents()
        {
            int interval;
            // Counts rejected or misconfigured registrations; it is only ever decremented, so the
            // limit applies over the whole life of the thread.
            int attempts = 5;
            // Wait(0) does not block; it only tests whether Dispose or the rejection limit has set
            // the stop event.
            while (!_eventsThreadStopEvent.Wait(0))
            {
                // The outer try only catches NullReferenceException; one raised in the catch
                // handlers below skips the sleep, and the next pass starts at once.
                try
                {
                    interval = 100;
                    try
                    {
                        // After an outage with an earlier successful registration, this asks the
                        // server whether the client must register again before event polling
                        // resumes.
                        if (_hasShownConnectionLost)
                        {
                            if (_registrationStatus != RegistrationStatus.NotRegistered)
                            {
                                bool needToRegister = false;
                                Logger.Info("Checking if client is still registered...");
                                CallServer(x =>
                                           needToRegister = x.CanInitialize(_id, MachineInfo.GetCPUId()));
                                if (needToRegister)
                                {
                                    Logger.Info("Client registration was purged. New registration required.");
                                    _registrationStatus = RegistrationStatus.NotRegistered;
                                    Logger.Debug($"ManageServerSideEvents _registrationStatus == {_registrationStatus}");
                                }
                                else
                                {
                                    Logger.Info("Client is still registred. Registration status: " +
                                                _registrationStatus);
                                    Logger.Debug($"ManageServerSideEvents _registrationStatus == {_registrationStatus}");
                                    // Announces the restored connection from a pool thread, so a
                                    // slow handler does not hold up polling.
                                    if (_registrationStatus == RegistrationStatus.Success)
                                    ThreadPool.QueueUserWorkItem(o => _eventHandlers.OnConnectionRestored());
                                }
                            }
                        }

                        // Also runs right after the reset above, so a purged registration is
                        // redone in the same pass.
                        if (_registrationStatus == RegistrationStatus.NotRegistered)
                        {
                            var status = TryRegister();

                            switch (status)
                            {
                                case RegistrationStatus.Rejected:
                                case RegistrationStatus.Misconfigurated:
                                    // The post-decrement compares the old value: with attempts
                                    // starting at 5, the test is false for 5, 4, 3, 2, 1 and 0 and
                                    // true at -1, so six rejections are retried after 1 s each and
                                    // the seventh stops the loop.
                                    if (attempts-- < 0)
                                    {
                                        // Unlike the other notifications, which are queued, this
                                        // is called directly on the polling thread.
                                        _eventHandlers.OnRegistrationRejected();
                                        _eventsThreadStopEvent.Set();
                                    }
                                    else
                                        interval = 1000;

                                    break;

                                case RegistrationStatus.AlreadyRegistered:
                                    // The field already holds NotRegistered here; the pass ends
                                    // without fetching events, and the next pass 100 ms later
                                    // tries to register again.
                                    _registrationStatus = RegistrationStatus.NotRegistered;
                                    Logger.Debug($"ManageServerSideEvents AlreadyRegistered _registrationStatus == {_registrationStatus}");
                                    break;

                                case RegistrationStatus.Success:
                                    _registrationStatus = RegistrationStatus.Success;
                                    // Called synchronously before events are fetched in this same
                                    // pass, so the handler learns of the registration before any
                                    // event of that pass is dispatched.
                                    _eventHandlers.OnRegistered();
                                    Logger.Debug($"ManageServerSideEvents Success _registrationStatus == {_registrationStatus}");
                                    break;
                            }
                        }

                        if (_registrationStatus == RegistrationStatus.Success)
                        {
                            GetServerSideEvents();
                        }

                        // Reached only when the whole pass succeeded, so the busy and lost flags
                        // are cleared only after the server has answered.
                        if (_hasShownServerBusy)
                        {
                            _hasShownServerBusy = false;
                            ThreadPool.QueueUserWorkItem(o => _eventHandlers.OnServerIsAvailable());
                        }

                        if (_hasShownConnectionLost)
                        {
                            _hasShownConnectionLost = false;
                        }
                    }

                    catch (EndpointNotFoundException exception)
                    {
                        // EndpointNotFoundException derives from CommunicationException, so this
                        // catch must stay ahead of the CommunicationException one.
                        Logger.Error(exception, "GetServerSideEvents");

                        _hasShownServerBusy = false;

                        // Announces the outage once; further failed passes retry every second
                        // without repeating it.
                        if (!_hasShownConnectionLost)
                        {
                            _hasShownConnectionLost = true;
                            ThreadPool.QueueUserWorkItem(o => _eventHandlers.OnConnectionLost());
                        }

                        interval = 1000;
                    }

                    catch (TimeoutException exception)
                    {
                        // Opening timeouts were already turned into EndpointNotFoundException by
                        // CallServer, so this timeout comes from the operation: the server is
                        // reachable but slow, and the next pass starts immediately.
                        Logger.Error(exception, "TimeoutException");

                        if (!_hasShownServerBusy)
                        {
                            _hasShownServerBusy = true;
                            ThreadPool.QueueUserWorkItem(o => _eventHandlers.OnServerIsBusy());
                        }

                        interval = 0;
                    }

                    catch (CommunicationException exception)
                    {
                        // Also receives fault replies rethrown by GetServerSideEvents and
                        // TryRegister; the not-registered fault has already reset the status, so
                        // the next pass registers again.
                        Logger.Error(exception, "CommunicationException");

                        _hasShownServerBusy = false;
                        int hResult = (int) _hresult.GetValue(exception, null);

                        // For this particular HResult the outage flag is set and connection lost
                        // is announced on every such failure, without the once-only test used
                        // above; other communication errors are retried after 500 ms.
                        if (hResult == unchecked((int) 0x80131501))
                        {
                            _hasShownConnectionLost = true;
                            interval = 1000;
                            ThreadPool.QueueUserWorkItem(o => _eventHandlers.OnConnectionLost());
                        }
                        else
                        {
                            interval = 500;
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs any other failure to NLog and to the trace listeners, then retries
                        // it after 100 ms.
                        Logger.Error(e, "Exception");
                        System.Diagnostics.Trace.WriteLine(e);
                        interval = 100;
                    }

                    Thread.Sleep(interval);
                }
                catch (NullReferenceException)
                {
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Every server call goes through here: it takes a new channel per call from the shared
        /// factory, opens it with a 30 s limit, uses it once for the executor and closes it in all
        /// cases. Results travel back through variables captured by the executor lambda, because
        /// this method returns nothing.
        /// </summary>
        private void CallServer(Action<WCF.INetExamService> executor, TimeSpan? timeout = null)
        {
            WCF.INetExamService proxy;

            try
            {
                // The factory is created on the first access to Value, so the first call also
                // builds it and loads the certificate.
                proxy = _service.Value.CreateChannel();
            }

            catch (System.ObjectDisposedException)
            {
                // Invalidates the lazy factory and retries once; a second ObjectDisposedException
                // is not caught and propagates.
                _service.InvalidateValue();
                proxy = _service.Value.CreateChannel();
            }

            var comObject = proxy as ICommunicationObject;

            try
            {
                // Only a positive timeout changes the channel's operation timeout, while null or
                // zero keeps the binding's value; only GetServerSideEvents passes one.
                if (timeout.HasValue && timeout.Value > TimeSpan.Zero)
                    (proxy as IContextChannel).Do(x => x.OperationTimeout = timeout.Value);

                comObject.Do(x => x.Open(TimeSpan.FromSeconds(30)));
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                // Both open failures are rethrown as a new EndpointNotFoundException without the
                // original as inner exception, so every caller treats "could not connect" the same
                // way whether the server was absent or slow to accept.
                throw new System.ServiceModel.EndpointNotFoundException();
            }

            catch (System.TimeoutException)
            {
                throw new System.ServiceModel.EndpointNotFoundException();
            }

            try
            {
                try
                {
                    executor(proxy);
                }

                catch (Exception exception)
                {
                    // Executor failures are logged here and again by each caller's catch, then
                    // propagate unchanged.
                    Logger.Error(exception);
                    throw;
                }
            }
            finally
            {
                // Closing in finally means a channel never outlives its call, even when the
                // executor throws.
                comObject.CloseSafe();
            }
        }

        /// <summary>
        /// Maps the server's registration answer and its known fault replies to a status: true
        /// gives Success and false gives Rejected. Faults whose detail type is
        /// ArgumentOutOfRangeException, UnauthorizedAccessException or AmbiguousMatchException give
        /// Misconfigurated, Rejected and AlreadyRegistered. Anything else is rethrown to the
        /// polling loop.
        /// </summary>
        [DebuggerStepThrough]
        private RegistrationStatus TryRegister()
        {
            RegistrationStatus status;

            try
            {
                var result = false;

                CallServer(x =>
                {
                    // Sends the workplace number and GetPCUniqueID, without the 500 ms pause that
                    // the public Initialize adds.
                    result = x.Initialize(_serviceSettings.WorkPlaceNum.ToString(), MachineInfo.GetPCUniqueID());
                });

                status = result ? RegistrationStatus.Success : RegistrationStatus.Rejected;
            }

            catch (FaultException<ExceptionDetail> exception)
            {
                // The server's exception type arrives as its full type name, so it is compared as
                // a string such as "System.ArgumentOutOfRangeException".
                string type = exception.Detail.Type;

                // Unmatched faults are rethrown from inside this catch block, so the sibling
                // catches below never see them; they reach the polling loop's
                // CommunicationException handler without being logged here.
                if (type == typeof(ArgumentOutOfRangeException).FullName)
                    status = RegistrationStatus.Misconfigurated;
                else if (type == typeof(UnauthorizedAccessException).FullName)
                    status = RegistrationStatus.Rejected;
                else if (type == typeof(AmbiguousMatchException).FullName)
                    status = RegistrationStatus.AlreadyRegistered;
                else
                    throw;
            }

            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] TryRegister: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] TryRegister: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "TryRegister");
                throw;
            }

            return status;
        }

        /// <summary>
        /// Performs one poll: it fetches the queued events for this client with a stretched
        /// operation timeout and hands each non-empty batch to InvokeHandlers on a pool thread so
        /// polling can continue. Endpoint failures here are only logged and rethrown, and the loop
        /// does the notifying.
        /// </summary>
        private void GetServerSideEvents()
        {
            var timeout = _serverSideEventsFetchTimeout;

            try
            {
                // The 3 s base, which is 30,000,000 ticks, times 1.5 gives 45,000,000 ticks, a 4.5
                // s operation timeout for this call.
                CallServer(channel =>
                           {
                               var result = channel.GetEvents(_id);

                               result.Do(x =>
                                                 {
                                                     // An empty batch queues nothing.
                                                     if (x.Any())
                                                         ThreadPool.QueueUserWorkItem(_ => InvokeHandlers(x));
                                                 });
                           }, TimeSpan.FromTicks((long) (timeout.Ticks*1.5)));
            }
            catch (EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetServerSideEvents: no endpoint", _serviceSettings.WorkPlaceNum);

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] GetServerSideEvents: timeout", _serviceSettings.WorkPlaceNum);
                throw;
            }

            catch (FaultException exception)
            {
                Logger.Error("[{0}] GetServerSideEvents: faultException", _serviceSettings.WorkPlaceNum);
                // Only the not-registered fault resets the registration; other fault replies pass
                // through unchanged, and the loop retries with the old status.
                if (exception is FaultException<WCF.Exceptions.ClientNotRegisteredException>)
                {
                    _registrationStatus = RegistrationStatus.NotRegistered;
                    // Clears IsConnected and notifies the handlers only if it was set.
                    OnConnectionLost();
                }
                throw;
            }

            catch (Exception exception)
            {
                Logger.Error(exception, "GetServerSideEvents");
                throw;
            }
        }

        /// <summary>
        /// Turns one batch of events into a single multicast delegate in server order and runs it
        /// as one queued work item, so a batch's handlers run one after another on one pool thread.
        /// Events of other types are skipped.
        /// </summary>
        private void InvokeHandlers(IEnumerable<EventBase> result)
        {
            // Starting from an empty delegate keeps invoker non-null, so a batch with no
            // recognised event still runs as a no-op.
            Action invoker = () => { };

            foreach (var item in result)
            {
                if (item is AssignStudentEvent)
                {
                    // Copied into a local declared inside the loop body, so each lambda captures
                    // its own event.
                    var assignStudentEvent = item as AssignStudentEvent;
                    invoker = invoker + new Action(() => _eventHandlers.OnStudentSet(assignStudentEvent.Student));
                    continue;
                }

                if (item is CloseClientAppEvent)
                {
                    invoker = invoker + new Action(() => _eventHandlers.OnCloseAppRequest());
                    continue;
                }

                if (item is SwitchPCOffEvent)
                {
                    invoker = invoker + new Action(() => _eventHandlers.OnSwitchPCOffRequest());
                    continue;
                }

                if (item is InterruptExamEvent)
                {
                    InterruptExamEvent interruptExamEvent = item as InterruptExamEvent;
                    invoker = invoker + new Action(() => _eventHandlers.OnInterruptExam(interruptExamEvent.Force));
                    continue;
                }
                if (item is SessionFinishedEvent)
                {
                    invoker = invoker + new Action(() => _eventHandlers.OnSessionFinished());
                    continue;
                }
                if (item is UpdateTimerEvent)
                {
                    var timeoutEvent = item as UpdateTimerEvent;
                    invoker = invoker + new Action(() => _eventHandlers.OnTimeoutUpdated(timeoutEvent.Timeout));
                    continue;
                }
            }

            // If one handler throws, the delegates after it in the chain do not run.
            ThreadPool.QueueUserWorkItem(o => invoker());
        }

        /// <summary>
        /// True for any OS version below 6.0, not only one release: for example 5.1 gives true and
        /// 6.1 gives false.
        /// </summary>
        private static Boolean IsWindowsXP
        {
            get { return Environment.OSVersion.Version < new Version(6, 0); }
        }

        /// <summary>
        /// Public and static so that any factory can receive the same client certificate from the
        /// embedded resource; on versions below 6.0 the key is loaded into the machine key store,
        /// and elsewhere default storage flags are used.
        /// </summary>
        public static void InitializeCredentials(System.ServiceModel.Description.ClientCredentials clientCredentials)
        {
            clientCredentials.ClientCertificate.Certificate = IsWindowsXP
                ? new X509Certificate2(Resources.cert, "", X509KeyStorageFlags.MachineKeySet)
                : new X509Certificate2(Resources.cert);

            clientCredentials.ServiceCertificate.Authentication.CertificateValidationMode =
                System.ServiceModel.Security.X509CertificateValidationMode.None;

            clientCredentials.ServiceCertificate.Authentication.RevocationMode =
                X509RevocationMode.NoCheck;
        }

        /// <summary>
        /// Gives the endpoint a fixed DNS identity, so the channel expects the server to present
        /// that identity rather than the host name in the URI.
        /// </summary>
        public static EndpointAddress CreateEndpointAddress(Uri remoteAddress)
        {
            EndpointIdentity endpointIdentity = EndpointIdentity.CreateDnsIdentity("NetExamSrv");

            return new EndpointAddress(remoteAddress,
                                       endpointIdentity);
        }

        private void OnChannelCorrupted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fires OnConnectionLost only on a change from connected to disconnected, so repeated
        /// failures while already disconnected stay silent.
        /// </summary>
        private void OnConnectionLost()
        {
            Logger.Debug("OnConnectionLost");
            if (IsConnected)
            {
                IsConnected = false;
                _eventHandlers.Do(x => x.OnConnectionLost());
            }
        }

        /// <summary>
        /// Fires only on a change from disconnected to connected: a registered client hears
        /// Restored, and otherwise Established is raised. IsConnected starts false and is set true
        /// only here, so the first call here always takes this branch.
        /// </summary>
        internal void OnConnectionEstablished()
        {
            Logger.Debug("OnConnectionEstablished");
            if (!IsConnected)
            {
                IsConnected = true;
                if (_registrationStatus == RegistrationStatus.Success)
                {
                    _eventHandlers.Do(x => x.OnConnectionRestored());
                }
                else
                {
                    _registrationStatus = RegistrationStatus.NotRegistered;
                    _eventHandlers.Do(x => x.OnConnectionEstablished());
                }

                Logger.Debug($"OnConnectionEstablished _registrationStatus == {_registrationStatus}");
            }
        }

        /// <summary>
        /// Lets other code in the assembly mark the connection as lost under the same
        /// once-per-transition rule.
        /// </summary>
        internal void RaiseConnectionLost()
        {
            OnConnectionLost();
        }
        public IAsyncResult BeginGetTicket(string id, AsyncCallback callback, object asyncState)
        {
            throw new Exception("BeginGetTicket");
        }
        public WCF.TicketContract EndGetTicket(IAsyncResult result)
        {
            throw new Exception("EndGetTicket");
        }
        /// <summary>
        /// Shares ActionGetTicket with GetRandomTicket; the flag picks which server operation is
        /// called.
        /// </summary>
        public WCF.TicketContract GetTicket(System.String id)
        {
            return ActionGetTicket(id);
        }
        public WCF.TicketContract GetRandomTicket(System.String id)
        {
            return ActionGetTicket(id, true);
        }

        /// <summary>
        /// Rethrows every failure after logging; unlike most calls here, a success does not call
        /// OnConnectionEstablished, so fetching a ticket never sets IsConnected to true.
        /// </summary>
        private WCF.TicketContract ActionGetTicket(System.String id, bool isRandomTicketRequest = false)
        {
            Logger.Debug("ActionGetTicket " + id);
            WCF.TicketContract ticket = null;
            try
            {
                if (isRandomTicketRequest)
                {
                    CallServer(x => { ticket = x.GetRandomTicket(id); });
                }
                else
                {
                    CallServer(x => { ticket = x.GetTicket(id); });
                }
                return ticket;
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] ActionGetTicket: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] ActionGetTicket: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "ActionGetTicket");

                throw;
            }
        }
        /// <summary>
        /// Handles failures like ActionGetTicket: every failure is rethrown, and a success leaves
        /// IsConnected unchanged.
        /// </summary>
        public WCF.TicketContract GetBonusTicket(System.String id)
        {
            try
            {
                WCF.TicketContract ticket = null;

                CallServer(
                    x =>
                    {
                        ticket = x.GetBonusTicket(id);
                    });

                return ticket;
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetBonusTicket: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] GetBonusTicket: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "GetBonusTicket");
                throw;
            }
        }

        /// <summary>
        /// Rethrows every failure, including a missing endpoint, and leaves IsConnected untouched
        /// on success; a null reply passes through as null.
        /// </summary>
        public System.String GetDBPasswd()
        {
            try
            {
                string passwd = null;

                CallServer(
                    x =>
                    {
                        passwd = x.GetDBPasswd();
                    });

                return passwd;
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetDBPasswd: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] GetDBPasswd: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "GetDBPasswd");
                throw;
            }
        }

        /// <summary>
        /// Unlike GetImage, which returns an empty list on a missing endpoint, this rethrows; the
        /// server's list is returned as it is, null included.
        /// </summary>
        public List<WCF.ImageContract> GetImagesByHash(Guid[] imageHashes)
        {
            try
            {
                List<WCF.ImageContract> imageContract = null;

                CallServer(
                    x =>
                    {
                        imageContract = x.GetImagesByHash(imageHashes);
                    });

                return imageContract;
            }

            catch (System.ServiceModel.EndpointNotFoundException)
            {
                Logger.Error("[{0}] GetImagesByHash: no endpoint", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.TimeoutException)
            {
                Logger.Error("[{0}] GetImagesByHash: timeout", _serviceSettings.WorkPlaceNum);
                OnConnectionLost();

                throw;
            }

            catch (System.Exception exception)
            {
                Logger.Error(exception, "GetImagesByHash");
                throw;
            }
        }
        #endregion
    }
}
