using System.Threading;

namespace LorveTra
{
    public static class CvThreadPool
    {
        public static void GetMaxThreads(out int workerThreads, out int completionPortThreads)
        {
            ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);
        }

        /// <summary>
        /// False when the pool refuses the values, for example fewer workers than processors.
        /// </summary>
        public static bool SetMaxThreads(int workerThreads, int completionPortThreads)
        {
            return ThreadPool.SetMaxThreads(workerThreads, completionPortThreads);
        }
    }
}
