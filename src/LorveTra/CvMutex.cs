using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace LorveTra
{
    public static class CvMutex
    {
        /// <summary>
        /// Creates or opens the named mutex. With allowEveryone the mutex grants full control to
        /// every user, so processes running under other accounts can open and wait on it.
        /// </summary>
        public static Mutex Create(bool initiallyOwned, string name, out bool createdNew, bool allowEveryone)
        {
            if (!allowEveryone)
            {
                return new Mutex(initiallyOwned, name, out createdNew);
            }
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow));
            return new Mutex(initiallyOwned, name, out createdNew, security);
        }
    }
}
