using Catel.Data;
using Catel.MVVM;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    /// <summary>
    ///     Вариант ответа на вопрос
    /// </summary>
    public class AnswerViewModel : ViewModelBase
    {
        public static readonly PropertyData NumProperty = RegisterProperty(nameof(Num), typeof(int));
        public static readonly PropertyData TextProperty = RegisterProperty(nameof(Text), typeof(string));
        public static readonly PropertyData IsCorrectProperty = RegisterProperty(nameof(IsCorrect), typeof(bool));
        public static readonly PropertyData IsUserSelectedProperty = RegisterProperty(nameof(IsUserSelected), typeof(bool));
        /// <summary>
        /// OrderNum is neither read from the contract nor written back by ToContract.
        /// </summary>
        public static readonly PropertyData OrderNumProperty = RegisterProperty(nameof(OrderNum), typeof(int));

        /// <summary>
        /// The contract's fields are copied here; later changes to the contract do not reach this
        /// view model.
        /// </summary>
        public AnswerViewModel(AnswerContract answerContract)
        {
            Num = answerContract.Num;
            Text = answerContract.Text;
            IsCorrect = answerContract.IsCorrect;
            // An answer that was chosen before shows as selected again, for example on a ticket
            // that is loaded again.
            IsUserSelected = answerContract.IsUserSelected;
        }

        public int Num
        {
            get { return GetValue<int>(NumProperty); }
            set { SetValue(NumProperty, value); }
        }

        public string Text
        {
            get { return GetValue<string>(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsCorrect
        {
            get { return GetValue<bool>(IsCorrectProperty); }
            set { SetValue(IsCorrectProperty, value); }
        }

        public bool IsUserSelected
        {
            get { return GetValue<bool>(IsUserSelectedProperty); }
            set { SetValue(IsUserSelectedProperty, value); }
        }

        public int OrderNum
        {
            get { return GetValue<int>(OrderNumProperty); }
            set { SetValue(OrderNumProperty, value); }
        }

        /// <summary>
        /// Builds a new contract from the current values; Num names the answer to the server.
        /// </summary>
        public AnswerContract ToContract() => new AnswerContract
        {
            Num = Num,
            Text = Text,
            IsCorrect = IsCorrect,
            IsUserSelected = IsUserSelected
        };
    }
}
