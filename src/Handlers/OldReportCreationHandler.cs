/*
 * Turns JSON data into PDF reports. It expands a LaTeX template line by line, compiles it with an
 * external LaTeX command and can append further PDFs. Both MediatR handlers flatten incoming data
 * into a string dictionary whose keys look like "DataObject.Name" or "Coll[0].Field".
 * GenerateReport then reads the template, runs every line through the section-hiding and list
 * directive processors in a fixed order, fills "<\#key>" placeholders with FillVariables, writes a
 * .tex file into TemplateFolder and compiles it there. The batch handler renders or decodes
 * several PDFs and joins them through a merge .tex document. Temporary files are named by fresh
 * GUIDs inside TemplateFolder, and errors are posted through Log and returned to the caller as
 * null.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;
using ExtensionsCore.Request;
using ExtensionsCore.Settings;
using ALDANIX.Business.Exceptions;
using MediatR;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using File = System.IO.File;
using Font = System.Drawing.Font;

namespace ExtensionsCore.Handlers
{
    /// <summary>
    /// Serves two request types, each answered with PDF bytes or null. The download handler catches
    /// every exception. The single-report handler lets exceptions other than cancellation,
    /// AggregateException and ReportCreationException reach the caller.
    /// </summary>
    public class OldReportCreationHandler : IRequestHandler<OldDownloadReportsRequest, byte[]>, IRequestHandler<OldReportCreationRequest, byte[]>
    {
        #region Properties

        /// <summary>
        /// Minimal LaTeX document. CreateItemTemplate swaps its "&lt;\#DATA&gt;" marker for one
        /// line per data key, and CombineFiles uses it when merge.tex is absent.
        /// </summary>
        private const string _emptyTexDocument = @"\documentclass[12pt]{article}\begin{document}<\#DATA>\end{document}";

        public FileSettings FileSettingsFull { get; }

        private PdfSettings PdfSetting { get; }

        #endregion

        private SlackService Log { get; }
        /// <summary>
        /// Milliseconds that the LaTeX process may run before it is killed; the constructor always
        /// overwrites this initial 120000.
        /// </summary>
        private int ReportCreationTimeout = 60 * 2 * 1000;

        public OldReportCreationHandler(IOptions<PdfSettings> settings, IOptions<FileSettings> fileSettings, SlackService slack)
        {
            PdfSetting = settings.Value;
            FileSettingsFull = fileSettings.Value;
            Log = slack;

            // Default is 120 seconds. A setting of "30" gives 30000 ms. A non-numeric setting
            // makes Convert.ToInt32 throw, so the handler cannot be constructed.
            var timeout = 120;
            if (!string.IsNullOrEmpty(PdfSetting.ReportCreationTimeoutSeconds))
                timeout = Convert.ToInt32(PdfSetting.ReportCreationTimeoutSeconds);
            ReportCreationTimeout = timeout*1000;
        }

        /// <summary>
        /// Builds one combined PDF from several data objects and returns its bytes. Each part is
        /// produced as its own PDF in TemplateFolder, and CombineFiles then compiles a merge
        /// document that includes every part in list order.
        /// </summary>
        public async Task<byte[]> Handle(OldDownloadReportsRequest request, CancellationToken cancellationToken)
        {
            var files = new List<string>();
            // GUID base name for the combined .tex/.pdf; it also appears as LogName in the error
            // report so the failing run can be matched.
            var fileNameBase = Guid.NewGuid().ToString();
            var templateName = request.Template;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With a template name, every data object is flattened and rendered. Without one,
                // each object's string form is taken as a base64-encoded PDF that is written
                // as-is.
                if (!string.IsNullOrEmpty(templateName))
                {
                    foreach (var obj in request.DataObjects)
                    {
                        var item = Utilities.FlattenJson(obj);
                        var file = await GenerateReport(item, templateName, cancellationToken);

                        // GenerateReport returns null or empty when cancellation is seen mid-run;
                        // such parts are left out of the merge instead of failing the batch.
                        if (!string.IsNullOrEmpty(file))
                            files.Add(file);
                    }
                }
                else
                {
                    foreach (var o in request.DataObjects)
                    {
                        //каждый файл отдельным пдф
                        var baseName = Guid.NewGuid().ToString();
                        var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? "",
                            baseName + ".pdf");
                        // Input that is not valid base64 makes Convert.FromBase64String throw a
                        // FormatException, which the general catch below logs before returning
                        // null.
                        await File.WriteAllBytesAsync(filePath, Convert.FromBase64String(o.ToString()));

                        // Only the bare name is kept, because the merge document is compiled with
                        // TemplateFolder as working directory and the cleanup helpers prefix
                        // TemplateFolder themselves.
                        files.Add(baseName + ".pdf");
                    }
                }

                //для Report-ов - объединяем в один файл
                var combinedFile = await CombineFiles(fileNameBase, files, cancellationToken);
                // An empty path means compilation of the merge document was cancelled, so no bytes
                // are read.
                if (string.IsNullOrEmpty(combinedFile))
                    return null;
                return await File.ReadAllBytesAsync(combinedFile, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the request quietly with null and posts nothing.
                return null;
            }
            catch (AggregateException)
            {
                return null;
            }
            catch (ReportCreationException e)
            {
                // The exception message carries the tail of the LaTeX log (see ReadLogFile), so
                // the posted text shows why compilation produced no PDF.
                var message = new List<string>();
                message.Add("Error: pdf file creating error!");
                message.Add("Template: " + templateName);
                message.Add("LogName: " + fileNameBase);
                message.Add("Log:");
                message.Add(e.Message);
                Log.PostMessage(string.Join("\n", message.ToArray()));
                return null;
            }
            catch (Exception e)
            {
                // Every other failure is posted with the full exception text, including its stack
                // trace, and the caller still gets null.
                Log.PostMessage("Error:  Unexpected error in Extensions Core - " + e.ToString());
                return null;
            }
            finally
            {
                // Removes the combined run's files, then each part file, then every file sharing
                // each part's name stem, such as .tex, .log and .aux leftovers.
                CleanupDataFolder(fileNameBase);
                DeleteFiles(files);
                files.ForEach(f => CleanupDataFolder(f));
                GC.Collect();
            }
        }


        /// <summary>
        /// Renders a single data object through one template and returns the PDF bytes, or null
        /// when no file was produced or a handled error occurred.
        /// </summary>
        public async Task<byte[]> Handle(OldReportCreationRequest request, CancellationToken cancellationToken)
        {
            var file = string.Empty;
            var templateName = request.Template;
            try
            {
                Dictionary<string, string> obj = Utilities.FlattenJson(request.DataObject);

                // Without an explicit template the name comes from the flattened data. When both
                // "Template" and "template" keys exist, the lowercase one wins because it is
                // checked second.
                if (string.IsNullOrEmpty(templateName))
                {
                    if (obj.ContainsKey("Template")) templateName = obj["Template"];
                    if (obj.ContainsKey("template")) templateName = obj["template"];
                }

                // templateName may still be null here. GetTemplateString then looks for ".tex",
                // skips the substring search and falls back to the generic key/value listing.
                file = await GenerateReport(obj, templateName, cancellationToken);

                if (string.IsNullOrEmpty(file))
                    return null;

                return await File.ReadAllBytesAsync(file, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (AggregateException)
            {
                return null;
            }
            catch (ReportCreationException e)
            {
                var message = new List<string>();
                message.Add("Error: pdf file did NOT get created!");
                message.Add("Template: " + templateName);
                // If GenerateReport threw, the assignment above never ran, so file is still empty
                // and LogName shows nothing.
                message.Add("LogName: " + file);
                message.Add("Log:");
                message.Add(e.Message);
                Log.PostMessage(string.Join("\n", message.ToArray()));
                return null;
            }
            finally
            {
                // CleanupDataFolder strips the directory and extension from the PDF path and
                // deletes every file sharing that GUID stem; an empty name returns early.
                CleanupDataFolder(file);
                GC.Collect();
            }
        }



        #region Private

        /// <summary>
        /// Finds the template text in two steps. It first tries "&lt;name&gt;.tex" resolved inside
        /// TemplateFolder. Otherwise it takes the first entry whose full enumerated path contains
        /// the name case-insensitively, so "invoice" could pick "/tpl/MyInvoice_v2.tex".
        /// Enumeration order comes from the file system. An empty result tells GenerateReport to
        /// build a generic template.
        /// </summary>
        private Task<string> GetTemplateString(string templateName, CancellationToken cancellationToken = default)
        {
            var path = ResolveInTemplateFolder(templateName + ".tex");
            var hasTemplate = true;

            if (path == null || !File.Exists(path))
            {
                var templateFiles = Directory.EnumerateFiles(FileSettingsFull.TemplateFolder);
                var subStringTemplateName = string.IsNullOrEmpty(templateName) ? null : templateFiles.FirstOrDefault(f =>
                    f.ToUpper().Contains(templateName.ToUpper()));

                if (subStringTemplateName != null)
                {
                    path = subStringTemplateName;
                }
                else
                {
                    // Posts an alert with "@here" as second argument and reports no template; the
                    // empty string returned below selects CreateItemTemplate in GenerateReport.
                    Log.PostMessage("Cound NOT find an alternative to \"" + templateName + ".tex\" !", "@here");
                    hasTemplate = false;
                }
            }

            if (hasTemplate)
                return File.ReadAllTextAsync(path, cancellationToken);

            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Resolves fileName against TemplateFolder, or the current directory when unset, and
        /// returns the full path only if it stays under that folder. With folder "/data/tpl",
        /// "a.tex" gives "/data/tpl/a.tex", while "../x.tex" gives "/data/x.tex", fails the prefix
        /// test and yields null. The ordinal comparison is case-sensitive.
        /// </summary>
        private string ResolveInTemplateFolder(string fileName)
        {
            var folder = FileSettingsFull.TemplateFolder;
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var full = Path.GetFullPath(Path.Combine(baseFull, fileName ?? ""));
            // Appending the separator keeps a sibling such as "/data/tpl2/a.tex" from passing the
            // prefix test for base "/data/tpl".
            var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Builds a fallback template that lists every data key with its placeholder. For
        /// {"DataObject.Name": "Ann"} it emits "DataObject.Name : &lt;\#DataObject.Name&gt;"
        /// followed by a blank line. FillVariables later puts the value in place of the
        /// placeholder.
        /// </summary>
        private string CreateItemTemplate(Dictionary<string, string> item)
        {
            var rtn = _emptyTexDocument;

            var result = string.Empty;
            foreach (var (key, value) in item)
            {
                result += $@"{NormilizeTexString(key)} : <\#{key}>{Environment.NewLine}{Environment.NewLine}";
            }

            return rtn.Replace(@"<\#DATA>", result, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Escapes characters that LaTeX treats specially, so data text prints literally; for
        /// example "50% &amp; up" becomes "50\% \&amp; up". The order of replacements matters. The
        /// backslash goes first so the backslashes added later are not escaped again. "$", "{", "}"
        /// and "^" are escaped before the symbol replacements that introduce math spans and braces,
        /// so those spans reach LaTeX intact.
        /// </summary>
        private string NormilizeTexString(string tex)
        {
            // A null value passes through as null instead of throwing.
            if (tex == null)
            {
                return null;
            }

            //https://texfaq.org/FAQ-dolcmd
            //https://www.overleaf.com/learn/latex/Code_listing_2-Special_characters

            //в Latex - Знак «\» используются для написания математических символов и символов форматирования, 
            //поэтому вам, возможно, потребуется добавить знак «\» перед любыми специальными символами

            tex = tex.Replace("\\", "\\textbackslash ")
                .Replace("#", "\\#")
                .Replace("$", "\\$")
                .Replace("%", "\\%")
                .Replace("&", "\\&")
                .Replace("^", "\\textasciicircum ")
                .Replace("_", "\\_")
                .Replace("{", "\\{")
                .Replace("}", "\\}")
                .Replace("№", "\\textnumero ")
                .Replace("|", "\\textbar ")
                .Replace("<", "\\textless ")
                .Replace(">", "\\textgreater ")
                .Replace("≥", "$ \\geq $")
                .Replace("≤", "$ \\leq $")
                .Replace("°", "$^{\\circ}$")
                .Replace("º", "$^{\\circ}$")
                .Replace("/", "\\slash ")
                .Replace("~", "\\textasciitilde{}")
                .Replace("®", "\\textregistered ")
                .Replace("\"", "''")
                .Replace("\n\n", "\n")
                .Replace(Environment.NewLine, " ")
                .Replace("’", "\\textquotesingle ")
                ;

            // Double line feeds are first collapsed, then each Environment.NewLine sequence
            // becomes a space, so a value cannot break the template's line structure. A double
            // quote becomes two apostrophes.
            return tex;
        }

        /// <summary>
        /// Expands "&lt;questions&gt;coll;question;answer;list;delimiter;template" into one filled
        /// template per collection element. Each element contributes the value of the key ending in
        /// the question field, the key ending in the answer field, and every value whose key
        /// contains the list field joined by the delimiter. These replace "#question", "#answer"
        /// and "#list" in the template. Fewer than six parts throws IndexOutOfRangeException.
        /// </summary>
        private string DoQuestions(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<questions>")) return line;

            var reformated = line.Replace("<questions>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            // Any text before the tag on the line becomes part of the collection name, so the tag
            // should start the line.
            var collectionName = split[0];
            var questionFiled = split[1];
            var answerField = split[2];
            var targetList = split[3];
            var targetDelemiter = split[4];
            var targetTemplate = split[5];


            var filledRows = new List<string>();
            // Walks indices 0 to 99 and stops at the first index with no matching keys, so at most
            // 100 elements are rendered and a gap in numbering ends the list.
            for (int i = 0; i < 100; i++)
            {
                var colKeys = data.Keys.Where(k => k.Contains($"{collectionName}[{i}]"));
                if (!colKeys.Any())
                    break;

                var q = "";
                var a = "";
                var objects = new List<string>();
                foreach (var ck in colKeys)
                {
                    // When several keys of one element end with the same field name, the last one
                    // in dictionary order wins.
                    if (ck.EndsWith(questionFiled))
                        q = data[ck];
                    if (ck.EndsWith(answerField))
                        a = data[ck];
                    if (ck.Contains(targetList))
                        objects.Add(data[ck]);
                }

                var part = targetTemplate.Replace("#" + questionFiled, NormilizeTexString(q))
                    .Replace("#" + answerField,
                        NormilizeTexString(a))
                    .Replace("#" + targetList, NormilizeTexString(string.Join(targetDelemiter, objects)));

                filledRows.Add(part);
            }

            // Rows are joined with no separator, so the template part must supply its own line or
            // row endings.
            return string.Join("", filledRows);
        }

        /// <summary>
        /// Expands "&lt;fromInlineList&gt;field;template". The value of "DataObject.field" is split
        /// on ';', and each item that does not contain "Other reason" adds a new line with
        /// "&lt;test&gt;" replaced by the escaped item. A missing or empty value yields an empty
        /// string, which drops the line.
        /// </summary>
        private string DoFromInlineList(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<fromInlineList>")) return line;

            var reformated = line.Replace("<fromInlineList>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');

            var collectionName = "DataObject." + split[0];

            var template = split[1];

            var result = new StringBuilder();
            if (data.ContainsKey(collectionName) && data[collectionName].Length > 0)
            {
                var differs = data[collectionName].Split(';');
                foreach (var differ in differs)
                {
                    if (!differ.Contains("Other reason"))
                    {
                        result.Append("\n" + template.Replace("<test>", NormilizeTexString(differ)));
                    }
                }
            }

            return result.ToString();
        }




        /// <summary>
        /// Expands "&lt;patientsInfos&gt;field;name" followed by template lines up to
        /// "&lt;/patientsInfos&gt;". The value of "DataObject.field" is split on ';' into records
        /// and each record on ','. A record with exactly six values fills the first six template
        /// lines in order. Any other record fills only the last template line as a whole. The
        /// placeholder is "&lt;name&gt;", matched case-insensitively.
        /// </summary>
        private string DoPatientInfosUT(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<patientsInfos>")) return line;

            var split = line.Replace("<patientsInfos>", "", StringComparison.InvariantCultureIgnoreCase)
                .Split(';');

            var patientDetails = "DataObject." + split[0];
            var field = split[1];

            var result = new StringBuilder();
            // When the data value is missing or empty, the following block lines are not consumed.
            // They then pass through GenerateReport as ordinary template lines.
            if (data.ContainsKey(patientDetails) && data[patientDetails].Length > 0)
            {
                var patientInfos = data[patientDetails].Split(';');
                if (!patientInfos.Any())
                {
                    return string.Empty;
                }

                // шаблоны строк для вывода данных пациента
                var lineTemplates = new List<string>();
                // The block ends only at a line exactly equal to "</patientsInfos>", without
                // trimming, or at the end of the template. Blank lines are skipped so they do not
                // shift the six-line mapping.
                while ((line = reader.ReadLine()) != null && line != "</patientsInfos>")
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        lineTemplates.Add(line);
                }

                foreach (var obj in patientInfos)
                {
                    if (!string.IsNullOrWhiteSpace(obj))
                    {
                        var objValues = obj.Split(',');
                        if (objValues.Any() && objValues.Length == 6)
                        {
                            for (int i = 0; i < objValues.Length; i++)
                            {
                                // A six-value record needs at least six non-blank template lines,
                                // or lineTemplates[i] throws ArgumentOutOfRangeException.
                                result.Append(lineTemplates[i].Replace("<" + field + ">", NormilizeTexString(objValues[i]),
                                    StringComparison.InvariantCultureIgnoreCase) + Environment.NewLine);
                            }
                        }
                        else
                        {
                            result.Append(lineTemplates[lineTemplates.Count - 1].Replace("<" + field + ">", NormilizeTexString(obj),
                                StringComparison.InvariantCultureIgnoreCase) + Environment.NewLine);
                        }
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Expands "&lt;inlineList&gt;name|empty|suffix", with '|' as separator. It joins every
        /// non-blank value whose key starts with "name[", skipping "[]", using ", " and appends the
        /// suffix. With A[0]="x" and A[1]="y" and suffix "." it yields "x, y.". With no values it
        /// yields the second part. The tag match here is case-sensitive.
        /// </summary>
        private string DoInlineList(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<inlineList>")) return line;

            var reformated = line.Replace("<inlineList>", "");
            var split = reformated.Split('|');
            var name = split[0];
            var onTrue = split[1];
            var end = split[2];

            var temp = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(name + "[") && data[key] != "[]" && !string.IsNullOrWhiteSpace(data[key]))
                {
                    temp.Add(NormilizeTexString(data[key]));
                }
            }

            return temp.Any() ? string.Join(", ", temp) + end : onTrue;
        }

        /// <summary>
        /// Expands "&lt;testsList&gt;name;types;no;yes" into LaTeX table rows. Each row holds two
        /// groups of four cells: the value, then the yes or no marks for "quant", "qual" and
        /// "reflex". Values come from keys starting with name. Types come from keys starting with
        /// types and are paired with values by position in dictionary order. Fewer types than
        /// values throws ArgumentOutOfRangeException.
        /// </summary>
        private string DoTestList(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<testsList>")) return line;

            var reformated = line.Replace("<testsList>", "");
            var split = reformated.Split(';');
            var name = split[0];
            var typeName = split[1];
            var onFalse = split[2];
            var onTrue = split[3];

            var usedResult = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(name) && data[key] != "[]")
                {
                    usedResult.Add(NormilizeTexString(data[key]));
                }
            }

            var typesResult = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(typeName))
                {
                    typesResult.Add(NormilizeTexString(data[key]));
                }
            }

            var rtn = "";
            if (usedResult.Any())
            {
                var cols = 2;
                var rows = 0;
                var repeats = cols * 4;

                // The three checks run in this order so later ones override earlier ones. Up to 5
                // items give one row each, 6 to 10 give 5 rows, and more than 10 give
                // ceil(count/2) rows. For example, 13 items give 7 rows.
                if (usedResult.Count > 10)
                {
                    rows = usedResult.Count % 2 > 0
                        ? (usedResult.Count / 2) + 1
                        : usedResult.Count / 2;
                }

                if (usedResult.Count <= 10)
                {
                    rows = 5;
                }

                if (usedResult.Count <= 5)
                {
                    rows = usedResult.Count;
                }

                var table = new string[rows, repeats];
                var index = 0;

                // Fills groups column by column: the left group takes items 0 to rows-1, the right
                // group the rest. With 7 items and 5 rows, the right group holds items 5 and 6 in
                // rows 0 and 1, and the cells of rows 2 to 4 stay null.
                for (int i = 0; i < repeats; i += 4)
                {
                    for (int j = 0; j < rows; j++)
                    {
                        if (usedResult.Count > index)
                        {
                            table[j, i] = usedResult[index];
                            // Types were escaped like the values, so the comparison works only for
                            // markers that escaping leaves unchanged, such as these plain words.
                            table[j, i + 1] = typesResult[index] == "quant" ? onTrue : onFalse;
                            table[j, i + 2] = typesResult[index] == "qual" ? onTrue : onFalse;
                            table[j, i + 3] = typesResult[index] == "reflex" ? onTrue : onFalse;
                            index++;
                        }
                    }
                }

                for (int é = 0; é < rows; é++)
                {
                    for (int j = 0; j < repeats; j++)
                    {
                        // Null cells print as empty text. Cells are separated by " & " and the
                        // last cell of a row ends with the LaTeX row break " \\ ", followed by
                        // "\hline".
                        rtn += table[é, j] + (j != repeats - 1 ? " & " : " \\\\ ");
                    }

                    rtn += "\\hline ";
                }
            }

            return rtn;
        }

        /// <summary>
        /// Same layout as DoTestList with three cells per group: the value, then the yes mark when
        /// the paired type is "true" and the yes mark when it is "false", otherwise the no mark.
        /// "&lt;analytesList&gt;name;types;no;yes" supplies the parts, and rows follow the same
        /// 5/10 thresholds.
        /// </summary>
        private string DoAnalytesList(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<analytesList>")) return line;

            var reformated = line.Replace("<analytesList>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            var name = split[0];
            var typeName = split[1];
            var onFalse = split[2];
            var onTrue = split[3];

            var usedResult = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(name) && data[key] != "[]")
                {
                    usedResult.Add(NormilizeTexString(data[key]));
                }
            }

            var typesResult = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(typeName))
                {
                    typesResult.Add(NormilizeTexString(data[key]));
                }
            }

            var rtn = "";
            if (usedResult.Any())
            {
                var cols = 2;
                var rows = 0;
                var repeats = cols * 3;

                if (usedResult.Count > 10)
                {
                    rows = usedResult.Count % 2 > 0
                        ? (usedResult.Count / 2) + 1
                        : usedResult.Count / 2;
                }

                if (usedResult.Count <= 10)
                {
                    rows = 5;
                }

                if (usedResult.Count <= 5)
                {
                    rows = usedResult.Count;
                }

                var table = new string[rows, repeats];
                var index = 0;

                for (int i = 0; i < repeats; i += 3)
                {
                    for (int j = 0; j < rows; j++)
                    {
                        if (usedResult.Count > index)
                        {
                            table[j, i] = usedResult[index];
                            table[j, i + 1] = typesResult[index] == "true" ? onTrue : onFalse;
                            table[j, i + 2] = typesResult[index] == "false" ? onTrue : onFalse;
                            index++;
                        }
                    }
                }

                for (int é = 0; é < rows; é++)
                {
                    for (int j = 0; j < repeats; j++)
                    {
                        rtn += table[é, j] + (j != repeats - 1 ? " & " : " \\\\ ");
                    }

                    rtn += "\\hline ";
                }
            }

            return rtn;
        }

        /// <summary>
        /// Turns "&lt;list&gt;prefix" or "&lt;listBold&gt;prefix" into two-column LaTeX rows of the
        /// escaped values whose keys start with prefix, skipping "[]". The bold form wraps each
        /// value in \textbf. Unlike the other tables, no \hline is emitted between rows.
        /// </summary>
        private string DoBolding(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<list>") && !line.Contains("<listBold>")) return line;

            bool shouldBeBolded = line.Contains("<listBold>");
            var reformated = line.Replace("<list>", "", StringComparison.InvariantCultureIgnoreCase)
                .Replace("<listBold>", "", StringComparison.InvariantCultureIgnoreCase);
            var temp = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(reformated) && data[key] != "[]")
                {
                    if (shouldBeBolded)
                        temp.Add(@"\textbf{" + NormilizeTexString(data[key]) + "}");
                    else
                    {
                        temp.Add(NormilizeTexString(data[key]));
                    }
                }
            }

            var rtn = "";
            if (temp.Any())
            {
                var cols = 2;
                var rows = 0;

                // Row count: up to 5 items give one row each, 6 to 12 give 6 rows, and more than
                // 12 give ceil(count/2). For example, 8 items give 6 rows, with items 0 to 5 on
                // the left and 6 and 7 on the right in rows 0 and 1.
                if (temp.Count > 12)
                {
                    rows = temp.Count % 2 > 0
                        ? (temp.Count / 2) + 1
                        : temp.Count / 2;
                }

                if (temp.Count <= 12)
                {
                    rows = 6;
                }

                if (temp.Count <= 5)
                {
                    rows = temp.Count;
                }

                var table = new string[rows, cols];
                var index = 0;

                for (int j = 0; j < cols; j++)
                {
                    for (int i = 0; i < rows; i++)
                    {
                        if (temp.Count > index)
                        {
                            table[i, j] = temp[index++];
                        }
                    }
                }

                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        rtn += table[i, j] + (j != cols - 1 ? " & " : " \\\\ ");
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Expands "&lt;listTemplated&gt;name" followed by sub-template blocks up to
        /// "&lt;/listTemplated&gt;". Each block runs from "&lt;T&gt;field;value;helper" to
        /// "&lt;/T&gt;". Every element "name[i]" in the data is rendered with the sub-template
        /// whose field equals its value, or with "default". Its hide-line directives and
        /// placeholders are then applied to the element's own keys, and its sample locations are
        /// drawn when its template has "&lt;SampleLocation&gt;". A "default" sub-template is
        /// required, since GetSubTemplate calls First on it.
        /// </summary>
        private string DoListWithTemplate(string line, Dictionary<string, string> data, StringReader reader)
        {
            //удаляем пустые строки
            static string RemoveEmptyLines(string lines)
            {
                // Removes whitespace-only lines together with their line feed, strips every
                // carriage return, then trims the end.
                return Regex.Replace(lines, @"^\s*$\n|\r", string.Empty,
                    RegexOptions.Multiline).TrimEnd();
            }

            if (!line.Contains("<listTemplated>")) return line;

            var reformated = line.Replace("<listTemplated>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            var name = split[0];
            var rows = new List<string>();
            var subTemplates = new List<SubTemplate>();

            var part = "";
            var localTemplate = "";
            var typeName = "";
            var helperTemplateName = "";

            while ((line = reader.ReadLine()) != null && line != "</listTemplated>")
            {
                // Parts not given on a later "<T>" line keep the value from the previous block,
                // and the body text starts over from empty.
                if (line.StartsWith("<T"))
                {
                    var keyValue = line.Replace("<T>", "").Split(";");
                    if (keyValue.Any())
                    {
                        typeName = keyValue[0];
                    }

                    if (keyValue.Count() > 1)
                    {
                        localTemplate = keyValue[1];
                    }

                    if (keyValue.Count() > 2)
                    {
                        helperTemplateName = keyValue[2];
                    }

                    part = "";
                }
                else if (line.StartsWith("</T>"))
                {
                    // A block opened with a bare "<T>" becomes the default sub-template.
                    if (string.IsNullOrEmpty(typeName)) typeName = "default";
                    subTemplates.Add(new SubTemplate()
                    {
                        FieldName = typeName,
                        FieldValue = localTemplate,
                        Template = part,
                        HelperTemplateName = helperTemplateName,
                    });
                }
                else
                {
                    part += line + Environment.NewLine;
                }

                rows.Add(line);
            }

            var rtn = "";

            var partTemplate = "";
            //найти первый по индексу - обработаем его сразу
            partTemplate = GetSubTemplate(data, $"{name}[0]", subTemplates);
            var cnt = 0;
            var follow = false;
            var firstIterator = true;

            //порядок тестов и порядок точек в теле коллекции - не связаны!

            foreach (var dk in data.Keys)
            {
                // Keys are walked in dictionary order. If a key for the next index shows up while
                // the current element had no keys, the current template is appended unfilled and
                // the index moves on. The loop relies on the flattened keys of one element being
                // grouped and appearing in index order.
                if (dk.StartsWith($"{name}[{cnt + 1}]"))
                {
                    cnt++;
                    rtn = rtn + partTemplate + Environment.NewLine;
                    firstIterator = true;

                    partTemplate = GetSubTemplate(data, $"{name}[{cnt}]", subTemplates);
                }

                if (dk.StartsWith($"{name}[{cnt}]"))
                {
                    follow = true;
                    var key = dk.Replace($"{name}[{cnt}].", "");
                    // All keys of the current element are gathered at its first key and stripped
                    // of the "name[i]." prefix, so each element is rendered once even though the
                    // loop visits all of its keys. "Result" then matches "<\#Result>".
                    var collectionKeys = data.Keys.Where(k => k.StartsWith($"{name}[{cnt}]"));

                    var pairs = new Dictionary<string, string>();
                    foreach (var colKey in collectionKeys)
                    {
                        pairs[colKey.Replace($"{name}[{cnt}].", "")] = data[colKey];
                    }

                    // Line-hiding runs before FillVariables so its conditions see raw values while
                    // the placeholders are still present.
                    partTemplate = DoHideLine(partTemplate, pairs);

                    partTemplate = DoNotHideLine(partTemplate, pairs);

                    partTemplate = FillVariables(partTemplate, pairs);

                    if (partTemplate.Contains("<SampleLocation>"))
                    {
                        //тестовые локации
                        var body = "";
                        if (pairs.Any(s => s.Key.StartsWith("SampleLocation")))
                        {
                            if (firstIterator)
                            {
                                // ProcessLocation reads the IsActive flag that the last
                                // GetSubTemplate call set for this same element, which picks the
                                // helper template for its locations.
                                body = ProcessLocation(subTemplates, data, $"{name}[{cnt}]");
                                partTemplate = partTemplate.Replace("<SampleLocation>", body);
                                firstIterator = false;

                            }
                        }
                    }

                    // Advances to the next element and preselects its template; the template
                    // chosen after the final element is never appended.
                    cnt++;
                    rtn = rtn + partTemplate + Environment.NewLine;
                    firstIterator = true;

                    partTemplate = GetSubTemplate(data, $"{name}[{cnt}]", subTemplates);
                }
            }

            // если не нужны тестовые локации - уберем таг
            if (rtn.Contains("<SampleLocation>"))
            {
                rtn = rtn.Replace("<SampleLocation>", "");
            }

            //теперь можно почистить от пустых строчек
            rtn = RemoveEmptyLines(rtn);

            return rtn;
        }

        /// <summary>
        /// Starts from the "default" template and clears every IsActive flag, which throws
        /// InvalidOperationException if no default exists. It then activates the first sub-template
        /// whose "name.Field" value equals its FieldValue exactly. For example, with Field "Type"
        /// and value "Swab", data "L[2].Type"="Swab" selects it for element L[2]. The flag is state
        /// shared with ProcessLocation.
        /// </summary>
        private static string GetSubTemplate(Dictionary<string, string> data, string name,
            List<SubTemplate> templatesByKey)
        {
            var returnTemplate = templatesByKey.First(t => t.FieldName == "default").Template;
            templatesByKey.ForEach(t => t.IsActive = false);

            for (int j = 0; j < templatesByKey.Count; j++)
            {
                var subTemplate = templatesByKey[j];
                var key = name + "." + subTemplate.FieldName;
                if (data.ContainsKey(key))
                {
                    var val = data[key];
                    if (subTemplate.FieldValue == val)
                    {
                        templatesByKey[j].IsActive = true;
                        returnTemplate = subTemplate.Template;
                        break;
                    }
                }
            }

            return returnTemplate;
        }

        // templates - для обработки по полям тестов (в табличке теста),
        // data - данные ордера для рендера локаций
        private string ProcessLocation(List<SubTemplate> templates, Dictionary<string, string> data, string testPropField)
        {
            // The active sub-template's helper name chooses how each location is rendered, and
            // "severalPoints" is used when none is given.
            var templateConfig = templates
                ?.FirstOrDefault(t => t.IsActive)
                ?.HelperTemplateName;

            if (string.IsNullOrWhiteSpace(templateConfig))
                templateConfig = "severalPoints";

            var sampleLocations = data.Where(v => v.Key?.StartsWith(testPropField + ".SampleLocation[") ?? false).ToList();

            if (!sampleLocations.Any())
            {
                return "";
            }

            var clear = new Dictionary<string, string>();
            foreach (var sampleLocation in sampleLocations)
            {
                clear[sampleLocation.Key] = sampleLocation.Value;
            }

            // Counts distinct location indices by bumping count whenever a key no longer starts
            // with the current index. Keys [0].a, [0].b, [1].a give count 2. This relies on the
            // keys being grouped by index.
            var count = 1;

            var points = new List<XPoint>();
            var bodies = new List<string>();
            foreach (var sampleLocation in sampleLocations)
            {
                if (!sampleLocation.Key.StartsWith($"{testPropField}.SampleLocation[{count - 1}]"))
                    count++;
            }

            for (int i = 0; i < count; i++)
            {
                // координаты точки нормализуются относительно размеров изображения

                double X = double.Parse(clear[$@"{testPropField}.SampleLocation[{i}].Point.X"]);
                // Each point needs X, Y, Width and Height keys, or the lookup throws
                // KeyNotFoundException. double.Parse uses the current culture. X=200 with
                // Width=800 gives the normalized 0.25.
                double Y = double.Parse(clear[$@"{testPropField}.SampleLocation[{i}].Point.Y"]);
                double Width = double.Parse(clear[$@"{testPropField}.SampleLocation[{i}].Point.Width"]);
                double Height = double.Parse(clear[$@"{testPropField}.SampleLocation[{i}].Point.Height"]);

                var point = new XPoint(X / Width, Y / Height);

                points.Add(point);

                //рендерим темплейт точки на наших данных
                var locTemplate = templates.First(t => t.FieldName == templateConfig).Template;
                // Keys under "SampleLocation[i].Details." are shortened to the field name so they
                // match the helper template's placeholders; other keys keep their longer prefix.
                // FillVariables runs once per pair, so no array grouping happens here.
                var keyValues = data
                    .Where(v => v.Key?.StartsWith($"{testPropField}.SampleLocation[{i}]") ?? false)
                    .ToList();

                foreach (var keyValue in keyValues)
                {
                    var key = keyValue.Key.Replace($"{testPropField}.SampleLocation[{i}].Details.", "");
                    locTemplate = FillVariables(locTemplate, new Dictionary<string, string>() { { key, keyValue.Value } });
                }

                bodies.Add(locTemplate);
            }

            // Draws every point onto one copy of "dog.br.png" from TemplateFolder, numbered in the
            // same order as the bodies. The file must exist there.
            var imagePath = MakeDogImage("dog.br.png", points);
            var main = "";

            if (templateConfig == "severalPoints")
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    // The 1-based "<pointNumber>" matches the number drawn next to the same point
                    // on the image.
                    bodies[i] = bodies[i].Replace("<pointNumber>", (i + 1).ToString());
                }

                main = String.Join(Environment.NewLine, bodies);
            }
            else
            {
                // For other helper names, one template is filled from the test element's own
                // fields, excluding its SampleLocation keys.
                var temp = templates.First(t => t.FieldName == templateConfig).Template;
                var keyValues = data
                        .Where(v => v.Key?.StartsWith(testPropField + ".SampleLocation[") == false
                        && v.Key?.StartsWith(testPropField + ".") == true)
                        .ToList();


                //смержили SampleType в одну строку ч/з ", "
                Dictionary<string, string> sampleTypes = keyValues
                    .Where(v => v.Key.Contains($"{testPropField}.SampleTypes["))
                    .ToDictionary(v => v.Key, v => v.Value);

                var parts = new List<string>();

                // Merges SampleTypes[0..n-1] into one "SampleTypes" value. For example, "Blood"
                // and "Urine" become "Blood, Urine". The indices must run from 0 without gaps, or
                // the dictionary lookup throws.
                for (int i = 0; i < sampleTypes.Count; i++)
                {
                    string key = $"{testPropField}.SampleTypes[{i}]";
                    parts.Add(sampleTypes[key]);

                    keyValues.RemoveAll(v => v.Key == key);
                }

                keyValues.RemoveAll(v => v.Key == $"{testPropField}.SampleTypes");
                // The merged entry replaces any existing plain SampleTypes key and is filled like
                // the other fields, as "<\#SampleTypes>".
                keyValues.Add(new KeyValuePair<string, string>($"{testPropField}.SampleTypes", string.Join(", ", parts)));


                foreach (var keyValue in keyValues)
                {
                    var key = keyValue.Key.Replace($"{testPropField}.", "");
                    temp = FillVariables(temp, new Dictionary<string, string>() { { key, keyValue.Value } });
                }

                main = String.Join(Environment.NewLine, new string[] { temp });
            }

            // Requires a sub-template named "sampleLocation" as the outer frame. "#ImagePath" gets
            // only the file name because LaTeX runs with TemplateFolder as working directory, and
            // "#Main" gets the rendered bodies.
            var config = templates.First(t => t.FieldName == "sampleLocation").Template;

            config = config.Replace("#ImagePath", Path.GetFileName(imagePath));
            config = config.Replace("#Main", main);

            return config;
        }

        /// <summary>
        /// Copies the base image to a new "_&lt;guid&gt;.JPG" path, then draws each normalized
        /// point onto a Bitmap made from the source as a 5-pixel circle with its 1-based number.
        /// The PNG-encoded result is written over the copy and the copy's path is returned. For a
        /// point (0.25, 0.5) on an 800x600 image, the circle sits at (200, 300).
        /// </summary>
        private string MakeDogImage(string baseName, List<XPoint> points)
        {
            var originalImage = Path.Combine(FileSettingsFull.TemplateFolder ?? "", baseName ?? "");

            var imagePath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", $"_{Guid.NewGuid()}.JPG");

            File.Copy(originalImage, imagePath);

            using (var image = Image.FromFile(originalImage))
            using (Bitmap bitmap = new Bitmap(image))
            {
                using (var graph = Graphics.FromImage(bitmap))
                {
                    int count = 1;
                    foreach (XPoint point in points)
                    {
                        using Font font = new Font("Arial", 18);

                        using SolidBrush brush = new SolidBrush(Color.Black);

                        using Pen pen = new Pen(Color.Black, 5F);

                        using StringFormat format = new StringFormat();
                        int iImageWidth = bitmap.Width;
                        int iImageHeight = bitmap.Height;
                        int iX = (int)(point.X * iImageWidth);
                        int iY = (int)(point.Y * iImageHeight);
                        graph.DrawEllipse(pen, iX, iY, 5, 5);

                        // Labels of points in the bottom 8% are raised to 92% of the height;
                        // Y=0.95 on a 600-pixel image puts the text at 552 instead of 570.
                        if (point.Y > 0.92)
                            iY = (int)(0.92 * iImageHeight);
                        graph.DrawString($"{count++}", font, brush, iX, iY, format);
                    }
                }


                using (var memory = new MemoryStream())
                {
                    using Bitmap b = new Bitmap(bitmap);
                    b.Save(memory, ImageFormat.Png);
                    File.WriteAllBytes(imagePath, memory.ToArray());
                }
            }

            return imagePath;
        }

        /// <summary>
        /// Expands "&lt;specialList&gt;prefix" into four-column LaTeX rows of the escaped values
        /// whose keys start with prefix, skipping "[]". Rows: up to 5 items give one row each, all
        /// in the first column. 6 to 20 items give 5 rows, and more than 20 give ceil(count/4), so
        /// 23 items give 6 rows. Cells fill column by column, with "\hline" after each row.
        /// </summary>
        private string DoSpecialList(string line, Dictionary<string, string> data)
        {
            if (!line.Contains("<specialList>")) return line;

            var reformated = line.Replace("<specialList>", "", StringComparison.InvariantCultureIgnoreCase);
            var temp = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key.StartsWith(reformated) && data[key] != "[]")
                {
                    temp.Add(NormilizeTexString(data[key]));
                }
            }

            var rtn = "";
            if (temp.Any())
            {
                var cols = 4;
                var rows = 0;

                if (temp.Count > 20)
                {
                    rows = temp.Count % 4 > 0
                        ? (temp.Count / 4) + 1
                        : temp.Count / 4;
                }

                if (temp.Count <= 20)
                {
                    rows = 5;
                }

                if (temp.Count <= 5)
                {
                    rows = temp.Count;
                }

                var table = new string[rows, cols];
                var index = 0;

                for (int j = 0; j < cols; j++)
                {
                    for (int i = 0; i < rows; i++)
                    {
                        if (temp.Count > index)
                        {
                            table[i, j] = temp[index++];
                        }
                    }
                }

                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        rtn += table[i, j] + (j != cols - 1 ? " & " : " \\\\ ");
                    }

                    rtn += "\\hline ";
                }
            }

            return rtn;
        }


        /// <summary>
        /// Takes the text between the first and second '&gt;' of "&lt;includePDF&gt;name.pdf" as a
        /// PDF name relative to TemplateFolder. It queues the name for MergePDFs and drops the line
        /// from the LaTeX output.
        /// </summary>
        private string DoExternalPDF(string line, List<string> pdfs)
        {
            if (!line.Contains("<includePDF>")) return line;
            var pdfName = line.Split('>')[1];
            pdfs.Add(pdfName);
            return "";
        }

        private string HideHiddenSections(string wholeTempateString, Dictionary<string, string> data)
        {
            var rebuildTemplate = string.Empty;

            using (StringReader reader = new StringReader(wholeTempateString))
            {
                var lineStr = string.Empty;
                while ((lineStr = reader.ReadLine()) != null)
                {
                    if (lineStr.Contains("<hideSection>"))
                    {
                        var reformated =
                            lineStr.Replace("<hideSection>", "", StringComparison.InvariantCultureIgnoreCase);
                        var split = reformated.Split(';');
                        if (split.Count() == 1) return lineStr;
                        var sectionName = split[0];
                        var propName = "DataObject." + split[1];
                        var value = split[2];

                        if (data.ContainsKey(propName))
                        {
                            var objVal = data[propName];
                            if (value == objVal || (string.IsNullOrEmpty(value) && string.IsNullOrEmpty(objVal)))
                            {
                                wholeTempateString = wholeTempateString.Replace(lineStr, "",
                                    StringComparison.InvariantCultureIgnoreCase);
                                string str;
                                do
                                {
                                    str = reader.ReadLine();
                                } while (str != null && str != "<hideSection>" + sectionName);
                            }
                        }

                        wholeTempateString = wholeTempateString.Replace("<hideSection>" + sectionName, "",
                            StringComparison.InvariantCultureIgnoreCase);
                    }
                    else
                    {
                        rebuildTemplate = rebuildTemplate + lineStr + '\n';
                    }
                }
            }

            return rebuildTemplate;
        }

        /// <summary>
        /// Handles "&lt;hideSection&gt;name;prop;v1;v2...". When "DataObject.prop" equals any
        /// listed value exactly, the template lines up to the closing line
        /// "&lt;hideSection&gt;name" are consumed from the reader and never rendered. A missing
        /// property keeps the section.
        /// </summary>
        private string DoHideSection(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideSection>")) return line;

            var reformated = line.Replace("<hideSection>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            // The closing marker has no ';', so when it is reached without hiding, it takes this
            // branch and is removed too.
            if (split.Count() == 1) return "";
            var sectionName = split[0];
            var propName = "DataObject." + split[1];
            var Exlude = split.Skip(2);

            if (data.ContainsKey(propName))
            {
                var val = data[propName];
                if (Exlude.Contains(val))
                {
                    string str;
                    do
                    {
                        str = reader.ReadLine();
                    } while (str != null && str != "<hideSection>" + sectionName);

                    return "";
                }
            }

            return "";
        }



        /// <summary>
        /// Like DoHideSection, but a listed value hides the section when it occurs anywhere in the
        /// property value, ignoring case. "Blood, Urine" is hidden by "urine". An empty list entry,
        /// such as a trailing ';', matches every value.
        /// </summary>
        private string DoHideSectionAny(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideSectionAny>")) return line;

            var reformated = line.Replace("<hideSectionAny>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            if (split.Count() == 1) return "";
            var sectionName = split[0];
            var propName = "DataObject." + split[1];
            var exlude = split.Skip(2);

            if (data.ContainsKey(propName))
            {
                var val = data[propName];
                if (exlude.Any(v => val.Contains(v, StringComparison.CurrentCultureIgnoreCase)))
                {
                    string str;
                    do
                    {
                        str = reader.ReadLine();
                    } while (str != null && str != "<hideSectionAny>" + sectionName);

                    return "";
                }
            }

            return "";
        }


        /// <summary>
        /// Applies "&lt;hideLine&gt;prop;v1;..." inside a sub-template text, with prop relative to
        /// the element. When the value is listed, the next line is dropped. The tag line itself is
        /// never kept. Every kept line gains a trailing Environment.NewLine. A tag with no ';'
        /// makes the whole template come back empty.
        /// </summary>
        private string DoHideLine(string template, Dictionary<string, string> data)
        {
            var rtn = "";
            var hideNextLine = false;
            var lines = template.Split(Environment.NewLine);
            foreach (var line in lines)
            {
                if (hideNextLine)
                {
                    hideNextLine = false;
                }
                else if (!line.Contains("<hideLine>"))
                {
                    rtn += line + Environment.NewLine;
                }
                else
                {
                    var reformated = line.Replace("<hideLine>", "", StringComparison.InvariantCultureIgnoreCase);
                    var split = reformated.Split(';');
                    if (split.Count() == 1) return "";

                    var propName = split[0] ?? "";
                    var exlude = split.Skip(1);

                    if (data.ContainsKey(propName))
                    {
                        var val = data[propName];
                        if (exlude.Contains(val))
                        {
                            hideNextLine = true;
                        }
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Inverse of DoHideLine: "&lt;doNotHideLine&gt;prop;v1;..." drops the next line when the
        /// property exists and its value is not listed. A missing property keeps the line.
        /// </summary>
        private string DoNotHideLine(string template, Dictionary<string, string> data)
        {
            var rtn = "";
            var hideNextLine = false;
            var lines = template.Split(Environment.NewLine);
            foreach (var line in lines)
            {
                if (hideNextLine)
                {
                    hideNextLine = false;
                }
                else if (!line.Contains("<doNotHideLine>"))
                {
                    rtn += line + Environment.NewLine;
                }
                else
                {
                    var reformated = line.Replace("<doNotHideLine>", "", StringComparison.InvariantCultureIgnoreCase);
                    var split = reformated.Split(';');
                    if (split.Count() == 1) return "";

                    var propName = split[0] ?? "";
                    var exlude = split.Skip(1);

                    if (data.ContainsKey(propName))
                    {
                        var val = data[propName];
                        if (!exlude.Contains(val))
                        {
                            hideNextLine = true;
                        }
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Hides the section up to "&lt;hideNotSection&gt;name" when "DataObject.prop" exists and
        /// its value matches none of the listed values exactly; a missing property keeps it.
        /// </summary>
        private string DoHideNotSection(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideNotSection>")) return line;

            var reformated = line.Replace("<hideNotSection>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            if (split.Count() == 1) return "";
            var sectionName = split[0];
            var propName = "DataObject." + split[1];
            var exlude = split.Skip(2);

            if (data.ContainsKey(propName))
            {
                var val = data[propName];
                if (!exlude.Contains(val))
                {
                    string str;
                    do
                    {
                        str = reader.ReadLine();
                    } while (str != null && str != "<hideNotSection>" + sectionName);

                    return "";
                }
            }

            return "";
        }

        /// <summary>
        /// Hides the section up to "&lt;hideNotSectionAny&gt;name" when the property is missing,
        /// empty, or contains none of the listed values ignoring case. It is the only section rule
        /// here where a missing property hides.
        /// </summary>
        private string DoHideNotSectionAny(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideNotSectionAny>")) return line;

            var reformated = line.Replace("<hideNotSectionAny>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            if (split.Count() == 1) return "";
            var sectionName = split[0];
            var propName = "DataObject." + split[1];
            var exlude = split.Skip(2);

            if (data.ContainsKey(propName))
            {
                var val = data[propName];
                if (string.IsNullOrEmpty(val) || !exlude.Any(v => val.Contains(v, StringComparison.CurrentCultureIgnoreCase)))
                {
                    string str;
                    do
                    {
                        str = reader.ReadLine();
                    } while (str != null && str != "<hideNotSectionAny>" + sectionName);

                    return "";
                }
            }
            else
            {
                string str;
                do
                {
                    str = reader.ReadLine();
                } while (str != null && str != "<hideNotSectionAny>" + sectionName);

                return "";
            }

            return "";
        }

        /// <summary>
        /// Handles "&lt;hideNotEmptySection&gt;name;prop;value", which needs all three parts, as a
        /// two-part tag throws IndexOutOfRangeException. The section is hidden when the value
        /// differs from the property, or when both are non-empty. With value "", an empty property
        /// shows the section and "x" hides it. With value "a", the section is always hidden.
        /// </summary>
        private string DoHideNotEmptySection(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideNotEmptySection>")) return line;

            var reformated = line.Replace("<hideNotEmptySection>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            if (split.Count() == 1) return "";
            var sectionName = split[0];
            var propName = "DataObject." + split[1];
            var value = split[2];

            if (data.ContainsKey(propName))
            {
                var objVal = data[propName];
                if (value != objVal || (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(objVal)))
                {
                    string str;
                    do
                    {
                        str = reader.ReadLine();
                    } while (str != null && str != "<hideNotEmptySection>" + sectionName);

                    return "";
                }
            }

            return "";
        }


        /// <summary>
        /// Handles "&lt;hideEmptyPanel&gt;name;p1;p2...". The panel up to
        /// "&lt;hideEmptyPanel&gt;name" is hidden only when every listed "DataObject." property
        /// exists and is blank or "false" in any case. A single missing property keeps the panel.
        /// </summary>
        private string DoHideEmptyPanel(string line, Dictionary<string, string> data, StringReader reader)
        {
            if (!line.Contains("<hideEmptyPanel>")) return line;

            var reformated = line.Replace("<hideEmptyPanel>", "", StringComparison.InvariantCultureIgnoreCase);
            var split = reformated.Split(';');
            if (split.Count() == 1) return "";
            var sectionName = split[0];
            var propName = split.Skip(1);
            var dataObject = "DataObject.";

            if (propName.All(k => data.ContainsKey(dataObject + k)
            && (string.IsNullOrWhiteSpace(data[dataObject + k]) || (data[dataObject + k].ToLower() == "false"))))
            {
                //все значения - свойства - false или NULL
                string str;
                do
                {
                    str = reader.ReadLine();
                } while (str != null && str != "<hideEmptyPanel>" + sectionName);

                return "";
            }

            return "";
        }

        /// <summary>
        /// Replaces each "&lt;\#key&gt;" with the escaped value, ignoring case. Array items must
        /// arrive consecutively in key order. A key ending in "[0]" starts a group, later keys
        /// ending in "]" append ", \newline value", and the group is written into "&lt;\#name&gt;"
        /// when a non-array key, a new "[0]" key or the end is reached. For Codes[0]="A" and
        /// Codes[1]="B", "&lt;\#Codes&gt;" becomes "\bgroup\obeylines A, \newline B\egroup ".
        /// </summary>
        private string FillVariables(string wholeTemplate, Dictionary<string, string> data)
        {
            var isArray = false;
            string propertyName = string.Empty;
            string propertyValue = string.Empty;

            foreach (var dk in data.Keys)
            {
                var value = NormilizeTexString(data[dk]);

                if (dk.EndsWith($"[0]"))
                {
                    if (isArray)
                    {
                        isArray = false;
                        wholeTemplate = wholeTemplate.Replace(@"<\#" + propertyName + ">", @"\bgroup\obeylines " + propertyValue + @"\egroup ", StringComparison.InvariantCultureIgnoreCase);
                        wholeTemplate = wholeTemplate.Replace(@"<\#" + dk + ">", value, StringComparison.InvariantCultureIgnoreCase);
                    }

                    isArray = true;
                    propertyName = dk.Replace($"[0]", "", StringComparison.InvariantCultureIgnoreCase);
                    propertyValue = value;
                }
                else if (dk.EndsWith($"]"))
                {
                    propertyValue = propertyValue + ", " + @"\newline " + value;
                }
                else
                {
                    // For plain keys, a line holding both "<hideNullOrEmpty>" and this key's
                    // placeholder loses the tag. The whole line is removed when the value is empty
                    // or "[]", but only if a line break follows it.
                    using (StringReader reader = new StringReader(wholeTemplate))
                    {
                        var lineStr = string.Empty;
                        while ((lineStr = reader.ReadLine()) != null)
                        {
                            if (lineStr.Contains("<hideNullOrEmpty>") && lineStr.Contains(@"<\#" + dk + ">"))
                            {
                                var lineClear = lineStr.Replace("<hideNullOrEmpty>", "");

                                wholeTemplate = wholeTemplate.Replace(lineStr, lineClear);

                                if (string.IsNullOrEmpty(value) || value == "[]")
                                    wholeTemplate = wholeTemplate.Replace(lineClear + Environment.NewLine, "",
                                        StringComparison.InvariantCultureIgnoreCase);
                            }
                        }
                    }


                    if (isArray)
                    {
                        isArray = false;
                        wholeTemplate = wholeTemplate.Replace(@"<\#" + propertyName + ">", @"\bgroup\obeylines " + propertyValue + @"\egroup ", StringComparison.InvariantCultureIgnoreCase);
                    }

                    wholeTemplate = wholeTemplate.Replace(@"<\#" + dk + ">", value, StringComparison.InvariantCultureIgnoreCase);
                }
            }

            if (isArray)
            {
                wholeTemplate = wholeTemplate.Replace(@"<\#" + propertyName + ">", @"\bgroup\obeylines " + propertyValue + @"\egroup ", StringComparison.InvariantCultureIgnoreCase);
            }

            var result = new StringBuilder();

            // Drops any line still carrying "<hideNullOrEmpty>", meaning its placeholder key never
            // occurred as a plain key. AppendLine also gives every line an Environment.NewLine
            // ending.
            using (StringReader reader = new StringReader(wholeTemplate))
            {
                var lineStr = string.Empty;
                while ((lineStr = reader.ReadLine()) != null)
                {
                    if (!lineStr.Contains("<hideNullOrEmpty>"))
                    {
                        result.AppendLine(lineStr);
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Renders one flattened data object into a compiled PDF and returns its full path in
        /// TemplateFolder. The template is read, or generated when empty. Every line then passes
        /// the hide processors, which may consume the lines of a hidden section, and then the list
        /// processors. Placeholders are filled, the .tex file is written and compiled, and any
        /// queued external PDFs are appended.
        /// </summary>
        private async Task<string> GenerateReport(Dictionary<string, string> results, string templateFileName, CancellationToken cancellationToken)
        {
            var final = new StringBuilder();
            var baseFileName = Guid.NewGuid().ToString();

            cancellationToken.ThrowIfCancellationRequested();
            var templateStr = await GetTemplateString(templateFileName, cancellationToken);

            if (string.IsNullOrEmpty(templateStr))
            {
                templateStr = CreateItemTemplate(results);
            }

            List<string> externalPDFs = new List<string>();
            using (StringReader reader = new StringReader(templateStr))
            {
                var lineStr = string.Empty;
                while ((lineStr = reader.ReadLine()) != null)
                {
                    //1st
                    if (cancellationToken.IsCancellationRequested)
                        return null;

                    // Cancellation between template lines returns null, which both handlers treat
                    // as no file.
                    var line = lineStr;
                    // Each hide processor returns "" after handling its tag, so tag lines never
                    // reach the output, and an empty result skips the remaining steps. Blank
                    // template lines are dropped at this first check too, so LaTeX paragraph
                    // breaks cannot come from empty lines.
                    line = DoHideSection(line, results, reader);
                    if (!string.IsNullOrEmpty(line))
                    {
                        //2nd
                        line = DoHideSectionAny(line, results, reader);
                        if (!string.IsNullOrEmpty(line))
                        {
                            //3rd
                            line = DoHideNotSection(line, results, reader);
                            if (!string.IsNullOrEmpty(line))
                            {
                                //4th
                                line = DoHideNotSectionAny(line, results, reader);

                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = DoHideNotEmptySection(line, results, reader);
                                    if (!string.IsNullOrEmpty(line))
                                    {
                                        //5th
                                        line = DoHideEmptyPanel(line, results, reader);

                                        if (!string.IsNullOrEmpty(line))
                                        {
                                            // The list processors return unmatched lines
                                            // unchanged, so a line passes through all of them.
                                            // DoListWithTemplate and DoPatientInfosUT may read
                                            // further lines from the same reader, consuming their
                                            // blocks.
                                            line = DoQuestions(line, results);
                                            line = DoInlineList(line, results);
                                            line = DoFromInlineList(line, results);
                                            line = DoTestList(line, results);
                                            line = DoAnalytesList(line, results);
                                            line = DoBolding(line, results);
                                            line = DoSpecialList(line, results);
                                            line = DoListWithTemplate(line, results, reader);
                                            line = DoPatientInfosUT(line, results, reader);
                                            line = DoExternalPDF(line, externalPDFs);
                                            if (!string.IsNullOrEmpty(line))
                                            {
                                                final.AppendLine(line);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // These values go into the page footers that MergePDFs adds when external PDFs are
            // attached.
            var orderId = results.ContainsKey("DataObject.Key") ? results["DataObject.Key"] : "";
            var patientName = results.ContainsKey("DataObject.PatientName") ? results["DataObject.PatientName"] : "";

            // Placeholders are filled only after every structural directive has been expanded, so
            // lists and sections generated above also have their "<\#key>" markers filled.
            var tex = FillVariables(final.ToString(), results);
            tex = tex.Replace("<hideNullOrEmpty>", "", StringComparison.InvariantCultureIgnoreCase);

            var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", baseFileName);
            await File.WriteAllTextAsync($"{filePath}.tex", tex, cancellationToken);

            //process tex to pdf file
            var file = await ProcessTex2PdfV2(baseFileName, cancellationToken);

            // Merges in place: the compiled report is both first input and output. With no
            // external PDFs it is left as compiled.
            MergePDFs(file, file, externalPDFs, orderId, patientName);

            return file;
        }

        /// <summary>
        /// Concatenates the master PDF and the attachments, all resolved in TemplateFolder, then
        /// stamps a footer on every page but the first. The footer holds "patient order" on the
        /// left and "Page n of m" toward the right edge. The caller's list is modified because the
        /// master is inserted at index 0. Each input is closed before the output is saved over the
        /// master path.
        /// </summary>
        private void MergePDFs(string masterFile, string outputFilePath, List<string> attachments, string orderId, string patientName)
        {
            if (!attachments.Any())
            {
                return;
            }

            attachments.Insert(0, masterFile);
            var outputFile = new PdfDocument();

            foreach (var pdf in attachments)
            {
                PdfDocument inputFile =
                    PdfReader.Open(Path.Combine(FileSettingsFull.TemplateFolder ?? "", pdf),
                        PdfDocumentOpenMode.Import);

                //устанавливаем версию для последующих пдф
                outputFile.Version = inputFile.Version;

                foreach (PdfPage page in inputFile.Pages)
                {
                    outputFile.AddPage(page, AnnotationCopyingType.DeepCopy);
                }

                inputFile.Close();
            }

            XFont font = new XFont("Verdana", 9, XFontStyle.Regular);
            XBrush brush = XBrushes.Black;

            for (int i = 1; i < outputFile.Pages.Count; i++)
            {
                PdfPage page = outputFile.Pages[i];
                // The footer baseline sits the font height plus 8 points above the bottom edge.
                // The second text starts 120 points from the right edge, so on a 595-point A4 page
                // it begins at x=475.
                XRect headerRectLeft = new XRect(40, page.Height - font.Height - 5 - 3, page.Width, 0);
                XRect headerRectCenter = new XRect(page.Width - 40 - 40 - 40, page.Height - font.Height - 5 - 3, page.Width, 0);

                using (XGraphics xg = XGraphics.FromPdfPage(page))
                {
                    xg.DrawString($"{patientName} {orderId}", font, brush, headerRectLeft);
                    xg.DrawString($"Page {i + 1} of {outputFile.Pages.Count}", font, brush, headerRectCenter);
                }
            }

            outputFile.Options.CompressContentStreams = true;
            outputFile.Options.NoCompression = false;

            outputFile.Save(outputFilePath);
            outputFile.Close();
        }



        /// <summary>
        /// Runs the configured LaTeX command on "&lt;base&gt;.tex" in TemplateFolder at
        /// below-normal priority. It waits up to ReportCreationTimeout and kills the process on
        /// timeout. Success is judged only by the existence of "&lt;base&gt;.pdf", so a PDF left by
        /// a run with errors still counts. On failure it throws ReportCreationException carrying
        /// the log tail, which the handlers post.
        /// </summary>
        private async Task<string> ProcessTex2PdfV2(string baseFileName, CancellationToken cancellationToken)
        {
            string filePath = Path.Combine(FileSettingsFull.TemplateFolder, baseFileName + ".pdf");

            var pdfCreated = await Task.Run(() =>
            {
                // Cancellation is checked only before the process starts; a running compile stops
                // only on exit or timeout.
                cancellationToken.ThrowIfCancellationRequested();
                using (Process process = new Process())
                {
                    process.EnableRaisingEvents = false;
                    process.StartInfo.FileName = PdfSetting.LatexCommand;
                    process.StartInfo.WorkingDirectory = FileSettingsFull.TemplateFolder;
                    process.StartInfo.Arguments = "\"" + baseFileName + ".tex" + "\" -interaction=nonstopmode -quiet";

                    process.Start();

                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    var ran = process.WaitForExit(ReportCreationTimeout);

                    if (!ran)
                        process.Kill();
                }

                //check if the file actually exists

                if (File.Exists(filePath))
                    return true;

                return false;
            }, cancellationToken);

            // A cancelled request returns an empty path, not the PDF, even when compilation
            // finished.
            if (cancellationToken.IsCancellationRequested)
                return string.Empty;

            if (pdfCreated)
            {
                return filePath;
            }

            //если все-таки нет файла
            var message = new List<string>();
            message.Add("ERROR with PDF report Creation!");
            message.Add(await ReadLogFile(baseFileName));
            throw new ReportCreationException(string.Join("\n", message.ToArray()));
        }

        /// <summary>
        /// Compiles one document that includes every part PDF in list order through \includepdf,
        /// from LaTeX's pdfpages package. The parts are inserted where merge.tex has "#files", and
        /// the merged PDF path is returned. With an empty list "#files" becomes empty text.
        /// </summary>
        private async Task<string> CombineFiles(string fileNameBase, List<string> files, CancellationToken cancellationToken)
        {
            var path = Path.Combine(FileSettingsFull.TemplateFolder ?? "", "merge.tex");
            var tex = _emptyTexDocument;
            if (File.Exists(path))
            {
                tex = await File.ReadAllTextAsync(path, cancellationToken);
            }

            var mergeText = string.Join(" ", files.Select(f => @"\includepdf[pages=-]{" + f + "}"));

            tex = tex.Replace("#files", mergeText);

            var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", fileNameBase ?? "");
            await File.WriteAllTextAsync($"{filePath}.tex", tex);

            //process tex to pdf file
            var file = await ProcessTex2PdfV2(fileNameBase, cancellationToken);

            return file;
        }

        /// <summary>
        /// Deletes every file in TemplateFolder sharing the name's stem. The two
        /// GetFileNameWithoutExtension calls strip the directory and up to two extensions, so
        /// "/tpl/abc.pdf" and "abc.tex.pdf" both give "abc". It then deletes abc.tex, abc.pdf and
        /// every "abc.*", such as .log and .aux. Delete errors are ignored.
        /// </summary>
        private async Task CleanupDataFolder(string fileNameBase)
        {
            await Task.Run(() =>
            {
                fileNameBase = Path.GetFileNameWithoutExtension(fileNameBase);
                fileNameBase = Path.GetFileNameWithoutExtension(fileNameBase);
                if (string.IsNullOrEmpty(fileNameBase)) return;
                var filePath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", fileNameBase ?? "");

                try
                {
                    File.Delete($"{filePath}.tex");
                    File.Delete($"{filePath}.pdf");
                }
                catch { }

                var info = new DirectoryInfo(FileSettingsFull.TemplateFolder);
                foreach (var file in info.EnumerateFiles($"{fileNameBase}.*"))
                {
                    try { file.Delete(); } catch { }
                }
            });
        }

        /// <summary>
        /// Deletes each listed file relative to TemplateFolder and ignores failures per file, so
        /// one missing file does not stop the rest.
        /// </summary>
        private async Task DeleteFiles(List<string> files)
        {
            await Task.Run(() =>
            {
                foreach (var file in files)
                {
                    try
                    {
                        var path = Path.Combine(FileSettingsFull.TemplateFolder, file ?? "");
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            });
        }

        private async Task<string> ReadLogFile(string baseFileName)
        {
            var message = new List<string>();
            var logPath = Path.Combine(FileSettingsFull.TemplateFolder, baseFileName + ".log");
            if (File.Exists(logPath))
            {
                var data = await File.ReadAllLinesAsync(logPath);
                message.Add("---------------------------------------------------------");
                message.Add("LOG (last 50 lines) For Report Creation:");
                message.Add("---------------------------------------------------------");
                for (int i = Math.Max(0, data.Count() - 50); i < data.Count(); i++)
                {
                    message.Add(data[i]);
                }

                message.Add("=========================================================");
            }

            return string.Join("\n", message.ToArray());
        }

        /// <summary>
        /// One "&lt;T&gt;" block of a listTemplated directive. FieldName and FieldValue select it
        /// for an element, and Template is its body. HelperTemplateName names another block that
        /// ProcessLocation uses for sample locations.
        /// </summary>
        class SubTemplate
        {
            public string FieldName { get; set; }
            public string FieldValue { get; set; }
            public string Template { get; set; }
            public string HelperTemplateName { get; set; }
            /// <summary>
            /// Set by GetSubTemplate for the block chosen for the current element and read by
            /// ProcessLocation; it is shared mutable state across both calls.
            /// </summary>
            public bool IsActive { get; set; }
        }
    }

    #endregion
}
