/*
 * Builds and runs a generic .NET host whose hosted service is TcDbSrvService, able to run as a
 * console app, a Windows service or a systemd unit. Arguments are first rewritten to double-hyphen
 * form. They then feed the configuration and are registered as a singleton for the service to
 * read. Configuration comes from appsettings.json, environment variables and the command line, and
 * its "Service" section binds TcDbSrvServiceConfig. Main builds the host and blocks in Run until
 * shutdown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using TF6420DBSrv.Configuration;
using TwinCAT.TF6420DBSrv.Core.Logging;

namespace TwinCAT.TF6420DBSrv.Core.DaemonHost
{
    internal class Program
    {
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Transform single hyphen command line arguments to double hyphen ones to properly work with bash
            for (int i = 0; i < args.Length; ++i)
            {
                // Example: "-console" becomes "--console", while "--trace" and "value" stay
                // unchanged. The array is changed in place, so the caller's args array holds the
                // new form too.
                if (args[i].StartsWith("-") && !args[i].StartsWith("--"))
                {
                    //transform single hyphen to properly get handled by bash scripts
                    args[i] = "-" + args[i];
                }
            }

            // Flags are matched by exact string equality after the rewrite, so "--console=true"
            // would not set consoleLog.
            bool withWinService = args.Contains("--winService");
            bool consoleLog = args.Contains("--console");
            bool umRuntimeId = args.Contains("--umRuntime");
            bool withTrace = args.Contains("--trace");

            // The entry assembly's directory becomes the content root, which the relative
            // appsettings.json path resolves against, so the file is found whatever the current
            // directory is.
            string workingDir = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly().Location))).FullName;

            return Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostingContext, config) =>
            {
                // Not optional: if appsettings.json is missing, building the host throws. Sources
                // added later override earlier ones, so command-line values win over environment
                // variables and the JSON file.
                config.AddJsonFile($"appsettings.json", false, false);
                config.AddEnvironmentVariables();

                if (args != null)
                {
                    config.AddCommandLine(args);
                }
            })
            .ConfigureServices((hostingContext, services) =>
            {
                services.AddOptions();
                services.Configure<TcDbSrvServiceConfig>(hostingContext.Configuration.GetSection("Service"));
                services.AddHostedService<TcDbSrvService>();
                
                // This rewritten array is what TcDbSrvService receives through its string[]
                // constructor parameter.
                services.AddSingleton<string[]>(args);
            })
            .UseWindowsService(options =>
            {
                options.ServiceName = "TF6420DatabaseServer";
            })
            .ConfigureLogging((hostingContext, logging) =>
            {
                // Removes the default providers, so console output appears only when "--console"
                // is passed; the debug provider and the information log are always added.
                logging.ClearProviders();
                if (consoleLog)
                {
                    logging.AddConsole()
                    .AddSimpleConsole(options =>
                    {
                        options.IncludeScopes = false;
                        options.SingleLine = true;
                        options.ColorBehavior = LoggerColorBehavior.Enabled;
                        options.UseUtcTimestamp = true;
                        options.TimestampFormat = "HH:mm:ss.ff - ";
                    });
                }
                logging.AddDebug();
                logging.AddDatabaseLogger();

            })
            .UseEnvironment(Environments.Production)
            .UseContentRoot(workingDir)
            .UseSystemd();

        }

        public static void Main(string[] args)
        {
            // Makes legacy code-page encodings available, which .NET Core does not register by
            // default; this has to happen before any of them is requested.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            
            using (var host = Program.CreateHostBuilder(args).Build())
            {
                var logger = host.Services.GetRequiredService<ILogger<Program>>();
                logger.LogInformation("Running BackgroundService ...");
                host.Run();
                logger.LogInformation("BackgroundService stopped.");
            }
        }
    }
}
