using System.Threading;
using Xunit.Runner.InProc.SystemConsole;

static class Program
{
    // The runner queues a watchdog that starts a timer after the run. Under Mono, leaving Main
    // while that timer is being created aborts the process, so Main waits for it briefly.
    static int Main(string[] args)
    {
        int result = ConsoleRunner.Run(args).GetAwaiter().GetResult();
        Thread.Sleep(200);
        return result;
    }
}
