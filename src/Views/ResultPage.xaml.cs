/*
 * Code-behind for the result page. It gives the show-errors button a localized caption, with a
 * Russian fallback when the key is missing, and gives that button keyboard focus once the page has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Catel.IoC;
using Forward.Toolkit.Localization;

namespace NetExamClient.Views
{
    /// <summary>
    /// Логика взаимодействия для ResultPage.xaml
    /// </summary>
    public partial class ResultPage : UserControl
    {
        public ResultPage()
        {
            InitializeComponent();

            // An ILocalizationService has to be registered before this page is built, or resolving
            // it here fails.
            var localizationService = ServiceLocator.Default.ResolveType<ILocalizationService>();
            this.BtnShowErrors.Content = localizationService.GetValueOrDefault("ResultPage.ShowErrors", "Посмотреть ошибки");
        }

        private void ResultPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this.BtnShowErrors);
        }
    }
}
