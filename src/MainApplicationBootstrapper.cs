/*
 * Configures the WPF client's dependency container and main window at startup. ConfigureContainer
 * sends Catel log output to NLog, registers localization, services, view models and models, maps
 * views when the emerald style is on, and picks a product configuration from the app settings. It
 * then subscribes ServerVersionConfigureContainer to the server client's Registered event and
 * connects. That handler registers the lesson and info-file services that match the reported
 * server version, then queues the main view model's delayed initialization on the dispatcher.
 * CreateShell builds the window, and InitializeShell gives it a new MainWindowViewModel and shows
 * it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Windows;
using Catel;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Forward.NetExam;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Models;
using NetExamClient.Service;
using NetExamClient.Settings;
using NetExamClient.ViewModels;
using NetExamClient.Views;
using NLog;
using NLog.Fluent;
using SharedNetExam;

namespace NetExamClient
{
    public class MainApplicationBootstrapper : BootstrapperBase<MainWindow>
    {
        public MainApplicationBootstrapper(IServiceLocator serviceLocator = null) : base(serviceLocator)
        {
        }
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();
            // Any failure here is logged and swallowed, so startup goes on with whatever was
            // registered before the exception.
            try
            {

                // Added first so that Catel's own log output from the registrations below also
                // reaches NLog.
                Catel.Logging.LogManager.AddListener(new NLogCatelListener());
            Logger.Trace("ConfigureContainer");
           
            IServiceLocator serviceLocator = ServiceLocator.Default;

            serviceLocator.RegisterType<ILocalizationService, Forward.Toolkit.WPF.Localization.LocalizationService>();

                serviceLocator.RegisterType<ILocalizationProvider, Language>();
            //registering services
            serviceLocator.RegisterType<ISrvClient, SrvClient>();
            serviceLocator.RegisterType<IMsgWindowService, MsgWindowServiceImpl>();
            //registering singletone-model
            serviceLocator.RegisterType<LessonService>();
            serviceLocator.RegisterType<IPrevPageService, PrevPageService>( );
            serviceLocator.RegisterType<QuestionsListViewModel>();
            serviceLocator.RegisterType<ResultPageViewModel>();
            

            serviceLocator.RegisterType<ClientControlModel>() ;
            serviceLocator.RegisterType<EServerVersion>();
           serviceLocator.RegisterType<InfoViewModel> ();
            serviceLocator.RegisterType<LessonModel>();
            serviceLocator.RegisterType<IServiceSettings, ServiceSettings>();
            // The emerald mappings below are added to the view locator resolved from the
            // container.
            var viewLocator = serviceLocator.ResolveType<IViewLocator>();

                // TryParse leaves isEmerald false when the setting is missing or not a boolean, so
                // the explicit view mappings are then skipped.
                bool.TryParse(ConfigurationManager.AppSettings["emeraldStyle"], out bool isEmerald);
                if (isEmerald)
                {
                    viewLocator.Register(typeof(DefaultPageViewModel), typeof(DefaultPage));
                    viewLocator.Register(typeof(InfoViewModel), typeof(InfoPage));
                    viewLocator.Register(typeof(QuestionsListViewModel), typeof(QuestionsList));
                    viewLocator.Register(typeof(QuestionViewModel), typeof(Question));
                    viewLocator.Register(typeof(IsItYouViewModel), typeof(IsItYou));
                    viewLocator.Register(typeof(ResultPageViewModel), typeof(ResultPage));

                }
                // Exact, case-sensitive comparison: any other value, or a missing setting, selects
                // the NetExam configuration.
                if (ConfigurationManager.AppSettings["exam_mode"] == "WELTETOR")
                {
                    serviceLocator.RegisterType<IProductConfiguration, WeltetorProductConfiguration>();
                }
                else
                {
                    serviceLocator.RegisterType<IProductConfiguration, NetExamProductConfiguration>();
                }


                // The handler is attached before Connect, so a Registered event raised during
                // Connect is still handled.
                var svc = serviceLocator.ResolveType<ISrvClient>();
                svc.Registered += ServerVersionConfigureContainer;
                svc.Connect();
                Logger.Trace("Initialize services ended");
            }
            catch (Exception e)
            {

                Logger.Error(e);
            }
        }

        /// <summary>
        /// Runs as the Registered handler, after the connection has been made. Unlike
        /// ConfigureContainer, it rethrows after logging, so the error reaches the code that raised
        /// the event.
        /// </summary>
        protected void ServerVersionConfigureContainer( )
        {
            try
            {
                IServiceLocator serviceLocator = ServiceLocator.Default;
                var client = serviceLocator.ResolveType<ISrvClient>();
                var curServer = client.GetServerVersion();
               
                // Every server version other than WELTETOR gets the default LessonService and
                // InfoFileService.
                if (curServer == EServerVersion.WELTETOR)
                {
                    serviceLocator.RegisterType<ILessonService, WeltetorLessonService>();
                    serviceLocator.RegisterType<IInfoFileService, WeltetorInfoFileService>();
                    var localizationProvider = serviceLocator.ResolveType<ILocalizationProvider>();
                    // A WELTETOR server also loads its own language file on top of the default one.
                    localizationProvider.Initialization(new List<string>() { "language_weltetor.xml" });
                }
                else
                {
                    serviceLocator.RegisterType<ILessonService, LessonService>();
                    serviceLocator.RegisterType<IInfoFileService, InfoFileService>();
                }
                // If Shell is not a Window yet, delayed initialization is not scheduled from this
                // call.
                if (Shell is Window shell)
                {
                    // BeginInvoke queues the work on the dispatcher instead of running it on the
                    // thread that raised Registered.
                    Catel.Windows.Threading.DispatcherHelper.CurrentDispatcher.BeginInvoke(() =>
                    {
                        // The view model comes from the DataContext that InitializeShell assigns.
                        var vm = shell.DataContext as MainWindowViewModel;
                        Argument.IsNotNull(() => vm);
                        if (vm != null) vm.DelayedInitialization();
                    });
                }

            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Both branches of the style check build the same MainWindow, which InitializeShell then
        /// configures.
        /// </summary>
        protected override DependencyObject CreateShell()
        {
            bool.TryParse(ConfigurationManager.AppSettings["emeraldStyle"], out bool isEmerald);

            Window  window;
            if (isEmerald)
               window = new MainWindow();
            else
               window = new MainWindow();
            return window;
        }

        protected override void InitializeShell()
        {
            if (Shell is Window window)
            {
                // The view model is built through Catel's TypeFactory so that its constructor
                // dependencies are resolved from the container.
                window.DataContext = TypeFactory.Default.CreateInstance<MainWindowViewModel>( );
                Argument.IsNotNull("InitializeShell.MainWindowViewModel", window.DataContext);
                // Makes this window the application's main window before it is shown.
                Application.Current.MainWindow = window;
                window.Owner = null;
                window.Show();
            }
        }

        /// <summary>    The NLog logger of this class. </summary>
        private static readonly ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
