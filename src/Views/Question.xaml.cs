using System.Windows;
using System.Windows.Controls;

namespace NetExamClient.Views
{
    /// <summary>
    /// One question of the ticket (QuestionViewModel); keys 1-7 choose an answer.
    /// </summary>
    public partial class Question : UserControl
    {
        public Question()
        {
            InitializeComponent();
        }

        private void Question_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The key bindings act only while the keyboard focus is inside the page.
            Focus();
        }
    }
}
