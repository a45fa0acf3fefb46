using System.Windows.Controls;

namespace NetExamClient.Views
{
    /// <summary>
    /// The list of the ticket's questions (QuestionsListViewModel).
    /// </summary>
    public partial class QuestionsList : UserControl
    {
        public QuestionsList()
        {
            InitializeComponent();
        }
    }
}
