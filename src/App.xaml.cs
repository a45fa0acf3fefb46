/*
 * Starts the WPF client and catches unhandled UI-thread exceptions. OnStartup loads one of two
 * theme dictionaries based on CommonConfiguration.ThemeStyleName. It picks the settings
 * bootstrapper if any argument contains "-settings", and the main one otherwise. It reads an
 * optional "-cid" value into ClientId, then runs base startup and the bootstrapper. Exceptions on
 * the dispatcher are logged and shown in a details window, and the app shuts down only when that
 * window reports them as not handled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Forward.Toolkit.WPF.Controls;
using JetBrains.Annotations;
using NLog;
using Forward.NetExam.Common;

namespace NetExamClient
{
    public partial class App
    {
        [NotNull] private static readonly ILogger Logger;

        /// <summary>
        /// Stays -1 unless a parsable integer follows "-cid" on the command line.
        /// </summary>
        public static int ClientId { get; private set; }

        static App()
        {
            Logger = LogManager.GetCurrentClassLogger();
            ClientId = -1;
            Logger.Debug("App started");
        }

        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // настроить внешний вид основного окна
            Resources = new ResourceDictionary
            {
                Source = new Uri(CommonConfiguration.ThemeStyleName == "EmeraldStyle"
                    ? "pack://application:,,,/Resources/EmeraldStyle.xaml"
                    : "pack://application:,,,/Resources/BlueStyle.xaml")
            };

            // запускаем загрузчик приложения
            Catel.BootstrapperBase bootstrapper = e.Args.Any(s => s.Contains("-settings"))
                ? new SettingsApplicationBootstrapper()
                : new MainApplicationBootstrapper(null);


            // For example, args "-cid 7" give index 0 and ClientId 7. A trailing "-cid", or "-cid
            // abc", leaves -1.
            var index = Array.IndexOf(e.Args, "-cid");
            if (index != -1)
            {
                if (index + 1 < e.Args.Length)
                {
                    if (int.TryParse(e.Args[index + 1], out int cid))
                    {
                        ClientId = cid;
                    }
                }
            }
            // ClientId is already set here, so code run during startup and bootstrapping sees the
            // parsed value.
            base.OnStartup(e);
            bootstrapper.Run();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Logger.Error(e.Exception);
                if (e.Exception is AggregateException aggregateException)
                {
                    foreach (var exc in aggregateException.Flatten().InnerExceptions)
                        Logger.Error(exc);
                }

                // A null result from the window counts as handled, so only an explicit false leads
                // to Shutdown.
                e.Handled = ExceptionDetailsWindow.Show(e.Exception) ?? true;
                if (!e.Handled)
                {
                    // если ошибка не обработана, закрываем программу
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                // If logging or the window itself throws, the exception is logged and marked
                // handled, so WPF does not end the process for it.
                Logger.Error(ex);
                e.Handled = true;
            }
        }
    }
}
