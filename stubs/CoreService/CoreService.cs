// Stand-in for the core service, which creates the log-rotation event and reopens its log when
// the event is set. Under Mono a named event is seen only inside its own process, so this runs
// HD-LogRotator.exe (its path is the first argument) in its own process, then reports the event.
using System;
using System.Threading;

namespace BrilaLix.hyperDroid
{
    public class CoreService
    {
        public static void Main(string[] args)
        {
            using (EventWaitHandle aEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\BrilaLix_Core_Service_LogRotate_Event"))
            {
                AppDomain.CurrentDomain.ExecuteAssembly(args[0]);

                if (aEvent.WaitOne(0))
                {
                    Console.WriteLine("Core service: log rotation signalled, reopening its log");
                }
                else
                {
                    Console.WriteLine("Core service: no log rotation was signalled");
                }
            }
        }
    }
}
