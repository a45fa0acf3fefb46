/*
 * Settings window built on Catel's DataWindow in Custom mode. Its services are resolved from the
 * default service locator, and its handlers close the window or let the user drag it.
 */
using Catel.IoC;
using Catel.Windows;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using NetExamClient.Properties;
using System.Windows.Input;

namespace NetExamClient.Settings
{
    public partial class ServiceSettingsForm : DataWindow
    {
        readonly IMsgWindowService _msgWindowService;
        readonly ILocalizationService _localizationService;
        readonly IServiceSettings _serviceSettings;

        public ServiceSettingsForm() : base(DataWindowMode.Custom)
        {
            // The services are resolved before InitializeComponent, so they are already set when
            // the XAML loads.
            _msgWindowService = ServiceLocator.Default.ResolveType<IMsgWindowService>();
            _localizationService = ServiceLocator.Default.ResolveType<ILocalizationService>();
            _serviceSettings = ServiceLocator.Default.ResolveType<IServiceSettings>();
            InitializeComponent();
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held down, which is always true inside
            // this handler.
            DragMove();
        }

    }
}
