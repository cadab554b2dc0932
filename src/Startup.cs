/*
 * Sets up ASP.NET Core startup. The constructor builds its own configuration root from the content
 * root json files and environment variables. ConfigureServices registers an open CORS policy, MVC
 * core with camelCase Newtonsoft JSON, and settings objects as both IOptions and plain singletons.
 * It also registers a SlackService and MediatR handlers, and clears temp files before starting
 * periodic cleanup. Configure then fixes the middleware order.
 */
using System.IO;
using System.Linq;
using System.Text;
using ExtensionsCore.Middleware;
using ExtensionsCore.Services;
using ExtensionsCore.Settings;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace ExtensionsCore
{
    public class Startup
    {
        public Startup(IWebHostEnvironment env)
        {
            // Registers the code page encodings so Encoding.GetEncoding can return legacy code
            // pages that .NET Core does not include by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Separate from Program.Configuration; here appsettings.json is optional.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true)
                .AddEnvironmentVariables();

            Configuration = configuration.Build();
        }

        public IConfigurationRoot Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container
        public void ConfigureServices(IServiceCollection services)
        {
            // This name must match the string passed to UseCors in Configure.
            const string corsOrignsPolicyName = "AllowAll";
            var corsBuilder = new CorsPolicyBuilder();
            corsBuilder.AllowAnyHeader();
            corsBuilder.AllowAnyMethod();
            corsBuilder.AllowAnyOrigin();
            // Exposes Content-Disposition so browser scripts can read that header on cross-origin
            // responses.
            corsBuilder.WithExposedHeaders("Content-Disposition");
            services.AddCors(options =>
            {
                options.AddPolicy(corsOrignsPolicyName, corsBuilder.Build());
            });


            services.AddMvcCore()
                .AddApiExplorer()
                .AddNewtonsoftJson(o =>
                    {
                        // Output property names are camelCased, so for example QuestionText is
                        // written as questionText.
                        o.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                    }
                );

            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.AddConfiguration(Configuration.GetSection("Logging"));
                loggingBuilder.AddConsole();
                loggingBuilder.AddDebug();
            });

            services.AddOptions();

            services.Configure<PdfSettings>(Configuration.GetSection("PdfSettings"));
            // PdfSettings itself is the bound IOptions value, with the section's values; SmsSettings
            // below works the same way.
            services.AddSingleton(provider => provider.GetRequiredService<IOptions<PdfSettings>>().Value);

            var emailConfig = Configuration.GetSection("EmailSettings");
            services.Configure<EmailSettings>(emailConfig);


            // The singleton is whatever EmailSettings.Load returns for the bound section,
            // registered alongside IOptions<EmailSettings>.
            services.AddSingleton(EmailSettings.Load(emailConfig.Get<EmailSettings>()));

            var fileConfig = Configuration.GetSection("FileSettings");
            services.Configure<FileSettings>(fileConfig);
            // Get returns null when the section is absent, and the TemplateFolder access below
            // then throws at startup.
            var fileSettings = fileConfig.Get<FileSettings>();
            services.AddSingleton(fileSettings);

            // Runs once synchronously at startup, before the same folder is handed to
            // StorageManager.CleanUpTempFolderEvery15.
            CleanTempFolder(fileSettings.TemplateFolder);
            StorageManager.CleanUpTempFolderEvery15(fileSettings.TemplateFolder);

            services.Configure<SmsSettings>(Configuration.GetSection("SmsSettings"));
            services.AddSingleton(provider => provider.GetRequiredService<IOptions<SmsSettings>>().Value);


            // Built eagerly, so a missing section or an invalid Hook makes startup fail in the
            // SlackService constructor.
            var slackSettings = Configuration.GetSection("SlackSettings").Get<SlackSettings>();
            services.AddSingleton(new SlackService(slackSettings));

            // Scans the assembly that contains Startup for MediatR handlers.
            services.AddMediatR(typeof(Startup));
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            // Registered first, so it wraps every middleware and endpoint after it.
            app.UseMiddleware<ErrorHandlingMiddleware>();

            app.UseStaticFiles();
            app.UseRouting();
            // Placed between UseRouting and UseEndpoints, which endpoint routing requires for the
            // CORS policy to apply.
            app.UseCors("AllowAll");
            // The default route is {controller=Home}/{action=Index}/{id?}.
            app.UseEndpoints(endpoints => { endpoints.MapDefaultControllerRoute(); });
        }

        /// <summary>
        /// Deletes files whose names begin with an underscore directly in the folder, plus every
        /// file directly in its pdf subfolder; subfolders are not searched. A file that fails to
        /// delete is skipped without stopping the rest. Directory.Exists is false for a path that
        /// names a file, so such a path does nothing.
        /// </summary>
        private void CleanTempFolder(string tempFolder)
        {
            // Don't do this if it is a file

            if (Directory.Exists(tempFolder))
            {
                var underscoreFiles = Directory.EnumerateFiles(tempFolder, "_*.*");
                var pdfFolder = Path.Combine(tempFolder, "pdf");
                var pdfFiles = Directory.Exists(pdfFolder) ? Directory.EnumerateFiles(pdfFolder) : Enumerable.Empty<string>();
                var cleanup = underscoreFiles.Concat(pdfFiles);
                foreach (var s in cleanup)
                {
                    try
                    {
                        File.Delete(s);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
