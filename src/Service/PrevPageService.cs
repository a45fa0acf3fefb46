using Catel.MVVM;

namespace NetExamClient.Service
{
    /// <summary>
    ///     Предыдущая страница главного окна
    /// </summary>
    public interface IPrevPageService
    {
        IViewModel PrevPage { get; }
        void SetPrevPage(IViewModel page);
    }

    public class PrevPageService : IPrevPageService
    {
        /// <summary>
        /// Only the last page set is kept; this is null until SetPrevPage is first called.
        /// </summary>
        public IViewModel PrevPage { get; private set; }

        public void SetPrevPage(IViewModel page)
        {
            PrevPage = page;
        }
    }
}
