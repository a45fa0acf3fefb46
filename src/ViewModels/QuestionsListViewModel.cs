/*
 * Holds the state of the question list screen for one exam client: student and test details, the
 * ticket's questions, the selected question and the lesson status. Events from the server client
 * (ticket loaded, ticket started, interrupt) and from the lesson service (status change, timeout)
 * arrive through handlers subscribed in the public constructor, and those handlers set
 * Catel-registered properties. Property change callbacks then pass values on: they push the
 * procedure flag and the error-display flag into each QuestionViewModel, and they send the current
 * question back to the list when results appear. Setting Ticket reloads Questions through the
 * lesson service, and collection and item change handlers keep the answer counters current.
 * Commands let the view open a question, show results or continue, and ask for a new test.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Catel.Collections;
using Catel.Data;
using Catel.MVVM;
using Catel.Services;
using Forward.Toolkit.Annotations;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.Localization;
using NetExamClient.Models;
using NetExamClient.Service;
using NLog;
using SharedNetExam.Legacy;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    /// <summary>
    /// QuestionsList view model.
    /// </summary>
    public class QuestionsListViewModel : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// Class-wide NLog logger; because it is static, the static property registration callbacks
        /// below can also reach it.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        /// <summary>
        /// Server connection: it supplies ticket, interrupt and client-info data, and it receives
        /// new-ticket and reregistration requests.
        /// </summary>
        private readonly ISrvClient _srvClient;
        /// <summary>
        /// Lesson service that fills Questions for a ticket or its bonus part, tells which question
        /// IDs are bonus, and reports status and timeout changes.
        /// </summary>
        private ILessonService _lessonService;
        private readonly ILocalizationService _localizationService;
        private readonly IDispatcherService _dispatcherService;
        /// <summary>
        /// Relays property changes of items inside Questions to OnQuestionPropertyChanged; it wraps
        /// the collection instance that existed when the constructor ran.
        /// </summary>
        private readonly ChangeNotificationWrapper _changeNotificationWrapper;

        #endregion
        #region Enums

        public enum ResultType
        {
            Fail, 
            Success,
            TryMore
        }

        #endregion

        #region Properties
        /// <summary>
        /// Register the LessonModel property so it is known in the class.
        /// </summary>
        public static readonly PropertyData LessonModelProperty = RegisterProperty("LessonModel", typeof(LessonModel));

        /// <summary>
        /// Register the Ticket property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TicketProperty = RegisterProperty("Ticket", typeof(TicketContract), null, (sender, e) => ((QuestionsListViewModel)sender).OnTicketChanged());

        /// <summary>
        /// Register the Questions property so it is known in the class.
        /// </summary>
        public static readonly PropertyData QuestionsProperty = RegisterProperty("Questions", typeof(FastObservableCollection<QuestionViewModel>), () => new FastObservableCollection<QuestionViewModel>());

        /// <summary>
        /// Register the CurrentQuestion property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CurrentQuestionProperty = RegisterProperty("CurrentQuestion", typeof(QuestionViewModel));

        /// <summary>
        /// Register the TerminalNumber property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TerminalNumberProperty = RegisterProperty("TerminalNumber", typeof(int));

        /// <summary>
        /// Register the TimeOut property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TimeOutProperty = RegisterProperty("TimeOut", typeof(TimeSpan));

        /// <summary>
        /// Register the StudentName property so it is known in the class.
        /// </summary>
        public static readonly PropertyData StudentNameProperty = RegisterProperty("StudentName", typeof(string));

        /// <summary>
        /// Register the StudentBirthday property so it is known in the class.
        /// </summary>
        public static readonly PropertyData StudentBirthdayProperty = RegisterProperty("StudentBirthday", typeof(DateTime));

        /// <summary>
        /// Register the StudentCategory property so it is known in the class.
        /// </summary>
        public static readonly PropertyData StudentCategoryProperty = RegisterProperty("StudentCategory", typeof(string));

        /// <summary>
        /// Register the InstructorMode property so it is known in the class.
        /// </summary>
        public static readonly PropertyData InstructorModeProperty = RegisterProperty("InstructorMode", typeof(bool));

        /// <summary>
        /// Register the TestName property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TestNameProperty = RegisterProperty("TestName", typeof(string));

        /// <summary>
        /// Register the TestProcedure property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TestProcedureProperty = RegisterProperty("TestProcedure", typeof(ETestProcedures), ETestProcedures.НеСтабильные, (sender, args) =>
                                                                                                                                                          {
                                                                                                                                                              var viewModel = (QuestionsListViewModel) sender;
                                                                                                                                                              // A procedure counts as methodic when it is one of
                                                                                                                                                              // these four values; the default НеСтабильные is
                                                                                                                                                              // among them, which matches the true default of
                                                                                                                                                              // IsMetodicTestProcedure.
                                                                                                                                                              viewModel.IsMetodicTestProcedure = viewModel.TestProcedure == ETestProcedures.Билеты 
                                                                                                                                                                  || viewModel.TestProcedure == ETestProcedures.НеСтабильные 
                                                                                                                                                                  || viewModel.TestProcedure == ETestProcedures.Проф_отбор 
                                                                                                                                                                  || viewModel.TestProcedure == ETestProcedures.Пример; 

                                                                                                                                                              // Each question already in the list gets the new
                                                                                                                                                              // flag; questions added later are not touched by
                                                                                                                                                              // this callback.
                                                                                                                                                              foreach (var question in viewModel.Questions)
                                                                                                                                                                                                           question.IsMetodicTestProcedure = viewModel.IsMetodicTestProcedure;
                                                                                                                                                          });

        /// <summary>
        /// Defaults to true so it agrees with the default TestProcedure before any change callback
        /// has run.
        /// </summary>
        public static readonly PropertyData IsMetodicTestProcedureProperty = RegisterProperty<bool>("IsMetodicTestProcedure", typeof(bool), true);
        /// <summary>
        /// Register the LessonStatus property so it is known in the class.
        /// </summary>
        public static readonly PropertyData LessonStatusProperty = RegisterProperty<ELessonStatus>("LessonStatus", typeof(ELessonStatus), ELessonStatus.None, 
            (sender, args) =>
            {
                var viewModel = (QuestionsListViewModel)sender;
                // IsShowResults and IsShowCaptionResult are computed from LessonStatus, so their
                // change notifications have to be raised here by hand; the registered PropertyData
                // only supplies their names.
                viewModel.RaisePropertyChanged(IsShowResultsProperty.Name);
                viewModel.RaisePropertyChanged(IsShowCaptionResultProperty.Name);
                Logger.Debug($"LessonStatus changed = {args.NewValue} viewModel.IsShowResults = {viewModel.IsShowResults} viewModel.IsShowCaptionResult = {viewModel.IsShowCaptionResult}");
                // When results or the result caption become visible, the open question is sent
                // back to the list, but only if its command allows it. Example: a switch to
                // ELessonStatus.TryMore makes IsShowCaptionResult true and closes the question;
                // ELessonStatus.None leaves it open.
                if (viewModel.IsShowResults || viewModel.IsShowCaptionResult)
                {
                    if (viewModel.CurrentQuestion != null)
                        if (viewModel.CurrentQuestion.GoToQuestionListCommand.CanExecute())
                            viewModel.CurrentQuestion.GoToQuestionListCommand.Execute();
                }
            });

        /// <summary>
        /// Register the IsShowResults property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsShowResultsProperty = RegisterProperty("IsShowResults", typeof(bool), false);

        /// <summary>
        /// Register the IsShowCaptionResult property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsShowCaptionResultProperty = RegisterProperty("IsShowCaptionResult", typeof(bool));
        /// <summary>
        /// Register the IsShowErrors property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsShowErrorsProperty = RegisterProperty("IsShowErrors", typeof(bool), false, (sender, args) =>
                                                                                                                        {
                                                                                                                            // Uses a type-checked cast, so a sender of another
                                                                                                                            // type is ignored rather than throwing.
                                                                                                                            var viewModel = sender as QuestionsListViewModel;
                                                                                                                            if (viewModel != null)
                                                                                                                            {
                                                                                                                                // Mirrors the list-level flag onto each question, so
                                                                                                                                // each one decides by itself whether to mark errors.
                                                                                                                                foreach (QuestionViewModel question in viewModel.Questions)
                                                                                                                                    question.IsShowErrors = viewModel.IsShowErrors;
                                                                                                                            }
                                                                                                                        });
        /// <summary>
        /// Register the NotAnsweredCount property so it is known in the class.
        /// </summary>
        public static readonly PropertyData NotAnsweredCountProperty = RegisterProperty("NotAnsweredCount", typeof(int));

        /// <summary>
        /// Register the QuestionsCountToAnswer property so it is known in the class.
        /// </summary>
        public static readonly PropertyData QuestionsCountToAnswerProperty = RegisterProperty("QuestionsCountToAnswer", typeof(int));

        /// <summary>
        /// Gets the LessonModel value.
        /// </summary>
        [Model]
        public LessonModel LessonModel
        {
            get
            {
                return GetValue<LessonModel>(LessonModelProperty);
            }

            // Set only by the constructor; as the [Model], it is the object that NotAnsweredCount
            // is kept in step with through [ViewModelToModel].
            private set
            {
                SetValue(LessonModelProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the Ticket value.
        /// </summary>
        public TicketContract Ticket
        {
            get
            {
                return GetValue<TicketContract>(TicketProperty);
            }

            set
            {
                SetValue(TicketProperty, value);
            }
        }
        /// <summary>
        /// Runs whenever Ticket changes, including a change to null; in this class that happens in
        /// OnTicketLoaded, OnExecuteInterrupt and AskNewTest.
        /// </summary>
        private void OnTicketChanged()
        {
            Logger.Debug("OnTicketChanged");

            // Clearing first means a null ticket leaves no question selected, and a new ticket
            // never keeps a question from the old one.
            CurrentQuestion = null;

            if (Ticket == null)
                Logger.Warn("OnTicketChanted Ticket == null");
            else
            {
                // Ticket itself is not passed; the service receives only the collection to fill.
                // Suspending notifications defers the collection change events, and so the
                // counters in QuestionsOnCollectionChanged, until the using block ends.
                using (Questions.SuspendChangeNotifications())
                    _lessonService.AddOrReplaceTicket(Questions);

                // First throws InvalidOperationException on an empty list; when the change comes
                // from OnTicketLoaded, that exception is caught and logged there.
                CurrentQuestion = Questions.First();
                // Raised explicitly so bindings to Questions refresh after the batch update.
                RaisePropertyChanged(() => Questions);
            }

        }

        /// <summary>
        /// Gets or sets the Questions value.
        /// </summary>
        [NotNull]
        public FastObservableCollection<QuestionViewModel> Questions
        {
            get
            {
                return GetValue<FastObservableCollection<QuestionViewModel>>(QuestionsProperty);
            }

            set
            {
                SetValue(QuestionsProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the CurrentQuestion value.
        /// </summary>
        public QuestionViewModel CurrentQuestion
        {
            get
            {
                return GetValue<QuestionViewModel>(CurrentQuestionProperty);
            }

            set
            {
                SetValue(CurrentQuestionProperty, value);
            }
        }

        /// <summary>
        /// Предыдущий вопрос
        /// </summary>
        public QuestionViewModel PrevQuestion
        {
            get
            {
                // First throws if CurrentQuestion is null or not in the list, so a selected
                // question from Questions is required. Example: with the current question at index
                // 0, prevIndex is -1 and CurrentQuestion itself is returned.
                var prevIndex = Questions.IndexOf(Questions.First(q => q == CurrentQuestion)) - 1;
                return prevIndex >= 0 ? Questions[prevIndex] : CurrentQuestion;
            }
        }
        /// <summary>
        /// Следующий вопрос
        /// </summary>
        public QuestionViewModel NextQuestion
        {
            get
            {
                // Same lookup as PrevQuestion, clamped at the end. Example: with 20 questions and
                // the current one at index 19, nextIndex is 20, which is not below Count, so
                // CurrentQuestion is returned.
                var nextIndex = Questions.IndexOf(Questions.First(q => q == CurrentQuestion)) + 1;
                return nextIndex < Questions.Count ? Questions[nextIndex] : CurrentQuestion;
            }
        }        

        /// <summary>
        /// Gets or sets the TerminalNumber value.
        /// </summary>
        public int TerminalNumber
        {
            get
            {
                return GetValue<int>(TerminalNumberProperty);
            }

            set
            {
                SetValue(TerminalNumberProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the TimeOut value.
        /// </summary>
        public TimeSpan TimeOut
        {
            get
            {
                return GetValue<TimeSpan>(TimeOutProperty);
            }

            set
            {
                SetValue(TimeOutProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the StudentName value.
        /// </summary>
        public string StudentName
        {
            get
            {
                return GetValue<string>(StudentNameProperty);
            }

            set
            {
                SetValue(StudentNameProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the StudentBirthday value.
        /// </summary>
        public DateTime StudentBirthday
        {
            get
            {
                return GetValue<DateTime>(StudentBirthdayProperty);
            }

            set
            {
                SetValue(StudentBirthdayProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the StudentCategory value.
        /// </summary>
        public string StudentCategory
        {
            get
            {
                return GetValue<string>(StudentCategoryProperty);
            }

            set
            {
                SetValue(StudentCategoryProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the InstructorMode value.
        /// </summary>
        public bool InstructorMode
        {
            get
            {
                return GetValue<bool>(InstructorModeProperty);
            }

            set
            {
                SetValue(InstructorModeProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the TestName value.
        /// </summary>
        public string TestName
        {
            get
            {
                return GetValue<string>(TestNameProperty);
            }
            set
            {
                SetValue(TestNameProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the TestProcedure value.
        /// </summary>
        public ETestProcedures TestProcedure
        {
            get
            {
                return GetValue<ETestProcedures>(TestProcedureProperty);
            }
            set
            {
                SetValue(TestProcedureProperty, value);
            }
        }

        /// <summary>
        /// Derived from TestProcedure by its change callback and copied to each question.
        /// </summary>
        public bool IsMetodicTestProcedure
        {
            get { return GetValue<bool>(IsMetodicTestProcedureProperty); }
            set { SetValue(IsMetodicTestProcedureProperty, value); }
        }

        /// <summary>
        /// Gets or sets the LessonStatus value.
        /// </summary>
        public ELessonStatus LessonStatus
        {
            get
            {
                return GetValue<ELessonStatus>(LessonStatusProperty);
            }

            set
            {
                SetValue(LessonStatusProperty, value);
            }
        }

        /// <summary>
        /// Gets the IsShowResults value.
        /// </summary>
        public bool IsShowResults => LessonStatus == ELessonStatus.Fail ||
                                     LessonStatus == ELessonStatus.Success ||
                                     LessonStatus == ELessonStatus.ViewErrors;

        /// <summary>
        /// Gets the IsShowCaptionResult value.
        /// </summary>
        public bool IsShowCaptionResult => LessonStatus == ELessonStatus.Fail ||
                                           LessonStatus == ELessonStatus.Success ||
                                           LessonStatus == ELessonStatus.TryMore;

        /// <summary>
        /// Gets or sets the IsShowErrors value.
        /// </summary>
        public bool IsShowErrors
        {
            get
            {
                return GetValue<bool>(IsShowErrorsProperty);
            }

            set
            {
                SetValue(IsShowErrorsProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the NotAnsweredCount value.
        /// </summary>
        [ViewModelToModel(nameof(LessonModel))]
        public int NotAnsweredCount
        {
            get
            {
                return GetValue<int>(NotAnsweredCountProperty);
            }

            set
            {
                SetValue(NotAnsweredCountProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the QuestionsCountToAnswer value.
        /// </summary>
        public int QuestionsCountToAnswer
        {
            get
            {
                return GetValue<int>(QuestionsCountToAnswerProperty);
            }

            set
            {
                SetValue(QuestionsCountToAnswerProperty, value);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves all service fields null and attaches no handlers; the design-time subclass builds
        /// through this constructor.
        /// </summary>
        protected QuestionsListViewModel()
        {
        }

        /// <summary>
        /// Each service argument is dereferenced here to subscribe, so none may be null.
        /// </summary>
        public QuestionsListViewModel(LessonModel lessonModel, ISrvClient srvClient, IDispatcherService dispatcherService, ILessonService lessonService, ILocalizationService localizationService)
        {
            LessonModel = lessonModel;
            _srvClient = srvClient;
            _lessonService = lessonService;
            _localizationService = localizationService;
            _dispatcherService = dispatcherService;

            // Server events drive the ticket lifecycle: TicketLoaded fills Questions,
            // ExecuteTicket copies client details and selects the first question, and
            // ExecuteInterrupt clears the ticket.
            _srvClient.ExecuteTicket += OnExecuteTicket;
            _srvClient.ExecuteQuestion += OnExecuteQuestion;
            _srvClient.TicketLoaded += OnTicketLoaded;
            _srvClient.ExecuteInterrupt += OnExecuteInterrupt;

            // Subscribes through the parameter rather than the field; both refer to the same
            // service object.
            lessonService.ChangedStatus += OnChangedStatus;

            // The wrapper and the CollectionChanged handler bind to the current Questions
            // instance, so the counters follow in-place changes to that collection but not a new
            // collection assigned through the Questions setter.
            _changeNotificationWrapper = new ChangeNotificationWrapper(Questions);
            _changeNotificationWrapper.CollectionItemPropertyChanged += OnQuestionPropertyChanged;
            Questions.CollectionChanged += QuestionsOnCollectionChanged;
            _lessonService.TimeOutHandler += TimeOutChangedEvent;
            
       }

        /// <summary>
        /// Lesson service callback that copies the reported TimeSpan into the bound TimeOut.
        /// </summary>
        private void TimeOutChangedEvent(TimeSpan timeout)
        {
            TimeOut = timeout; 
        }

        private void QuestionsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // The count depends on the service's own Status, not on LessonStatus. Example: 20
            // questions of which 5 have bonus IDs give 5 during
            // ELessonStatus.ProcessingTicketBonus and 15 otherwise.
            QuestionsCountToAnswer = _lessonService.Status == ELessonStatus.ProcessingTicketBonus
                                         ? Questions.Count(q => _lessonService.IsBonus(q.QuestionContract.ID))
                                         : Questions.Count(q => !_lessonService.IsBonus(q.QuestionContract.ID));

            // NotAnsweredCount counts all questions, bonus or not, and is recomputed on every
            // collection change too.
            UpdateNotAnswerCount();
        }

        private void OnQuestionPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only IsAnswered changes affect the counter; other item property changes are ignored.
            if (args.PropertyName == QuestionViewModel.IsAnsweredProperty.Name)
            {
                UpdateNotAnswerCount();
            }
        }

        private void UpdateNotAnswerCount()
        {
            // Recounts the whole list rather than adjusting by one, so it stays right after resets
            // and batch loads.
            NotAnsweredCount = Questions.Count(q => !q.IsAnswered);
        }

        /// <summary>
        /// Gets the title of the view model.
        /// </summary>
        /// <value>The title.</value>
        public override string Title
        {
            get { return "QuestionsList view model."; }
        }

        #endregion

        #region Commands

        private Command _showQuestionCommand;
        /// <summary>
        /// Gets the ShowQuestion command.
        /// </summary>
        public Command ShowQuestionCommand
        {
            // Created once on first access; the command's CanExecute is answered by
            // CanShowQuestion.
            get { return _showQuestionCommand ?? (_showQuestionCommand = new Command(ShowQuestionExecute, CanShowQuestion)); }
        }

        private void ShowQuestionExecute()
        {
            // Looks the question up by ID and Num together, so two entries with the same ID but
            // different Num stay distinct, and the first match wins. A non-null CurrentQuestion is
            // required, which CanShowQuestion ensures for command calls.
            var questionIndex = Questions.IndexOf(Questions.First(q => q.QuestionContract.ID == CurrentQuestion.QuestionContract.ID && q.QuestionContract.Num == CurrentQuestion.QuestionContract.Num));
            Logger.Info($"Клик на вопросе. Показать вопрос {questionIndex + 1} (отсчет с 1).");
            // The zero-based index is handed to the current question, which performs the
            // navigation.
            CurrentQuestion.GoToQuestion(questionIndex);
        }

        private bool CanShowQuestion()
        {
            // Reduces to: a question is selected, no result caption shows, and either it can be
            // answered or results are shown. Because Fail and Success set both flags, only
            // ELessonStatus.ViewErrors enables it regardless of CanAnswered, and TryMore disables
            // it.
            return CurrentQuestion != null && !IsShowCaptionResult && ((!IsShowResults && CurrentQuestion.CanAnswered) || IsShowResults);
        }

        private Command _showResultOrContinueExamCommand;

        public Command ShowResultOrContinueExamCommand
        {
            get { return _showResultOrContinueExamCommand ?? (_showResultOrContinueExamCommand = new Command(ShowResultOrContinueExam, CanShowResultOrContinueExam)); }
        }

        private void ShowResultOrContinueExam()
        {
            Logger.Info("Клик на посмотреть ошибки или продолжить тестирование");

            // The lesson service decides whether this shows results or resumes the exam.
            _lessonService.ShowResultOrContinueExam();
        }

        private bool CanShowResultOrContinueExam()
        {
            // Available exactly while the result caption shows, that is for Fail, Success or
            // TryMore.
            return IsShowCaptionResult;
        }


        private Command _askNewTestCommand;
        public Command AskNewTestCommand
        {
            get { return _askNewTestCommand ?? (_askNewTestCommand = new Command(AskNewTest, CanAskNewTest)); }
        }

        private void AskNewTest()
        {
            Logger.Info("Клик на запросить новый тест");

            // In explicit ticket mode the server is asked for a ticket directly, and Ticket is
            // left as it is.
            if (_srvClient.ExplicitTicketMode)
            {
                _srvClient.RequestNewTicket();
            }
            else
            {
                // Localized wait text with a built-in fallback; the key is switched for two
                // procedures below.
                var waitRest = _localizationService.GetValueOrDefault("ResultPage.WaitNewTicket", "Ожидание нового билета");

                // Both comparisons read TestProcedure from ClientInfo through Return, with 0 as
                // its second argument.
                if (_srvClient.ClientInfo.Return(x => x.TestProcedure, 0) == ETestProcedures.Примэтап ||
                    _srvClient.ClientInfo.Return(x => x.TestProcedure, 0) == ETestProcedures.Тренировка)
                    waitRest = _localizationService.GetValueOrDefault("ResultPage.WaitNewTest", "Ожидание нового теста");

                // Clearing Ticket runs OnTicketChanged, which deselects the question; this happens
                // before reregistering and resetting the client state with the chosen text.
                Ticket = null;
                _srvClient.Reregister();
                _srvClient.GoToDefaultState(waitRest);
            }
        }

        private bool CanAskNewTest()
        {
            // Enabled only when results show, the attempt did not succeed, the client info permits
            // a new ticket and none is already requested. Example: LessonStatus Fail with
            // IsCanNewTicket true and no pending request enables it; Success or a pending request
            // disables it.
            return IsShowResults && LessonStatus != ELessonStatus.Success && _srvClient.ClientInfo.Return(x => x.IsCanNewTicket, false) && !_srvClient.NewTicketRequested;
        }
        #endregion

        /// <summary>
        /// Copies student and test details from ClientInfo when a ticket starts.
        /// </summary>
        private void OnExecuteTicket()
        {
            TerminalNumber = _srvClient.WorkPlaceNum;
            TimeOut = _srvClient.ClientInfo.TimeOut;
            // A missing birthday falls back to the current local time.
            StudentBirthday = _srvClient.ClientInfo.Birthday.HasValue ? _srvClient.ClientInfo.Birthday.Value : DateTime.Now;
            StudentCategory = _srvClient.ClientInfo.CategoryName;
            // ToUpper uses the current culture; Name must be non-null here.
            StudentName = _srvClient.ClientInfo.Name.ToUpper();
            InstructorMode = false;
            TestName = _srvClient.ClientInfo.TestName;
            // Instructor mode is on whenever the session is not an exam.
            InstructorMode = !_srvClient.ClientInfo.IsExam;
            // Setting TestProcedure and IsShowErrors runs their callbacks, which push the derived
            // flags onto the questions now in the list.
            TestProcedure = _srvClient.ClientInfo.TestProcedure;
            IsShowErrors = _srvClient.ClientInfo.ShowErrors;
            
            // Selects the first question; this throws on an empty list.
            CurrentQuestion = Questions.First();

            Logger.Debug($"GotoProgressingTicketState TimeOut == {TimeOut}, Questions.Count == {Questions.Count}");
            Logger.Debug("Timer Start");
        }

        private void OnExecuteQuestion(Guid guid, bool value)
        {
            
        }

        private void OnTicketLoaded()
        {
            // Catel dispatcher: with true it runs the action inline when already on the UI thread
            // and marshals it otherwise.
            _dispatcherService.Invoke(() =>
            {
                try
                {
                    // Setting Ticket runs OnTicketChanged, so an exception from reloading
                    // Questions is logged here instead of escaping into the server client's event.
                    Ticket = _srvClient.Ticket;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }, true);
        }

        private void OnExecuteInterrupt()
        {
            // With false the action is always queued through the dispatcher.
            _dispatcherService.Invoke(() =>
                {
                    Logger.Debug("QLVM: Executing interrupt");
                    // Clearing Ticket deselects the current question through OnTicketChanged.
                    Ticket = null;
                }, false);
        }

        private void OnChangedStatus(ELessonStatus status)
        {
            Logger.Info("QLVM: OnChangedStatus {0}", status);
            // Only the bonus phase changes the list: the lesson service adds or replaces bonus
            // questions in place while notifications are suspended.
            if (status == ELessonStatus.ProcessingTicketBonus)
            {
                try
                {
                    using (Questions.SuspendChangeNotifications())
                        _lessonService.AddOrReplaceTicketBonus(Questions);

                    // Notifies bindings of Questions after the batch update, as OnTicketChanged
                    // does.
                    RaisePropertyChanged(QuestionsProperty.Name);
                }
                catch (Exception e)
                {
                    // A failure is logged, and the status is still applied below.
                    Logger.Error(e);
                }
            }

            // Applied last, so the LessonStatus callback sees any bonus questions already loaded
            // when it refreshes the result flags and closes the current question.
            LessonStatus = status;            
        }
    }
}
