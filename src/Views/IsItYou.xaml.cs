/*
 * Gives the OK button both logical and keyboard focus when the control loads, so key presses go to
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetExamClient.Views
{
    /// <summary>
    /// Логика взаимодействия для IsItYou.xaml
    /// </summary>
    public partial class IsItYou : UserControl
    {
        public IsItYou()
        {
            InitializeComponent();
        }

        private void IsItYou_OnLoaded(object sender, RoutedEventArgs e)
        {
            BtnOk.Focus();
            Keyboard.Focus(BtnOk);
        }
    }
}
