/*
 * Turns a download request into one PDF link. Each requested report is fetched in parallel through
 * a per-call StorageManager into the template folder as "<base>!<report>.pdf". Several files are
 * merged by filling a LaTeX template with \includepdf lines and running the configured LaTeX
 * command, while a single file is just copied. The result is returned as a BaseUrl download path.
 * Cancellation and every caught failure return an empty string, with failures posted to Log, and a
 * finally block starts removal of the temporary files for that base name.
 */
using Chilkat;
using ExtensionsCore.Settings;

using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Exceptions;
using ALDANIX.Business.Request;

using MediatR;

using Microsoft.Extensions.Options;

using System.Diagnostics;

namespace ExtensionsCore.Handlers
{
    public class ReportDownloadHandler : IRequestHandler<ReportDownloadRequest, string>
    {
        /// <summary>
        /// Fallback template used when merge.tex is absent from the template folder; CombineFiles
        /// swaps the "#files" placeholder for the generated \includepdf lines.
        /// </summary>
        private const string _emptyTexDocument = "\\documentclass[12pt]{article}\\usepackage{pdfpages}\\begin{document}#files\\end{document}";
        public FileSettings FileSettingsFull { get; }
        private PdfSettings PdfSetting { get; }
        private SlackService Log { get; }
        private StorageManager? Manager { get; set; }
        /// <summary>
        /// The timeout setting is read as whole seconds and stored in milliseconds, e.g. "300"
        /// gives 300000; empty or null keeps 120 s, and non-numeric text makes Convert.ToInt32
        /// throw here.
        /// </summary>
        public ReportDownloadHandler(IOptions<PdfSettings> settings, IOptions<FileSettings> fileSettings, SlackService slack)
        {
            PdfSetting = settings.Value;
            FileSettingsFull = fileSettings.Value;
            Log = slack;
            var seconds = 120;
            if (!string.IsNullOrEmpty(PdfSetting.ReportCreationTimeoutSeconds))
            {
                seconds = Convert.ToInt32(PdfSetting.ReportCreationTimeoutSeconds);
            }
            ReportCreationTimeout = seconds * 1000;
        }

        private string TempFolder => FileSettingsFull.TemplateFolder;
        private int ReportCreationTimeout = 120 * 1000;

        public async Task<string> Handle(ReportDownloadRequest request, CancellationToken cancellationToken)
        {
            var templateName = "merge.tex";
            // The default base is "_" plus a new GUID, so each call gets its own temporary names
            // unless the request supplies one.
            var fileNameBase = "_" + Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(request.FileNameBase))
            {
                fileNameBase = request.FileNameBase;
            }

            // The base becomes part of file paths and of the cleanup pattern, so anything that
            // could point outside the template folder is refused before any file work starts.
            if (!IsPlainFileName(fileNameBase))
            {
                Log.PostMessage("Error: invalid file name base for report download: " + fileNameBase, "");
                return string.Empty;
            }

            cancellationToken.ThrowIfCancellationRequested();

            var setup = new StorageSetup
            {
                ReportingConfigSettings = request.Settings,
                ENCKEYS = request.Keys,
                ClientCode = request.ClientCode,
                CreationSettings = FileSettingsFull,
                Log = Log,
                CancellationToken = cancellationToken
            };
            var fileNames = new List<string>();
            try
            {
                // Manager is assigned here and read by the lambda below, so it must be set before
                // any fetch task starts.
                Manager = new StorageManager(setup);
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                var howMany = 0;

                var tasks = new List<Task>();
                // Wrapping GetReport in a lambda that returns true makes each Task.Run produce a
                // Task<bool>; the flag itself is never read.
                var action = async (ReportInfo r, string fileName) =>
                {
                    await Manager.GetReport(r, fileName);
                    return true;
                };

                foreach (var report in request.Reports)
                {
                    // The name goes into the LaTeX merge, so characters that LaTeX reads as commands become "_".
                    var reportName = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(report.Name) ?? "", @"[^\w .()-]", "_");
                    // For example, base "abc" and report "Q1 Sales.xlsx" give "abc!Q1 Sales.pdf";
                    // "!" in a report name is replaced by the regex, so the last "!" always
                    // follows the base.
                    var destination = fileNameBase + "!" + reportName + ".pdf";
                    tasks.Add(Task.Run(() => action(report, destination), cancellationToken));
                    fileNames.Add(destination);
                }
                // If any fetch throws, WaitAll raises AggregateException, and cancellation raises
                // OperationCanceledException; both are caught below and yield an empty result.
                Task.WaitAll(tasks.ToArray(), cancellationToken);

                stopwatch.Stop();
                howMany = fileNames.Count();
                Log.PostMessage($"It took {stopwatch.ElapsedMilliseconds} ms to copy {howMany} reports to Temp Directory", "");

                // The descending name order decides the page order of the merged PDF, since
                // CombineFiles includes files in list order.
                fileNames = fileNames.OrderByDescending(x => x).ToList();

                if (cancellationToken.IsCancellationRequested)
                {
                    return string.Empty;
                }

                if (fileNames == null || fileNames.Count == 0)
                {
                    return string.Empty;
                }

                // For base "abc" and three reports this is "abc!3_Reports.pdf"; the count comes
                // from the destination list, so repeated report names are counted again.
                var resultFile = $"{fileNameBase}!{howMany}_Reports.pdf";

                if (fileNames.Count > 1)
                {
                    // CombineFiles writes "abc!3_Reports.tex" and runs LaTeX in the template
                    // folder, which produces the PDF under resultFile's name.
                    await CombineFiles(fileNames, resultFile, cancellationToken);
                }
                else
                {
                    // File.Copy throws if the destination already exists, which the general catch
                    // turns into an empty result.
                    File.Copy(Path.Combine(TempFolder, fileNames[0]), Path.Combine(TempFolder, resultFile));
                }

                if (resultFile == null) return string.Empty;
                if (resultFile.Length == 0) return string.Empty;

                resultFile = Path.GetFileNameWithoutExtension(resultFile);

                // The last "!" in the temporary name separates the two URL segments. For example,
                // base "abc" with three reports gives "abc!3_Reports", which becomes docId "abc" and
                // subFolder "3_Reports". A single report is copied to "abc!1_Reports" the same way,
                // since the downloaded file itself is deleted below.
                var nameParts = resultFile.Split("!");

                // Joining every part but the last keeps a base that itself contains "!" intact,
                // e.g. "a!b!1_Reports" gives docId "a!b".
                var docId = string.Join("!", nameParts[..^1]);
                var subFolder = nameParts[^1];

                // When BaseUrl ends with "/", the Replace turns the resulting "//pdf" back into
                // "/pdf".
                var returnPath = $"{PdfSetting.BaseUrl}/pdf/download/{docId}/{subFolder}".Replace("//pdf", "/pdf");

                return returnPath;
            }
            catch (OperationCanceledException)
            {
                return string.Empty;
            }
            catch (AggregateException)
            {
                return string.Empty;
            }
            catch (ReportCreationException repErr)
            {

                var message = new List<string>();
                message.Add("Error: pdf file creating error!");
                message.Add("Template: " + templateName);
                message.Add("LogName: " + fileNameBase);

                message.Add("Log:");
                message.Add(repErr.Message);

                Log.PostMessage(string.Join("\n", message.ToArray()), "");
                return string.Empty;
            }
            catch (Exception err) //Unexpected Error
            {
                Log.PostMessage($"Error:  Unexpected error in Extensions Core - " + err.ToString(), "");

                return string.Empty;
            }
            finally
            {
                // The finally block runs on every path: CleanupDataFolder targets "<base>.tex",
                // "<base>.pdf" and "<base>.*", and DeleteFiles removes the fetched per-report
                // PDFs. resultFile is not in fileNames, so DeleteFiles leaves the merged file.
                CleanupDataFolder(fileNameBase);
                DeleteFiles(fileNames);

            }
        }

        /// <summary>
        /// "../x" fails because Path.GetFileName returns "x". The explicit '/', '\\', '*' and '?'
        /// check matters on Unix, where GetInvalidFileNameChars holds only '/' and '\0'. '*' and
        /// '?' would otherwise widen the cleanup search pattern.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name == Path.GetFileName(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOfAny(new[] { '/', '\\', '*', '?' }) < 0;
        }

        /// <summary>
        /// Fetches just the first report, passing the token to GetReport. It builds a link with a
        /// single path segment from "&lt;base&gt;!&lt;name&gt;", without the regex cleanup that
        /// Handle applies to names.
        /// </summary>
        private async Task<string> DoOneReport(ReportDownloadRequest request, string fileNameBase, CancellationToken cancellationToken)
        {
            var report = request.Reports[0];
            var reportName = (Path.GetFileNameWithoutExtension(report.Name) ?? "");
            var destination = fileNameBase + "!" + reportName + ".pdf";
            await Manager.GetReport(report, destination, cancellationToken);

            var resultFile = Path.GetFileNameWithoutExtension(destination);
            var returnPath = (PdfSetting.BaseUrl + "/pdf/download/" + resultFile).Replace("//pdf", "/pdf");
            return returnPath;
        }

        /// <summary>
        /// The .tex and .pdf deletes share one try, so if the first fails, the second is skipped.
        /// The enumeration then deletes each "&lt;base&gt;.*" match on its own, swallowing failures
        /// per file.
        /// </summary>
        private async Task CleanupDataFolder(string fileNameBase)
        {
            await Task.Run(() =>
            {
                var debug = false;
                var basePath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", fileNameBase ?? "");
                try
                {
                    if (debug)
                    {
                        Directory.CreateDirectory(FileSettingsFull.TemplateFolder + @"\archived");

                        Zip zip = new();
                        var success = zip.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");
                        if (!success) throw new Exception(zip.LastErrorText);

                        success = zip.NewZip(Path.Combine(FileSettingsFull.TemplateFolder ?? "", "archived\\" + fileNameBase + ".enc"));
                        if (!success) throw new Exception(zip.LastErrorText);

                        //  Set the password to be used for the next files that are appended...
                        zip.SetPassword(basePath);
                        zip.PasswordProtect = true;

                        zip.AppendFiles(basePath + ".*", false);

                        success = zip.WriteZipAndClose();
                        if (!success) throw new Exception(zip.LastErrorText);
                    }

                }
                finally
                {
                    try
                    {
                        File.Delete(basePath + ".tex");
                        File.Delete(basePath + ".pdf");
                    }
                    catch { } //ignore, tried to remove tex files

                    DirectoryInfo info = new DirectoryInfo(FileSettingsFull.TemplateFolder);
                    foreach (var file in info.EnumerateFiles(fileNameBase + ".*"))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch { } //ignore, tried to remove generated files
                    }

                }
            });

        }

        /// <summary>
        /// Each name is resolved against TemplateFolder and deleted independently, so a locked or
        /// missing file does not stop the rest of the list.
        /// </summary>
        private async Task DeleteFiles(List<string> files)
        {
            await Task.Run(() =>
            {
                foreach (var f in files)
                {
                    try
                    {
                        var filePath = Path.Combine(FileSettingsFull.TemplateFolder, f ?? "");
                        File.Delete(filePath);
                    }
                    catch { } //ignore, tried to remove extra temp files
                }
            });
        }

        /// <summary>
        /// Any failure here, including a ReportCreationException or a cancellation from
        /// ProcessTex2PdfV2, is rethrown as ReportCreationException. Handle therefore logs it with
        /// the template details.
        /// </summary>
        private async Task<bool> CombineFiles(List<string> sourceFiles, string destinationFile, CancellationToken cancellationToken)
        {
            var templatePath = Path.Combine(TempFolder ?? "", "merge.tex");

            var texDocument = _emptyTexDocument;

            var destinationFileBase = Path.GetFileNameWithoutExtension(destinationFile);
            try
            {

                if (System.IO.File.Exists(templatePath))
                {
                    texDocument = await System.IO.File.ReadAllTextAsync(templatePath, cancellationToken);
                }

                // pages=- includes every page; e.g. ["abc!B.pdf","abc!A.pdf"] gives
                // "\includepdf[pages=-]{abc!B.pdf} \includepdf[pages=-]{abc!A.pdf}", resolved
                // relative to the template folder where LaTeX runs.
                var files = string.Join(" ", sourceFiles.Select(f => "\\includepdf[pages=-]{" + f + "}"));

                texDocument = texDocument.Replace("#files", files);

                var destinationFilePath = Path.Combine(TempFolder, destinationFileBase ?? "");
                // LaTeX names its output after the .tex file, so the PDF appears as
                // "<base>!N_Reports.pdf", the name Handle returns.
                await System.IO.File.WriteAllTextAsync(destinationFilePath + ".tex", texDocument);

                await ProcessTex2PdfV2(destinationFileBase, cancellationToken);

                return true;
            }
            catch (Exception err)
            {
                throw new ReportCreationException($"[ReportDownloadHandler.CombineFiles] Failed to create merged file!\nError: " + err.ToString());

            }
        }

        /// <summary>
        /// Success is judged only by whether the expected PDF exists after the process ends, not by
        /// its exit code. It returns the PDF path, returns empty if cancelled, and otherwise throws
        /// with the tail of the LaTeX log.
        /// </summary>
        private async Task<string> ProcessTex2PdfV2(string baseFileName, CancellationToken cancellationToken)
        {


            var filePath = Path.Combine(FileSettingsFull.TemplateFolder, baseFileName + ".pdf");

            var success = await Task.Run(() =>
            {


                using (Process process = new Process())
                {
                    // The registration kills the process on cancellation; disposing it at the end
                    // of the using stops the callback from running after this block finishes.
                    using var registration = cancellationToken.Register(() =>
                    {
                        process.Kill();
                        process.Dispose();
                    });

                    process.EnableRaisingEvents = false;
                    process.StartInfo.FileName = PdfSetting.LatexCommand;
                    process.StartInfo.WorkingDirectory = FileSettingsFull.TemplateFolder;
                    process.StartInfo.ArgumentList.Add(baseFileName + ".tex");
                    process.StartInfo.ArgumentList.Add("-interaction=nonstopmode");
                    process.StartInfo.ArgumentList.Add("-quiet");
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    // Redirected output is read asynchronously and echoed to the console, so the
                    // child cannot stall on a full output pipe.
                    process.OutputDataReceived += (object sender, DataReceivedEventArgs data) => Console.WriteLine(data.Data);
                    process.ErrorDataReceived += (object sender, DataReceivedEventArgs data) => Console.WriteLine(data.Data);

                    Console.WriteLine("starting");
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // WaitForExit returns false when the timeout elapses first, in which case the
                    // process is killed and the PDF check decides the outcome.
                    var success = process.WaitForExit(ReportCreationTimeout);
                    if (!success)
                    {
                        process.Kill();
                    }

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        Console.WriteLine("Done");
                    }
                    if (File.Exists(filePath))
                    {
                        return true;
                    }

                    return false;
                }
            }, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return string.Empty;
            }

            if (success)
            {
                return filePath;
            }

            var message = new List<string>();
            message.Add("ERROR with PDF report Creation!");
            // The LaTeX log tail is attached so the Log message shows why compilation did not
            // produce a PDF.
            message.Add(await ReadLogFile(baseFileName));

            throw new ReportCreationException(string.Join("\n", message.ToArray()));


        }

        /// <summary>
        /// Returns the last 50 log lines between separator lines, e.g. 120 lines give indexes 70 to
        /// 119, or an empty string when no log file exists.
        /// </summary>
        private async Task<string> ReadLogFile(string baseFileName)
        {
            var message = new List<string>();
            var logFile = Path.Combine(FileSettingsFull.TemplateFolder, baseFileName + ".log");
            if (File.Exists(logFile))
            {
                var lines = await File.ReadAllLinesAsync(logFile);
                message.Add("---------------------------------------------------------");
                message.Add("LOG (last 50 lines) For Report Creation:");
                message.Add("---------------------------------------------------------");
                for (int i = Math.Max(0, lines.Count() - 50); i < lines.Count(); i++)
                {
                    message.Add(lines[i]);
                }
                message.Add("=========================================================");
            }
            return string.Join("\n", message.ToArray());
        }
    }
}
