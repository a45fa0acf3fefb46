using SharedNetExam;

namespace NetExamClient.Models
{
    /// <summary>
    ///     Данные о сервере, к которому подключен клиент
    /// </summary>
    public class ClientControlModel
    {
        public EServerVersion ServerVersion { get; set; }
    }
}
