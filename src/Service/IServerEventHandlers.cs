using System;
using SharedNetExam.WCF;

namespace NetExamClient.Service
{
    /// <summary>
    ///     Обработчики событий связи с сервером и событий, присланных сервером
    /// </summary>
    public interface IServerEventHandlers
    {
        /// <summary>
        /// SrvClient implements these; the connection's event thread calls them, not the UI thread.
        /// </summary>
        void OnRegistered();
        void OnRegistrationRejected();
        void OnConnectionEstablished();
        void OnConnectionLost();
        void OnConnectionRestored();
        void OnServerIsBusy();
        void OnServerIsAvailable();

        void OnStudentSet(ClientInfo student);
        /// <summary>
        /// force tells a forced interruption from a normal one.
        /// </summary>
        void OnInterruptExam(bool force);
        void OnSessionFinished();
        void OnTimeoutUpdated(TimeSpan timeout);
        void OnCloseAppRequest();
        void OnSwitchPCOffRequest();
    }
}
