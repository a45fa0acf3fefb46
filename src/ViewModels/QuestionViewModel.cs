using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.Localization;
using NetExamClient.Service;
using NLog;
using SharedNetExam.WCF;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace NetExamClient.ViewModels
{
    /// <summary>
    ///     View model for <see cref="QuestionView" />.
    /// </summary>
    public class QuestionViewModel : ViewModelBase
    {
        public QuestionViewModel(ISrvClient srvClient, ILessonService lessonService, Catel.MVVM.IViewModelManager viewModelManager, Catel.IoC.ITypeFactory typeFactory)
        {
            // In the designer no services are injected, so members that use them must not run
            // there.
            if (CatelEnvironment.IsInDesignMode) return;

            Injection(srvClient, lessonService, viewModelManager, typeFactory);
        }

        private void Injection(ISrvClient srvClient, ILessonService lessonService, Catel.MVVM.IViewModelManager viewModelManager, Catel.IoC.ITypeFactory typeFactory)
        {
            _typeFactory = typeFactory;
            SrvClient = srvClient;
            LessonService = lessonService;
            // These are taken from view models that already exist, so navigation and IsShowResults
            // depend on both having been created first.
            QuestionsListViewModel = viewModelManager.GetFirstOrDefaultInstance<QuestionsListViewModel>();
            MainViewModel = viewModelManager.GetFirstOrDefaultInstance<MainWindowViewModel>();
        }

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="QuestionViewModel" /> class.</summary>
        protected QuestionViewModel()
        {
        }

        /// <summary>
        /// Injection must run before QuestionContract is assigned, because assigning it runs
        /// OnQuestionContractChanged, which builds the answers through _typeFactory.
        /// </summary>
        public QuestionViewModel(QuestionContract questionContract, bool isShowErrors, bool isMetodicTestProcedure, Catel.IoC.ITypeFactory typeFactory, ISrvClient srvClient, ILessonService lessonService, Catel.MVVM.IViewModelManager viewModelManager)
        {
            Injection(srvClient, lessonService, viewModelManager, typeFactory);

            // Assigning this fills Answers with one AnswerViewModel per answer contract through
            // the change callback, before the wrapper below is attached.
            QuestionContract = questionContract;

            TerminalNumber = SrvClient.WorkPlaceNum;
            StudentCategory = SrvClient.ClientInfo.CategoryName;
            StudentName = SrvClient.ClientInfo.Name.ToUpper();
            // A missing birthday shows the current date.
            StudentBirthday = SrvClient.ClientInfo.Birthday ?? DateTime.Now;

            IsAnswered = questionContract.IsAnswered;
            IsShowErrors = isShowErrors;
            IsMetodicTestProcedure = isMetodicTestProcedure;

            Comments = questionContract.Comments;
            Num = questionContract.Num;
            Text = questionContract.QuestionText;
            ImageId = questionContract.ImageId;
            IsAnswerCorrect = questionContract.IsAnswerCorrect;

            // The wrapper watches this particular collection instance. Answers is later refilled
            // in place with ReplaceRange so the wrapper stays attached; assigning a new collection
            // to Answers would leave it watching the old one.
            _changeNotificationWrapper = new ChangeNotificationWrapper(Answers);

            _changeNotificationWrapper.CollectionItemPropertyChanged += OnAnswersCollectionItemPropertyChanged;
        }

        #endregion

        /// <summary>
        ///     Called when a property of an answer in the collection has changed.
        /// </summary>
        private void OnAnswersCollectionItemPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only changes to IsUserSelected matter here, and none while
            // silentAnswersCollectionPropertyChanged is set.
            if (args.PropertyName != AnswerViewModel.IsUserSelectedProperty.Name || silentAnswersCollectionPropertyChanged) return;

            var e = args as AdvancedPropertyChangedEventArgs;
            if (e != null)
            {
                // Selecting one answer makes it current and clears the others, so at most one
                // answer stays selected. Each cleared answer raises this handler again with false,
                // which skips this branch and only recomputes the flags below.
                if ((bool)e.NewValue)
                {
                    CurrentAnswer = (AnswerViewModel)e.OriginalSender;

                    foreach (var answer in Answers)
                    {
                        if (answer != CurrentAnswer) answer.IsUserSelected = false;
                    }
                }
            }

            // Both flags are recomputed from the whole collection on every change. IsAnswerCorrect
            // is true only when the selected answer is also a correct one.
            IsAnswered = Answers.Any(a => a.IsUserSelected);
            IsAnswerCorrect = Answers.Any(a => a.IsUserSelected && a.IsCorrect);
        }

        #region Fields

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private ISrvClient SrvClient;
        private ILessonService LessonService;
        private QuestionsListViewModel QuestionsListViewModel;
        private MainWindowViewModel MainViewModel;
        private Catel.IoC.ITypeFactory _typeFactory;
        private readonly ChangeNotificationWrapper _changeNotificationWrapper;
        private bool silentAnswersCollectionPropertyChanged = false;

        /// <summary>The question contract property data.</summary>
        public static readonly PropertyData QuestionContractProperty = RegisterProperty("QuestionContract", typeof(QuestionContract), null, (sender, e) => ((QuestionViewModel)sender).OnQuestionContractChanged());

        /// <summary>The number property data.</summary>
        public static readonly PropertyData NumProperty = RegisterProperty("Num", typeof(int));

        /// <summary>The block number property data.</summary>
        public static readonly PropertyData BlockNumProperty = RegisterProperty("BlockNum", typeof(int));

        /// <summary>The text property data.</summary>
        public static readonly PropertyData TextProperty = RegisterProperty("Text", typeof(string));

        /// <summary>The answers</summary>
        public static readonly PropertyData AnswersProperty = RegisterProperty("Answers", typeof(FastObservableCollection<AnswerViewModel>), () => new FastObservableCollection<AnswerViewModel>());

        /// <summary>The image property data.</summary>
        public static readonly PropertyData ImageHashProperty = RegisterProperty("ImageHash", typeof(Guid));

        /// <summary>The comments property data.</summary>
        public static readonly PropertyData CommentsProperty = RegisterProperty("Comments", typeof(string));

        /// <summary>The terminal number property data.</summary>
        public static readonly PropertyData TerminalNumberProperty = RegisterProperty("TerminalNumber", typeof(int));

        /// <summary>The student name property data.</summary>
        public static readonly PropertyData StudentNameProperty = RegisterProperty("StudentName", typeof(string));

        /// <summary>The student birthday property data.</summary>
        public static readonly PropertyData StudentBirthdayProperty = RegisterProperty("StudentBirthday", typeof(DateTime));

        /// <summary>The student category property data.</summary>
        public static readonly PropertyData StudentCategoryProperty = RegisterProperty("StudentCategory", typeof(string));

        /// <summary>The state property.</summary>
        public static readonly PropertyData StateProperty = RegisterProperty("State", typeof(QuestionViewModelState));

        /// <summary>The current answer property.</summary>
        public static readonly PropertyData CurrentAnswerProperty = RegisterProperty("CurrentAnswer", typeof(AnswerViewModel), null, OnCurrentAnswerChangedEventHandler);

        /// <summary>The answer header property data.</summary>
        public static readonly PropertyData FullQuestionNumProperty = RegisterProperty("FullQuestionNum", typeof(string));

        /// <summary>The question status property data.</summary>
        public static readonly PropertyData IsAnsweredProperty = RegisterProperty("IsAnswered", typeof(bool));

        /// <summary>The order number property data.</summary>
        public static readonly PropertyData OrderNumProperty = RegisterProperty("OrderNum", typeof(int));

        /// <summary>The answer status property data.</summary>
        public static readonly PropertyData IsAnswerCorrectProperty = RegisterProperty("IsAnswerCorrect", typeof(bool));

        /// <summary>The is show results property data.</summary>
        public static readonly PropertyData IsShowResultsProperty = RegisterProperty("IsShowResults", typeof(bool));

        /// <summary>The is metodic test procedure property data.</summary>
        public static readonly PropertyData IsMetodicTestProcedureProperty = RegisterProperty("IsMetodicTestProcedure", typeof(bool));

        /// <summary>The can answered property data.</summary>
        public static readonly PropertyData CanAnsweredProperty = RegisterProperty("CanAnswered", typeof(bool));

        /// <summary>The is show errors property data.</summary>
        public static readonly PropertyData IsShowErrorsProperty = RegisterProperty("IsShowErrors", typeof(bool));

        /// <summary>The section num property data.</summary>
        public static readonly PropertyData SectionNumProperty = RegisterProperty("SectionNum", typeof(ESectionNum));

        #endregion

        /// <summary>
        ///     Gets or sets the value of the <see cref="QuestionContract" /> property.
        /// </summary>
        public QuestionContract QuestionContract
        {
            get { return GetValue<QuestionContract>(QuestionContractProperty); }
            set { SetValue(QuestionContractProperty, value); }
        }

        /// <summary>
        ///     Method to invoke when the value of the <see cref="QuestionContract" /> property has changed.
        /// </summary>
        private void OnQuestionContractChanged()
        {
            // Answer order numbers start at 0 and follow the order of the contract's answers.
            var orderNum = 0;

            var list = new System.Collections.Generic.List<AnswerViewModel>();

            foreach (var answerContract in QuestionContract.Answers)
            {
                var answer = _typeFactory.CreateInstanceWithParametersAndAutoCompletion<AnswerViewModel>(answerContract);
                answer.OrderNum = orderNum++;
                list.Add(answer);
            }

            Answers.ReplaceRange(list);
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="Num" /> property.
        /// </summary>
        public Int32 Num
        {
            get { return GetValue<Int32>(NumProperty); }
            set { SetValue(NumProperty, value); }
        }

        public int BlockNum
        {
            get
            {
                if (Num < 1) { throw new Exception("GetBlockNum - Нет такого блока"); }

                // Questions are grouped five to a block, counted from 1. Examples: Num 1 to 5
                // gives block 1, 6 gives 2, 11 gives 3. Num below 1 throws.
                return 1 + (Num - 1) / 5;
            }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="Text" /> property.
        /// </summary>
        public String Text
        {
            get { return GetValue<string>(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="Answers" /> property.
        /// </summary>
        public FastObservableCollection<AnswerViewModel> Answers
        {
            get { return GetValue<FastObservableCollection<AnswerViewModel>>(AnswersProperty); }
            set { SetValue(AnswersProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="ImageId" /> property.
        /// </summary>
        public Guid ImageId
        {
            // The value is stored under the registered name "ImageHash", so change notifications
            // carry that name, not ImageId.
            get { return GetValue<Guid>(ImageHashProperty); }
            set { SetValue(ImageHashProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="Comments" /> property.
        /// </summary>
        public String Comments
        {
            get { return GetValue<string>(CommentsProperty); }
            set { SetValue(CommentsProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="TerminalNumber" /> property.
        /// </summary>
        public int TerminalNumber
        {
            get { return GetValue<Int32>(TerminalNumberProperty); }
            set { SetValue(TerminalNumberProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="StudentName" /> property.
        /// </summary>
        public String StudentName
        {
            get { return GetValue<string>(StudentNameProperty); }
            set { SetValue(StudentNameProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="StudentBirthday" /> property.
        /// </summary>
        public DateTime StudentBirthday
        {
            get { return GetValue<DateTime>(StudentBirthdayProperty); }
            set { SetValue(StudentBirthdayProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="StudentCategory" /> property.
        /// </summary>
        public String StudentCategory
        {
            get { return GetValue<string>(StudentCategoryProperty); }
            set { SetValue(StudentCategoryProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the State property.
        /// </summary>
        public QuestionViewModelState State
        {
            get { return GetValue<QuestionViewModelState>(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="CurrentAnswer" /> property.
        /// </summary>
        public AnswerViewModel CurrentAnswer
        {
            get { return GetValue<AnswerViewModel>(CurrentAnswerProperty); }
            set { SetValue(CurrentAnswerProperty, value); }
        }

        /// <summary>
        /// Method to invoke when the value of the <see cref="CurrentAnswer" /> property has changed.
        /// </summary>
        private static void OnCurrentAnswerChangedEventHandler(object sender, AdvancedPropertyChangedEventArgs args)
        {
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="FullQuestionNum" /> property.
        /// </summary>
        /// <value>The full number of the question.</value>
        public String FullQuestionNum
        {
            // Computed on every read. Example: category "B", TicketNum 3, Num 7 gives "Вопрос
            // 1.03.07"; any category other than "A" or "B" puts "2" in place of "1". D2 pads to
            // two digits, and larger values print in full.
            get { return string.Format("{0} {1}.{2:D2}.{3:D2}", LocalizableString.Create("QuestionViewModel.Question", "Вопрос"), (SrvClient.ClientInfo.Return(x => x.CategoryName, null) == "A" || SrvClient.ClientInfo.Return(x => x.CategoryName, null) == "B") ? "1" : "2", QuestionContract.TicketNum, QuestionContract.Num); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="IsAnswered" /> property.
        /// </summary>
        public bool IsAnswered
        {
            get { return GetValue<Boolean>(IsAnsweredProperty); }
            set { SetValue(IsAnsweredProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="OrderNum" /> property.
        /// </summary>
        public Int32 OrderNum
        {
            get { return GetValue<Int32>(OrderNumProperty); }
            set { SetValue(OrderNumProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="IsAnswerCorrect" /> property.
        /// </summary>
        public Boolean IsAnswerCorrect
        {
            get { return GetValue<bool>(IsAnswerCorrectProperty); }
            set { SetValue(IsAnswerCorrectProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="IsShowResults" /> property.
        /// </summary>
        public Boolean IsShowResults
        {
            // Read through the question list view model on every access.
            get { return QuestionsListViewModel.IsShowResults; }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="IsMetodicTestProcedure" /> property.
        /// </summary>
        public Boolean IsMetodicTestProcedure
        {
            get { return GetValue<bool>(IsMetodicTestProcedureProperty); }
            set { SetValue(IsMetodicTestProcedureProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="CanAnswered" /> property.
        /// </summary>
        public Boolean CanAnswered
        {
            get
            {
                // Answering is allowed only before this question is answered and while results are
                // hidden. Ordinary ticket questions need status ProcessingTicket, and bonus
                // questions need ProcessingTicketBonus.
                var isBonus = LessonService.IsBonus(QuestionContract.ID);

                return ((!IsAnswered && !IsShowResults)
                    && ((LessonService.Status == ELessonStatus.ProcessingTicket && !isBonus) ||
                        (LessonService.Status == ELessonStatus.ProcessingTicketBonus && isBonus)));
            }
        }

        /// <summary>
        ///     Gets or sets the value of the <see cref="IsShowErrors" /> property.
        /// </summary>
        public bool IsShowErrors
        {
            get { return GetValue<bool>(IsShowErrorsProperty); }
            set { SetValue(IsShowErrorsProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the section of test procedure.
        /// </summary>
        public ESectionNum SectionNum
        {
            get { return GetValue<ESectionNum>(SectionNumProperty); }
            set { SetValue(SectionNumProperty, value); }
        }

        Command _goToQuestionListCommand;

        /// <summary>
        ///     Gets the GoToQuestionList command.
        /// </summary>
        public Command GoToQuestionListCommand
        {
            // Each command is created once, on first access, and then reused.
            get { return _goToQuestionListCommand ?? (_goToQuestionListCommand = new Command(GoToQuestionList, CanGoToQuestionList)); }
        }

        /// <summary>
        ///     Click on GoToQuestionList button.
        /// </summary>
        private void GoToQuestionList()
        {
            Logger.Info("Клик на вернуться к списку вопросов");

            // -1 reports this question as left, closes it and shows the list page. The lines below
            // only choose which entry the list highlights.
            GoToQuestion(-1);

            // The next unanswered question after this one is highlighted; the previous one is used
            // only when no later one exists.
            var pos = FindNextDontAnswerQuestion();
            if (pos < QuestionsListViewModel.Questions.Count)
                QuestionsListViewModel.CurrentQuestion =
                    QuestionsListViewModel.Questions[pos];
            else
            {
                pos = FindPrevDontAnswerQuestion();
                if (pos >= 0 && pos < QuestionsListViewModel.Questions.Count)
                    QuestionsListViewModel.CurrentQuestion =
                        QuestionsListViewModel.Questions[pos];
            }
        }

        /// <summary>
        ///     GoToQuestionList comand request status.
        /// </summary>
        private bool CanGoToQuestionList()
        {
            // Returning to the list is not offered in the Unknown, ViewInfo and WaitIsItYou
            // statuses.
            return LessonService.Status != ELessonStatus.Unknown
                && LessonService.Status != ELessonStatus.ViewInfo
                && LessonService.Status != ELessonStatus.WaitIsItYou;
        }

        Command _goToPreviousQuestionCommand;

        /// <summary>
        ///     Gets the GoToPreviousQuestion command.
        /// </summary>
        public Command GoToPreviousQuestionCommand
        {
            get { return _goToPreviousQuestionCommand ?? (_goToPreviousQuestionCommand = new Command(GoToPreviousQuestion, CanGoToPreviousQuestion)); }
        }

        /// <summary>
        ///     Click on GoToPreviousQuestion button.
        /// </summary>
        private void GoToPreviousQuestion()
        {
            Logger.Info("Клик на перейти к предыдущему вопросу");

            var pos = FindPrevDontAnswerQuestion();

            GoToQuestion(pos);
        }

        /// <summary>
        ///     GoToPreviousQuestion comand request status.
        /// </summary>
        private bool CanGoToPreviousQuestion()
        {
            var pos = FindPrevDontAnswerQuestion();

            return (pos >= 0);
        }

        /// <summary>
        ///     Find position previus dont answer question.
        /// </summary>
        /// <returns>Position.</returns>
        private int FindPrevDontAnswerQuestion()
        {
            if (CatelEnvironment.IsInDesignMode) return -1;

            var question =
                QuestionsListViewModel.Questions.FirstOrDefault(
                    q => q.QuestionContract.ID == QuestionContract.ID);

            if (question == null)
                return -1;

            var pos = QuestionsListViewModel.Questions.IndexOf(question);

            // Walks backwards from this question's position. While results are shown every
            // question qualifies, so the step is always one. Example: this question at 3, question
            // 2 answered, question 1 not, so the result is 1.
            while (pos >= 0)
            {
                pos--;

                if (pos >= 0
                    && (!QuestionsListViewModel.Questions[pos].QuestionContract.IsAnswered || IsShowResults))

                    break;
            }

            return pos;
        }

        Command _goToNextQuestionCommand;

        /// <summary>
        ///     Gets the GoToNextQuestion command.
        /// </summary>
        public Command GoToNextQuestionCommand
        {
            get { return _goToNextQuestionCommand ?? (_goToNextQuestionCommand = new Command(GoToNextQuestion, CanGoToNextQuestion)); }
        }

        /// <summary>
        ///     Click on GoToNextQuestion button.
        /// </summary>
        private void GoToNextQuestion()
        {
            Logger.Info("Клик на перейти к следующему вопросу");

            var pos = FindNextDontAnswerQuestion();
            GoToQuestion(pos);
        }

        public void GoToQuestion(int index)
        {
            Logger.Debug("GoToQuestion" + index);

            var isBonus = LessonService.IsBonus(QuestionContract.ID);

            // Precondition: index is -1 or a valid position in Questions, because any other value
            // is used to index the list here. When moving away from this question, the server is
            // told it is no longer viewed.
            if ((index == -1) || (QuestionContract.ID != QuestionsListViewModel.Questions[index].QuestionContract.ID))
                SrvClient.SetViewQuestion(QuestionContract.ID, QuestionContract.Num, isBonus, false);

            // The target question is reported as viewed only for an index inside the list.
            if ((index >= 0) && (index < QuestionsListViewModel.Questions.Count))
            {
                var target = QuestionsListViewModel.Questions[index].QuestionContract;
                SrvClient.SetViewQuestion(target.ID, target.Num, LessonService.IsBonus(target.ID), true);
            }

            // The question being left is closed first, so an unconfirmed selection on it is
            // dropped before the page changes.
            if (QuestionsListViewModel.CurrentQuestion != null)
                QuestionsListViewModel.CurrentQuestion.CloseQuestion();

            // An index outside the list shows the question list page instead of a question.
            if (index >= 0 && index < QuestionsListViewModel.Questions.Count)
            {
                QuestionsListViewModel.CurrentQuestion = QuestionsListViewModel.Questions[index];
                MainViewModel.CurrentPage = QuestionsListViewModel.CurrentQuestion;
            }
            else
                MainViewModel.CurrentPage = QuestionsListViewModel;

        }

        /// <summary>
        ///     GoToNextQuestion comand request status.
        /// </summary>
        private bool CanGoToNextQuestion()
        {
            var pos = FindNextDontAnswerQuestion();

            return (pos < QuestionsListViewModel.Questions.Count);
        }

        /// <summary>
        ///     Find position next dont answer question.
        /// </summary>
        /// <returns>Position.</returns>
        private int FindNextDontAnswerQuestion()
        {
            // Returns -1 when this question is not in the list, and Questions.Count when no later
            // question qualifies. Example: 5 questions, this one at 3, question 4 answered, so the
            // result is 5.
            var question = QuestionsListViewModel.Questions.FirstOrDefault(q => q.QuestionContract.ID == QuestionContract.ID);
            if (question == null)
                return -1;

            var pos = QuestionsListViewModel.Questions.IndexOf(question);

            while (pos < QuestionsListViewModel.Questions.Count)
            {
                pos++;

                if ((pos < QuestionsListViewModel.Questions.Count)
                    && (!QuestionsListViewModel.Questions[pos].QuestionContract.IsAnswered || IsShowResults))

                    break;
            }

            return pos;
        }

        Command _goToFirstUnansweredQuestionCommand;

        /// <summary>
        ///     Gets the GoToFirstUnansweredQuestion command.
        /// </summary>
        public Command GoToFirstUnansweredQuestionCommand
        {
            get { return _goToFirstUnansweredQuestionCommand ?? (_goToFirstUnansweredQuestionCommand = new Command(GoToFirstUnansweredQuestion, CanGoToFirstUnansweredQuestion)); }
        }

        /// <summary>
        ///     GoToFirstUnansweredQuestion command.
        /// </summary>
        private void GoToFirstUnansweredQuestion()
        {
            Logger.Debug("GoToFirstUnansweredQuestion");

            var pos = FindFirstUnansweredQuestionIndex();
            // Nothing happens when every question is answered.
            if (pos >= QuestionsListViewModel.Questions.Count) return;

            GoToQuestion(pos);
        }

        /// <summary>
        ///     Find index first unanswered question.
        /// </summary>
        /// <returns></returns>
        private int FindFirstUnansweredQuestionIndex()
        {
            // Returns Questions.Count when every question is answered. While results are shown it
            // returns 0 for a non-empty list.
            var pos = 0;

            while (pos < QuestionsListViewModel.Questions.Count)
            {
                if (pos < QuestionsListViewModel.Questions.Count
                    && (!QuestionsListViewModel.Questions[pos].QuestionContract.IsAnswered || IsShowResults))

                    break;

                pos++;
            }

            return pos;
        }

        /// <summary>
        ///     GoToFirstUnansweredQuestion command request status.
        /// </summary>
        private bool CanGoToFirstUnansweredQuestion()
        {
            Logger.Debug("CanGoToFirstUnansweredQuestion");

            // Navigation is disabled in the Unknown, ViewInfo and WaitIsItYou statuses.
            if (LessonService.Status == ELessonStatus.Unknown ||
                LessonService.Status == ELessonStatus.ViewInfo ||
                LessonService.Status == ELessonStatus.WaitIsItYou)

                return false;

            var pos = FindFirstUnansweredQuestionIndex();

            return (pos < QuestionsListViewModel.Questions.Count);
        }

        Command _answerCommand;

        /// <summary>
        /// Gets the Answer command.
        /// </summary>
        /// <remarks>Заполняем AnswersContract. Закрываем QuestionsViewModel. Возвращаем на экран списка вопросов. Проверяем на тупик в случае тупика.</remarks>
        public Command AnswerCommand
        {
            get { return _answerCommand ?? (_answerCommand = new Command(Answer, CanAnswer)); }
        }

        private void Answer()
        {
            Logger.Info("Клик на принять ответ");

            // Проверяем каждый ответ на предмет выбран ли пользователем
            foreach (var answer in Answers)
            {
                // Clears every other selection so that only CurrentAnswer is submitted as chosen.
                if (answer != CurrentAnswer) answer.IsUserSelected = false;
            }

            // Текущий вариант ответа принимаем
            CurrentAnswer.IsUserSelected = true;

            // Помечаем АннсверКонтракт как отвеченный
            var answerContract = QuestionContract.Answers.First(a => a.Num == CurrentAnswer.Num);
            if (answerContract != null)
                answerContract.IsUserSelected = true;

            Trace.WriteLine(string.Format("Answer(): Current Answer is ({0}) '{1}'", CurrentAnswer.Num, CurrentAnswer.Text));

            // Создаем список ответов и закрываем все open варианты ответа
            var answerContracts = new System.Collections.Generic.List<AnswerContract>();

            // The answer counts as methodic when the loaded ticket does not contain this question.
            // It is false when Ticket or its Questions is null.
            var isMetodic = SrvClient.Ticket != null && SrvClient.Ticket.Questions != null && SrvClient.Ticket.Questions.All(item => item.ID != QuestionContract.ID);

            foreach (var answer in Answers)
            {
                try
                {
                    // An answer that fails to convert is logged and left out, so the list sent can
                    // be shorter than Answers.
                    answerContracts.Add(answer.ToContract());
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            // Every answer of the question is sent with its selection flag, not only the chosen
            // one.
            LessonService.SendAnswer(answerContracts, Num, isMetodic);

            // Возвращемся к экрану вопросов
            GoToQuestionListCommand.Execute();

            LessonService.ValidateLesson();
        }

        /// <summary>
        /// Answer comand request status
        /// </summary>
        private bool CanAnswer()
        {
            // Answer dereferences CurrentAnswer, so the command stays disabled until one is
            // chosen.
            return CurrentAnswer != null;
        }

        Command _selectAnswer1Command;

        /// <summary>
        /// Gets the SelectAnswer1 command.
        /// </summary>
        public Command SelectAnswer1Command
        {
            get { return _selectAnswer1Command ?? (_selectAnswer1Command = new Command(SelectAnswer1, CanSelectAnswer1)); }
        }

        /// <summary>
        /// Shortcut commands exist only for the first seven answers.
        /// </summary>
        private void SelectAnswer1()
        {
            SelectAnswer(0);
        }

        private bool CanSelectAnswer1()
        {
            return CanSelectAnswer(0);
        }

        Command _selectAnswer2Command;

        /// <summary>
        /// Gets the SelectAnswer2 command.
        /// </summary>
        public Command SelectAnswer2Command
        {
            get { return _selectAnswer2Command ?? (_selectAnswer2Command = new Command(SelectAnswer2, CanSelectAnswer2)); }
        }

        private void SelectAnswer2()
        {
            SelectAnswer(1);
        }

        private bool CanSelectAnswer2()
        {
            return CanSelectAnswer(1);
        }

        Command _selectAnswer3Command;

        /// <summary>
        /// Gets the SelectAnswer3 command.
        /// </summary>
        public Command SelectAnswer3Command
        {
            get { return _selectAnswer3Command ?? (_selectAnswer3Command = new Command(SelectAnswer3, CanSelectAnswer3)); }
        }

        private void SelectAnswer3()
        {
            SelectAnswer(2);
        }

        private bool CanSelectAnswer3()
        {
            return CanSelectAnswer(2);
        }

        Command _selectAnswer4Command;

        /// <summary>
        /// Gets the SelectAnswer4 command.
        /// </summary>
        public Command SelectAnswer4Command
        {
            get { return _selectAnswer4Command ?? (_selectAnswer4Command = new Command(SelectAnswer4, CanSelectAnswer4)); }
        }

        private void SelectAnswer4()
        {
            SelectAnswer(3);
        }

        private bool CanSelectAnswer4()
        {
            return CanSelectAnswer(3);
        }

        Command _selectAnswer5Command;

        /// <summary>
        /// Gets the SelectAnswer5 command.
        /// </summary>
        public Command SelectAnswer5Command
        {
            get { return _selectAnswer5Command ?? (_selectAnswer5Command = new Command(SelectAnswer5, CanSelectAnswer5)); }
        }

        private void SelectAnswer5()
        {
            SelectAnswer(4);
        }

        private bool CanSelectAnswer5()
        {
            return CanSelectAnswer(4);
        }

        Command _selectAnswer6Command;

        /// <summary>
        /// Gets the SelectAnswer6 command.
        /// </summary>
        public Command SelectAnswer6Command
        {
            get { return _selectAnswer6Command ?? (_selectAnswer6Command = new Command(SelectAnswer6, CanSelectAnswer6)); }
        }

        private void SelectAnswer6()
        {
            SelectAnswer(5);
        }

        private bool CanSelectAnswer6()
        {
            return CanSelectAnswer(5);
        }

        Command _selectAnswer7Command;

        /// <summary>
        /// Gets the SelectAnswer7 command.
        /// </summary>
        public Command SelectAnswer7Command
        {
            get { return _selectAnswer7Command ?? (_selectAnswer7Command = new Command(SelectAnswer7, CanSelectAnswer7)); }
        }

        private void SelectAnswer7()
        {
            SelectAnswer(6);
        }

        private bool CanSelectAnswer7()
        {
            return CanSelectAnswer(6);
        }

        Command _goToInfoCommand;

        public Command GoToInfoCommand
        {
            get { return _goToInfoCommand ?? (_goToInfoCommand = new Command(GoToInfo, CanGoToInfo)); }
        }

        private void GoToInfo()
        {
            SrvClient.GotoInfoState();
        }

        private bool CanGoToInfo()
        {
            // Leaving for the info screen is disabled while results are shown.
            return !IsShowResults;
        }

        /// <summary>
        /// Select answer.
        /// </summary>
        /// <param name="index">Answer index.</param>
        private void SelectAnswer(int index)
        {
            Logger.Debug(string.Format("SelectAnswer({0})", index));
            Logger.Trace(string.Format("Answers count({0})", Answers.Count));

            // Choosing the already current answer a second time confirms it. The first choice only
            // marks it, and the selection handler then clears the others.
            if (CurrentAnswer == Answers[index]) AnswerCommand.Execute();
            else
            {
                CurrentAnswer = Answers[index];
                CurrentAnswer.IsUserSelected = true;
            }
        }

        /// <summary>
        /// Select answer command status.
        /// </summary>
        /// <param name="index">A answer index.</param>
        /// <returns>Status.</returns>
        private bool CanSelectAnswer(int index)
        {
            // Indexes are zero-based, so SelectAnswer1Command to SelectAnswer7Command map to 0 to
            // 6. A command is disabled while results are shown or when the question has fewer
            // answers.
            return !IsShowResults && Answers.Count > index;
        }

        /// <summary>
        /// Close question.
        /// </summary>
        public void CloseQuestion()
        {
            // IsAnswered is reset from the contract, so a selection that was never confirmed does
            // not count as an answer.
            IsAnswered = QuestionContract.IsAnswered;

            // CanAnswered is computed rather than stored, so its change has to be raised by hand.
            this.RaisePropertyChanged(CanAnsweredProperty.Name);

            CurrentAnswer = null;

            // Selections are cleared only for an unanswered question, so a confirmed answer keeps
            // its selection when shown again. Each cleared selection runs the selection handler,
            // which recomputes IsAnswered.
            if (!IsAnswered)
            {
                foreach (var answer in Answers)
                    answer.IsUserSelected = false;
            }
        }

        /// <summary>
        /// Called when the view model is being closed.
        /// </summary>
        protected override System.Threading.Tasks.Task OnClosedAsync(bool? result)
        {
            Logger.Debug("QVM: {0} Closing.", QuestionContract.ID);

            if (Answers != null)
            {
                foreach (var answer in Answers)
                {
                    // Each answer view model is closed synchronously, one after another, before
                    // the collection is emptied.
                    answer.CloseViewModelAsync(null).Wait();
                }

                Answers.Clear();
            }

            Logger.Debug("QVM: {0} Closed.", QuestionContract.ID);

            return base.OnClosedAsync(result);
        }

        public enum QuestionViewModelState
        {
            Answering,
            ShowResult,
        }
    }
}
