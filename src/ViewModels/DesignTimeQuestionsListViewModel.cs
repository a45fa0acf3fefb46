/*
 * Design-time subclass built through the empty protected base constructor, so no services or
 * handlers are attached.
 */
using Catel.Collections;
using NetExamClient.Models;
using NetExamClient.Service;

namespace NetExamClient.ViewModels
{
    public class DesignTimeQuestionsListViewModel : QuestionsListViewModel
    {
        public DesignTimeQuestionsListViewModel()
        {
        }    
    }
}
