using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Forward.Toolkit.Localization;
using NetExamClient.Settings;
using NLog;
using SharedNetExam;
using SharedNetExam.WCF;

namespace NetExamClient.Service
{
    /// <summary>
    ///     Логика обмена с сервером: регистрация рабочего места, события сервера, состояния и билеты
    /// </summary>
    public class SrvClient : ISrvClient
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IServiceSettings _serviceSettings;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Background server calls started by Run, kept so that WaitTasks and Close can wait for
        /// them.
        /// </summary>
        private readonly List<Task> _tasks = new List<Task>();
        private readonly Stopwatch _countdown = new Stopwatch();
        /// <summary>
        /// The remaining time at the moment _countdown last restarted: 20:00 set and 3 minutes gone
        /// gives GetTimeOut 17:00.
        /// </summary>
        private TimeSpan _timeOut;
        private NetExamServiceClient _client;
        /// <summary>
        /// True from a lost link until it is restored, so repeated losses save the page only once.
        /// </summary>
        private bool _stateSaved;

        public SrvClient(IServiceSettings serviceSettings, ILocalizationService localizationService)
        {
            _serviceSettings = serviceSettings;
            _localizationService = localizationService;
        }

        public event Action<string> ExecuteDefault;
        public event Action<ClientInfo> ExecuteIsItYou;
        public event Action ExecuteInfo;
        public event Action ExecuteTicket;
        public event Action ExecuteInterrupt;
        public event Action<Guid, bool> ExecuteQuestion;
        public event Action<ClientTestingStatus> ChangedStatus;
        public event Action TicketLoading;
        public event Action TicketLoaded;
        public event Action Registered;
        public event Action SaveState;
        public event Action RestoreStateEvent;
        public event Action Shutdown;

        public int WorkPlaceNum => _serviceSettings.WorkPlaceNum;
        public bool IsOpen => _client?.IsConnected == true;
        public bool NewTicketRequested { get; private set; }
        public bool ExplicitTicketMode => ClientInfo?.ExplicitTicketMode == true;
        public ClientInfo ClientInfo { get; private set; }
        public TicketContract Ticket { get; private set; }
        public TicketContract TicketBonus { get; private set; }
        public ClientTestingStatus Status { get; private set; }

        /// <summary>
        /// Every call to the server names this workplace by its number as text.
        /// </summary>
        private string Id => WorkPlaceNum.ToString();

        private string NoConnectText =>
            _localizationService.GetValueOrDefault("SrvClient.NoConnectServer", "Нет подключения к серверу.");

        /// <summary>
        /// Starts the client: its thread registers the workplace and then fetches the server's events.
        /// </summary>
        public void Connect()
        {
            var address = ServiceAddress(_serviceSettings);
            Logger.Info("Connect {0}", address);
            // This object is passed as the event handler, so the server's events arrive at the
            // IServerEventHandlers members below.
            _client = new NetExamServiceClient(address, this, _serviceSettings);
        }

        internal static Uri ServiceAddress(IServiceSettings settings) =>
            new Uri($"net.tcp://{settings.ServerName}:{settings.Port}/NetExamService");

        /// <summary>
        /// The server's remaining time: the student's time-out until the countdown starts, then the
        /// last value set less the time since.
        /// </summary>
        public TimeSpan GetTimeOut() =>
            _countdown.IsRunning ? _timeOut - _countdown.Elapsed : ClientInfo?.TimeOut ?? TimeSpan.Zero;

        /// <summary>
        /// Like the other direct client calls, this needs Connect first; _client is null before it
        /// and after Close.
        /// </summary>
        public EServerVersion GetServerVersion() => _client.GetServerVersion();

        public TicketDetails GetTicketDetails() => _client.GetTicketDetails(Id);

        public void WaitTasks()
        {
            Task[] tasks;
            // The list is copied under the lock, so Run can add tasks while this waits.
            lock (_tasks) tasks = _tasks.ToArray();
            try
            {
                // WaitAll waits for every task even when some fail; the failures are only logged
                // here, never rethrown.
                Task.WaitAll(tasks);
            }
            catch (AggregateException e)
            {
                Logger.Error(e);
            }
        }

        public void Close()
        {
            // Pending answers and statuses go out before the workplace unregisters.
            WaitTasks();
            if (_client == null) return;
            // The event thread is stopped first, so it does not register the workplace again.
            ((IDisposable)_client).Dispose();
            _client.Unregister(Id);
            _client = null;
        }

        public void RequestNewTicket() => RequestTicket(false);

        public void RequestNewRandomTicket() => RequestTicket(true);

        private void RequestTicket(bool isRandom)
        {
            // Set at once on the calling thread, before the ticket arrives.
            NewTicketRequested = true;
            Run(() =>
            {
                // While the ticket loads, GetTimeOut gives the student's full time-out.
                _countdown.Reset();
                TicketLoading?.Invoke();
                Ticket = isRandom ? _client.GetRandomTicket(Id) : _client.GetTicket(Id);
                // A new ticket drops the bonus ticket of the previous one.
                TicketBonus = null;
                TicketLoaded?.Invoke();
                // This runs on the background thread, so ExecuteTicket and ChangedStatus handlers
                // are raised off the UI thread.
                GotoProgressingTicketState();
            });
        }

        public void RequestBonusTicket()
        {
            // This blocks the caller, unlike the main ticket request.
            TicketBonus = _client.GetBonusTicket(Id);
        }

        /// <summary>
        /// The ticket is reloaded without changing the status or the countdown, unlike
        /// RequestTicket.
        /// </summary>
        public Task LoadTicket() => Run(() =>
        {
            Ticket = _client.GetTicket(Id);
            TicketLoaded?.Invoke();
        });

        public void ItIsMe() => _client.ItIsMe(ClientInfo);

        public bool SendAnswer(IEnumerable<AnswerContract> answers, int questionNum, bool isBonus)
        {
            // The answers are copied before queuing, so later changes to the source list do not
            // reach the server.
            var list = answers.ToList();
            Run(() => _client.SendUserAnswer(Id, questionNum, isBonus, list));
            // Always true: the send runs in the background, and a failure shows only in the log
            // written by WaitTasks.
            return true;
        }

        public bool SendActiveBlocks(IList<int> bonusBlocks)
        {
            var blocks = bonusBlocks.ToList();
            Run(() => _client.SendActiveBonusBlock(Id, blocks));
            return true;
        }

        /// <summary>
        /// Reports the status to the server, then raises ChangedStatus.
        /// </summary>
        public bool SetClientStatus(ClientTestingStatus status)
        {
            Logger.Info("SetClientStatus {0}", status);
            Status = status;
            // Status changes before the send, so it holds the new value even when the send throws
            // and ChangedStatus is not raised.
            _client.SendClientStatus(Id, status);
            ChangedStatus?.Invoke(status);
            // The result tells whether the link was still up after sending.
            return IsOpen;
        }

        public void Reregister() => _client.Reregister(Id);

        public bool SetViewQuestion(Guid questionId, int questionNum, bool isBonus, bool value)
        {
            Run(() => _client.SetViewQuestion(Id, questionId, questionNum, isBonus, value));
            // Raised at once, without waiting for the server to take the change.
            ExecuteQuestion?.Invoke(questionId, value);
            return true;
        }

        public void ShutdownIncorrectData()
        {
            Logger.Warn("ShutdownIncorrectData");
            OnShutdown();
        }

        private Task Run(Action action)
        {
            lock (_tasks)
            {
                // Finished tasks are dropped here, so the list keeps only tasks that are still
                // running or were just started.
                _tasks.RemoveAll(t => t.IsCompleted);
                var task = Task.Run(action);
                _tasks.Add(task);
                return task;
            }
        }

        #region переключалки состояний

        public void GotoInfoState()
        {
            // A confirmed identity is reported to the server before the instructions show.
            if (ClientInfo?.IsOk == true) ItIsMe();
            SetClientStatus(ClientTestingStatus.ViewInfo);
            ExecuteInfo?.Invoke();
        }

        public void GotoIsItYouState(ClientInfo clientinfo)
        {
            // ClientInfo is replaced before the status is sent, so the handlers already see the
            // new student.
            ClientInfo = clientinfo;
            SetClientStatus(ClientTestingStatus.WaitIsItYou);
            ExecuteIsItYou?.Invoke(clientinfo);
        }

        public void GoToDefaultState(string text)
        {
            SetClientStatus(ClientTestingStatus.None);
            ExecuteDefault?.Invoke(text);
        }

        public void GotoProgressingTicketState()
        {
            // The server's timer is reset first; the local countdown then runs from the full
            // time-out, so 20 minutes shows 20:00 and counts down from there.
            _client.ResetTimer(Id);
            _timeOut = ClientInfo?.TimeOut ?? TimeSpan.Zero;
            _countdown.Restart();
            SetClientStatus(ClientTestingStatus.ProcessingTicket);
            ExecuteTicket?.Invoke();
        }

        public void OnSaveState() => SaveState?.Invoke();

        public void OnRestoreStateEvent() => RestoreStateEvent?.Invoke();

        public void OnShutdown() => Shutdown?.Invoke();

        #endregion

        #region IServerEventHandlers

        public void OnRegistered()
        {
            Logger.Info("Registered");
            Registered?.Invoke();
            // After registration the workplace waits on the default page with no message.
            GoToDefaultState("");
        }

        public void OnRegistrationRejected()
        {
            // The workplace number follows the message after a space.
            ExecuteDefault?.Invoke(_localizationService.GetValueOrDefault("SrvClient.NoRegister",
                "Сервер не подтвердил регистрацию рабочего места") + " " + WorkPlaceNum);
        }

        public void OnConnectionEstablished() => Logger.Info("Connection established");

        /// <summary>
        /// The page is saved once, when the link goes, and shown again when it comes back.
        /// </summary>
        public void OnConnectionLost()
        {
            if (!_stateSaved)
            {
                _stateSaved = true;
                OnSaveState();
            }
            ExecuteDefault?.Invoke(NoConnectText);
        }

        public void OnConnectionRestored()
        {
            // A restore without an earlier loss has no saved page to show.
            if (!_stateSaved) return;
            _stateSaved = false;
            OnRestoreStateEvent();
        }

        /// <summary>
        /// A busy server is handled like a lost link: the page is saved and the no-connection text
        /// is shown.
        /// </summary>
        public void OnServerIsBusy() => OnConnectionLost();

        public void OnServerIsAvailable() => OnConnectionRestored();

        public void OnStudentSet(ClientInfo student)
        {
            Logger.Info("Student set: {0}", student.Name);
            // A newly assigned student starts with no ticket, no bonus ticket and a stopped
            // countdown.
            NewTicketRequested = false;
            Ticket = null;
            TicketBonus = null;
            _countdown.Reset();
            GotoIsItYouState(student);
            // Only an ABCD server has the confirmation page; elsewhere the instructions follow at once.
            if (GetServerVersion() != EServerVersion.ABCD)
            {
                // student is the same object ClientInfo now holds, so GotoInfoState sees IsOk and
                // reports the identity through ItIsMe.
                student.IsOk = true;
                GotoInfoState();
            }
        }

        public void OnInterruptExam(bool force)
        {
            Logger.Info("Interrupt, force = {0}", force);
            ExecuteInterrupt?.Invoke();
            // force is only logged; both kinds of interruption end on the default page.
            GoToDefaultState("");
        }

        public void OnSessionFinished() => GoToDefaultState("");

        public void OnTimeoutUpdated(TimeSpan timeout)
        {
            // The server sends the new remaining time; 05:00 received gives 04:30 thirty seconds
            // later.
            _timeOut = timeout;
            _countdown.Restart();
        }

        public void OnCloseAppRequest() => OnShutdown();

        public void OnSwitchPCOffRequest()
        {
            // Shutdown handlers run first, then Windows is told to shut down (/s) with no delay
            // (/t 0).
            OnShutdown();
            Process.Start("shutdown", "/s /t 0");
        }

        #endregion
    }
}
