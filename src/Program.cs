/*
 * Sets up Serilog, then builds and runs the web host until it shuts down. On Windows, logs go to
 * the console; elsewhere they go to a daily rolling file under /var/log/usagereport, keeping 30
 * files. A startup failure is logged as fatal with its message only. The final CloseAndFlush
 * writes any buffered entries before the process exits.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

using Serilog;

using System;
using System.Net;

namespace UsageReport
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (OperatingSystem.IsWindows)
            {
                Log.Logger = new LoggerConfiguration()
                    .Enrich.FromLogContext()
                    .WriteTo.Console()
                    .CreateLogger();
            }
            else
            {
                Log.Logger = new LoggerConfiguration()
                    .Enrich.FromLogContext()
                    .WriteTo.File(
                        "/var/log/usagereport/usage.log",
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 30
                    )
                    .CreateLogger();
            }

            try
            {
                Log.Information("Starting up");
                // Run blocks until the host stops.
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message);
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// UseSerilog sends the framework's own logging through the static Log.Logger configured in
        /// Main.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                    .UseStartup<Startup>()
                    .ConfigureKestrel(kestrel =>
                    {
                        // IPAddress.Any binds every IPv4 interface, on port 5000 as set here in
                        // code.
                        kestrel.Listen(IPAddress.Any, 5000);
                    });
                });
    }
}
