/*
 * Console entry point for the timer jobs. Main builds the console logger and the settings readers,
 * then Run executes each job in its array in turn, logging before and after each one. An exception
 * from a job propagates out of Run, so the later jobs are skipped and no finish line is logged.
 */
using Analytics.BLL.TimerJobs;
using Meldevia365.BLL;
using Meldevia365.BLL.Managers;

namespace Meldevia365.TimerJobs
{
    public static class Program
    {
        public static void Main()
        {
            var appSettingsManager = new AppSettingsManager();
            Run(new Logger(), appSettingsManager, new ConfigurationManager(appSettingsManager));
        }

        // Runs every timer job once
        public static void Run(ILogger logger, IAppSettingsManager appSettingsManager, IConfigurationManager configurationManager)
        {
            var timerJobs = new IMeldeviaTimerJob[]
            {
                new ApplicationInsightsDataImport(logger, appSettingsManager, configurationManager)
            };
            foreach (var timerJob in timerJobs)
            {
                logger.Info("Running timer job " + timerJob.Name);
                timerJob.Execute();
                logger.Info("Finished timer job " + timerJob.Name);
            }
        }
    }
}
