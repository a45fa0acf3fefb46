/*
 * Maximizes the application's main window when the page loads and moves keyboard focus to the quit
 * button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NetExamClient.Views
{
    /// <summary>
    /// Логика взаимодействия для DefaultPage.xaml
    /// </summary>
    public partial class DefaultPage : UserControl
    {
        public DefaultPage()
        {
            InitializeComponent();
        }

        private void DefaultPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Maximized;
            // Focusing is queued at Render priority so it runs after pending layout. The button is
            // made focusable first so Focus can succeed.
            BtnQuit.Dispatcher?.BeginInvoke(new Action(() => {
                BtnQuit.Focusable = true;
                BtnQuit.Focus();
                Keyboard.Focus(BtnQuit);
            }), DispatcherPriority.Render);
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
        }
    }
}
