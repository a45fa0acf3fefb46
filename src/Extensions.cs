using System.ServiceModel;
using Forward.NetExam.Common;

namespace NetExamClient
{
    /// <summary>
    /// Helpers for WCF communication objects.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// Закрывает сам прокси-объект.
        /// 
        /// If a procy call with a close command fails then call ICommunicationObject.Abort which
        /// always succeeds.
        /// </summary>
        public static void CloseSafe(this ICommunicationObject comm)
        {
            // Close can throw when the channel is faulted or times out; Abort then tears it down
            // at once. Any exception from Abort is ignored, so this method never throws.
            try
            {
                comm.Close();
            }
            catch
            {
                try
                {
                    comm.Abort();
                }
                catch
                {
                    //  at least we tried and stuff happens and sometimes we can't do anything about it
                }
            }
        }
    }
}
