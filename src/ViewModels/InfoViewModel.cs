/*
 * Drives the pre-exam information screen. When the server client raises its info event, or its
 * is-it-you event on a GTSRB server, a handler starts a ticket download and fills the student,
 * terminal and date fields. The download task sits in one field that the download continuation and
 * the start command both read. The start command stays disabled until that task has finished
 * without fault or cancellation, client info exists and the lesson is in its ViewInfo status.
 * Starting the exam clears the task and moves the client to its ticket-in-progress state.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Catel.Data;
using Catel.IO;
using Catel.MVVM;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.Localization;
using NetExamClient.Converters;
using NetExamClient.Service;
using NLog;
using SharedNetExam;
using SharedNetExam.Legacy;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    public class InfoViewModel : ViewModelBase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each property is registered with Catel, which stores its value and notifies the bound
        /// view of changes.
        /// </summary>
        public static readonly PropertyData WebAddressProperty = RegisterProperty(nameof(WebAddress), typeof(Uri));
        public static readonly PropertyData StudentNameProperty = RegisterProperty(nameof(StudentName), typeof(string));
        public static readonly PropertyData StudentCategoryProperty =
            RegisterProperty(nameof(StudentCategory), typeof(string));

        public static readonly PropertyData StudentBirthdayProperty =
            RegisterProperty(nameof(StudentBirthday), typeof(DateTime));

        public static readonly PropertyData TerminalNumberProperty =
            RegisterProperty(nameof(TerminalNumber), typeof(int));

        public static readonly PropertyData TodayDateProperty =
            RegisterProperty(nameof(TodayDate), typeof(DateTime));

        public static readonly PropertyData StatusProperty = RegisterProperty(nameof(Status), typeof(string));

        private readonly Service.IPrevPageService _prevPageService;
        private readonly ISrvClient _srvClient;
        private readonly ILessonService _lessonService;
        private readonly ILocalizationService _localizationService;
        private readonly IInfoFileService _infoFileService;

        /// <summary>
        /// The ticket download started by ShowInfoAndDownloadTicket. It is null before the first
        /// load and again once the exam has started, which keeps StartExam disabled in both cases.
        /// </summary>
        private Task _ticketLoad;

        public InfoViewModel(EServerVersion serverVersion, Service.IPrevPageService prevPageService, ISrvClient srvClient,
            ILessonService lessonService, ILocalizationService localizationService,
             IInfoFileService infoFileService)
        {
            _prevPageService = prevPageService;
            _srvClient = srvClient;
            _lessonService = lessonService;
            _localizationService = localizationService;
            _infoFileService = infoFileService;

            // The unbraced if covers only the next line. The is-it-you event is handled here only
            // for GTSRB servers, while the info event is always handled, and both lead to the same
            // loading routine.
            if (serverVersion==EServerVersion.GTSRB)
            _srvClient.ExecuteIsItYou += OnExecuteIsItYou;
            _srvClient.ExecuteInfo += OnExecuteInfo;
        }

        public Uri WebAddress
        {
            get => GetValue<Uri>(WebAddressProperty);
            set => SetValue(WebAddressProperty, value);
        }

        public string StudentName
        {
            get => GetValue<string>(StudentNameProperty);
            set => SetValue(StudentNameProperty, value);
        }

        public string StudentCategory
        {
            get => GetValue<string>(StudentCategoryProperty);
            set => SetValue(StudentCategoryProperty, value);
        }

        public DateTime StudentBirthday
        {
            get => GetValue<DateTime>(StudentBirthdayProperty);
            set => SetValue(StudentBirthdayProperty, value);
        }

        public int TerminalNumber
        {
            get => GetValue<int>(TerminalNumberProperty);
            set => SetValue(TerminalNumberProperty, value);
        }

        public DateTime TodayDate
        {
            get => GetValue<DateTime>(TodayDateProperty);
            set => SetValue(TodayDateProperty, value);
        }

        public string Status
        {
            get => GetValue<string>(StatusProperty);
            // The stored status is always upper-cased, so the code clears it with an empty string
            // rather than null.
            set => SetValue(StatusProperty, value.ToUpper());
        }

        #region StartExamCommand

        private Command _startExamCommand;

        public Command StartExam =>
            _startExamCommand ?? (_startExamCommand =
                new Command(StartExamCommand, CanStartExamCommand));

        private void StartExamCommand()
        {
            Logger.Info("Клик на начать тестирование");

            // Blocks the caller until the download ends. CanStartExamCommand already requires a
            // completed, non-faulted task, so this normally returns at once.
            _ticketLoad.Wait();

            // Clearing the task makes CanStartExamCommand false, so a second click cannot start
            // the exam twice. The view is refreshed before the client switches state.
            _ticketLoad.ContinueWith(task =>
            {
                _ticketLoad = null;
                StartExam.RaiseCanExecuteChanged();
                _srvClient.GotoProgressingTicketState();
            });
        }

        /// <summary>
        /// The null-conditional comparison turns a missing task into false, so the later checks
        /// never see null.
        /// </summary>
        private bool CanStartExamCommand() =>
            _srvClient.ClientInfo != null
            && _ticketLoad?.IsCompleted == true
            && !_ticketLoad.IsFaulted
            && !_ticketLoad.IsCanceled
            && _lessonService?.Status == ELessonStatus.ViewInfo;

        #endregion StartExamCommand

        #region GoToPrevWindowCommand

        private Command _goToPrevWindowCommandCommand;

        public event EventHandler OnPrevPageEvent;

        protected virtual void OnOnPrevPageEvent()
        {
            var handler = OnPrevPageEvent;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public Command GoToPrevWindowCommandCommand => _goToPrevWindowCommandCommand ?? (
                                                    _goToPrevWindowCommandCommand =
                                                        new Command(GoToPrevWindowCommand,
                                                            CanGoToPrevWindowCommand));

        private void GoToPrevWindowCommand()
        {
            OnOnPrevPageEvent();
        }

        /// <summary>
        /// Going back is possible only when the previous-page service holds a page.
        /// </summary>
        private bool CanGoToPrevWindowCommand() => _prevPageService.PrevPage != null;

        #endregion GoToPrevWindowCommand

        /// <summary>
        /// Forces a garbage collection and resets the lesson. It then returns the server load task
        /// without awaiting it, and the caller attaches its own continuation.
        /// </summary>
        private Task BeginDownloadTickets()
        {
            Logger.Trace("BeginDownloadTickets");

            GC.Collect();

            _lessonService.NewLesson();
            return _srvClient.LoadTicket();
        }

        private void OnExecuteIsItYou(ClientInfo clientInfo)
        {
            Logger.Debug("OnExecuteIsItYou", clientInfo.Name);
            ShowInfoAndDownloadTicket();
        }

        private void OnExecuteInfo()
        {
            Logger.Debug("OnExecuteInfo");
            ShowInfoAndDownloadTicket();
        }

        private void ShowInfoAndDownloadTicket()
        {
            Logger.Debug("ShowInfoAndDownloadTicket");
            _ticketLoad = BeginDownloadTickets();

            // After the load, the image ids of the received ticket's questions are cached. Any
            // failure there is only logged, so the status update below still happens.
            _ticketLoad.ContinueWith((t) =>
            {
                try
                {
                    var guids = _srvClient.Ticket.Return(x => x.Questions.Select(s => s.ImageId), null);
                    if (guids!=null)
                        ImageGuidToImageSourceConverter.Caching(guids, true);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                // A load without an exception clears the loading message. A faulted load sends the
                // client back to its default state with a localized no-connection message.
                if (t.Exception == null)
                    Status = "";
                else
                {
                    _srvClient.GoToDefaultState(
                        _localizationService.GetValueOrDefault("SrvClient.NoConnectServer", "Нет подключения к серверу."));
                    Logger.Info("GetTicketException: " + t.Exception.ToString());
                }
            });

            // These fields are filled at once, while the download is still running.
            Status = _localizationService.GetValueOrDefault("Info.Loading", "Загрузка данных...");
            TerminalNumber = _srvClient.WorkPlaceNum;
            TodayDate = DateTime.Now;

            string location = Assembly.GetEntryAssembly()?.Location;
            string directoryName = Path.GetDirectoryName(location);
            // The procedure counts as ticket-based when it is Ticket or TicketSKSAndTicketTrawl.
            // The info service uses this flag together with the procedure to pick the page file.
            bool isTicketProcedure = _srvClient.ClientInfo.TestProcedure == ETestProcedures.TicketSKSAndTicketTrawl ||
                _srvClient.ClientInfo.TestProcedure == ETestProcedures.Ticket;
            // The page is looked up in an Info folder beside the entry assembly and exposed as an
            // absolute URI, so the combined path must be rooted.
            directoryName = Path.Combine(directoryName, "Info\\" + _infoFileService.GetFileName(_srvClient.ClientInfo.TestProcedure, isTicketProcedure));
            WebAddress = new Uri(directoryName, UriKind.Absolute);
            StudentName = _srvClient.ClientInfo.Name.ToUpper();
            StudentCategory = _srvClient.ClientInfo.CategoryName;
            // A missing birthday falls back to today's date.
            if (_srvClient.ClientInfo.Birthday.HasValue)
                StudentBirthday = _srvClient.ClientInfo.Birthday.Value;
            else
                StudentBirthday=DateTime.Now;
        }
    }
}
