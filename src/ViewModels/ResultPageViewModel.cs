/*
 * Drives the modal page shown when a test attempt ends. It listens for lesson status changes and
 * maps each one to a page type. The page type's setter fills in the localized reason text, the
 * pass/fail text and flag, and whether a new ticket may be requested. On a bonus-ticket page a
 * one-shot ten-second timer starts, and when it fires, or when the user continues first, the
 * lesson service is asked for the bonus ticket. The commands pass new-test, view-errors and
 * continue requests to the lesson service, and closing the page unsubscribes from the service and
 * disposes the timer.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using Catel.Data;
using Catel.MVVM;
using Forward.Toolkit.Localization;
using NetExamClient.Service;
using Timer = System.Timers.Timer;

namespace NetExamClient.ViewModels
{
    /// <summary>
    /// ViewModel модальной страницы окончания тестирования
    /// </summary>
    public class ResultPageViewModel : ViewModelBase, IDisposable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultPageViewModel"/> class.
        /// </summary>
        protected ResultPageViewModel()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultPageViewModel"/> class.
        /// </summary>
        /// <param name="lessonService">The test service.</param>
        /// <param name="srvClient"></param>
        /// <param name="localizationService"></param>
        public ResultPageViewModel(ILessonService lessonService, ISrvClient srvClient, ILocalizationService localizationService)
        {
            _lessonService = lessonService;
            _srvClient = srvClient;
            _localizationService = localizationService;
            // This subscription is what makes the page react to the lesson; Dispose removes it so
            // the service stops calling into a closed page.
            _lessonService.ChangedStatus += LessonChangeStatusEvent;
            // инициализируем таймер отсчета без выбора вопросов
            _timer.Interval = 10000;
            // With AutoReset off the timer fires once per Start, so the bonus request is issued a
            // single time after the 10000 ms interval.
            _timer.AutoReset = false;
            _timer.Elapsed += TimerElapsed;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Признак успешной сдачи
        /// </summary>
        public bool Result
        {
            get => GetValue<bool>(ResultProperty);
            set => SetValue(ResultProperty, value);
        }

        public string ResultText
        {
            get => GetValue<string>(ResultTextProperty);
            set => SetValue(ResultTextProperty, value);
        }

        public string Factor
        {
            get => GetValue<string>(FactorProperty);
            set => SetValue(FactorProperty, value);
        }

        public bool IsCanNewTicket
        {
            get => GetValue<bool>(IsCanNewTicketProperty);
            set => SetValue(IsCanNewTicketProperty, value);
        }

        /// <summary>
        /// Plain backing field rather than a registered property; the setter raises the change
        /// notification itself once the dependent properties are updated.
        /// </summary>
        private ResultPageType _resultPageType;
        /// <summary>
        /// Тип страницы
        /// </summary>
        public ResultPageType ResultPageType
        {
            get => _resultPageType;
            set
            {
                _resultPageType = value;
                // Each case sets the reason text; ResultText and Result together express pass or
                // fail.
                switch (_resultPageType)
                {
                    case ResultPageType.AnswersCorrect:
                        Factor = _localizationService.GetValueOrDefault("ResultPage.AnswersCorrect", "Вы ответили правильно.");
                        ResultText = _localizationService.GetValueOrDefault("ResultPage.Done", "сдал");
                        Result = true;
                        break;
                    case ResultPageType.AnswerErrors:
                        Factor = _localizationService.GetValueOrDefault("ResultPage.AnswerErrors", "Вы превысили допустимое количество ошибок.");
                        ResultText = _localizationService.GetValueOrDefault("ResultPage.Undone", "не сдал");
                        Result = false;
                        break;
                    case ResultPageType.TimeOut:
                        Factor = _localizationService.GetValueOrDefault("ResultPage.TimeOut", "Закончилось отведенное для ответов время.");
                        // On timeout the page type does not imply the outcome, so pass or fail
                        // comes from the lesson service's IsCorrect at the moment the type is set.
                        ResultText = _lessonService.IsCorrect ? _localizationService.GetValueOrDefault("ResultPage.Done", "сдал") : _localizationService.GetValueOrDefault("ResultPage.Undone", "не сдал");
                        Result = _lessonService.IsCorrect;
                        break;
                    case ResultPageType.BonusTicket:
                        Factor = _localizationService.GetValueOrDefault("ResultPage.BonusTicket", "По результатам сдачи вам будут назначены дополнительные вопросы.");
                        // No pass/fail text is shown while the outcome depends on the extra
                        // questions, and Result keeps its previous value.
                        ResultText = null;
                        // запускаем таймер времени
                        _timer.Start();
                        break;
                }

                // A new ticket is offered only when the client info explicitly allows it and the
                // page is not a bonus-ticket page, and a null ClientInfo yields false. Example: if
                // ClientInfo allows it, a TimeOut page gives true and a BonusTicket page gives
                // false.
                IsCanNewTicket = _srvClient.ClientInfo?.IsCanNewTicket == true && _resultPageType != ResultPageType.BonusTicket;
                // Raised after the dependent properties so bindings see the finished state.
                RaisePropertyChanged(nameof(ResultPageType));
            }
        }

        #endregion

        #region Commands

        private Command _getNewTestRequestCommand;
        public Command GetNewTestRequestCommand =>
            _getNewTestRequestCommand ?? (_getNewTestRequestCommand =
                new Command(GetNewTestRequest, CanGetNewTestRequest));

        private void GetNewTestRequest()
        {
            _lessonService.GetNewTestRequest(false);
        }

        private bool CanGetNewTestRequest()
        {
            // Enabled only when no new ticket request is pending, the page allows new tickets,
            // client info exists and the lesson is in ViewErrors, Fail or Success; TryMore and
            // other statuses keep it disabled.
            return !_srvClient.NewTicketRequested && IsCanNewTicket && _srvClient.ClientInfo != null && (_lessonService.Status == ELessonStatus.ViewErrors || _lessonService.Status == ELessonStatus.Fail || _lessonService.Status == ELessonStatus.Success);
        }

        private Command _showErrorsCommand;
        public Command ShowErrorsCommand => _showErrorsCommand ?? (_showErrorsCommand = new Command(ShowErrors));

        private void ShowErrors()
        {
            _lessonService.ViewErrors();
        }

        private Command _continueCommand;
        public Command ContinueCommand => _continueCommand ?? (_continueCommand = new Command(Continue));

        private void Continue()
        {
            // останавливаем таймер
            _timer.Stop();
            // Stopping the timer first keeps a pending tick from sending a second bonus request
            // after the user has already continued.
            _lessonService.SetBonusTicketRequest();
        }

        #endregion

        #region Methods

        private void LessonChangeStatusEvent(ELessonStatus state)
        {
            // Re-evaluated on every status change because CanGetNewTestRequest depends on the
            // lesson status.
            GetNewTestRequestCommand?.RaiseCanExecuteChanged();
            // Checks run in priority order: Success, then TryMore, then an expired time limit,
            // then Fail. Example: a Fail status with TimeOut at zero shows the TimeOut page, while
            // a Fail with time left shows AnswerErrors.
            if (state == ELessonStatus.Success)
            {
                ResultPageType = ResultPageType.AnswersCorrect;
                return;
            }

            if (state == ELessonStatus.TryMore)
            {
                ResultPageType = ResultPageType.BonusTicket;
                return;
            }

            // This check ignores the status, so any status other than Success or TryMore shows the
            // TimeOut page once no time remains.
            if (_lessonService.TimeOut <= TimeSpan.Zero)
            {
                ResultPageType = ResultPageType.TimeOut;
                return;
            }


            // Reached only with time left; any other status leaves the current page type
            // unchanged.
            if (state == ELessonStatus.Fail)
            {
                ResultPageType = ResultPageType.AnswerErrors;
            }
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Takes the same path as the Continue button, so the bonus ticket is requested
            // automatically if the user does not press it within the interval.
            Continue();
        }
        #endregion


        /// <summary>
        /// Catel-registered properties; setting them through SetValue raises change notification
        /// for bindings.
        /// </summary>
        public static readonly PropertyData ResultProperty = RegisterProperty(nameof(Result), typeof(bool), null, null, true, true, true);
        private readonly ILessonService _lessonService;
        private readonly ISrvClient _srvClient;
        private readonly ILocalizationService _localizationService;

        public static readonly PropertyData ResultTextProperty = RegisterProperty(nameof(ResultText), typeof(string), null, null, true, true, true);

        public static readonly PropertyData FactorProperty =
            RegisterProperty(nameof(Factor), typeof(string), null, null, true, true, true);

        public static readonly PropertyData IsCanNewTicketProperty = RegisterProperty(nameof(IsCanNewTicket), typeof(bool), null, null, true, true, true);
        /// <summary>
        /// Created with every instance, but configured and subscribed only by the constructor that
        /// receives the services.
        /// </summary>
        private readonly Timer _timer = new Timer();

        /// <summary>
        /// Cleanups this instance.
        /// </summary>
        public void Dispose()
        {
            // Detaching from the lesson service matters most, because its event would otherwise
            // keep this view model reachable and keep updating it after the page closes.
            _lessonService.ChangedStatus -= LessonChangeStatusEvent;
            _timer.Elapsed -= TimerElapsed;
            _timer?.Dispose();
        }

        protected override Task OnClosingAsync()
        {
            // Releases the subscription and the timer before the base closing logic runs.
            Dispose();
            return base.OnClosingAsync();
        }
    }
}
