namespace NetExamClient.ViewModels
{
    /// <summary>
    /// Class DesignTimeQuestionViewModel.
    /// Implements the <see cref="QuestionViewModel" />
    /// </summary>
    /// <seealso cref="QuestionViewModel" />
    public class DesignTimeQuestionViewModel : QuestionViewModel
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DesignTimeQuestionViewModel"/> class.
        /// </summary>
        public DesignTimeQuestionViewModel()
        {
        }

        #endregion
    }
}
