using QuaneVo.Api.Scheduler;

namespace QuaneVo.SchedulerStart
{
    /// <summary>
    /// Starts the scheduler service as a console program, as a Windows service host would start it.
    /// Ctrl+C stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            new SchedulerService().RunAsConsoleApp();
        }
    }
}
