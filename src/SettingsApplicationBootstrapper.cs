/*
 * Sets up the settings application: it registers services in Catel's service locator, chooses a
 * product configuration from the app config, and links the settings view model to its view. It
 * then creates the settings form as the shell and shows it as the main window with a new view
 * model attached. ConfigureContainer has to run before InitializeShell, because creating the view
 * model through the type factory depends on the registrations made there.
 */
using Catel;
using Catel.IoC;
using Catel.Logging;
using Forward.NetExam;
using Forward.NetExam.Common;
using NetExamClient.Service;
using System;
using System.Configuration;
using System.Windows;
using ILogger = NLog.ILogger;
using LogManager = NLog.LogManager;
using NetExamClient.Settings;
using NetExamClient.ViewModels;
using NetExamClient.Views;
using Forward.Toolkit.Localization;
using Forward.Toolkit.WPF.Localization;
using Catel.MVVM;

namespace NetExamClient
{
    public class SettingsApplicationBootstrapper :	BootstrapperBase<ServiceSettingsForm>
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public SettingsApplicationBootstrapper() : base(null)
        {
        }

        /// <summary>
        /// The base registrations run first. The code after them only adds entries to the default
        /// locator.
        /// </summary>
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();
            try
            {
                // The Catel log listener is added before any trace call, so Catel's own messages
                // reach NLog from this point on.
                Catel.Logging.LogManager.AddListener(new Forward.NetExam.NLogCatelListener());
                Logger.Trace("ConfigureContainer");

                var serviceLocator = Catel.IoC.ServiceLocator.Default;
                serviceLocator.RegisterType<ILocalizationProvider, Language>();
                serviceLocator.RegisterType<ILocalizationService, LocalizationService>();
                serviceLocator.RegisterType<IMsgWindowService, MsgWindowServiceImpl>();
                serviceLocator.RegisterType<IServiceSettings, ServiceSettings>();
                // The check is an exact, case-sensitive string match. A missing key or any other
                // value selects the NetExam configuration.
                if (ConfigurationManager.AppSettings["exam_mode"] == "WELTETOR")
                {
                    serviceLocator.RegisterType<IProductConfiguration, WeltetorProductConfiguration>();
                }
                else
                {
                    serviceLocator.RegisterType<IProductConfiguration, NetExamProductConfiguration>();
                }

                // view models
                var viewLocator = Catel.IoC.ServiceLocator.Default.ResolveType<IViewLocator>();
                viewLocator.Register(typeof(ServiceSettingsFormViewModel), typeof(ServiceSettingsForm));


                Logger.Trace("Initialize services ended");
            }
            catch (Exception e)
            {
                // The error is logged and swallowed. Startup goes on with whatever registrations
                // finished before the failure.
                Logger.Error(e);
            }
        }

        protected override DependencyObject CreateShell()
        {
            return new ServiceSettingsForm();
        }

        protected override void InitializeShell()
        {
            // Opening main window

            if (!(Shell is Window window)) return; // main window not opened 
            // The view model comes from the type factory, which builds it with its dependencies
            // taken from the locator configured above.
            window.DataContext = Catel.IoC.TypeFactory.Default.CreateInstance<ServiceSettingsFormViewModel>();
            // This throws if the factory gave no view model, so a window is never shown without a
            // data context.
            Argument.IsNotNull("InitializeShell.ServiceSettingsFormViewModel", window.DataContext);
            System.Windows.Application.Current.MainWindow = window;
            // Clearing Owner keeps the form a top-level window tied to no other window.
            window.Owner = null;
            window.Show();
        }
    }
}
