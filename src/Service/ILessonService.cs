using System;
using System.Collections.Generic;
using Catel.Collections;
using NetExamClient.ViewModels;
using SharedNetExam.WCF;

namespace NetExamClient.Service
{
    /// <summary>
    ///     Сервис для работы с экзаменом, билетом и т.д.
    /// </summary>
    public interface ILessonService
    {
        event LessonService.StatusChangedHandler ChangedStatus;
        event LessonService.TimeOutChangedHandler TimeOutHandler;

        ELessonStatus Status { get; }
        TimeSpan TimeOut { get; }
        bool IsCorrect { get; }

        void NewLesson();
        void AddOrReplaceTicket(FastObservableCollection<QuestionViewModel> questionViewModels);
        void AddOrReplaceTicketBonus(FastObservableCollection<QuestionViewModel> questionViewModels);
        bool IsBonus(Guid questionContractId);
        /// <summary>
        /// questionNum and isBonus together name the question; the same number can appear in the
        /// main and the bonus ticket.
        /// </summary>
        void SendAnswer(List<AnswerContract> answerContracts, int questionNum, bool isBonus);
        void ValidateLesson();
        void SetBonusTicketRequest();
        void ShowResultOrContinueExam();
        void ViewErrors();
        /// <summary>
        /// The flag chooses between a random ticket and the regular ticket request.
        /// </summary>
        void GetNewTestRequest(bool isRandomTicketRequest);
    }

    /// <summary>
    ///     Состояние урока
    /// </summary>
    public enum ELessonStatus
    {
        /// <summary>
        /// Unknown comes first, so an unset ELessonStatus is Unknown, not None.
        /// </summary>
        Unknown,
        None,
        WaitIsItYou,
        ViewInfo,
        ProcessingTicket,
        ProcessingTicketBonus,
        TryMore,
        Success,
        Fail,
        ViewErrors
    }

    /// <summary>
    ///     Раздел билета: основные или бонусные вопросы
    /// </summary>
    public enum ESectionNum
    {
        /// <summary>
        /// Section1 holds the main questions and Section2 the bonus ones.
        /// </summary>
        Section1,
        Section2
    }
}
