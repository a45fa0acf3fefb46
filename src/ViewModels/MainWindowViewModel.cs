/*
 * Drives the client's main window. It turns events raised by the server client and the lesson
 * service into a current page and a status line for the user. Each change to CurrentPage runs a
 * static callback, which records the page being left in the previous-page service and picks the
 * status text for the new page type. The constructor wires the server events and checks the work
 * place number. The pages, the lesson service and the test type names are created only in
 * DelayedInitialization, which must run before lesson events or question pages are handled.
 * Commands for requesting a new ticket share one can-execute rule.
 */
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Forward.Toolkit.Localization;
using Forward.Toolkit.WPF.Extensions;
using Microsoft.Practices.Prism;
using NetExamClient.Models;
using NetExamClient.Service;
using NLog;
using SharedNetExam;
using SharedNetExam.WCF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Forward.NetExam.Common;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.WPF;
using SharedNetExam.Legacy;
using ExitEventHandler = System.Windows.ExitEventHandler;

namespace NetExamClient.ViewModels
{
	public class MainWindowViewModel : ViewModelBase
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
		private readonly ISrvClient _srvClient;
		private readonly ClientControlModel _clientControlModel;
		private readonly IPrevPageService _prevPageService;
		private readonly ILocalizationService _localizationService;
		private readonly IProductConfiguration _productConfiguration;
		private readonly DefaultPageViewModel _defaultPageViewModel;
		/// <summary>
		/// This field and the page fields below it stay null until DelayedInitialization runs.
		/// </summary>
		private QuestionsListViewModel _questionListViewModel;
		private IsItYouViewModel _isItYouViewModel;
		private ResultPageViewModel _resultPageViewModel;
		private InfoViewModel _infoViewModel;
		private readonly IMsgWindowService _msgWindowService;
		private readonly ITypeFactory _typeFactory;
		private ILessonService _lessonService;
		private IDictionary<ETestTypes, string> _testTypeName;
		private Command _getNewTestRequestCommand;
        private Command _getNewRandomTestRequestCommand;
        /// <summary>
        /// Page snapshot taken by OnSaveState and read by OnRestoreStateEvent.
        /// </summary>
        private CliState _state;

        public IViewModel CurrentPage
        {
            get { return GetValue<IViewModel>(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }

        /// <summary>
        /// Catel calls OnCurrentPageChanged after each change of value, with both the old and the
        /// new page.
        /// </summary>
        public static readonly PropertyData CurrentPageProperty = RegisterProperty(nameof(CurrentPage), typeof(IViewModel), default(Func<object>), OnCurrentPageChanged);

		private static void OnCurrentPageChanged(object sender, AdvancedPropertyChangedEventArgs args)
		{
			var viewModel = sender as MainWindowViewModel;
			if (viewModel == null)
				return;

			// The page being left is stored first, so GoToPrevPage can return to it. Page types
			// not matched below (default, info, is-it-you) keep whatever Status their caller set.
			viewModel._prevPageService.SetPrevPage(args.OldValue as IViewModel);
			Logger.Debug("SetCurrPage " + args.NewValue?.GetType().Name);
			if (args.NewValue is QuestionViewModel)
			{
				// This reads _lessonService.Status, so it needs DelayedInitialization to have run
				// first.
				viewModel.OnExecuteViewQuestion();
			}
            else if (args.NewValue is QuestionsListViewModel)
            {
                viewModel.OnExecuteQuestionList();
            }
            else if (args.NewValue is ResultPageViewModel value)
            {
                viewModel.OnExecuteResultPage(value.ResultPageType);
            }
		}

		private void OnExecuteResultPage(ResultPageType resultPageType)
		{
			// Only BonusTicket gets the continue-or-wait text. Every other result type gets the
			// view-errors text.
			Status = resultPageType == ResultPageType.BonusTicket
				? _localizationService.GetValueOrDefault("MainWindowViewModel.ResultPageBonusTicket", "Для продолжения тестирования нажмите на кнопку «Продолжить» или подождите 10 секунд.")
				: _localizationService.GetValueOrDefault("MainWindowViewModel.ResultPageShowErrors", "Чтобы проверить правильность Ваших ответов, нажмите кнопку «Посмотреть ошибки».");
		}

		public string Status
		{
			get { return GetValue<string>(StatusProperty);}
			set { SetValue(StatusProperty, value);}
		}

        public static readonly PropertyData StatusProperty = RegisterProperty(nameof(Status), typeof(string));

        public TimeSpan TimeOut
		{
			get { return GetValue<TimeSpan>(TimeOutProperty); }
			set { SetValue(TimeOutProperty, value); }
		}

        public static readonly PropertyData TimeOutProperty = RegisterProperty(nameof(TimeOut), typeof(TimeSpan));

        public ELessonStatus LessonStatus
		{
			get { return GetValue<ELessonStatus>(LessonStatusProperty); }
			set { SetValue(LessonStatusProperty, value); }
		}

        /// <summary>
        /// Starts at None until the lesson service reports a status.
        /// </summary>
        public static readonly PropertyData LessonStatusProperty = RegisterProperty<ELessonStatus>(nameof(LessonStatus), typeof(ELessonStatus), ELessonStatus.None);

        public string InstructorName
		{
			get { return GetValue<string>(InstructorNameProperty); }
			set { SetValue(InstructorNameProperty, value); }
		}

        public static readonly PropertyData InstructorNameProperty = RegisterProperty(nameof(InstructorName), typeof(string));

        public string ShipTypeCategories
        {
            get => GetValue<string>(ShipTypeCategoriesProperty);
            set => SetValue(ShipTypeCategoriesProperty, value);
        }

        public static readonly PropertyData ShipTypeCategoriesProperty =
            RegisterProperty(nameof(ShipTypeCategories), typeof(string));

        public string ShipRegionCategories
        {
            get => GetValue<string>(ShipRegionCategoriesProperty);
            set => SetValue(ShipRegionCategoriesProperty, value);
        }

        public static readonly PropertyData ShipRegionCategoriesProperty =
            RegisterProperty(nameof(ShipRegionCategories), typeof(string));

        public string StudentName
		{
			get { return GetValue<string>(StudentNameProperty); }
			set { SetValue(StudentNameProperty, value); }
		}

        public static readonly PropertyData StudentNameProperty = RegisterProperty(nameof(StudentName) , typeof(string));

        public int WorkPlaceNum
		{
			get { return GetValue<int>(WorkPlaceNumProperty); }
			set { SetValue(WorkPlaceNumProperty, value); }
		}

        public static readonly PropertyData WorkPlaceNumProperty = RegisterProperty(nameof(WorkPlaceNum), typeof(int));

        /// <summary>
        /// Catel copies this value to and from the property of the same name on LessonModel.
        /// </summary>
        [ViewModelToModel(nameof(LessonModel))]
		public int NotAnsweredCount
		{
			get { return GetValue<int>(NotAnsweredCountProperty); }
			set { SetValue(NotAnsweredCountProperty, value); }
		}

        public static readonly PropertyData NotAnsweredCountProperty = RegisterProperty(nameof(NotAnsweredCount), typeof(int));

        /// <summary>
        /// Marked as a Catel model so that ViewModelToModel mappings resolve against it.
        /// </summary>
        [Model]
        public LessonModel LessonModel
        {
            get { return GetValue<LessonModel>(LessonModelProperty); }
            private set { SetValue(LessonModelProperty, value); }
        }

        public static readonly PropertyData LessonModelProperty = RegisterProperty(nameof(LessonModel), typeof(LessonModel));

        public string TestType
		{
			get { return GetValue<string>(TestTypeProperty); }
			set { SetValue(TestTypeProperty, value); }
		}

        public static readonly PropertyData TestTypeProperty = RegisterProperty(nameof(TestType), typeof(string));

        public string ShipTypeTestName
		{
			get { return GetValue<string>(ShipTypeTestNameProperty); }
			set { SetValue(ShipTypeTestNameProperty, value); }
		}

        public static readonly PropertyData ShipTypeTestNameProperty = RegisterProperty(nameof(ShipTypeTestName), typeof(string));

        public string RegionTypeTestName
		{
			get { return GetValue<string>(RegionTypeTestNameProperty); }
			set { SetValue(RegionTypeTestNameProperty, value); }
		}

        public static readonly PropertyData RegionTypeTestNameProperty = RegisterProperty(nameof(RegionTypeTestName), typeof(string));

        public bool IsCanNewTicket
		{
			get { return GetValue<bool>(IsCanNewTicketProperty); }
			set { SetValue(IsCanNewTicketProperty, value); }
		}

        public static readonly PropertyData IsCanNewTicketProperty = RegisterProperty(nameof(IsCanNewTicket), typeof(bool));

        /// <summary>
        /// Created on first access and then reused. It shares CanGetNewTestRequest with the random
        /// variant.
        /// </summary>
        public Command GetNewTestRequestCommand => _getNewTestRequestCommand ?? (_getNewTestRequestCommand = new Command(GetNewTestRequest, CanGetNewTestRequest));

        private void GetNewTestRequest()
        {
	        // The false argument asks for a normal request, where the random command passes true.
	        _lessonService.GetNewTestRequest(false);
        }

        /// <summary>
        /// A request is allowed only when none is pending, the flag is set, client info exists, and
        /// the status is neither ViewErrors nor Fail. For example, TryMore with the other checks
        /// passing gives true, while Fail gives false.
        /// </summary>
        private bool CanGetNewTestRequest()
        {
	        return !_srvClient.NewTicketRequested &&
	               IsCanNewTicket &&
	               _srvClient.ClientInfo != null && 
	               (_lessonService.Status != ELessonStatus.ViewErrors && _lessonService.Status != ELessonStatus.Fail ||
	               _lessonService.Status == ELessonStatus.Success);
        }
        public Command GetNewRandomTestRequestCommand => _getNewRandomTestRequestCommand ?? (_getNewRandomTestRequestCommand = new Command(GetNewRandomTestRequest, CanGetNewTestRequest));

        private void GetNewRandomTestRequest()
        {
	        _lessonService.GetNewTestRequest(true);
        }

        /// <summary>
        /// Only the default page is built here. Pages that need the server version or the lesson
        /// service wait for DelayedInitialization.
        /// </summary>
        public MainWindowViewModel(LessonModel lessonModel, ISrvClient srvClient, ClientControlModel clientControlModel, 
			IMsgWindowService msgWindowService, ITypeFactory typeFactory, IPrevPageService prevPageService,
			ILocalizationService localizationService, IProductConfiguration productConfiguration)
		{
			LessonModel = lessonModel;

			_srvClient = srvClient;
			_clientControlModel = clientControlModel;
			_prevPageService = prevPageService;
			_localizationService = localizationService;
			_productConfiguration = productConfiguration;
			_msgWindowService = msgWindowService;
			_typeFactory = typeFactory;
			_defaultPageViewModel = typeFactory.CreateInstance<DefaultPageViewModel>();
			CurrentPage = _defaultPageViewModel;

			_srvClient.ExecuteDefault += OnExecuteDefault;
			_srvClient.ExecuteInfo += OnExecuteInfo;
			_srvClient.ExecuteIsItYou += OnExecuteIsItYou;
			_srvClient.ExecuteTicket += OnExecuteTicket;

			_srvClient.RestoreStateEvent += OnRestoreStateEvent;
			_srvClient.SaveState += OnSaveState;
			_srvClient.Shutdown += OnShutdown;
			_srvClient.ExecuteInterrupt += OnExecuteInterrupt;

			// Shows the no-connection text right away, so Status is not empty before the server
			// sends anything.
			OnExecuteDefault(_localizationService.GetValueOrDefault("SrvClient.NoConnectServer", "Нет подключения к серверу."));

			// Closes the server client whenever the application exits, however the exit happens.
			Application.Current.Exit += (a, e) => { _srvClient.Close(); };

			try
			{
				// Done inside the try block because reading the work place number can throw.
				// Either a throw or a value below 1, such as 0, shows an error and shuts down.
				WorkPlaceNum = srvClient.WorkPlaceNum;
				if (_srvClient.WorkPlaceNum < 1)
				{
					_msgWindowService.Show(_localizationService.GetValueOrDefault("MainWindow.NumberWorkPlace", "Номер рабочего места введен неверно. Введите значение от 1 до максимально допустимого для вашей лицензии."), "", MsgWindowType.Error);
					Application.Current.Shutdown();
				}
			}
			catch
			{
				_msgWindowService.Show(_localizationService.GetValueOrDefault("MainWindow.WrongConnectSettings", "Параметры подключения введены неверно."), "", MsgWindowType.Error);
				Application.Current.Shutdown();
			}
		}

		/// <summary>
		/// Must run after construction. The server version is fetched first because InfoViewModel
		/// takes it as a constructor argument. Argument.IsNotNull throws if a resolved instance is
		/// null.
		/// </summary>
		public void DelayedInitialization()
		{
			_clientControlModel.ServerVersion = _srvClient.GetServerVersion();
			
			_questionListViewModel = ServiceLocator.Default.ResolveType<QuestionsListViewModel>();
			Argument.IsNotNull(() => _questionListViewModel);
			_infoViewModel = _typeFactory.CreateInstanceWithParametersAndAutoCompletion<InfoViewModel>(_clientControlModel.ServerVersion);
			Argument.IsNotNull(() => _infoViewModel);
			// Going back from the info page runs through GoToPrevPage, which uses the page stored
			// by OnCurrentPageChanged.
			_infoViewModel.OnPrevPageEvent += (sender, args) => GoToPrevPage();
			_resultPageViewModel = _typeFactory.CreateInstanceWithParametersAndAutoCompletion<ResultPageViewModel>();
			_isItYouViewModel = _typeFactory.CreateInstanceWithParametersAndAutoCompletion<IsItYouViewModel>();
			Argument.IsNotNull(() => _isItYouViewModel);
			_lessonService = ServiceLocator.Default.ResolveType<ILessonService>();
			Argument.IsNotNull(() => _lessonService);
			_lessonService.TimeOutHandler += TimeOutChangedEvent;
			_lessonService.ChangedStatus += LessonChangeStatusEvent;

			// Maps each test type to its display name. OnExecuteIsItYou looks names up here, so a
			// test type missing from this map throws KeyNotFoundException there.
			_testTypeName = new Dictionary<ETestTypes, string>
			{
				{ETestTypes.MyTests, "Мои тесты"},
				{ETestTypes.Internal, _localizationService.GetValueOrDefault("MainWindowViewModel.InnerExamTest","Внутренний зачёт")},
                {ETestTypes.Tickets, "По билетам"},
				{ETestTypes.Themes, "По темам"},
			};
		}

		/// <summary>
		/// Only ViewErrors, ProcessingTicketBonus, Success, Fail and TryMore change the page. The
		/// other listed states only update LessonStatus, and any value not listed throws.
		/// </summary>
		private void LessonChangeStatusEvent(ELessonStatus state)
		{
			Logger.Debug($"LessonChangeStatusEvent == {state}");
			LessonStatus = state;
			switch (state)
			{
				case ELessonStatus.ViewErrors:
					CurrentPage = _questionListViewModel;
					break;
				case ELessonStatus.None:
					break;
				case ELessonStatus.ViewInfo:
					break;
				case ELessonStatus.WaitIsItYou:
					break;
				case ELessonStatus.ProcessingTicket:
					break;
				case ELessonStatus.Success:
					CurrentPage = _resultPageViewModel;
					break;
				case ELessonStatus.Fail:
					CurrentPage = _resultPageViewModel;
					break;
				case ELessonStatus.TryMore:
					CurrentPage = _resultPageViewModel;
					break;
				case ELessonStatus.ProcessingTicketBonus:
					CurrentPage = _questionListViewModel;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(state), state, null);
			}
		}

		/// <summary>
		/// Copies the lesson service's timer value into the bound TimeOut property.
		/// </summary>
		private void TimeOutChangedEvent(TimeSpan timeout)
		{
			TimeOut = timeout;
		}

		public override string Title
		{
			get
			{
				// Only a WELTETOR configuration gets the WELTETOR title. Every other configuration gets
				// the ABCD title.
				if (_productConfiguration is WeltetorProductConfiguration)
					return _localizationService.GetValueOrDefault("Common.ApplicationTitleWELTETOR","Экзамен. ГИМС. Клиент");
				return _localizationService.GetValueOrDefault("MainWindow.MainWindowTitleABCD", "Теоретический экзамен в ГИБДД. Сетевая версия. Клиент");
			}
		}

		/// <summary>
		/// Setting CurrentPage stores the page being left as the new previous page. So two calls in
		/// a row switch back and forth between the same two pages.
		/// </summary>
		public void GoToPrevPage()
		{
			CurrentPage = _prevPageService.PrevPage;
		}

		/// <summary>
		/// A null or empty text is replaced by the wait-for-personal-data message.
		/// </summary>
		private void OnExecuteDefault(string text = "")
		{
			CurrentPage = _defaultPageViewModel;
			if (string.IsNullOrEmpty(text)) text = _localizationService.GetValueOrDefault("MainWindowViewModel.WaitLoadPersonalInfo", "Дождитесь появления на экране Ваших персональных данных.");
			Status = text;
		}

		/// <summary>
		/// In ViewErrors the text explains how answers are marked. Otherwise it explains how to
		/// choose and confirm an answer.
		/// </summary>
		private void OnExecuteViewQuestion()
		{
			if (_lessonService.Status == ELessonStatus.ViewErrors)
				Status = _localizationService.GetValueOrDefault("MainWindowViewModel.ViewErrors", "Выбранный вами вопрос отмечен галочкой. Правильный ответ выделен зеленым цветом, неправильный - красным.");
			else
			{
				Status = _localizationService.GetValueOrDefault("MainWindowViewModel.Ticket", "Выберите ответ, кликнув на нем левой кнопкой мыши, либо нажав соответствующую цифру на клавиатуре. Подтвердите ответ повторным нажатием, либо нажмите на кнопку «Принять ответ».");
			}
		}

		private void OnExecuteQuestionList()
		{
			Status = _localizationService.GetValueOrDefault("MainWindowViewModel.SelectQuestionByPicture", "Выберите интересующий Вас вопрос, нажав на его изображение.");
		}

		/// <summary>
		/// Queued on the dispatcher, so Shutdown runs on the UI thread whichever thread raises the
		/// event.
		/// </summary>
		private void OnShutdown()
		{
			Application.Current.Dispatcher.BeginInvoke(() =>
			{
				Logger.Info("OnShutdown");
				Application.Current.Shutdown();
			});
		}

		/// <summary>
		/// Takes the snapshot only when called from a thread other than the dispatcher's. Invoke
		/// blocks until it is stored. A call made on the UI thread leaves _state unchanged.
		/// </summary>
		private void OnSaveState()
		{
	        if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess() )
	        {
		        Application.Current?.Dispatcher.Invoke(
			        () =>
			        {
				        _state = new CliState
				        {
					        Page = CurrentPage
				        };
                    });
	        }
            
		}

        /// <summary>
        /// Has the same thread condition as OnSaveState. It puts back the page held in the snapshot
        /// through the Do extension.
        /// </summary>
        private void OnRestoreStateEvent()
        {
			if (Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
			{
				Application.Current.Dispatcher.Invoke(
					() =>
					{
						_state.Do(x =>
						{
							CurrentPage = x.Page;
						});
					});
			}
		}

        /// <summary>
        /// An ABCD server goes to the is-it-you page, and any other server goes to the info page.
        /// Ticket details are fetched again for each use rather than cached.
        /// </summary>
        private void OnExecuteIsItYou(ClientInfo clientInfo)
        {
	        InstructorName = clientInfo.InspectorName;
	        CurrentPage = _clientControlModel.ServerVersion == EServerVersion.ABCD ? _isItYouViewModel : _infoViewModel;

			IList<WeltetorBlockContract> allBlocksName;
            // For the WELTETOR procedure, block names are split by subsection. For any other procedure
            // they are split by category. Item1 goes to ship type and Item2 to region.
            if (_srvClient.ClientInfo.TestProcedure == ETestProcedures.Weltetor)
            {
                var weltetorBlocksNames = DivideWeltetorBlocksName.DivideBlocksNameBySubsectionNameList(_srvClient.GetTicketDetails().BlockList);
                ShipTypeCategories = weltetorBlocksNames.Item1;
                ShipRegionCategories = weltetorBlocksNames.Item2;
            }
            else
            {
                var categoryBlocksNames = DivideWeltetorBlocksName.DivideBlocksNameByCategories(_srvClient.GetTicketDetails().BlockList);
                ShipTypeCategories = categoryBlocksNames.Item1;
                ShipRegionCategories = categoryBlocksNames.Item2;
            }
				
	        allBlocksName = _srvClient.GetTicketDetails().BlockList;

			StudentName = clientInfo.Name;
			// Two lookups: test procedure to test type, then test type to its display name.
			TestType = _testTypeName[TestProcedureUtil.TestProcedureToTestTypeDictionary[clientInfo.TestProcedure]];

            ShipTypeTestName = allBlocksName.FirstOrDefault()?.TestName ?? "";
	        // The first block names the ship type test and the second names the region test. With
	        // only one block, RegionTypeTestName becomes "", and with none both become "".
	        RegionTypeTestName = allBlocksName.Count > 1 ? _srvClient.GetTicketDetails().BlockList[1]?.TestName : "";

			IsCanNewTicket = clientInfo.IsCanNewTicket;
			Status = _localizationService.GetValueOrDefault("MainWindowViewModel.AcceptPersonalInfo", "Подтвердите правильность Ваших персональных данных, нажав кнопку «Подтвердить данные». Если данные не верны, нажмите кнопку «Отмена».");
		}

		private void OnExecuteInfo()
		{
			CurrentPage = _infoViewModel;
			Status = _localizationService.GetValueOrDefault("MainWindowViewModel.ReadHelp", "Прочитайте инструкцию. Когда будете готовы, нажмите кнопку «Начать тестирование».");
		}

		private void OnExecuteTicket()
		{
			CurrentPage = _questionListViewModel;
		}

		private void OnExecuteInterrupt() 
		{
			// Drops the previous-page reference before forcing a full garbage collection.
			_prevPageService.SetPrevPage(null);
			GC.Collect();
		}

		/// <summary>
		/// Holds only the page that was current when OnSaveState ran.
		/// </summary>
		private class CliState
		{
			public IViewModel Page { get; set; }
		}
	}
}
