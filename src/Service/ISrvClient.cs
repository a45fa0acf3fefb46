/*
 * Declares the client-side contract for working with the exam server, adding to the server
 * callbacks inherited from IServerEventHandlers. Callers connect, request tickets, send answers,
 * block lists and status, and follow progress through the declared events. The state-switch
 * methods take the same payload types as the matching Execute events.
 */
using System;
using System.Threading.Tasks;
using SharedNetExam.WCF;

namespace NetExamClient.Service
{
    /// <summary>
    ///     Логика обмена с сервером
    /// </summary>
    public interface ISrvClient : IServerEventHandlers
    {
        /// <summary>
        /// The event payloads differ per state: ExecuteDefault carries a text, ExecuteIsItYou a
        /// ClientInfo to confirm, and ExecuteQuestion a question id plus a flag.
        /// </summary>
        event Action<string> ExecuteDefault;
        event Action<ClientInfo> ExecuteIsItYou;
        event Action ExecuteInfo;
        event Action ExecuteTicket;
        event Action ExecuteInterrupt;
        event Action<Guid, bool> ExecuteQuestion;
        event Action<ClientTestingStatus> ChangedStatus;
        event Action TicketLoading;
        event Action TicketLoaded;
        event Action Registered;
        event Action SaveState;
        event Action RestoreStateEvent;
        event Action Shutdown;

        int WorkPlaceNum { get; }
        
        TimeSpan GetTimeOut();
        bool IsOpen { get; }
        bool NewTicketRequested { get; }
        bool ExplicitTicketMode { get; }
        SharedNetExam.EServerVersion GetServerVersion();
        SharedNetExam.TicketDetails GetTicketDetails();
        void Connect();
        void WaitTasks();
        void Close();
        void RequestNewTicket();
        void RequestNewRandomTicket();
        void RequestBonusTicket();
        void ItIsMe();
        /// <summary>
        /// Each sender returns a bool result that the caller is expected to check.
        /// </summary>
        bool SendAnswer(System.Collections.Generic.IEnumerable<AnswerContract> answers, int questionNum, bool isBonus);
        bool SendActiveBlocks(System.Collections.Generic.IList<int> bonusBlocks);
        bool SetClientStatus(ClientTestingStatus status);
        void Reregister();
       
        bool SetViewQuestion(Guid questionId, int questionNum, bool isBonus, bool value);
        /// <summary>
        ///     Отвалились от экзамена
        /// </summary>
        void ShutdownIncorrectData();

        #region переключалки состояний

        void GotoInfoState();
        /// <summary>
        /// Takes the same ClientInfo payload that ExecuteIsItYou delivers, just as GoToDefaultState
        /// takes the string that ExecuteDefault carries.
        /// </summary>
        void GotoIsItYouState(ClientInfo clientinfo);
        void GoToDefaultState(string text);
        void GotoProgressingTicketState();
        
        void OnSaveState();
        void OnRestoreStateEvent();
        void OnShutdown();

        #endregion

        /// <summary>
        /// Returns a Task, so callers can await the load; TicketLoading and TicketLoaded are
        /// declared next to it.
        /// </summary>
        Task LoadTicket();

        /// <summary>
        ///     информация о Клиенте
        /// </summary>
        ClientInfo ClientInfo { get; }

        TicketContract Ticket { get; }
        TicketContract TicketBonus { get; }

       

        /// <summary>
        ///     Статус Клиента
        /// </summary>
        ClientTestingStatus Status { get; }
    }
}
