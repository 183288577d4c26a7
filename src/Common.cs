using System.Threading;

namespace BrilaLix.hyperDroid.Common
{
    public static class Strings
    {
        public const string LogRotateLockName = @"Global\BrilaLix_LogRotator_Lock";
    }

    public static class Utils
    {
        // Creates the named mutex, owned by the caller when it is new, and hands it out; returns
        // true when it already existed, that is when another run holds it.
        public static bool IsAlreadyRunning(string name, out Mutex mutex)
        {
            bool aCreatedNew;
            mutex = new Mutex(true, name, out aCreatedNew);
            return !aCreatedNew;
        }
    }
}
