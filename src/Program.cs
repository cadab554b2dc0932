/*
 * Main runs StartupWithSeriLog. It reads the Logging section from the static Configuration, sets
 * up the global Serilog logger with a console sink and a daily file sink, and maps three level
 * strings onto Serilog minimum levels. It then builds the host through BuildWebHost and runs it
 * until shutdown. Any exception from building or running the host is logged as fatal, and the
 * logger is flushed on every exit path. FrostBuildWebHost is a separate builder with a fixed port
 * and hosting.json, and Main does not go through it.
 */
using System.IO;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Net;
using ExtensionsCore.Settings;

namespace ExtensionsCore
{
    public class Program
    {
        /// <summary>
        /// Built once when the type initializes. appsettings.json is required here, so a missing
        /// file makes the first use of Program's statics throw. With ASPNETCORE_ENVIRONMENT set to
        /// Development, appsettings.Development.json is layered on top; when the variable is unset,
        /// the optional file is appsettings.Production.json.
        /// </summary>
        public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddJsonFile($"appsettings.{(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production")}.json", optional: true)
            .Build();

        /// <summary>
        /// Returns 0 when the host stops normally and 1 when building or running it throws; Main
        /// returns it as the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            return StartupWithSeriLog(args);
        }

        public static IWebHost BuildWebHost(string[] args)
        {
            // UseSerilog sends host logging to Log.Logger, so the global logger must be assigned
            // before this runs. ValidateScopes false stops the provider from throwing when scoped
            // services are resolved from the root.
            return WebHost
                .CreateDefaultBuilder(args)
                .UseSerilog()
                .UseStartup<Startup>()
                .UseDefaultServiceProvider((context, options) => options.ValidateScopes = false)
                .UseContentRoot(Directory.GetCurrentDirectory())
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    var env = hostingContext.HostingEnvironment;
                    // Here both json files are optional, unlike the static Configuration.
                    // Environment variables are added last, so they override matching json keys.
                    config.AddJsonFile("appsettings.json", true, true)
                        .AddJsonFile($"appsettings.{env.EnvironmentName}.json", true, true);
                    config.AddEnvironmentVariables();
                })
                .ConfigureLogging((hostingContext, logging) =>
                {
                    logging.AddConfiguration(hostingContext.Configuration.GetSection("Logging"));
                    logging.AddConsole();
                    logging.AddDebug();
                })
                .Build();
        }

        /// <summary>
        /// Listens on port 1777 on every IPv4 interface. It adds hosting.json through
        /// ConfigConfiguration and does not call UseSerilog.
        /// </summary>
        public static IWebHost FrostBuildWebHost(string[] args)
        {
            var host = WebHost
                .CreateDefaultBuilder(args)
                .ConfigureAppConfiguration(ConfigConfiguration)
                .UseDefaultServiceProvider((context, options) => options.ValidateScopes = false)
                .UseKestrel(options => { options.Listen(IPAddress.Any, 1777); })
                .UseStartup<Startup>()
                .Build();
            return host;
        }

        public static int StartupWithSeriLog(string[] args)
        {
            // Requires a Logging section with LogLevel entries Default, Microsoft and System,
            // because the ToLower calls below dereference each of them. This runs before the try,
            // so a failure here is not logged as fatal.
            var logSettings = Configuration.GetSection("Logging").Get<LogSettings>();
            // Log files go under Logs in the current directory, which is created when it is
            // missing.
            string logDir = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // File Size 1 GB = 1073741824
            var loggerConfig = new LoggerConfiguration()
                .WriteTo.Console(
                                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(logDir, "LWPCoreExt-.txt"),
                                  fileSizeLimitBytes: 1_073_741_824,
                                  outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                  rollOnFileSizeLimit: false,
                                  shared: false,
                                  flushToDiskInterval: null,
                                  rollingInterval: RollingInterval.Day,
                                  retainedFileCountLimit: 31
                                  )
                .Enrich.FromLogContext();


            // Matching ignores case: "Warning" becomes "warning" and selects Warning. Names that
            // appear in no case, such as "Trace" or "Critical", fall through to Information.
            var logLevel = logSettings.LogLevel.Default.ToLower();
            switch (logLevel)
            {
                case "debug":
                    loggerConfig.MinimumLevel.Debug();
                    break;
                case "warning":
                    loggerConfig.MinimumLevel.Warning();
                    break;
                case "information":
                    loggerConfig.MinimumLevel.Information();
                    break;
                case "error":
                    loggerConfig.MinimumLevel.Error();
                    break;
                case "fatal":
                    loggerConfig.MinimumLevel.Fatal();
                    break;
                case "verbose":
                    loggerConfig.MinimumLevel.Verbose();
                    break;
                default:
                    loggerConfig.MinimumLevel.Information();
                    break;
            }
            // Sets a separate minimum for events whose source context starts with "Microsoft".
            // Unrecognised names fall back to Warning, not Information.
            var microsoftLevel = logSettings.LogLevel.Microsoft.ToLower();
            switch (microsoftLevel)
            {
                case "debug":
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Debug);
                    break;
                case "warning":
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning);
                    break;
                case "information":
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information);
                    break;
                case "error":
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Error);
                    break;
                case "fatal":
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Fatal);
                    break;
                case "verbose":
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Verbose);
                    break;
                default:
                    loggerConfig.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning);
                    break;
            }

            // Same mapping for "System" sources, again defaulting to Warning.
            var sysLevel = logSettings.LogLevel.System.ToLower();
            switch (sysLevel)
            {
                case "debug":
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Debug);
                    break;
                case "warning":
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning);
                    break;
                case "information":
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Information);
                    break;
                case "error":
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Error);
                    break;
                case "fatal":
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Fatal);
                    break;
                case "verbose":
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Verbose);
                    break;
                default:
                    loggerConfig.MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning);
                    break;
            }

            // Must be assigned before BuildWebHost, because UseSerilog there picks up this logger.
            Log.Logger = loggerConfig.CreateLogger();
            try
            {
                Log.Information("Starting LWP Core.Ext Host");
                // Run blocks until the host shuts down, so 0 is returned only after a normal stop.
                BuildWebHost(args).Run();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Host terminated unexpectedly");
                return 1;
            }
            finally
            {
                // Runs on both the success path and the failure path, so buffered file events are
                // written before the process exits.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Used only by FrostBuildWebHost. hosting.json is optional and is resolved against the
        /// current directory.
        /// </summary>
        private static void ConfigConfiguration(WebHostBuilderContext ctx, IConfigurationBuilder config)
        {
            config.SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("hosting.json", optional: true);
        }
    }
}
