/*
 * Backs the identity-confirmation screen. When the server client raises its is-it-you event, the
 * handler copies the student's name and birthday and splits the ticket's block list into ship type
 * and ship region category strings. OK is enabled only when client info exists and the lesson
 * waits for this confirmation. OK and Cancel both record the answer on the client info. OK then
 * moves the client to its info state, and Cancel returns it to the default state with an empty
 * message.
 */
using System.Runtime.CompilerServices;
using Catel.Data;
using Catel.MVVM;
using NetExamClient.Service;
using NLog;
using SharedNetExam;
using SharedNetExam.Legacy;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    public class IsItYouViewModel : ViewModelBase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static readonly PropertyData StudentNameProperty = RegisterProperty(nameof(StudentName), typeof(string));
        public static readonly PropertyData BirthdayProperty = RegisterProperty(nameof(Birthday), typeof(System.DateTime));
        public static readonly PropertyData ShipTypeCategoriesProperty = RegisterProperty(nameof(ShipTypeCategories), typeof(string));
        public static readonly PropertyData ShipRegionCategoriesProperty = RegisterProperty(nameof(ShipRegionCategories), typeof(string));
        private readonly ISrvClient m_srvClient;
        private readonly ILessonService m_lessonService;

        /// <summary>
        /// Leaves both services null and subscribes to no event, so CanOk stays false for instances
        /// built this way.
        /// </summary>
        protected IsItYouViewModel()
            
        {
            
        }

        public IsItYouViewModel(ISrvClient srvClient, ILessonService lessonService)
            : this()
        {
            m_srvClient = srvClient;
            m_lessonService = lessonService;
            m_srvClient.ExecuteIsItYou += OnExecuteIsItYou;
        }

        public string StudentName
        {
            get { return GetValue<string>(StudentNameProperty); }
            set { SetValue(StudentNameProperty, value); }
        }

        public System.DateTime Birthday
        {
            get { return GetValue<System.DateTime>(BirthdayProperty); }
            set { SetValue(BirthdayProperty, value); }
        }

        public string ShipTypeCategories
        {
            get { return GetValue<string>(ShipTypeCategoriesProperty); }
            set { SetValue(ShipTypeCategoriesProperty, value); }
        }

        public string ShipRegionCategories
        {
            get { return GetValue<string>(ShipRegionCategoriesProperty); }
            set { SetValue(ShipRegionCategoriesProperty, value); }
        }

        #region OkCommand

        private Command m_okCommand;

        public Command OkCommand
        {
            get { return m_okCommand ?? (m_okCommand = new Command(Ok, CanOk)); }
        }

        private void Ok()
        {
            Logger.Info("Клик на подтвердить данные");
            ExecuteSendData(true);
        }

        private bool CanOk()
        {
            return (m_srvClient?.ClientInfo != null) && (m_lessonService != null) &&
                   (m_lessonService.Status == ELessonStatus.WaitIsItYou);
        }

        #endregion OkCommand

        #region CancelCommand

        private Command m_cancelCommand;

        public Command CancelCommand
        {
            // Cancel has no can-execute check, so it is available even when OK is disabled.
            get { return m_cancelCommand ?? (m_cancelCommand = new Command(Cancel)); }
        }

        private void Cancel()
        {
            Logger.Info("Клик на отмена");
            ExecuteSendData(false);
        }

        #endregion CancelCommand

        private void OnExecuteIsItYou(ClientInfo clientInfo)
        {
            StudentName = m_srvClient.ClientInfo.Name.ToUpper();
            // A missing birthday is shown as DateTime.MinValue.
            Birthday = m_srvClient.ClientInfo.Birthday ?? System.DateTime.MinValue;
            // TicketSrcb tickets are split by subsection names and all other procedures by
            // categories. Either way the returned pair is unpacked into the two category strings.
            if (m_srvClient.ClientInfo.TestProcedure == ETestProcedures.TicketSrcb)
            {

                (ShipTypeCategories, ShipRegionCategories ) = DivideWeltetorBlocksName
               .DivideBlocksNameBySubsectionNameList(m_srvClient.GetTicketDetails().BlockList);
            }
            else
            {
                (ShipTypeCategories, ShipRegionCategories) = DivideWeltetorBlocksName
                    .DivideBlocksNameByCategories(m_srvClient.GetTicketDetails().BlockList);    
            }
            

            // Client info now exists, so the view must re-query CanOk for the button to become
            // enabled.
            OkCommand.RaiseCanExecuteChanged();
        }

        private void ExecuteSendData(bool isOk)
        {
            // The answer is stored only when client info exists, but the state change below
            // happens either way.
            if (m_srvClient.ClientInfo != null) m_srvClient.ClientInfo.IsOk = isOk;

            if (isOk) m_srvClient.GotoInfoState();
            else m_srvClient.GoToDefaultState("");
        }
    }
}
