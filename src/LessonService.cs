/*
 * Tracks one exam attempt on the client. It turns the server client's testing status into a local
 * lesson status, builds question view models from the main and bonus tickets, and decides when the
 * attempt ends, whether it passed, and whether it earns a bonus round. Server status changes go
 * through the private OnChangedStatus mapping into the Status setter. The setter raises the
 * protected OnChangedStatus, which starts or stops a countdown timer and notifies subscribers.
 * Each timer tick runs on the WPF dispatcher and counts TimeOut down, resynchronising it with the
 * server. ValidateLesson and Abort pick the outcome, and InvalidateTryMore fills _tryMore and
 * _bonusBlocks, which switch CanNext, IsCorrect and IsEnd over to the bonus ticket filtered by
 * those blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using System.Windows;
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.Localization;
using Microsoft.Practices.Prism;
using NLog;
using NetExamClient.Database;
using NetExamClient.Service;
using NetExamClient.ViewModels;
using SharedNetExam.Legacy;
using SharedNetExam.WCF;
using Timer = System.Timers.Timer;

namespace NetExamClient
{
    /// <summary>
    /// Сервис для работы с экзаменом, билетом и т.д.
    /// </summary>
    public class LessonService : ILessonService
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary> Изменения состояния. </summary>
        public event StatusChangedHandler ChangedStatus;
        /// <summary> Изменения TimeOut. </summary>
        public event TimeOutChangedHandler TimeOutHandler;
        /// <summary> Вопрос отвечен. </summary>
        public event QuestionAnsweredHandler QuestionAnswered;


        /// <summary> Текущий статус. </summary>
        public ELessonStatus Status
        {
            get => _status;
            set
            {
                // A repeated value returns early, so no event or log fires. Because entering
                // ProcessingTicket creates a new timer, this also stops a second timer from being
                // created for the same status.
                if (_status == value)
                {
                    return;
                }

                _status = value;
                OnChangedStatus(value);
                Logger.Debug("LessonStatus changed:: Status == {0}", value.ToString());
            }
        }
        private ELessonStatus _status;

        /// <summary> Время подхода. </summary>
        public TimeSpan TimeOut
        {
            get => _timeOut;
            protected set
            {
                // Handlers run before the field is written, so a handler that reads TimeOut during
                // the call still sees the previous value.
                TimeOutHandler?.Invoke(value);
                _timeOut = value;
            }
        }
        private TimeSpan _timeOut;

        /// <summary> Процедура тестирования. </summary>
        public ETestProcedures TestProcedure => _srvClient.ClientInfo.Return(clientInfo => clientInfo.TestProcedure, default(ETestProcedures));

        /// <summary>
        /// Set by InvalidateTryMore and cleared by NewLesson and by status None; while true, the
        /// lesson checks use the bonus ticket limited to _bonusBlocks.
        /// </summary>
        protected bool _tryMore;
        private readonly ISrvClient _srvClient;
        private readonly ITypeFactory _typeFactory;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Block numbers of the wrongly answered questions that earned a bonus round; exposed as
        /// BonusBlocks and sent to the server by SetBonusTicketRequest.
        /// </summary>
        private readonly List<int> _bonusBlocks = new List<int>();
        /// <summary>
        /// Replaced by a new 300 ms timer each time the status becomes ProcessingTicket; the bonus
        /// round restarts whichever instance is current.
        /// </summary>
        private Timer _timer = new Timer(1000);
        /// <summary>
        /// Measures real time between ticks, so the countdown subtracts the time that actually
        /// passed rather than the nominal interval.
        /// </summary>
        private readonly Stopwatch _watch = new Stopwatch();

        /// <summary>
        /// Сервис для работы с экзаменом, билетом и т.д.
        /// </summary>
        public LessonService(ISrvClient srvClient, ITypeFactory typeFactory, ILocalizationService localizationService)
        {
            _srvClient = srvClient;
            _typeFactory = typeFactory;
            _localizationService = localizationService;
            // The server client drives this service: its status changes feed the lesson status,
            // and every ticket load runs NewLesson.
            _srvClient.ChangedStatus += OnChangedStatus;
            _srvClient.TicketLoading += NewLesson;
        }

        /// <summary>
        /// Новый экзамен.
        /// </summary>
        public virtual void NewLesson()
        {
            // A new ticket discards any bonus round state and takes the remaining time from the
            // server, or zero when there is no client.
            _tryMore = false;
            _bonusBlocks.Clear();
            TimeOut = _srvClient?.GetTimeOut() ?? TimeSpan.Zero;
            Logger.Trace($"NewLesson TimeOut = {TimeOut}");

#pragma warning disable 4014
            ImageService.Instance.ClearCache();
#pragma warning restore 4014
        }

        /// <summary>
        /// Попробовать больше, при успешном завершении уровня.
        /// </summary>
        public bool TryMore => _tryMore;

        /// <summary>
        /// Блоки из которых осуществлять выборку бонусных вопросов.
        /// </summary>
        public IList<int> BonusBlocks => _bonusBlocks;

        /// <summary>
        /// Создает QuestionViewModel.
        /// </summary>
        public QuestionViewModel CreateQuestionViewModel(QuestionContract question, ref int num, ESectionNum sectionNum)
        {
            // The second argument is ShowErrors, false without ClientInfo; the third is true only
            // for the Urban, Bonus and Landing procedures.
            QuestionViewModel questionViewModel = 
                _typeFactory.CreateInstanceWithParametersAndAutoCompletion<QuestionViewModel>(
                    question, _srvClient.ClientInfo?.ShowErrors ?? false,
                    _srvClient.ClientInfo?.TestProcedure == ETestProcedures.Urban ||
                    _srvClient.ClientInfo?.TestProcedure == ETestProcedures.Bonus ||
                    _srvClient.ClientInfo?.TestProcedure == ETestProcedures.Landing);
            // num is incremented before use, so numbering is 1-based and the caller's counter
            // carries on; with num 0 the question gets 1 and num is left at 1.
            questionViewModel.OrderNum = ++num;
            questionViewModel.SectionNum = sectionNum;
            return questionViewModel;
        }

        /// <summary>
        /// Добавляет или заменяет билет.
        /// </summary>
        public void AddOrReplaceTicket(FastObservableCollection<QuestionViewModel> questionViewModels)
        {
            // Each existing view model is closed synchronously, one at a time, before the list is
            // replaced; Wait blocks the calling thread until each close finishes.
            if (questionViewModels != null)
            {
                var countClearedQuestions = 0;
                Logger.Info("Clearing questions");
                foreach (var q in questionViewModels)
                {
                    q.CloseViewModelAsync(null).Wait();
                    countClearedQuestions++;
                }
                Logger.Info("Questions are cleared ({0} items)", countClearedQuestions);
            }

            var questions = new List<QuestionViewModel>();
            var num = 0;
            // Main ticket questions are numbered 1..n and put in Section1.
            foreach (QuestionContract q in _srvClient.Ticket?.Questions)
            {
                var questionViewModel = CreateQuestionViewModel(q, ref num, ESectionNum.Section1);
                questions.Add(questionViewModel);
            }

            // ReplaceRange swaps the whole contents in one operation instead of adding items one
            // by one.
            questionViewModels?.ReplaceRange(questions);
        }

        /// <summary>
        /// Добавляет или заменяет билет бонусных вопросов.
        /// </summary>
        public virtual void AddOrReplaceTicketBonus(FastObservableCollection<QuestionViewModel> questionViewModels)
        {
            // Only questions from the blocks that earned the bonus round are used.
            var bonusQuestions = 
                _srvClient.TicketBonus?.Return(x => x.Questions.Where(q => BonusBlocks.Contains(q.BlockNum)).ToList());
            Logger.Trace("QLVM: LessonService.BonusBlocks {0}", BonusBlocks.Count);
            Logger.Trace("QLVM: bonusQuestions {0}", bonusQuestions.Count);
            var questions = new FastObservableCollection<QuestionViewModel>();
            // Numbering continues after the existing questions; with 20 main questions the bonus
            // questions become 21, 22 and so on, in Section2.
            var num = questionViewModels.Count;
            foreach (QuestionContract q in bonusQuestions)
            {
                QuestionViewModel questionViewModel = CreateQuestionViewModel(q, ref num, ESectionNum.Section2);
                questions.Add(questionViewModel);
            }
            Logger.Trace("QLVM:  questions.Count {0}", questions.Count);

            questionViewModels.AddRange(questions);
        }

        /// <summary>
        /// Получает время на прохождение бонусного билета.
        /// </summary>
        public TimeSpan GetBonusTimeout()
        {
            // Integer division gives 5 minutes per full group of three questions: 10 questions
            // give 10/3 = 3, so 15 minutes, and 2 questions give 0 minutes.
            return TimeSpan.FromMinutes(_srvClient.TicketBonus.Questions.Count / 3 * 5);
        }

        /// <summary>
        /// Может ли пойти к следующему вопросу.
        /// </summary>
        public virtual bool CanNext()
        {
            // Without ClientInfo the lesson cannot continue; with AllowAnswerAllQuestion set, it
            // always can.
            if (_srvClient.ClientInfo is null)
                return false;
            if (_srvClient.ClientInfo.AllowAnswerAllQuestion)
                return true;

            // Only questions with at least one selected answer are counted, so unanswered
            // questions never count as errors here; in a bonus round only the bonus blocks are
            // considered.
            IEnumerable<QuestionContract> queryQuestion =
                (TryMore
                    ? _srvClient.TicketBonus
                        .Return(x => x.Questions.Where(q => BonusBlocks.Contains(q.BlockNum) &&
                                                            q.Answers.Any(a => a.IsUserSelected)))
                    : _srvClient.Ticket
                        .Return(x => x.Questions.Where(q => q.Answers.Any(a => a.IsUserSelected))))
                ?? Enumerable.Empty<QuestionContract>();

            var countError = 0;
            var blockModifying = new List<int>();
            foreach (QuestionContract question in queryQuestion) 
            {
                if (question.IsAnswerCorrect)
                    continue;

                // For Urban and Landing, the block of each wrong answer is recorded so that two
                // errors can be compared by block below.
                if (_srvClient.ClientInfo.TestProcedure == ETestProcedures.Urban ||
                    _srvClient.ClientInfo.TestProcedure == ETestProcedures.Landing)
                {
                    blockModifying.Add(question.BlockNum);
                }

                countError++;
            }

            // In a bonus round a single error ends the lesson.
            if (TryMore)
                return countError == 0;
            if (_srvClient.ClientInfo.TestProcedure == ETestProcedures.Urban || 
                _srvClient.ClientInfo.TestProcedure == ETestProcedures.Landing)
            {
                // Urban and Landing allow at most one error, or exactly two in different blocks:
                // errors in blocks 3 and 5 pass, two in block 3 fail, and three always fail.
                return countError < 2 || 
                       countError == 2 && blockModifying[0] != blockModifying[1];
            }

            // Other procedures allow errors up to the server-configured ErrorCount.
            return countError <= _srvClient.ClientInfo.ErrorCount;
        }

        /// <summary>
        /// Результат экзамена или экзамена бонусного билета.
        /// </summary>
        public virtual bool IsCorrect
        {
            get
            {
                // Unlike CanNext, questions are not filtered by selection, so every question whose
                // IsAnswerCorrect is false counts, answered or not.
                var queryQuestion = 
                    (TryMore ? 
                        _srvClient.TicketBonus?.Return(x => x.Questions.Where(q => BonusBlocks.Contains(q.BlockNum))) : 
                        _srvClient.Ticket?.Return(x => x.Questions.AsEnumerable())) ?? 
                    Enumerable.Empty<QuestionContract>();
                var questions = queryQuestion.Where(q => !q.IsAnswerCorrect).ToList();
                // A bonus round and the Urban or Landing procedures need zero wrong questions;
                // other procedures pass with up to ErrorCount, which is 0 without ClientInfo.
                return TryMore ? questions.Count == 0 :
                       _srvClient.ClientInfo.Return(x => x.TestProcedure, default(ETestProcedures)) != ETestProcedures.Urban &&
                       _srvClient.ClientInfo.Return(x => x.TestProcedure, default(ETestProcedures)) != ETestProcedures.Landing ?
                       questions.Count <= _srvClient.ClientInfo.Return(x => x.ErrorCount, 0) : 
                       questions.Count == 0;
            }
        }

        /// <summary>
        /// Grants a bonus round only for Urban or Landing, only before any bonus question is
        /// answered and only when no bonus round is active. Any other call, including one made
        /// during a bonus round, resets _tryMore to false so that the final result is reported.
        /// </summary>
        protected virtual void InvalidateTryMore()
        {
            if ((_srvClient.ClientInfo.Return(clientInfo => clientInfo.TestProcedure, default(ETestProcedures)) == ETestProcedures.Urban ||
                 _srvClient.ClientInfo.Return(clientInfo => clientInfo.TestProcedure, default(ETestProcedures)) == ETestProcedures.Landing) && 
                _srvClient.TicketBonus.Return(ticket => ticket.Questions.Count(q => q.IsAnswered), 0) == 0 && !_tryMore)
            {
                _bonusBlocks.Clear();
                // A question is wrong when the selected correct answers differ from all correct
                // answers (one was missed) or from all selected answers (a wrong one was picked).
                // For example, correct {A,B} with selected {A} gives 2 ≠ 1, so it is wrong.
                var questions = _srvClient.Ticket.Return(ticket => ticket.Questions.Where(q => q.Answers.Count(a => a.IsCorrect) !=
                                                                                 q.Answers.Count(a =>
                                                                                     a.IsCorrect &&
                                                                                     a.IsUserSelected) ||
                                                                                 q.Answers.Count(a =>
                                                                                     a.IsCorrect &&
                                                                                     a.IsUserSelected) !=
                                                                                 q.Answers.Count(a => a.IsUserSelected))).ToList();
                var questionsCount = questions.Count();
                // Exactly two wrong questions earn a bonus round only when they lie in different
                // blocks, and both blocks are recorded. One wrong question always earns it. Zero,
                // or three or more, leave _tryMore false.
                if (questionsCount == 2)
                {
                    _tryMore = questions[0].BlockNum != questions[1].BlockNum;
                    if (_tryMore)
                    {
                        foreach (QuestionContract question in questions)
                        {
                            _bonusBlocks.Add(question.BlockNum);
                        }
                    }
                }
                else if (questionsCount == 1)
                {
                    _tryMore = true;
                    _bonusBlocks.Add(questions.First().BlockNum);
                }
            }
            else
            {
                Logger.Debug("InvalidateTryMore TryMore == false");
                _tryMore = false;
            }
        }

        /// <summary>
        /// Урок завершен.
        /// </summary>
        public virtual bool IsEnd()
        {
            // The lesson is complete when every relevant question has a selected answer. It is
            // false when the ticket or its question list is missing.
            return TryMore
                ? _srvClient.TicketBonus.With(x => x.Questions)
                      .Return(x => x.Where(q => _bonusBlocks.Contains(q.BlockNum))
                                    .Count(q => !q.Answers.Any(a => a.IsUserSelected)) == 0, false)
                : _srvClient.Ticket.With(x => x.Questions)
                      .Return(x => x.Count(q => !q.Answers.Any(a => a.IsUserSelected)) == 0, false);
        }

        /// <summary>
        /// Проверяет урок.
        /// </summary>
        public virtual void ValidateLesson()
        {
            // Checks run only while a main or bonus ticket is being answered.
            if (Status != ELessonStatus.ProcessingTicket && 
                Status != ELessonStatus.ProcessingTicketBonus) return;

            // Completion is checked first, then the error limit, then the server time; the first
            // match ends the lesson, and the closing log line is written in every case.
            if (IsEnd())
            {
                Logger.Info("LessonService::IsEnd");
                Abort();
            }
            else if (!CanNext())
            {
                Logger.Info("LessonService::CanNext");
                Abort();
            }
            else if (_srvClient.GetTimeOut() <= TimeSpan.Zero)
            {
                Logger.Info("LessonService::TimeOut");
                Abort();
            }

            Logger.Info("LessonService::ValidateLesson");
        }

        /// <summary>
        /// Досрочное завершение.
        /// </summary>
        protected virtual void Abort()
        {
            // Pending server tasks are awaited before the results are read. IsCorrect is taken
            // before InvalidateTryMore because that call changes _tryMore, which switches
            // IsCorrect to the bonus ticket.
            _srvClient.WaitTasks();
            Logger.Info("LessonService::Abort");
            var isCorrect = IsCorrect;
            InvalidateTryMore();
            if (TryMore)
            {
                // A granted bonus round reports TryMore to the server and returns without sending
                // Success or Fail.
                Status = ELessonStatus.TryMore;
                _srvClient.SetClientStatus(ClientTestingStatus.TryMore);
                return;
            }

            _srvClient.SetClientStatus(isCorrect ? ClientTestingStatus.Success : ClientTestingStatus.Fail);
        }

        /// <summary>
        /// Запрос бонусного билета.
        /// </summary>
        public virtual void SetBonusTicketRequest()
        {
            // The server gets the bonus blocks first, so that the bonus ticket request that
            // follows can be limited to them, and only then the new client status.
            _srvClient.SendActiveBlocks(BonusBlocks);
            _srvClient.RequestBonusTicket();
            _srvClient.SetClientStatus(ClientTestingStatus.ProcessingBonusTicket);
        }

        /// <summary>
        /// Просмотр ошибок.
        /// </summary>
        public void ViewErrors()
        {
            Status = ELessonStatus.ViewErrors;
        }

        private void OnChangedStatus(ClientTestingStatus status)
        {
            // While a bonus round is pending, any server status other than None or
            // ProcessingBonusTicket keeps the local status at TryMore.
            if (TryMore && status != ClientTestingStatus.None && 
                           status != ClientTestingStatus.ProcessingBonusTicket)
            {
                Status = ELessonStatus.TryMore;
                return;
            }

            // Statuses without a case leave Status unchanged.
            switch (status)
            {
                case ClientTestingStatus.Success:
                    Status = ELessonStatus.Success;
                    break;
                case ClientTestingStatus.Fail:
                    Status = ELessonStatus.Fail;
                    break;
                case ClientTestingStatus.None:
                    Status = ELessonStatus.None;
                    break;
                case ClientTestingStatus.ProcessingTicket:
                    Status = ELessonStatus.ProcessingTicket;
                    break;
                case ClientTestingStatus.ProcessingBonusTicket:
                    Status = ELessonStatus.ProcessingTicketBonus;
                    break;
                case ClientTestingStatus.WaitIsItYou:
                    Status = ELessonStatus.WaitIsItYou;
                    break;
                case ClientTestingStatus.ViewInfo:
                    Status = ELessonStatus.ViewInfo;
                    break;
                case ClientTestingStatus.ViewErrors:
                    Status = ELessonStatus.ViewErrors;
                    break;
            }
        }

        protected void OnChangedStatus(ELessonStatus status)
        {
            Logger.Info("LessonService::OnChangedStatus == {0}", status);
            // Leaving both processing states stops the countdown timer and the stopwatch.
            if (status != ELessonStatus.ProcessingTicket && 
                status != ELessonStatus.ProcessingTicketBonus)
            {
                Logger.Debug("Timer Abort");
                if (_timer != null)
                {
                    _timer.Stop();
                    _watch.Stop();
                }
            }
            if (status == ELessonStatus.ProcessingTicket)
            {
                Logger.Debug("Timer Start");
                _watch.Start();
                // Entering the main ticket creates a fresh timer that ticks every 300 ms and
                // starts it right away.
                _timer = new Timer();
                _timer.Elapsed += timer_Elapsed;
                _timer.Interval = 300;
                _timer.Enabled = true;
            }
            if (status == ELessonStatus.ProcessingTicketBonus)
            {
                // The bonus round replaces TimeOut with its own time limit and restarts the
                // current timer.
                TimeOut = GetBonusTimeout();
                _timer?.Start();
                Logger.Debug($"Timer Start {TimeOut}");
            }

            // None clears the bonus flag before subscribers are notified, so they see TryMore as
            // false.
            if (status == ELessonStatus.None) _tryMore = false;
            ChangedStatus?.Invoke(status);
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timer events arrive on a worker thread; the work is sent synchronously to the UI
            // dispatcher because it changes TimeOut, can change Status, and raises events.
            var timer = (Timer)sender;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The stopwatch is stopped, its elapsed time subtracted and then restarted, so
                // each tick removes the real time since the previous tick.
                _watch.Stop();
                if (_status != ELessonStatus.ProcessingTicket && 
                    _status != ELessonStatus.ProcessingTicketBonus)
                {
                    timer.Stop();
                    return;
                }
                TimeOut = TimeOut.Subtract(_watch.Elapsed);
                _watch.Restart();
                Logger.Trace($"timer_Elapsed TimeOut = {TimeOut}");
                var srvTimeOut = _srvClient.GetTimeOut();
                // When local time and server time differ by more than 3 seconds, the server wins:
                // local 1:00 against server 0:56 gives a 4-second gap, so TimeOut becomes 0:56.
                if (Math.Abs((TimeOut - srvTimeOut).TotalSeconds) > 3)
                {
                    Logger.Trace("set srvTime == {0}", srvTimeOut);
                    TimeOut = srvTimeOut;
                }

                if (_srvClient.IsOpen)
                {
                    // While connected, the lesson ends only when both local and server time have
                    // run out; otherwise the server's remaining time is adopted.
                    if (TimeOut <= TimeSpan.Zero)
                        if (srvTimeOut <= TimeSpan.Zero)
                        {
                            Abort();
                            ValidateLesson();
                        }
                        else
                        {
                            Logger.Debug("set srvTime == {0}", srvTimeOut);
                            TimeOut = srvTimeOut;
                        }
                }
                else
                {
                    // While disconnected and the timer is still enabled, the client returns to its
                    // default state with a localized no-connection message.
                    if (!timer.Enabled) return;
                        _srvClient.GoToDefaultState(_localizationService.GetValueOrDefault("SrvClient.NoConnectServer", "Нет подключения к серверу."));
                }
            });
        }

        /// <summary>
        /// Переключает статус Урока в просмотр ошибок или к следующему билету.
        /// </summary>
        public void ShowResultOrContinueExam()
        {
            // Pending server tasks finish before Status is checked, so it reflects their results.
            _srvClient.WaitTasks();
            // Only a finished lesson or a granted bonus round proceeds: a bonus round asks for the
            // bonus ticket, a result shows the error view.
            if (Status != ELessonStatus.Fail &&
                Status != ELessonStatus.Success &&
                Status != ELessonStatus.TryMore)
                return;

            if (Status == ELessonStatus.TryMore)
            {
                Logger.Info("ShowResultOrContinueExam: SetBonusTicketRequest");
                SetBonusTicketRequest();
                return;
            }

            Logger.Info("ShowResultOrContinueExam: ViewErrors");
            ViewErrors();
        }

        /// <summary>
        /// Является ли вопрос бонусным.
        /// </summary>
        public virtual bool IsBonus(Guid questionContractId)
            => _srvClient.TicketBonus != null && 
               _srvClient.TicketBonus.Questions.Any(q => BonusBlocks.Contains(q.BlockNum) &&
                                                         q.ID == questionContractId);

        /// <summary>
        /// Отправляет ответ на сервер, и сообщает UI об отвеченном вопросе.
        /// </summary>
        public void SendAnswer(List<AnswerContract> answerContracts, int questionNum, bool isBonus)
        {
            // The answer is sent to the server before the UI is told; at least one answer must be
            // selected, because First throws when nothing matches.
            _srvClient.SendAnswer(answerContracts, questionNum, isBonus);
            QuestionAnswered?.Invoke(answerContracts.First(f => f.IsUserSelected));
        }

        /// <summary>
        /// Запрашивает новый тест.
        /// </summary>
        public void GetNewTestRequest(bool isRandomTicketRequest)
        {
            if (isRandomTicketRequest)
                ActionGetNewTestRequest(() => _srvClient.RequestNewRandomTicket());
            else
                ActionGetNewTestRequest(() => _srvClient.RequestNewTicket());
        }

        private void ActionGetNewTestRequest(Action ticketRequest)
        {
            // In explicit ticket mode the new ticket is requested and the error view is shown.
            // Otherwise the client re-registers and returns to its default state with a waiting
            // message, which says "new test" for the Professional and Pdd procedures.
            if (_srvClient.ExplicitTicketMode)
            {
                ticketRequest();
                ViewErrors();
            }
            else
            {
                var message = _localizationService.GetValueOrDefault("ResultPage.WaitNewTicket",
                    "Ожидание нового билета");
                if (_srvClient.ClientInfo?.TestProcedure == ETestProcedures.Professional ||
                    _srvClient.ClientInfo?.TestProcedure == ETestProcedures.Pdd)
                    message = _localizationService.GetValueOrDefault("ResultPage.WaitNewTest",
                        "Ожидание нового теста");
                _srvClient.Reregister();
                _srvClient.GoToDefaultState(message);
            }
        }

        public delegate void QuestionAnsweredHandler(AnswerContract answer);

        public delegate void StatusChangedHandler(ELessonStatus state);

        public delegate void TimeOutChangedHandler(TimeSpan timeOut);
    }
}
