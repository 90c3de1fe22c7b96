/*
 * Checks that starting the services against an empty, never-created work root logs a
 * FileNotFoundException naming system_setting.cfg while still creating its config folder. Each run
 * gets a new AppDomain that is unloaded in the finally block.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using Qualero.LineGene.Services;
    using Xunit;

    public class StartupFailureTests
    {
        /// <summary>
        /// Starts the services in a fresh application domain (their configuration can be set once
        /// per domain) and returns the start-up error log.
        /// </summary>
        public class StartupRunner : MarshalByRefObject
        {
            public string Run(string workRoot)
            {
                // Deleting an old log first means the assertions see only this run's output.
                string logPath = typeof(AppStartupService).Assembly.Location + ".log";
                if (File.Exists(logPath))
                    File.Delete(logPath);
                new AppStartupService { WorkRootDir = workRoot }.Startup("default");
                // Returns empty text when no log was written, so the Contains assertions fail
                // instead of throwing.
                return File.Exists(logPath) ? File.ReadAllText(logPath) : string.Empty;
            }
        }

        [Fact]
        public void Startup_WithoutASystemSettingEndsInItsError()
        {
            string root = Path.Combine(Path.GetTempPath(), "linegene-empty-" + Guid.NewGuid().ToString("N"));
            // The base directory lets the new domain load this test assembly and the services.
            AppDomain domain = AppDomain.CreateDomain("startup", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // Being MarshalByRefObject, the runner comes back as a proxy, so Run executes
                // inside the new domain.
                var runner = (StartupRunner)domain.CreateInstanceAndUnwrap(typeof(StartupRunner).Assembly.FullName, typeof(StartupRunner).FullName);
                string log = runner.Run(root);

                Assert.Contains("FileNotFoundException", log);
                Assert.Contains("system_setting.cfg", log);
                Assert.True(Directory.Exists(Path.Combine(root, "config")));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
