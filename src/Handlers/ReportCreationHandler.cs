/*
 * Turns request data into PDF reports by filling LaTeX templates from the template folder and
 * compiling them with an external LaTeX process. The four MediatR handlers differ in how they
 * build the text: a single record goes through line markers for hidden sections and list tables, a
 * summary repeats one sub-template per record, a manifest nests named sub-templates by group-by
 * fields, and a batch merges per-record PDFs. Each request names its LaTeX files with an
 * underscore-prefixed GUID and compiles through ProcessTex2PdfV2. It posts ReportCreationException
 * logs to Log, returns null on cancellation or caught failures, and starts unawaited cleanup by
 * that prefix.
 */
using ExtensionsCore.Settings;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Exceptions;
using ALDANIX.Business.Request;
using MediatR;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Environment;
using static System.String;

namespace ExtensionsCore.Handlers
{
    /// <summary>
    /// One instance serves four request types, and all of them work inside
    /// FileSettingsFull.TemplateFolder, which holds the templates, the generated .tex and .pdf
    /// files, the compiler logs and decoded uploads. Each request keeps its files apart by giving
    /// them its own GUID base name.
    /// </summary>
    public class ReportCreationHandler :
        IRequestHandler<DownloadReportsRequest, string>,
        IRequestHandler<ReportCreationRequest, ReportInfo>,
        IRequestHandler<DownloadSummaryReportRequest, byte[]>,
        IRequestHandler<DownloadManifestReportRequest, byte[]>
    {
        /// <summary>
        /// A minimal article document whose &lt;\#DATA&gt; marker receives generated content.
        /// CreateItemTemplate fills it as the fallback template, and CombineFiles starts from it
        /// when merge.tex is absent.
        /// </summary>
        private const string _emptyTexDocument = @"\documentclass[12pt]{article}\begin{document}<\#DATA>\end{document}";

        /// <summary>
        /// Supplies TemplateFolder, the one directory that every template lookup, generated file,
        /// compiler run and cleanup in this class is combined with.
        /// </summary>
        public FileSettings FileSettingsFull { get; }
        /// <summary>
        /// Provides LatexCommand, whose directory also locates alternative engines, and the
        /// optional timeout in seconds, which is held as a string.
        /// </summary>
        private PdfSettings PdfSetting { get; }
        /// <summary>
        /// Receives failure reports and the missing-template notice through PostMessage, and is
        /// also handed to StorageManager through StorageSetup.
        /// </summary>
        private SlackService Log { get; }
        /// <summary>
        /// Recreated for every ReportCreationRequest from that request's settings, keys and client
        /// code; the other three handlers never use it.
        /// </summary>
        private StorageManager? Manager { get; set; }

        /// <summary>
        /// Milliseconds passed to Process.WaitForExit. The constructor always overwrites this
        /// initial value.
        /// </summary>
        private int ReportCreationTimeout = 120000;   // 120 seconds

        public ReportCreationHandler(IOptions<PdfSettings> settings, IOptions<FileSettings> fileSettings, SlackService slack)
        {
            PdfSetting = settings.Value;
            FileSettingsFull = fileSettings.Value;

            Log = slack;
            var timeout = 120;
            // ReportCreationTimeoutSeconds is text, so Convert.ToInt32 throws FormatException on
            // non-numeric input and construction fails. For example, "45" gives 45 * 1000 = 45000
            // ms, and an empty value keeps 120 s.
            if (!IsNullOrEmpty(PdfSetting.ReportCreationTimeoutSeconds))
            {
                timeout = Convert.ToInt32(PdfSetting.ReportCreationTimeoutSeconds);
            }
            ReportCreationTimeout = timeout * 1000;
        }

        /// <summary>
        /// Builds one PDF per data object, merges them through CombineFiles and returns the merged
        /// file as Base64. With a template, each object is flattened and rendered to its own PDF.
        /// Without one, each object must be a Base64 string of a finished PDF, which is decoded
        /// into the template folder under a new GUID. Any failure returns null, and
        /// ReportCreationException and unexpected errors are posted to Log first.
        /// </summary>
        public async Task<string> Handle(DownloadReportsRequest request, CancellationToken cancellationToken)
        {
            List<string> files = new List<string>();
            // The underscore plus GUID names this request's merge .tex and .pdf and prefixes every
            // per-object file in the template branch, so CleanupDataFolder can remove them all by
            // prefix.
            var fileNameBase = $"_{Guid.NewGuid()}";
            var templateName = request.Template;
            try
            {
                // Checked once before any file is written. Cancellation after this point is
                // noticed by GenerateReport and by the compile step.
                cancellationToken.ThrowIfCancellationRequested();

                if (!IsNullOrEmpty(templateName))
                {
                    // DataObjects must be a List<object> at runtime. Otherwise the cast throws
                    // InvalidCastException, which the final catch turns into a logged null.
                    foreach (var item in (List<object>)request.DataObjects)
                    {
                        var results = Utilities.FlattenJson(item);
                        // For base _X, the first object renders to _X.0.pdf and the next to
                        // _X.1.pdf. GenerateReport returns the folder-combined path of the
                        // compiled file, and that path is what gets collected.
                        var fileName = $"{fileNameBase}.{files.Count}.pdf";
                        string? templateCreationResults = await GenerateReport(results, templateName, fileName, cancellationToken);
                        // An empty result means cancellation was seen inside GenerateReport, so
                        // that object is left out of the merge and the next object reuses the same
                        // index.
                        if (!IsNullOrEmpty(templateCreationResults))
                        {
                            files.Add(templateCreationResults);
                        }
                    }
                }
                else
                {
                    foreach (var item in (List<object>)request.DataObjects)
                    {
                        // These decoded files do not carry fileNameBase as a prefix, so prefix
                        // cleanup misses them and DeleteFiles in the finally block removes them
                        // instead. Only the bare name is collected; the LaTeX run resolves it
                        // against the template folder it runs in.
                        var baseName = Guid.NewGuid().ToString();
                        var fileName = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, baseName + ".pdf");
                        // Convert.FromBase64String throws FormatException on invalid text, and a
                        // non-string item throws InvalidCastException; both end in the general
                        // catch.
                        await File.WriteAllBytesAsync(fileName, Convert.FromBase64String((string)item));
                        files.Add(baseName + ".pdf");
                    }
                }

                // CombineFiles compiles one document that includes every collected PDF in list
                // order. It returns empty only when cancellation is observed around the compile.
                var destinationFileName = await CombineFiles(fileNameBase, files, cancellationToken);
                if(IsNullOrEmpty(destinationFileName))
                {
                    return null;
                }
                
                byte[] reportGeneratedBytes = await File.ReadAllBytesAsync(destinationFileName, cancellationToken);

                return Convert.ToBase64String(reportGeneratedBytes);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether thrown by ThrowIfCancellationRequested, a file read or the
                // compile task, yields null without posting anything.
                return null;
            }
            catch (AggregateException)
            {
                return null;
            }
            catch (ReportCreationException ex)
            {
                // The posted message names the template and the GUID base so it can be tied to
                // this request's file names. ex.Message already carries the compiler's log tail
                // from ReadLogFile.
                var messages = new List<string>();
                messages.Add("Error: pdf file creating error!");
                messages.Add("Template: " + templateName);
                messages.Add("LogName: " + fileNameBase);
                messages.Add("Log:");
                messages.Add(ex.Message);
                Log.PostMessage(Join("\n", messages.ToArray()));
                return null;
            }
            catch (Exception ex)
            {
                // Only this handler has a catch-all. Any other exception is posted with its full
                // ToString text.
                Log.PostMessage("Error:  Unexpected error in Extensions Core - " + ex.ToString());
                return null;
            }
            finally
            {
                // Both cleanups run in the background and are not awaited, so the handler can
                // return before the files are gone. The result bytes were already read into memory
                // by then.
                _ = CleanupDataFolder(fileNameBase);
                _ = DeleteFiles(files);
            }
        }

        /// <summary>
        /// Renders a single data object with the marker-processing GenerateReport overload. It
        /// attaches the PDF bytes to request.Info, stores that object through a new StorageManager
        /// and returns the same Info instance, or null on cancellation and caught creation errors.
        /// </summary>
        public async Task<ReportInfo> Handle(ReportCreationRequest request, CancellationToken cancellationToken)
        {
            var fileNameBase = $"_{Guid.NewGuid()}";
            var templateName = request.Template;

            // Use Client-specific Template if created
            var checkClientSpecificTemplate = templateName+ "."+ request.ClientCode;
            // Template "Invoice" with ClientCode "C7" probes Invoice.C7.tex in the template
            // folder, and the client variant replaces the generic name only when that file exists.
            var pathClientSpecificTemplate = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, checkClientSpecificTemplate + ".tex");
            if (File.Exists(pathClientSpecificTemplate))
            {
                templateName = request.Template + "." + request.ClientCode;
            }

            var resultOfCreation = request.Info;
            StorageSetup setup = new StorageSetup()
            {
                ReportingConfigSettings = request.Settings,
                ENCKEYS = request.Keys,
                ClientCode = request.ClientCode,
                CreationSettings = FileSettingsFull,
                Log = Log,
                CancellationToken = cancellationToken
            };

            // DataObject must be a JObject with a KeyToUpper property. This read sits before the
            // try, so a failure here propagates to the caller instead of becoming null.
            string keytoupper = ((JObject)request.DataObject)["KeyToUpper"].ToString();
            Manager = new StorageManager(setup);
            try
            {
                var results = Utilities.FlattenJson(request.DataObject);

                // Only when the request names no template is the data's own Template or template
                // value used. When both keys exist, the lowercase one wins because it is checked
                // last.
                if (IsNullOrEmpty(templateName))
                {
                    if (results.ContainsKey("Template"))
                    {
                        templateName = results["Template"];
                    }

                    if (results.ContainsKey("template"))
                    {
                        templateName = results["template"];
                    }
                }

                var typeOfReport = resultOfCreation.TypeOfReport;
                // KeyToUpper "AB12" with TypeOfReport "Lab" gives _GUID!AB12-Lab.pdf.
                // GenerateReport strips .pdf to name the .tex and the compiled output, all still
                // under the GUID prefix.
                var fileName = $"{fileNameBase}!{keytoupper}-{typeOfReport}.pdf";

                string? templateCreationResults = await GenerateReport(results, templateName, fileName, cancellationToken);

                // Empty means cancellation was observed during generation, so nothing is stored.
                if (IsNullOrEmpty(templateCreationResults))
                {
                    return null;
                }

                byte[]? reportGeneratedBytes = await File.ReadAllBytesAsync(templateCreationResults, cancellationToken);
                resultOfCreation.AttachmentFileBytes = reportGeneratedBytes;

                // Storage happens only once the bytes are attached. An exception of a type not
                // caught below propagates, and the finally cleanup still runs.
                await Manager!.StoreReport(resultOfCreation, cancellationToken);

                return resultOfCreation;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (AggregateException)
            {
                return null;
            }
            catch (ReportCreationException ex)
            {
                var messages = new List<string>();
                messages.Add("Error: pdf file did NOT get created!");
                messages.Add("Template: " + templateName);
                messages.Add("LogName: " + fileNameBase);
                messages.Add("Log:");
                messages.Add(ex.Message);
                Log.PostMessage(Join("\n", messages.ToArray()));
                return null;
            }
            finally
            {
                // Unlike the batch handler, this one has no catch-all and no DeleteFiles call;
                // only the prefix cleanup runs.
                _ = CleanupDataFolder(fileNameBase);
            }
        }

        /// <summary>
        /// Renders every data object into one PDF with the list-based GenerateReport, where each
        /// object repeats the template's sub-template block in list order, and returns the raw PDF
        /// bytes or null.
        /// </summary>
        public async Task<byte[]> Handle(DownloadSummaryReportRequest request, CancellationToken cancellationToken)
        {
            var fileNameBase = $"_{Guid.NewGuid()}";
            var templateName = request.Template;
            
            // Use Client-specific Template if created
            var checkClientSpecificTemplate = templateName+"."+ request.ClientCode;
            var pathClientSpecificTemplate = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, checkClientSpecificTemplate + ".tex");
            if (File.Exists(pathClientSpecificTemplate))
            {
                templateName = request.Template + "." + request.ClientCode;
            }
            // The output name takes the first object's key property. An empty list or a
            // non-JObject first item throws here, before the try, so the exception reaches the
            // caller.
            var keyToUpper = ((JObject)((List<object>)request.DataObjects).First())["key"].ToString();

            try
            {
                // All objects are flattened before rendering so the sub-template block can be
                // repeated once per record.
                var whole = new List<Dictionary<string, string>>();
                foreach (var item in (List<object>)request.DataObjects)
                {
                    whole.Add(Utilities.FlattenJson(item));
                }

                // A key of "K1" gives _GUID!K1.pdf, which keeps the GUID prefix that the finally
                // cleanup relies on.
                var fileName = $"{fileNameBase}!{keyToUpper}.pdf";
                string? templateCreationResults = await GenerateReport(whole, templateName, fileName, cancellationToken);

                if (IsNullOrEmpty(templateCreationResults))
                {
                    return null;
                }

                return await File.ReadAllBytesAsync(templateCreationResults, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (AggregateException)
            {
                return null;
            }
            catch (ReportCreationException ex)
            {
                var messages = new List<string>();
                messages.Add("Error: pdf file did NOT get created!");
                messages.Add("Template: " + templateName);
                messages.Add("LogName: " + fileNameBase);
                messages.Add("Log:");
                messages.Add(ex.Message);
                Log.PostMessage(Join("\n", messages.ToArray()));
                return null;
            }
            finally
            {
                _ = CleanupDataFolder(fileNameBase);
            }
        }

        /// <summary>
        /// Generete Manifest report.
        /// </summary>
        public async Task<byte[]> Handle(DownloadManifestReportRequest request, CancellationToken cancellationToken)
        {
            // Builds a grouped manifest. Records are grouped by the first group-by field and then
            // by the second. Each level is filled from named sub-templates split out of the
            // template, and the nested text is compiled with the engine the template declares. The
            // result is returned as bytes, optionally with page numbers.
            var fileNameBase = $"_{Guid.NewGuid()}";
            var templateName = request.Template;

            Dictionary<string, List<string>> subTemplates = new Dictionary<string, List<string>>();
            string engine = "";

            // Use Client-specific Template if created
            var checkClientSpecificTemplate = templateName + "." + request.ClientCode;
            var pathClientSpecificTemplate = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, checkClientSpecificTemplate + ".tex");
            if (File.Exists(pathClientSpecificTemplate))
            {
                templateName = request.Template + "." + request.ClientCode;
            }

            // Reading and parsing the template happen before the try, so exceptions here
            // propagate. GetRootTemplate returns the template with its sub-template blocks removed
            // and fills subTemplates and engine.
            var wholeTempateString = await GetTemplateString(templateName, cancellationToken);
            var rootTemplateString = GetRootTemplate(wholeTempateString, out subTemplates, ref engine);

            // An empty GroupBy falls back to facilityName and then TestsString. A supplied list
            // needs at least two entries because groupBy[1] is indexed unconditionally, and every
            // record must hold each grouping key or the dictionary indexer throws.
            List<string> groupBy = new List<string>(request.DataRequest.GroupBy);
            if (!groupBy.Any())
            {
                groupBy.Add("facilityName");
                groupBy.Add("TestsString");
            }

            try
            {
                List<Dictionary<string, string>> results = new List<Dictionary<string, string>>();
                foreach (var item in (List<object>)request.DataObjects)
                {
                    results.Add(Utilities.FlattenJson(item));
                }

                // Records F1/T1, F1/T2 and F2/T1 yield facility groups F1 and F2. F1 then holds
                // test groups T1 and T2 with one record each, and F2 holds T1.
                var facilityGroups =  results.GroupBy(g => g[groupBy[0]]);

                Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>> testsPerFacility = new Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>>();
                foreach (var group in facilityGroups)
                {
                    var testGroups = group.GroupBy(g => g[groupBy[1]]);
                    // Add cannot collide because GroupBy yields each facility key once.
                    testsPerFacility.Add(group.Key, testGroups.ToDictionary(k => k.Key, v => v.ToList()));
                }


                List<string> innerResultsPerFacility = new List<string>();
                foreach (var itemFacility in testsPerFacility)
                {
                    List<string> allDataForFacility = new List<string>();
                    foreach (var itemTest in itemFacility.Value)
                    {
                        List<string> allDataForFacilityTest = new List<string>();
                        // With exactly two group-by fields, each record fills ###Inner2 on its
                        // own. More than two fields switches to the sub-grouped branch below,
                        // which skips the label and custom blocks.
                        if (groupBy.Count == 2)
                        {
                            foreach (var record in itemTest.Value)
                            {
                                // ProcessSubTemplate drops hidden blocks and fills placeholders
                                // from this record. The ###Labels, ###OrderResultsLabels and
                                // ###Name### markers left in the text are replaced below by
                                // repeated blocks.
                                var filledTemplate = ProcessSubTemplate(subTemplates["###Inner2"], record);
                                List<string> generalLabels = new List<string>();

                                if (subTemplates.ContainsKey("###Labels"))
                                {
                                    // The loop bound counts Labels entries, not labels, so it
                                    // overshoots, and indices without entries are skipped. For
                                    // example, two labels of three fields each give six entries: i
                                    // runs from 0 to 5, and only i = 0 and 1 produce blocks.
                                    List<KeyValuePair<string, string>> labelProps = record.Where(d => d.Key.StartsWith("Labels[")).ToList();
                                    for (int i = 0; i < labelProps.Count(); i++)
                                    {
                                        var generalLabelProps = labelProps.Where(r => r.Key.StartsWith($"Labels[{i}]"));
                                        if (generalLabelProps.Any())
                                        {
                                            foreach (var item in generalLabelProps)
                                            {
                                                // Copies Labels[i].X into Labels.X on the record
                                                // itself so the ###Labels sub-template can use fixed
                                                // names. The record stays mutated and keeps the last
                                                // label's values afterwards.
                                                record[item.Key.Replace($"Labels[{i}]", "Labels")] = item.Value;
                                            }
                                            var tempGeneralLabal = ProcessSubTemplate(subTemplates["###Labels"], record);
                                            generalLabels.Add(tempGeneralLabal);
                                        }
                                    }

                                    var generalLabelsTemplate = Join(NewLine, generalLabels);
                                    filledTemplate = filledTemplate.Replace("###Labels", generalLabelsTemplate);
                                }

                                if (subTemplates.ContainsKey("###OrderResultsLabels"))
                                {
                                    // Reuses the same list, cleared, for order-result blocks, with
                                    // the same index-copy scheme under the OrderResults prefix.
                                    generalLabels.Clear();
                                    List<KeyValuePair<string, string>> labelProps = record.Where(d => d.Key.StartsWith("OrderResults[")).ToList();
                                    for (int i = 0; i < labelProps.Count(); i++)
                                    {
                                        var generalLabelProps = labelProps.Where(r => r.Key.StartsWith($"OrderResults[{i}]"));
                                        if (generalLabelProps.Any())
                                        {
                                            foreach (var item in generalLabelProps)
                                            {
                                                record[item.Key.Replace($"OrderResults[{i}]", "OrderResults")] = item.Value;
                                            }
                                            var tempGeneralLabal = ProcessSubTemplate(subTemplates["###OrderResultsLabels"], record);
                                            generalLabels.Add(tempGeneralLabal);
                                        }
                                    }

                                    // With no OrderResults entries the block is still rendered
                                    // once from the record as it stands. ###Labels has no such
                                    // fallback and becomes empty text.
                                    if (generalLabels.Count == 0)
                                    {
                                        var tempGeneralLabal = ProcessSubTemplate(subTemplates["###OrderResultsLabels"], record);
                                        generalLabels.Add(tempGeneralLabal);
                                    }

                                    var generalLabelsTemplate = Join(NewLine, generalLabels);
                                    filledTemplate = filledTemplate.Replace("###OrderResultsLabels", generalLabelsTemplate);
                                }

                                // Any sub-template named ###Name### is a custom repeat block, and
                                // ProcessCustomTemplate expands it for Name[i] entries.
                                var innerLabelTemplateKeys = subTemplates.Where(t => t.Key.EndsWith("###"));
                                foreach (var item in innerLabelTemplateKeys)
                                {
                                    var fieldName = item.Key.Replace("###", "");
                                    filledTemplate = ProcessCustomTemplate(fieldName, subTemplates, record, filledTemplate);
                                }

                                allDataForFacilityTest.Add(filledTemplate);
                            }
                        }

                        if (groupBy.Count > 2)
                        {
                            List<string> allDataForFacilityTestGroupBy = new List<string>();
                            // A third group-by field splits the test group again. Each record
                            // fills ###Inner3, the joined text replaces ###Inner3 inside the
                            // ###Inner2 lines, and that block is filled from the sub-group's first
                            // record.
                            var subGroups = itemTest.Value.GroupBy(g => g[groupBy[2]]).ToDictionary(k => k.Key, v => v.ToList());
                            foreach (var item in subGroups)
                            {
                                List<string> filledInner2 = new List<string>();
                                List<string> filledInner3 = new List<string>();
                                foreach (var subRecord in item.Value)
                                {
                                    var filledRecord = ProcessSubTemplate(subTemplates["###Inner3"], subRecord);
                                    filledInner3.Add(filledRecord);
                                }
                                var filledInner3Text = Join(NewLine, filledInner3);
                                foreach (var inner2Line in subTemplates["###Inner2"])
                                {
                                    var filledLine = inner2Line.Replace("###Inner3", filledInner3Text);
                                    filledInner2.Add(filledLine);
                                }

                                var filledSubGroup = ProcessSubTemplate(filledInner2, item.Value.FirstOrDefault());
                                allDataForFacilityTestGroupBy.Add(filledSubGroup);
                            }

                            // The sub-group blocks get one more fill pass with the test group's
                            // first record, so any placeholder still left takes that record's
                            // value when it has the key.
                            var filledSubGroups = ProcessSubTemplate(allDataForFacilityTestGroupBy, itemTest.Value.FirstOrDefault());

                            allDataForFacilityTest.Add(filledSubGroups);
                        }
                        var testsText = Join(NewLine, allDataForFacilityTest);

                        List<string> groupedTests = new List<string>();
                        // The joined test text replaces ###Inner2 in each ###Inner1 line, and the
                        // group-level placeholders are filled from the test group's first record.
                        foreach (var item in subTemplates["###Inner1"])
                        {
                            groupedTests.Add(item.Replace("###Inner2", testsText));
                        }

                        var filledTestGroup = ProcessSubTemplate(groupedTests, itemTest.Value.First());
                        allDataForFacility.Add(filledTestGroup);
                    }
                    var facilityText = Join(NewLine, allDataForFacility);
                    List<string> mainTemplate = new List<string>();
                    // The same nesting happens one level up: the facility's tests replace
                    // ###Inner1 in ###Main, filled from the first record of the facility's first
                    // test group.
                    foreach (var item in subTemplates["###Main"])
                    {
                        mainTemplate.Add(item.Replace("###Inner1", facilityText));
                    }
                    var filledFacility = ProcessSubTemplate(mainTemplate, itemFacility.Value.First().Value.First());
                    innerResultsPerFacility.Add(filledFacility);
                }

                var facilitiesText = Join(NewLine, innerResultsPerFacility);
                // The root keeps a single ###Main marker, which receives all facilities joined by
                // newlines.
                var tex = rootTemplateString.Replace("###Main", facilitiesText);

                var fileName = fileNameBase + ".pdf";
                // An engine taken from the template's <Engine> line picks the compiler. Without
                // that line, engine stays empty and LatexCommand runs as configured.
                var destinationFileName = await GenerateManifestReport(tex, fileName, cancellationToken, engine);

                // Page numbering rewrites the compiled PDF in place before its bytes are read.
                if (request.SetPageNumbers && !IsNullOrEmpty(destinationFileName))
                {
                    DrawPageNumber(destinationFileName, destinationFileName);
                }
                if (IsNullOrEmpty(destinationFileName))
                {
                    return null;
                }

                byte[] reportGeneratedBytes = await File.ReadAllBytesAsync(destinationFileName, cancellationToken);

                return reportGeneratedBytes;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (AggregateException)
            {
                return null;
            }
            catch (ReportCreationException ex)
            {
                var messages = new List<string>();
                messages.Add("Error: pdf file did NOT get created!");
                messages.Add("Template: " + templateName);
                messages.Add("LogName: " + fileNameBase);
                messages.Add("Log:");
                messages.Add(ex.Message);
                Log.PostMessage(Join("\n", messages.ToArray()));
                return null;
            }
            finally
            {
                _ = CleanupDataFolder(fileNameBase);
            }
        }

        /// <summary>
        /// Expands a ###Name### marker in the filled record text by rendering the same-named
        /// sub-template once per Name[i] index, after copying Name[i].X values to Name#.X keys on
        /// the record. For example, Test[0].Code = A and Test[1].Code = B render the block with
        /// Test#.Code as A and then as B, joined by newlines. Without that sub-template the text
        /// returns unchanged.
        /// </summary>
        private string ProcessCustomTemplate(string fieldName, Dictionary<string, List<string>> subTemplates, Dictionary<string, string> record, string filledTemplate)
        {
            List<string> customResultTemplates = new List<string>();
            if (subTemplates.ContainsKey($"###{fieldName}###"))
            {
                List<KeyValuePair<string, string>> labelProps = record.Where(d => d.Key.StartsWith(fieldName + "[")).ToList();
                // As with labels, i runs up to the entry count, and indices with no entries are
                // skipped.
                for (int i = 0; i < labelProps.Count(); i++)
                {
                    var generalLabelProps = labelProps.Where(r => r.Key.StartsWith($"{fieldName}[{i}]"));
                    if (generalLabelProps.Any())
                    {
                        foreach (var item in generalLabelProps)
                        {
                            record[item.Key.Replace($"{fieldName}[{i}]", fieldName + "#")] = item.Value;
                        }
                        var tempCustomResult = ProcessSubTemplate(subTemplates[$"###{fieldName}###"], record);
                        customResultTemplates.Add(tempCustomResult);
                    }
                }

                var labelsTemplate = Join(NewLine, customResultTemplates);
                filledTemplate = filledTemplate.Replace($"###{fieldName}###", labelsTemplate);
            }
            return filledTemplate;
        }

        /// <summary>
        /// Stamps "Page N of M" near the lower-right corner of every page and saves the result to
        /// outputFilePath, which the manifest handler sets to the same file it read. Pages are
        /// copied into a new document because a document opened in Import mode only serves as a
        /// page source and cannot be modified.
        /// </summary>
        private void DrawPageNumber(string? pdfFile, string outputFilePath)
        {
            PdfSharpCore.Pdf.PdfDocument addNumbersDoc = new PdfSharpCore.Pdf.PdfDocument();
            // Open the file

            PdfSharpCore.Pdf.PdfDocument inputDocument = PdfSharpCore.Pdf.IO.PdfReader.Open(Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, pdfFile), PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
            addNumbersDoc.Version = inputDocument.Version;
            foreach (PdfSharpCore.Pdf.PdfPage item in inputDocument.Pages)
            {
                addNumbersDoc.AddPage(item, PdfSharpCore.Pdf.AnnotationCopyingType.DeepCopy);
            }
            inputDocument.Close();

            PdfSharpCore.Drawing.XFont font = new PdfSharpCore.Drawing.XFont("Verdana", 9);
            PdfSharpCore.Drawing.XBrush brush = PdfSharpCore.Drawing.XBrushes.Black;

            // For each page
            for (int idx = 0; idx < addNumbersDoc.Pages.Count; idx++)
            {
                PdfSharpCore.Pdf.PdfPage page = addNumbersDoc.Pages[idx];

                // Write the page number
                var pageNumberArea = new PdfSharpCore.Drawing.XRect(page.Width - 120, page.Height - font.Height - 8, page.Width, 0);

                using (PdfSharpCore.Drawing.XGraphics xGraphics = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page))
                {
                    // M is the page count of the copied document, so every stamp shows the same
                    // total.
                    xGraphics.DrawString($"Page {idx + 1} of {addNumbersDoc.Pages.Count}", font, brush, pageNumberArea);
                }
            }

            // Save the document...
            addNumbersDoc.Options.CompressContentStreams = true;
            addNumbersDoc.Options.NoCompression = false;
            // When outputFilePath equals the source path, the compiled PDF is replaced by the
            // numbered copy.
            addNumbersDoc.Save(outputFilePath);
            addNumbersDoc.Close();
            return;

        }

        /// <summary>
        /// Renders one sub-template for one record. HideNotSectionAny first removes conditional
        /// blocks and their marker lines, then each remaining entry is filled by
        /// FillManifestVariables and appended with a line break. Entries may themselves be
        /// multi-line text from an earlier pass; each is still treated as one line.
        /// </summary>
        private string ProcessSubTemplate(List<string> template, Dictionary<string, string> item)
        {
            StringBuilder record = new StringBuilder();

            List<string> templateRows = HideNotSectionAny(template, item);

            for (int i = 0; i < templateRows.Count; i++)
            {
                var line = templateRows[i];
                var filled = FillManifestVariables(line, item);
                record.AppendLine(filled);
            }

            return record.ToString();
        }

        /// <summary>
        /// Filters conditional blocks opened by a &lt;hideNotSectionAny&gt;Name;Key;... line and
        /// closed by &lt;hideNotSectionAny&gt;Name. An opener whose key is absent, or that passes
        /// the value test below, is dropped while its body stays. Otherwise the whole block is
        /// dropped. A closer reached normally has no ';', splits into one part and is dropped too,
        /// so no marker line survives.
        /// </summary>
        private List<string>? HideNotSectionAny(List<string> template, Dictionary<string, string> data)
        {
            List<string> results = new List<string>(); 
            for (int i = 0; i < template.Count; i++)
            {
                var line = template[i];

                if (!line.Contains("<hideNotSectionAny>"))
                {
                    results.Add(line);
                    continue;
                }

                var lineRep = line.Replace("<hideNotSectionAny>", "", StringComparison.InvariantCultureIgnoreCase);
                var parts = lineRep.Split(';');
                if (parts.Count() == 1)
                {
                    continue;
                }

                var sectionName = parts[0];
                var dataKeyName = parts[1] ?? "";
                var rest = parts.Skip(2);

                if (!data.ContainsKey(dataKeyName))
                {
                    continue;
                }

                var gotVal = data[dataKeyName];

                if (gotVal == null )
                {
                    gotVal = "";
                }

                if (IsNullOrEmpty(gotVal) && rest.All(v => IsNullOrEmpty(v)))
                {
                    if (rest.Any(v => gotVal.Contains(v, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        continue;
                    }
                }

                // Skips forward to the closer. i ends on the closer, so the for loop's increment
                // steps past it. Without a closer, the rest of the template is dropped.
                while (line != "<hideNotSectionAny>" + sectionName)
                {
                    if (i == template.Count - 1)
                    {
                        break;
                    }
                    line = template[++i];
                }
            }

            return results;
        }

        /// <summary>
        /// Splits a manifest template into root text, named sub-templates and the engine. A line
        /// containing &lt;Engine sets engine to that line minus the &lt;Engine&gt; tag, so
        /// &lt;Engine&gt;xelatex.exe gives xelatex.exe. Each &lt;SubTemplateStart&gt;Name line
        /// collects the lines up to &lt;SubTemplateEnd&gt; under Name, and a repeated name keeps
        /// the last block. All other lines join the root, each preceded by a newline.
        /// </summary>
        private string? GetRootTemplate(string readTex, out Dictionary<string, List<string>> subTemplates, ref string engine)
        {
            subTemplates = new Dictionary<string, List<string>>();

            var rootTemplate = string.Empty;
            using (StringReader reader = new StringReader(readTex))
            {
                string writeline = string.Empty;
                while ((writeline = reader.ReadLine()) != null)
                {
                    if (writeline.Contains("<Engine"))
                    {
                        engine = writeline.Replace("<Engine>", "");
                        continue;
                    }

                    if (writeline.Contains("<SubTemplateStart>"))
                    {
                        var subTemplateName = writeline.Replace("<SubTemplateStart>", "");
                        List<string> temps = new List<string>();
                        // Lines inside a block, including any <Engine line there, are collected as
                        // text and never read as settings.
                        while ((writeline = reader.ReadLine()) != null && writeline != "<SubTemplateEnd>")
                        {
                            temps.Add(writeline);
                        }
                        subTemplates[subTemplateName] = temps;
                    }
                    else
                    {
                        rootTemplate = rootTemplate + NewLine + writeline;
                    }
                }
            }
            return rootTemplate;
        }


        /// <summary>
        /// Resolves &lt;name&gt;.tex in the template folder. When it is missing, the first
        /// enumerated file whose upper-cased path contains the upper-cased name is used, whatever
        /// its extension, so "Invoice" can match Invoice_v2.tex. With no match, a notice is posted
        /// and an empty string is returned; the single-record GenerateReport turns that into a
        /// default template.
        /// </summary>
        private Task<string> GetTemplateString(string templateName, CancellationToken cancellationToken = default)
        {
            var templateFile = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, templateName + ".tex");
            var fileExistAfterCheck = true;
            //if templage file not exist then try to find in folder another file that contains templateFileName
            if (!File.Exists(templateFile))
            {
                IEnumerable<string> templateFiles = Directory.EnumerateFiles(FileSettingsFull.TemplateFolder);
                var suitedTemplateFile = templateFiles.FirstOrDefault(f => f.ToUpper().Contains(templateName.ToUpper()));
                if (suitedTemplateFile != null)
                {
                    templateFile = suitedTemplateFile;
                }
                else
                {
                    Log.PostMessage("Cound NOT find an alternative to \"" + templateName + ".tex\" !", "@here");
                    fileExistAfterCheck = false;
                }
            }

            if (fileExistAfterCheck)
            {
                return File.ReadAllTextAsync(templateFile, cancellationToken);
            }

            return Task.FromResult(Empty);

        }

        /// <summary>
        /// Builds a fallback document that lists every data key as an escaped label followed by its
        /// placeholder, so FillVariables later prints each value beside its key. For example, key
        /// Total_Due yields "Total\_Due : &lt;\#DataObject.Total_Due&gt;" followed by two line
        /// breaks.
        /// </summary>
        private string CreateItemTemplate(Dictionary<string, string> item)
        {
            var texTemplate = _emptyTexDocument;

            string templateEngry = String.Empty;
            foreach (var record in item)
            {
                templateEngry += $@"{NormilizeTexString(record.Key)} : <\#DataObject.{record.Key}>{Environment.NewLine}{Environment.NewLine}";
            }

            return texTemplate.Replace(@"<\#DATA>", templateEngry, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Escapes LaTeX special characters in a value or key. Backslash goes first so the
        /// backslashes added by later replacements are not escaped again, and braces come before
        /// the tilde so the {} of \textasciitilde{} survive. For example, 50%_off becomes
        /// 50\%\_off, and null stays null.
        /// </summary>
        private string? NormilizeTexString(string? tex)
        {
            if (tex == null)
            {
                return null;
            }

            tex = tex.Replace(@"\", @"\textbackslash ")
               .Replace(@"#", @"\#")
               .Replace(@"$", @"\$")
               .Replace(@"%", @"\%")
               .Replace(@"&", @"\&")
               .Replace(@"^", @"\textasciicircum ")
               .Replace(@"_", @"\_")
               .Replace(@"{", @"\{")
               .Replace(@"}", @"\}")
               .Replace(@"№", @"\textnumero ")
               .Replace(@"|", @"\textbar ")
               .Replace(@"<", @"\textless ")
               .Replace(@">", @"\textgreater ")
               .Replace(@"/", @"\slash ")
               .Replace(@"~", @"\textasciitilde{}")
               .Replace("\"", "''")
               .Replace(@"’", @"\textquotesingle ");
            return tex;
        }

        /// <summary>
        /// Replaces a whole &lt;questions&gt;Name;Abbr;Value;Group;Separator;Template line with one
        /// Template copy per Name[i] index, for i from 0 while such keys exist and at most 100. In
        /// each copy, #Abbr and #Value take the values of keys ending in those names, and #Group
        /// takes every key containing Group joined by Separator. All values are escaped, and the
        /// copies are concatenated without a separator. All six fields are required.
        /// </summary>
        private string? DoQuestions(string? line, Dictionary<string, string> data)
        {
            if (!line.Contains("<questions>"))
            {
                return line;
            }

            var lineRep = line.Replace("<questions>", "", StringComparison.InvariantCultureIgnoreCase);
            var parts = lineRep.Split(';');
            var name = parts[0];
            var abbr = parts[1];
            var valueName = parts[2];
            var separatorResult = parts[3];
            var separator = parts[4];
            var template = parts[5];

            if (name.StartsWith("DataObject."))
            {
                name = name.Replace("DataObject.", "");
            }

            var results = new List<string>();

            // With Q[0].Code = A1, Q[0].Answer = Yes, fields Q;Code;Answer and template "#Code:
            // #Answer", the output is "A1: Yes". The loop stops at the first index that has no
            // Q[i] key.
            for (int i = 0; i < 100; i++)
            {
                var parameters = data.Keys.Where(k => k.Contains($"{name}[{i}]"));

                if (!parameters.Any())
                {
                    break;
                }

                var tempTemplate = template;
                var abbrResult = "";
                var valResult = "";
                var separatorResults = new List<string>();

                foreach (var parameter in parameters)
                {
                    if (parameter.EndsWith(abbr)) { abbrResult = data[parameter]; }

                    if (parameter.EndsWith(valueName)) { valResult = data[parameter]; }

                    if (parameter.Contains(separatorResult)) { separatorResults.Add(data[parameter]); }
                }

                results.Add(tempTemplate
                    .Replace("#" + abbr, NormilizeTexString(abbrResult))
                    .Replace("#" + valueName, NormilizeTexString(valResult))
                    .Replace("#" + separatorResult, NormilizeTexString(Join(separator, separatorResults))));
            }

            return Join("", results);
        }

        /// <summary>
        /// Replaces a &lt;inlineList&gt;Name|Default|Ending line, split on '|', with the escaped
        /// non-blank values of all Name[ keys, skipping "[]". They are joined by commas and set in
        /// bold with Ending inside the braces, so A and B with "." give \textbf{A, B.}. When
        /// nothing qualifies, the unescaped Default is used.
        /// </summary>
        private string? DoInlineList(string? line, Dictionary<string, string> data)
        {
            if (!line.Contains("<inlineList>"))
            {
                return line;
            }
            var lineRep = line.Replace("<inlineList>", "");
            var parts = lineRep.Split('|');
            var name = parts[0];
            var defaultText = parts[1];
            var endingPunctuation = parts[2];
            List<string> items = new List<string>();
            if (name.StartsWith("DataObject."))
            {
                name = name.Replace("DataObject.", "");
            }

            foreach (var item in data.Keys)
            {
                if (item.StartsWith(name + "[") && data[item] != "[]" && !string.IsNullOrWhiteSpace(data[item]))
                {
                    items.Add(NormilizeTexString(data[item])??"");
                }
            }

            return items.Any() ? "\\textbf{" + Join(", ", items) + endingPunctuation + "}" : defaultText;
        }

        /// <summary>
        /// Builds LaTeX table rows for a &lt;testsList&gt;Name;KindPrefix;Negative;Positive line.
        /// Every key starting with Name whose value is not "[]" is an item. The values of keys
        /// starting with KindPrefix are matched to items by position and mark them quant, qual or
        /// reflex. Each item takes four cells, its name and then three marks where the matching
        /// kind gets Positive, and two items share a row.
        /// </summary>
        private string? DoTestList(string? line, Dictionary<string, string> data)
        {
            if (!line.Contains("<testsList>"))
            {
                return line;
            }
            var lineRep = line.Replace("<testsList>", "");
            var parts = lineRep.Split(';');
            var name = parts[0];
            var quantQual = parts[1];
            var negative = parts[2];
            var positive = parts[3];
            if (name.StartsWith("DataObject."))
            {
                name = name.Replace("DataObject.", "");
            }

            List<string> items = new List<string>();

            foreach (var item in data.Keys)
            {
                if (item.StartsWith(name) && data[item] != "[]")
                {
                    items.Add(NormilizeTexString(data[item])??"");
                }
            }

            List<string> quantQuals = new List<string>();
            foreach (var item in data.Keys)
            {
                if (item.StartsWith(quantQual))
                {
                    quantQuals.Add(NormilizeTexString(data[item])??"");
                }
            }

            var resul = "";
            if (items.Any())
            {
                int elementsInRow = 2;
                int rowsCount = 0;
                int arraySize = elementsInRow * 4;
                // Up to 5 items get one row each, 6 to 10 get 5 rows, and more get ceil(n/2) rows;
                // the left column group fills top to bottom first. For example, 7 items give 5
                // rows, with items 1 to 5 on the left and 6 and 7 in rows 1 and 2 on the right.
                // With 4 items, all sit on the left.
                if (items.Count > 10)
                {
                    rowsCount = items.Count % 2 > 0 ? items.Count / 2 + 1 : items.Count / 2;
                }

                if (items.Count <= 10)
                {
                    rowsCount = 5;
                }

                if (items.Count <= 5)
                {
                    rowsCount = items.Count;
                }

                string[,] output = new string[rowsCount, arraySize];

                int itemCount = 0;
                for (int arraySizeC = 0; arraySizeC < arraySize; arraySizeC = arraySizeC + 4)
                {
                    for (int rowCount = 0; rowCount < rowsCount; rowCount++)
                    {
                        if (items.Count > itemCount)
                        {
                            output[rowCount, arraySizeC] = items[itemCount];
                            // The kind list must be at least as long as the item list, because
                            // quantQuals is indexed by the item position.
                            output[rowCount, arraySizeC + 1] = quantQuals[itemCount] == "quant" ? positive : negative;
                            output[rowCount, arraySizeC + 2] = quantQuals[itemCount] == "qual" ? positive : negative;
                            output[rowCount, arraySizeC + 3] = quantQuals[itemCount] == "reflex" ? positive : negative;
                            itemCount++;
                        }
                    }
                }

                for (int rowCount = 0; rowCount < rowsCount; rowCount++)
                {
                    for (int arraySizeC = 0; arraySizeC < arraySize; arraySizeC++)
                    {
                        // Each row's eight cells are joined by & and closed with \\ and \hline.
                        // Unfilled array slots concatenate as empty cells.
                        resul = resul + output[rowCount, arraySizeC] + (arraySizeC != arraySize - 1 ? " & " : " \\\\ ");
                    }
                    resul += @"\hline ";
                }
            }

            return resul;
        }

        /// <summary>
        /// Uses the same layout as DoTestList with three cells per item: the name, then Positive in
        /// the second cell when its flag value is "true" or in the third when it is "false", and
        /// Negative otherwise. Flag values come from keys starting with the second field and are
        /// matched to items by position.
        /// </summary>
        private string? DoAnalytesList(string? line, Dictionary<string, string> data)
        {
            if (!line.Contains("<analytesList>"))
            {
                return line;
            }
            var lineRep = line.Replace("<analytesList>", "", StringComparison.InvariantCultureIgnoreCase);
            var parts = lineRep.Split(';');
            var name = parts[0];
            var breaked = parts[1];
            var negative = parts[2];
            var positive = parts[3];
            if (name.StartsWith("DataObject."))
            {
                name = name.Replace("DataObject.", "");
            }

            List<string> items = new List<string>();

            foreach (var item in data.Keys)
            {
                if (item.StartsWith(name) && data[item] != "[]")
                {
                    items.Add(NormilizeTexString(data[item])??"");
                }
            }

            List<string> quantQuals = new List<string>();
            foreach (var item in data.Keys)
            {
                if (item.StartsWith(breaked))
                {
                    quantQuals.Add(NormilizeTexString(data[item])??"");
                }
            }

            var resul = "";
            if (items.Any())
            {
                int elementsInRow = 2;
                int rowsCount = 0;
                int arraySize = elementsInRow * 3;
                // The row rules match DoTestList: 11 items give 6 rows, 8 items give 5 rows, and 3
                // items give 3 rows with everything on the left.
                if (items.Count > 10)
                {
                    rowsCount = items.Count % 2 > 0 ? items.Count / 2 + 1 : items.Count / 2;
                }

                if (items.Count <= 10)
                {
                    rowsCount = 5;
                }

                if (items.Count <= 5)
                {
                    rowsCount = items.Count;
                }

                string[,] output = new string[rowsCount, arraySize];

                int itemCount = 0;
                for (int arraySizeC = 0; arraySizeC < arraySize; arraySizeC = arraySizeC + 3)
                {
                    for (int rowCount = 0; rowCount < rowsCount; rowCount++)
                    {
                        if (items.Count > itemCount)
                        {
                            output[rowCount, arraySizeC] = items[itemCount];
                            output[rowCount, arraySizeC + 1] = quantQuals[itemCount] == "true" ? positive : negative;
                            output[rowCount, arraySizeC + 2] = quantQuals[itemCount] == "false" ? positive : negative;
                            itemCount++;
                        }
                    }
                }

                for (int rowCount = 0; rowCount < rowsCount; rowCount++)
                {
                    for (int arraySizeC = 0; arraySizeC < arraySize; arraySizeC++)
                    {
                        resul = resul + output[rowCount, arraySizeC] + (arraySizeC != arraySize - 1 ? " & " : " \\\\ ");
                    }
                    resul += @"\hline ";
                }
            }
            return resul;
        }

        /// <summary>
        /// Handles &lt;list&gt;Name and &lt;listBold&gt;Name lines. Every key starting with Name
        /// whose value is not "[]" becomes an escaped item, wrapped in \textbf for the bold form,
        /// and the items fill a two-column table body without \hline.
        /// </summary>
        private string? DoBolding(string? line, Dictionary<string, string> data)
        {
            if (!line.Contains("<list>") && !line.Contains("<listBold>"))
            {
                return line;
            }
            bool boldIsNeeded = line.Contains("<listBold>");
            var name = line.Replace("<list>", "", StringComparison.InvariantCultureIgnoreCase)
                           .Replace("<listBold>", "", StringComparison.InvariantCultureIgnoreCase);

            if (name.StartsWith("DataObject."))
            {
                name = name.Replace("DataObject.", "");
            }

            List<string> items = new List<string>();

            foreach (var item in data.Keys)
            {
                if (item.StartsWith(name) && data[item] != "[]")
                {
                    if (boldIsNeeded)
                    {
                        items.Add(@"\textbf{" + NormilizeTexString(data[item]) + "}");
                    }
                    else
                    {
                        items.Add(NormilizeTexString(data[item]));
                    }
                }
            }

            var resul = "";
            if (items.Any())
            {
                int elementsInRow = 2;
                int rowsCount = 0;
                // Up to 5 items get one row each, 6 to 12 get six rows, and more get ceil(n/2)
                // rows. For example, 8 items give 6 rows, with items 1 to 6 in the first column
                // and 7 and 8 in rows 1 and 2 of the second.
                if (items.Count > 12)
                {
                    rowsCount = items.Count % 2 > 0 ? (items.Count / 2) + 1 : items.Count / 2;
                }

                if (items.Count <= 12)
                {
                    rowsCount = 6;
                }

                if (items.Count <= 5)
                {
                    rowsCount = items.Count;
                }

                string[,] output = new string[rowsCount, elementsInRow];
                int itemCount = 0;
                for (int column = 0; column < elementsInRow; column++)
                {
                    for (int row = 0; row < rowsCount; row++)
                    {
                        if (items.Count > itemCount)
                        {
                            output[row, column] = items[itemCount++];
                        }
                    }
                }

                for (int row = 0; row < rowsCount; row++)
                {
                    for (int column = 0; column < elementsInRow; column++)
                    {
                        resul = resul + output[row, column] + (column != elementsInRow - 1 ? " & " : " \\\\ ");
                    }
                }
            }
            return resul;
        }

        /// <summary>
        /// Handles &lt;specialList&gt;Name as a four-column table body with \hline after each row,
        /// filling the columns top to bottom from keys starting with Name.
        /// </summary>
        private string? DoSpecialList(string? line, Dictionary<string, string> data)
        {
            if (!line.Contains("<specialList>"))
            {
                return line;
            }
            var name = line.Replace("<specialList>", "", StringComparison.InvariantCultureIgnoreCase);

            List<string> items = new List<string>();

            if (name.StartsWith("DataObject."))
            {
                name = name.Replace("DataObject.", "");
            }

            foreach (var item in data.Keys)
            {
                if (item.StartsWith(name) && data[item] != "[]")
                {
                    items.Add(NormilizeTexString(data[item]));
                }
            }

            var resul = "";
            if (items.Any())
            {
                int elementsInRow = 4;
                int rowsCount = 0;
                // Up to 5 items get one row each, 6 to 20 get five rows, and more get ceil(n/4)
                // rows. For example, 9 items give 5 rows, with items 1 to 5 in column one and 6 to
                // 9 in column two; 23 items give 6 rows.
                if (items.Count > 20)
                {
                    rowsCount = items.Count % 4 > 0 ? items.Count / 4 + 1 : items.Count / 4;
                }

                if (items.Count <= 20)
                {
                    rowsCount = 5;
                }

                if (items.Count <= 5)
                {
                    rowsCount = items.Count;
                }

                string[,] output = new string[rowsCount, elementsInRow];
                int itemCount = 0;
                for (int column = 0; column < elementsInRow; column++)
                {
                    for (int row = 0; row < rowsCount; row++)
                    {
                        if (items.Count > itemCount)
                        {
                            output[row, column] = items[itemCount++];
                        }
                    }
                }

                for (int row = 0; row < rowsCount; row++)
                {
                    for (int column = 0; column < elementsInRow; column++)
                    {
                        resul = resul + output[row, column] + (column != elementsInRow - 1 ? " & " : " \\\\ ");
                    }
                    resul += @"\hline ";
                }
            }

            return resul;
        }

        private string HideHiddenSections(string wholeTempateString, Dictionary<string, string> data)
        {
            var parse = string.Empty;
            using (StringReader reader = new StringReader(wholeTempateString))
            {
                string writeline = string.Empty;
                while ((writeline = reader.ReadLine()) != null)
                {
                    if (writeline.Contains("<hideSection>"))
                    {
                        var lineRep = writeline.Replace("<hideSection>", "", StringComparison.InvariantCultureIgnoreCase);
                        var parts = lineRep.Split(';');
                        if (parts.Count() == 1)
                        {
                            return writeline;
                        }

                        var currentLine = writeline;
                        var secName = parts[0];
                        var nameWord = parts[1];
                        var valueWord = parts[2];
                        //hideSection section Name; NameWord; ValueWord

                        if (data.ContainsKey(nameWord))
                        {
                            string vl = data[nameWord];
                            if (valueWord == vl || (IsNullOrEmpty(valueWord) && IsNullOrEmpty(vl)))
                            {
                                wholeTempateString = wholeTempateString.Replace(writeline, "", StringComparison.InvariantCultureIgnoreCase);
                                do
                                {
                                    writeline = reader.ReadLine();
                                } while (writeline != null && writeline != "<hideSection>" + secName);
                            }
                        }
                        wholeTempateString = wholeTempateString.Replace("<hideSection>" + secName, "", StringComparison.InvariantCultureIgnoreCase);
                    }
                    else
                    {
                        parse = parse + writeline + "\n";
                    }
                }
            }
            return parse;
        }

        /// <summary>
        /// Handles &lt;hideSection&gt;Name;Key;Value lines using the reader that GenerateReport is
        /// iterating. When Key exists and its value equals Value, or both are empty, it reads and
        /// discards lines through the closer &lt;hideSection&gt;Name. Otherwise only the opener is
        /// dropped. A closer reached normally has no ';' and also returns empty. An opener needs
        /// three fields or parts[2] throws.
        /// </summary>
        private string? DoHideSection(string? line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideSection>"))
            {
                return line;
            }

            var lineRep = line.Replace("<hideSection>", "", StringComparison.InvariantCultureIgnoreCase);
            var parts = lineRep.Split(';');
            if (parts.Count() == 1)
            {
                return "";
            }

            var secName = parts[0];
            var nameWord = parts[1];
            var valueWord = parts[2];
            //hideSection section Name; NameWord; ValueWord

            if (data.ContainsKey(nameWord))
            {
                string vl = data[nameWord];
                if (valueWord == vl || (IsNullOrEmpty(valueWord) && IsNullOrEmpty(vl)))
                {
                    // For example, opener Paid;Status;Closed with Status = Closed skips the body.
                    // With Status = Open, or with no Status key, the body lines stay.
                    do
                    {
                        line = reader.ReadLine();
                    } while (line != null && line != "<hideSection>" + secName);

                    return "";
                }
            }

            return "";
        }

        /// <summary>
        /// Works the opposite way to DoHideSection: the body is skipped when Key exists and its
        /// value differs from Value. A missing key or an equal value keeps the body, and every
        /// marker line still returns empty.
        /// </summary>
        private string? DoHideNotSection(string? line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideNotSection>"))
            {
                return line;
            }

            var lineRep = line.Replace("<hideNotSection>", "", StringComparison.InvariantCultureIgnoreCase);
            var parts = lineRep.Split(';');
            if (parts.Count() == 1)
            {
                return "";
            }

            var secName = parts[0];
            var nameWord = parts[1];
            var valueWord = parts[2];
            //hideSection section Name; NameWord; ValueWord

            if (data.ContainsKey(nameWord))
            {
                string vl = data[nameWord];
                if (valueWord != vl)
                {
                    do
                    {
                        line = reader.ReadLine();
                    } while (line != null && line != "<hideNotSection>" + secName);

                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Traced through the condition, the body stays only when Key is missing or when the
        /// marker's Value and the data value are both empty strings. Every other pairing hides it;
        /// for example, Value "" with data "X" skips the body, and so does Value "X" with data "X".
        /// </summary>
        private string? DoHideNotEmptySection(string? line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideNotEmptySection>"))
            {
                return line;
            }

            var lineRep = line.Replace("<hideNotEmptySection>", "", StringComparison.InvariantCultureIgnoreCase);
            var parts = lineRep.Split(';');
            if (parts.Count() == 1)
            {
                return "";
            }

            var secName = parts[0];
            var nameWord = parts[1];
            var valueWord = parts[2];

            if (data.ContainsKey(nameWord))
            {
                string vl = data[nameWord];
                if (valueWord != vl || (!IsNullOrEmpty(valueWord) && !IsNullOrEmpty(vl)))
                {
                    do
                    {
                        line = reader.ReadLine();
                    } while (line != null && line != "<hideNotEmptySection>" + secName);

                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Replaces &lt;\#DataObject.Key&gt; placeholders in the whole text with escaped values,
        /// walking the data in the order the dictionary yields it. A key ending in [0] starts a
        /// list, and following keys ending in ] append to it. The list goes into
        /// &lt;\#DataObject.Name&gt;, wrapped in \bgroup\obeylines and \egroup, when the next [0]
        /// key or plain key arrives, or after the loop. For example, Tags[0] = A and Tags[1] = B
        /// give A, \newline B inside that group.
        /// </summary>
        private string FillVariables(string wholeTemplate, Dictionary<string, string> data)
        {

            var temlplateFilled = false;
            var templateTopElemetCurrent = String.Empty;        //phipsicians[0]
            var templateTopElementValue = String.Empty;
            foreach (var singleParameter in data)
            {
                // Values are escaped before insertion so characters such as % or _ print
                // literally.
                var value = NormilizeTexString(singleParameter.Value);

                var variableName = "DataObject." + singleParameter.Key;

                //new element section
                if (variableName.EndsWith("[0]"))
                {
                    // A second list that starts right after the first flushes the previous list
                    // here. The new key's own [0] placeholder is replaced only on this path.
                    if (temlplateFilled)   //this element is new => if section was in use, it should be processed in tex.
                    {
                        temlplateFilled = false;

                        wholeTemplate = wholeTemplate.Replace(@"<\#" + templateTopElemetCurrent + ">",
                           "\\bgroup\\obeylines " + templateTopElementValue + "\\egroup ",
                            StringComparison.InvariantCultureIgnoreCase);
                        wholeTemplate = wholeTemplate.Replace(@"<\#" + variableName + ">",
                          value,
                          StringComparison.InvariantCultureIgnoreCase);
                    }

                    temlplateFilled = true;
                    templateTopElemetCurrent = variableName.Replace("[0]", "", StringComparison.InvariantCultureIgnoreCase);
                    templateTopElementValue = value;
                    continue;
                }

                // Only keys whose last character is ] count as list entries. A nested key such as
                // Items[0].Name ends in a letter and is filled as a plain variable.
                if (variableName.EndsWith("]"))
                {
                    templateTopElementValue = templateTopElementValue + ", \\newline " + value;
                    continue;
                }

                // For a plain key, each line that carries both <hideNullOrEmpty> and this key's
                // placeholder loses the marker. When the value is empty, that line's text is
                // removed wherever it occurs. Markers tied to other keys stay until GenerateReport
                // strips the leftovers.
                using (StringReader reader = new StringReader(wholeTemplate))
                {
                    string? writeline = String.Empty;
                    while ((writeline = reader.ReadLine()) != null)
                    {
                        if (writeline.Contains("<hideNullOrEmpty>") && writeline.Contains(@"<\#" + variableName + ">"))
                        {
                            var lineRep = writeline.Replace("<hideNullOrEmpty>", "");
                            wholeTemplate = wholeTemplate.Replace(writeline, lineRep);
                            if (String.IsNullOrEmpty(value))
                            {
                                wholeTemplate = wholeTemplate.Replace(lineRep, "", StringComparison.InvariantCultureIgnoreCase);
                            }
                        }
                    }
                }



                //Previous section processing
                if (temlplateFilled)
                {
                    // A pending list is written out as soon as a plain key follows it, before that
                    // key's own placeholder is filled.
                    temlplateFilled = false;

                    wholeTemplate = wholeTemplate.Replace(@"<\#" + templateTopElemetCurrent + ">",
                       "\\bgroup\\obeylines " + templateTopElementValue + "\\egroup ",
                       StringComparison.InvariantCultureIgnoreCase);
                }



                //Regular Element processing
                wholeTemplate = wholeTemplate.Replace(@"<\#" + variableName + ">",
                   value,
                   StringComparison.InvariantCultureIgnoreCase);
            }

            //Last section processing
            if (temlplateFilled)
            {
                // A list that ends the data is written out here.
                wholeTemplate = wholeTemplate.Replace(@"<\#" + templateTopElemetCurrent + ">",
                   "\\bgroup\\obeylines " + templateTopElementValue + "\\egroup ",
                   StringComparison.InvariantCultureIgnoreCase);
            }

            return wholeTemplate;
        }

        /// <summary>
        /// The line-level counterpart of FillVariables for manifest sub-templates, using the same
        /// list grouping. Here &lt;hideNullOrEmpty&gt; empties this whole line when the referenced
        /// value, or the accumulated list, is empty. An empty line returns empty, and a line
        /// without &lt;\# comes back unchanged, including any marker it carries.
        /// </summary>
        private string FillManifestVariables(string? templateLine, Dictionary<string, string> data)
        {
            if (String.IsNullOrEmpty(templateLine))
            {
                return Empty;
            }

            if (!templateLine.Contains(@"<\#"))
            {
                return templateLine;
            }

            bool temlplateFilled = false;
            string templateTopElemetCurrent = String.Empty;
            string templateTopElementValue = String.Empty;
            foreach (var singleParameter in data)
            {
                string value = NormilizeTexString(singleParameter.Value);

                string variableName = "DataObject." + singleParameter.Key;

                //new element section
                if (variableName.EndsWith("[0]"))
                {
                    if (temlplateFilled)   //this element is new => if section was in use, it should be processed in tex.
                    {
                        temlplateFilled = false;

                        templateLine = templateLine.Replace(@"<\#" + templateTopElemetCurrent + ">",
                           "\\bgroup\\obeylines " + templateTopElementValue + "\\egroup ",
                            StringComparison.InvariantCultureIgnoreCase);
                        templateLine = templateLine.Replace(@"<\#" + variableName + ">",
                          value,
                          StringComparison.InvariantCultureIgnoreCase);
                    }

                    temlplateFilled = true;
                    templateTopElemetCurrent = variableName.Replace("[0]", "", StringComparison.InvariantCultureIgnoreCase);
                    templateTopElementValue = value;
                    continue;
                }

                if (variableName.EndsWith("]"))
                {
                    templateTopElementValue = templateTopElementValue + ", \\newline " + value;
                    continue;
                }

                // For example, "<hideNullOrEmpty>Fax: <\#DataObject.Fax>" with an empty Fax
                // returns an empty line, and with Fax = 555 it returns "Fax: 555".
                if (templateLine.Contains("<hideNullOrEmpty>") && templateLine.Contains(@"<\#" + variableName + ">"))
                {
                    templateLine = templateLine.Replace("<hideNullOrEmpty>", "");
                    if (String.IsNullOrEmpty(value))
                    {
                        templateLine = "";
                    }
                }

                //Previous section processing
                if (temlplateFilled)
                {
                    temlplateFilled = false;

                    if (templateLine.Contains("<hideNullOrEmpty>") && templateLine.Contains(@"<\#" + templateTopElemetCurrent + ">"))
                    {
                        templateLine = templateLine.Replace("<hideNullOrEmpty>", "");
                        if (String.IsNullOrEmpty(templateTopElementValue))
                        {
                            templateLine = "";
                        }
                    }

                    templateLine = templateLine.Replace(@"<\#" + templateTopElemetCurrent + ">",
                       "\\bgroup\\obeylines " + templateTopElementValue + "\\egroup ",
                       StringComparison.InvariantCultureIgnoreCase);
                }

                //Regular Element processing
                templateLine = templateLine.Replace(@"<\#" + variableName + ">",
                   value,
                   StringComparison.InvariantCultureIgnoreCase);
            }

            //Last section processing
            if (temlplateFilled)
            {
                templateLine = templateLine.Replace(@"<\#" + templateTopElemetCurrent + ">",
                   "\\bgroup\\obeylines " + templateTopElementValue + "\\egroup ",
                   StringComparison.InvariantCultureIgnoreCase);
            }

            return templateLine;
        }

        /// <summary>
        /// Renders one flattened record. It reads the template or builds the default one, streams
        /// it line by line through the hide handlers and then the list expanders, fills all
        /// placeholders on the assembled text, writes &lt;base&gt;.tex and compiles it. It returns
        /// the PDF path, returns empty on cancellation, or lets ReportCreationException from the
        /// compile step through.
        /// </summary>
        private async Task<string> GenerateReport(Dictionary<string, string> results, string templateFileName, string destinationFileName, CancellationToken cancellationToken)
        {
            StringBuilder final = new StringBuilder();

            // A destination of _G!K-T.pdf gives base _G!K-T, so the .tex, .log and .pdf share it
            // and CleanupDataFolder finds them all by the _G prefix.
            var baseFileName = Path.GetFileNameWithoutExtension(destinationFileName);

            string? wholeTemplate = await GetTemplateString(templateFileName, cancellationToken);

            //if needed template file is not found => we create default message tempate
            if (String.IsNullOrEmpty(wholeTemplate))
            {
                wholeTemplate = CreateItemTemplate(results);
            }

            //find hideSection and hideNotSection(results)
            using (StringReader reader = new StringReader(wholeTemplate))
            {
                string writeline = String.Empty;
                while ((writeline = reader.ReadLine()) != null)
                {
                    //ban manual cancellation
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation in the middle of the template returns empty before any file
                        // is written.
                        return String.Empty;
                    }
                    var rerecord = writeline;

                    // The hide handlers share the reader, so a hidden section's body is consumed
                    // there and never reaches this loop. Any empty result ends processing of the
                    // line, which also drops blank template lines and all marker lines.
                    rerecord = DoHideSection(rerecord, results, reader);
                    if (!IsNullOrEmpty(rerecord))
                    {
                        rerecord = DoHideNotSection(rerecord, results, reader);
                        if (!IsNullOrEmpty(rerecord))
                        {
                            rerecord = DoHideNotEmptySection(rerecord, results, reader);
                            if (!IsNullOrEmpty(rerecord))
                            {
                                //find and replase variables
                                rerecord = DoQuestions(rerecord, results);
                                // Each expander passes a line without its own marker through
                                // unchanged, so a line is normally rewritten by at most one of
                                // them.
                                rerecord = DoInlineList(rerecord, results);
                                rerecord = DoTestList(rerecord, results);
                                rerecord = DoAnalytesList(rerecord, results);
                                rerecord = DoBolding(rerecord, results);
                                rerecord = DoSpecialList(rerecord, results);

                                final.AppendLine(rerecord);
                            }
                        }
                    }
                }
            }


            //fill variables into tex
            string modifiedTemplate = FillVariables(final.ToString(), results);
            // Placeholders are filled once on the whole text after the line pass. Leftover
            // <hideNullOrEmpty> markers for keys the data lacks are then stripped so they do not
            // reach LaTeX.
            modifiedTemplate = modifiedTemplate.Replace("<hideNullOrEmpty>", "", StringComparison.InvariantCultureIgnoreCase);

            //save tex to temp file
            var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, baseFileName);
            // The .tex sits next to the templates because the compiler runs with that folder as
            // its working directory and receives only the bare file name.
            await File.WriteAllTextAsync(filePath + ".tex", modifiedTemplate, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return string.Empty;
            }

            var destinationFile = await ProcessTex2PdfV2(baseFileName, cancellationToken);

            return destinationFile;
        }

        /// <summary>
        /// Renders many records into one document. The lines between &lt;SubTemplateStart&gt; and
        /// &lt;SubTemplateEnd&gt; are repeated once per record with that record's placeholders
        /// filled, in list order. All other lines are copied unchanged, with no hide markers or
        /// list expansion, and the two marker lines are not written. Unlike the single-record
        /// overload, a missing template gets no default.
        /// </summary>
        private async Task<string> GenerateReport(List<Dictionary<string, string>> results, string templateFileName, string destinationFileName, CancellationToken cancellationToken)
        {
            StringBuilder final = new StringBuilder();

            var baseFileName = Path.GetFileNameWithoutExtension(destinationFileName);

            string? wholeTemplate = await GetTemplateString(templateFileName, cancellationToken);

            //find hideSection and hideNotSection(results)
            using (StringReader reader = new StringReader(wholeTemplate))
            {
                string writeline = String.Empty;
                while ((writeline = reader.ReadLine()) != null)
                {
                    //ban manual cancellation
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return String.Empty;
                    }

                    var rerecord = writeline;

                    if (writeline.Contains("<SubTemplateStart>"))
                    {
                        List<string> subTemplateForRecord = new List<string>();
                        while ((writeline = reader.ReadLine()) != null && writeline != "<SubTemplateEnd>")
                        {
                            subTemplateForRecord.Add(writeline);
                        }

                        foreach (var record in results)
                        {
                            foreach (var lineFromSubTemplate in subTemplateForRecord)
                            {
                                //fill variables into tex
                                writeline = FillVariables(lineFromSubTemplate, record);
                                final.AppendLine(writeline);
                            }
                        }
                    }
                    else
                    {
                        final.AppendLine(rerecord);
                    }
                }
            }


            //save tex to temp file
            var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, baseFileName);
            await File.WriteAllTextAsync(filePath + ".tex", final.ToString(), cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return string.Empty;
            }

            var destinationFile = await ProcessTex2PdfV2(baseFileName, cancellationToken);

            return destinationFile;
        }

        /// <summary>
        /// Writes the already assembled manifest text to &lt;base&gt;.tex and compiles it with the
        /// engine the template named.
        /// </summary>
        private async Task<string> GenerateManifestReport(string tex, string destinationFileName, CancellationToken cancellationToken, string engine)
        {
            var baseFileName = Path.GetFileNameWithoutExtension(destinationFileName);

            var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, baseFileName);
            await File.WriteAllTextAsync(filePath + ".tex", tex, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return string.Empty;
            }

            var destinationFile = await ProcessTex2PdfV2(baseFileName, cancellationToken, engine);

            return destinationFile;
        }

        /// <summary>
        /// Runs the LaTeX compiler on &lt;base&gt;.tex inside the template folder on a thread-pool
        /// task. Success is judged only by whether &lt;base&gt;.pdf exists afterwards, not by the
        /// exit code. A run longer than ReportCreationTimeout is killed, and cancellation kills it
        /// through the token registration. On failure, it throws ReportCreationException carrying
        /// the last 50 lines of &lt;base&gt;.log.
        /// </summary>
        private async Task<string> ProcessTex2PdfV2(string baseFileName, CancellationToken cancellationToken, string engine = "pdflatex.exe")
        {
            // LaTeX names its PDF after the .tex file in the working directory, so this is the
            // path to check.
            var filePath = Path.Combine(FileSettingsFull.TemplateFolder, baseFileName + ".pdf");

            bool pdfCreated = await Task.Run(() =>
            {
                using (var process = new Process())
                {
                    // Disposing the registration when the using scope ends stops a later
                    // cancellation from killing a process that has already finished.
                    using var registration = cancellationToken.Register(() => { process.Kill(); process!.Dispose(); });

                    process.EnableRaisingEvents = false;
                    process.StartInfo.FileName = PdfSetting.LatexCommand;
                    if (!String.IsNullOrEmpty(engine))
                    {
                        // A non-empty engine replaces LatexCommand's file name and keeps only its
                        // directory. The configured command itself therefore runs only when engine
                        // is empty, which happens for manifest templates without an <Engine> line.
                        // For example, LatexCommand tex/bin/xelatex.exe with the default engine
                        // runs tex/bin/pdflatex.exe.
                        process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(PdfSetting.LatexCommand), engine);
                    }
                    process.StartInfo.WorkingDirectory = FileSettingsFull.TemplateFolder;
                    process.StartInfo.ArgumentList.Add(baseFileName + ".tex");
                    // nonstopmode keeps the compiler from stopping to ask for input on errors, so
                    // a broken document ends the process instead of waiting out the timeout.
                    process.StartInfo.ArgumentList.Add("-interaction=nonstopmode");
                    process.StartInfo.ArgumentList.Add("-quiet");
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    // Both streams are redirected and drained asynchronously to the console, which
                    // keeps a full pipe buffer from stalling the compiler.
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.OutputDataReceived += (sender, data) => { Console.WriteLine(data.Data); };
                    process.ErrorDataReceived += (sender, data) => { Console.WriteLine(data.Data); };
                    Console.WriteLine($"starting");

                    process.Start();
                    // Priority is set after Start because it can only be applied to a running
                    // process.
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // WaitForExit returns false when the limit passes, and the process is then
                    // killed. The PDF check below still decides the outcome either way.
                    var exited = process.WaitForExit(ReportCreationTimeout);
                    if (!exited)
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

            // Cancellation returns empty instead of throwing, and the callers treat that as no
            // report.
            if (cancellationToken.IsCancellationRequested)
            {
                return string.Empty;
            }

            if (pdfCreated)
            {
                return filePath;
            }

            var message = new List<string>();
            message.Add("ERROR with PDF report Creation!");
            message.Add(await ReadLogFile(baseFileName));

            throw new ReportCreationException(Join("\n", message.ToArray()));
        }

        /// <summary>
        /// Merges PDFs by compiling a document built from merge.tex in the template folder, whose
        /// #files marker is replaced by one \includepdf[pages=-]{file} per entry, so every page of
        /// every file is included in list order. For example, a.pdf and b.pdf give
        /// \includepdf[pages=-]{a.pdf} \includepdf[pages=-]{b.pdf}. The result is
        /// &lt;fileNameBase&gt;.pdf.
        /// </summary>
        private async Task<string?> CombineFiles(string fileNameBase, List<string> files, CancellationToken cancellationToken)
        {
            var templateFile = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, "merge.tex");
            var texTemplate = _emptyTexDocument;
            if (File.Exists(templateFile))
            {
                texTemplate = await File.ReadAllTextAsync(templateFile, cancellationToken);
            }

            var templateEngry = Join(" ", files.Select(f => @"\includepdf[pages=-]{" + f + "}"));

            texTemplate = texTemplate.Replace(@"#files", templateEngry);

            var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, fileNameBase ?? string.Empty);
            // This write does not take the token, so cancellation is only noticed by the compile
            // step that follows.
            await File.WriteAllTextAsync(filePath + ".tex", texTemplate);

            var destinationFile = await ProcessTex2PdfV2(fileNameBase, cancellationToken);

            return destinationFile;

        }

        /// <summary>
        /// Deletes a request's files in the background: first &lt;base&gt;.tex and
        /// &lt;base&gt;.pdf, then every file in the template folder whose name starts with the
        /// base. That covers the compiler log and suffixed names such as _G.0.pdf or _G!K-T.tex.
        /// Each delete failure is ignored, and File.Delete does not throw for a missing file.
        /// </summary>
        private Task CleanupDataFolder(string fileNameBase)
        {
            return Task.Run(() =>
            {
                // A GUID base has no dot, so _G stays _G here, while _G.pdf would become _G.
                fileNameBase = Path.GetFileNameWithoutExtension(fileNameBase);

                string fileName = Path.Combine(FileSettingsFull.TemplateFolder ?? string.Empty, fileNameBase ?? string.Empty);
                try
                {
                    //cleanup main resulting files
                    File.Delete(fileName + ".tex");
                    File.Delete(fileName + ".pdf");
                }
                catch { }
                //cleanup secondary files, also those named with a suffix after the base
                var folder = new
                DirectoryInfo(FileSettingsFull.TemplateFolder);
                foreach (var file in folder.EnumerateFiles(fileNameBase + "*"))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Deletes each listed file relative to the template folder in the background and ignores
        /// failures. Full rooted paths, as the template branch collects, are used as they are
        /// because Path.Combine returns a rooted second argument unchanged.
        /// </summary>
        private Task DeleteFiles(List<string> files)
        {
            return Task.Run(() =>
            {
                foreach (var file in files)
                {
                    try
                    {
                        var templateFile = Path.Combine(FileSettingsFull.TemplateFolder, file ?? string.Empty);
                        File.Delete(templateFile);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Reads &lt;base&gt;.log, which the compiler writes in its working directory, and frames
        /// its last 50 lines for the error message; with no log the result is empty.
        /// </summary>
        private async Task<string> ReadLogFile(string baseFileName)
        {
            var message = new List<string>();

            var checkFile = Path.Combine(FileSettingsFull.TemplateFolder, baseFileName + ".log");
            if (File.Exists(checkFile))
            {
                var items = await File.ReadAllLinesAsync(checkFile);
                message.Add("---------------------------------------------------------");
                message.Add("LOG (last 50 lines) For Report Creation:");
                message.Add("---------------------------------------------------------");
                for (int i = Math.Max(0, items.Count() - 50); i < items.Count(); i++)
                {
                    message.Add(items[i]);
                }
                message.Add("=========================================================");
            }

            return Join("\n", message.ToArray());
        }
    }
}
