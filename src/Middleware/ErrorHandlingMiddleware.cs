using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ALDANIX.Business;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ExtensionsCore.Middleware
{
    /// <summary>
    /// Error Handling Middle Ware
    /// </summary>
    public class ErrorHandlingMiddleware
    {
        private readonly RequestDelegate next;
        private static Object Locker = new Object();


        /// <summary>
        /// Middleware to handle Error Handeling Across System.
        /// </summary>
        /// <param name="next">The next piece of code to run.</param>
        public ErrorHandlingMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        /// <summary>
        /// Unhandled Error Reporter.
        /// </summary>
        /// <param name="context">The HTTP Context that is passed to listerner.</param>
        /// <param name="logger">The logger that records the error.</param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context, ILogger<ErrorHandlingMiddleware> logger)
        {
            try
            {
                // Any exception thrown further down the pipeline is caught here, logged and turned
                // into a JSON 500 reply.
                await next(context);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unhandled error in {Method} {Path}", context.Request.Method, context.Request.Path);
                await HandleExceptionAsync(context, ex);
            }
        }


        /// <summary>
        /// Unhandled Error Reporter.
        /// </summary>
        /// <param name="context">The HTTP Context that is passed to listener.</param>
        /// <param name="exception">The exception passed in.</param>
        /// <returns>Task</returns>
        private static Task HandleExceptionAsync(
            HttpContext context,
            Exception exception)
        {
            // Crate an Error response object
            var status = 500;
            // The reply never includes exception details, only a fixed message with the status
            // code.
            var error = new Response<string, int>("An unexpected error occurred while processing the request.", status);
            var json = FileCache.Serialize(error);
            // If the response has already started, setting the headers or status here will throw.
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = status;
            return context
                .Response
                .WriteAsync(json);
        }
        /// <summary>
        /// Logs The critical Error.
        /// </summary>
        /// <param name="ex">The Exception object.</param>
        /// <returns>Task Not Needed but stuck around in case want to be async.</returns>
        private static Task LogCriticalError(Exception ex)
        {
            // Set the file name and path.
            var strPath = AppDomain.CurrentDomain.BaseDirectory + @"\Logs";
            // The log file name changes every minute, so errors in the same minute are appended to
            // one file.
            var fileName = "ALDANIX.Core." + DateTime.Now.ToString("yyyy_MMM_dd HHmm") + ".ERROR.log";

            // Prepare the output
            List<string> lstOutput = new List<string>();
            lstOutput.Add("**********************************************");
            lstOutput.Add("******" + DateTime.UtcNow.ToLongTimeString() + "*********");
            lstOutput.Add("**********************************************");
            lstOutput.Add(ex.ToString());

            // Lock for crash proofing
            lock (Locker)
            {
                // Logging failures are swallowed so that writing the log cannot add an error of
                // its own.
                try
                {
                    // Make dir if not exsiting.
                    if (!Directory.Exists(strPath))
                        Directory.CreateDirectory(strPath);

                    // Set the path and file.
                    var strFilePath = strPath + @"\" + fileName;

                    // Write file so it can be read later.
                    File.AppendAllLines(strFilePath, lstOutput);

                }
                catch // Only used crash proof nothing to do on the Catch
                { }
            }

            // Throw Exception so we do not continue right now apps should be able to determin the Out come and self correct
            throw new Exception(ex.ToString());
        }
    }
}
