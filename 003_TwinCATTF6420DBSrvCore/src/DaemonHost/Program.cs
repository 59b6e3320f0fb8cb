using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

///-------------------------------------------------------------------------------------------------
/// Daemon startup class
///
/// @file	Program.cs
///-------------------------------------------------------------------------------------------------

namespace TwinCAT.TF6420DBSrv.Core.DaemonHost
{
    class Program
    {
        /// <summary>
        /// provide the host builder object
        ///
        /// This method sets up the underlying host structure
        /// The setup also takes the given command line paramters into account.
        /// This paramaters are given through the commandline when the daemon
        /// gets started.
        ///
        /// There are commandline paramters, that can changed the startup of the
        /// daemon and the paramaters, that can change the behavior of the daemon,
        /// depending on the environment in which it runs.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // The following list contains all commandline parameters the TcDbSrv daemon can handle:
            //      1. --WinService
            //         Causes the daemon to run in a service environment.

            for (int i = 0; i < args.Length; i++)
            {
                // Arguments given with a single dash get a second one, so "-console" becomes
                // "--console" before the checks and parsers below see it; arguments that already
                // start with "--" are left as they are.
                if (args[i].StartsWith("-") && !args[i].StartsWith("--"))
                {
                    args[i] = "-" + args[i];
                }
            }

            bool isService = args.Contains("--WinService");
            bool isConsole = args.Contains("--console");
            var isUmRuntime = args.Contains("--umRuntime");

            Console.WriteLine("Configuring BackgroundService ...");
            var builder = Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Command-line arguments are added after environment variables, so a key given
                    // on the command line wins over the same key from the environment.
                    config.AddEnvironmentVariables();
                    if (args != null)
                    {
                        config.AddCommandLine(args);
                    }
                })
                .ConfigureServices((hostingContext, services) =>
                {
                    services.AddOptions();
                    // Binds the "TF6420-Database-Server" section, but TcDbSrvDaemonConfig has only
                    // a get-only DaemonName, so binding leaves that value unchanged.
                    services.Configure<TcDbSrvDaemonConfig>(hostingContext.Configuration.GetSection("TF6420-Database-Server"));
                    services.AddHostedService<TcDbSrvDaemonService>();
                    // Registers the normalized array so that the hosted service can read options
                    // the configuration system does not model, such as --umRuntime and
                    // --standaloneStartup.
                    services.AddSingleton<string[]>(args);
                })
                .ConfigureLogging((hostingContext, builder) =>
                {
                    builder.ClearProviders();
                    builder.AddConsole();
                    builder.AddDebug();
                });
            // Each lifetime call below replaces the previous one only when its environment is
            // detected; UseWindowsService acts only under the Windows service manager and
            // UseSystemd only under systemd, so the console lifetime covers every other case.
            builder.UseConsoleLifetime();
            // Only --WinService selects Production; any other start, including under systemd, runs
            // as Development.
            builder.UseEnvironment(isService ? EnvironmentName.Production : EnvironmentName.Development);
            builder.UseWindowsService();
            builder.UseSystemd();

            return builder;
        }

        /// <summary>
        /// Standard "Program" Entrypoint that creates the host by using .NET Hostbuilder class
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task Main(string[] args)
        {
            Console.WriteLine("Starting BackgroundService ...");
            // The host is disposed after RunAsync returns, which also disposes the hosted service
            // and cancels its token.
            using (IHost host = CreateHostBuilder(args).Build())
            {
                await host.RunAsync();
            }
            Console.WriteLine("BackgroundService Stopped.");
        }
    }
}
