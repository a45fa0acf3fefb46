namespace NetExamClient.ViewModels
{
    /// <summary>
    ///     Тип страницы результата
    /// </summary>
    public enum ResultPageType
    {
        AnswersCorrect,
        AnswerErrors,
        TimeOut,
        BonusTicket
    }
}
