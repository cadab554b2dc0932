/*
 * Fills LaTeX templates with JSON data and compiles them into PDFs with an external LaTeX command,
 * and exports grid data as CSV or as a PDF built from that CSV. GenerateReport takes a flattened
 * key/value dictionary and expands custom tag lines in the template: question rows, inline lists,
 * test and analyte tables, column lists and conditional sections. It then fills the <\#key>
 * placeholders, writes a GUID-named .tex file and calls ProcessTex2PdfV2, which leaves a .pdf with
 * the same base name beside it. CombineFiles wraps such PDFs in a merge template and compiles that
 * the same way. Templates, work files and the LaTeX working directory all share TemplateFolder,
 * and most work files are handed to CleanupDataFolder, which deletes them ninety seconds later.
 * Two POST endpoints pass their work to MediatR requests instead.
 */
using CsvHelper;
using CsvHelper.Configuration;
using ExtensionsCore.Settings;
using ALDANIX.Business.DataRequest;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Mime;
using JObject = Newtonsoft.Json.Linq.JObject;
using ExtensionsCore.Request;
using System.Runtime.InteropServices.ComTypes;
using ALDANIX.Business.Helpers;
using Microsoft.Extensions.Configuration;


namespace ExtensionsCore.Controllers
{
    /// <summary>
    /// Routes resolve under api/Pdf, because [controller] takes the class name without the
    /// Controller suffix.
    /// </summary>
    [Route("api/[controller]")]
    public class PdfController : Controller
    {
        /// <summary>
        /// Fallback document used when a template file is missing. GenerateReport replaces
        /// &lt;\#DATA&gt; with one line per result key. CombineFiles and Export look for "#files"
        /// and "#filename" markers, which this text does not contain, so for them it stays as it
        /// is.
        /// </summary>
        private string _emptyTexDocument = "\\documentclass[12pt]{article}\\begin{document}<\\#DATA>\\end{document}";
        /// <summary>
        /// Option values are read once here, so later changes to the bound settings do not reach an
        /// existing controller instance.
        /// </summary>
        public PdfController(IOptions<PdfSettings> settings, IOptions<FileSettings> fileSettings, SlackService slack, IMediator mediator)
        {
            Mediator = mediator;
            PdfSetting = settings.Value;
            FileSettingsFull = fileSettings.Value;
            Slack = slack;
        }
        /// <summary>
        /// TemplateFolder is where templates are read from, where every .tex, .pdf, .csv and .log
        /// work file is written, and the working directory of the LaTeX process, so relative file
        /// names in generated TeX resolve against it.
        /// </summary>
        public FileSettings FileSettingsFull { get; }
        /// <summary>
        /// Supplies LatexCommand, the executable that ProcessTex2PdfV2 starts.
        /// </summary>
        private PdfSettings PdfSetting { get; }
        /// <summary>
        /// Receives the error report, with the tail of the LaTeX log, when GenerateReport fails.
        /// </summary>
        private SlackService Slack { get; }
        /// <summary>
        /// Used only by Download and CreateReport, which let request handlers build the PDF bytes.
        /// </summary>
        private IMediator Mediator { get; }
        [HttpGet]
        public IEnumerable<string> Get()
        {
            // Fixed hint text describing the body the report endpoints expect; nothing is read or
            // computed.
            return new string[] { "send in object with these two values", "templateName", "anyJsonObject" };
        }
        [HttpGet("download")]
        public IActionResult GetPdfNow()
        {
            // Compiles sample.tex synchronously, so sample.pdf exists, or has been rewritten,
            // before it is opened on the next line.
            ProcessTex2PdfV2("sample");
            // FileMode.Open throws if LaTeX produced no PDF. FileStreamResult disposes the stream
            // once the response has been written.
            var fs = new FileStream(Path.Combine(FileSettingsFull.TemplateFolder, "sample.pdf"), FileMode.Open);
            return new FileStreamResult(fs, "application/pdf")
            {
                FileDownloadName = "sample.pdf"
            };
        }
        /// <summary>
        /// A name containing '!' is read as folder!file. For example, "reports!summary" serves
        /// reports/summary.pdf under TemplateFolder, first moving the flat file
        /// TemplateFolder/reports!summary.pdf there if it is still present.
        /// </summary>
        [HttpGet("download/{fileName}")]
        public IActionResult ReportDownload(string filename)
        {
            // Without a '!', the file is looked up and served under its own name directly in
            // TemplateFolder.
            var extractedFile = filename + ".pdf";
            // Only the first two parts are used, so "a!b!c" serves a/b.pdf.
            var filenameParts = filename.Split('!');
            var loadFolder = FileSettingsFull.TemplateFolder;
            if (filenameParts.Count() > 1)
            {
                var originalFile = filenameParts[1];
                var fileFolder = filenameParts[0];
                loadFolder = Path.Combine(FileSettingsFull.TemplateFolder, fileFolder);
                // The folder is resolved relative to TemplateFolder. A result of "..", a result
                // starting with "..", or a rooted result means the folder lies outside
                // TemplateFolder, and the request gets 204 No Content.
                var relativeFolder = Path.GetRelativePath(FileSettingsFull.TemplateFolder, loadFolder);
                if (relativeFolder == ".." || relativeFolder.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativeFolder))
                {
                    return new NoContentResult();
                }
                // The destination folder must exist before File.Move, which does not create
                // directories.
                if (!Directory.Exists(loadFolder))
                {
                    Directory.CreateDirectory(loadFolder);
                }
                extractedFile = originalFile + ".pdf";
            }
            // The flat name written next to the templates, such as reports!summary.pdf; after the
            // first successful request it has usually been moved away.
            var fPath = Path.Combine(FileSettingsFull.TemplateFolder, filename + ".pdf");
            var fileNewPath = Path.Combine(loadFolder, extractedFile);
            // The move happens only on the first request. Later requests find the file already at
            // fileNewPath. File.Move without an overwrite flag throws if both paths exist.
            if (System.IO.File.Exists(fPath))
            {
                System.IO.File.Move(fPath, fileNewPath);
            }
            // An unknown name, or one whose file has already been cleaned up, gets 204 rather than
            // an error.
            if (!System.IO.File.Exists(fileNewPath))
            {
                return new NoContentResult();
            }
            // Not disposed here; the FileStreamResult closes it after streaming.
            var fs = new FileStream(fileNewPath, FileMode.Open);
            var contentDisposition = new ContentDisposition()
            {
                FileName = extractedFile,
                Inline = true  // false = prompt the user for downloading;  true = browser to try to show the file inline
            };
            // Content-Disposition is set by hand instead of through FileDownloadName so the inline
            // flag can be kept. nosniff stops browsers from guessing a type other than
            // application/pdf.
            Response.Headers.Add("Content-Disposition", contentDisposition.ToString());
            Response.Headers.Add("X-Content-Type-Options", "nosniff");
            return new FileStreamResult(fs, "application/pdf");
        }
        /// <summary>
        /// Serves the flat folder!file.pdf directly from TemplateFolder without moving it. For
        /// example, /download/reports/summary reads TemplateFolder/reports!summary.pdf and names it
        /// summary.pdf in the response.
        /// </summary>
        [HttpGet("download/{tempFolder}/{filename}")]
        public IActionResult ReportDowloadInline(string tempFolder, string filename)
        {
            // Builds the same flat name that ReportDownload moves away, so this only finds files
            // that have not yet been downloaded through ReportDownload.
            var fileNewPath = Path.Combine(FileSettingsFull.TemplateFolder, tempFolder + "!" + filename + ".pdf");
            if (!System.IO.File.Exists(fileNewPath))
            {
                return new NoContentResult();
            }
            var fs = new FileStream(fileNewPath, FileMode.Open);
            var contentDisposition = new ContentDisposition()
            {
                FileName = filename + ".pdf",
                Inline = true  // false = prompt the user for downloading;  true = browser to try to show the file inline
            };
            Response.Headers.Add("Content-Disposition", contentDisposition.ToString());
            Response.Headers.Add("X-Content-Type-Options", "nosniff");
            return new FileStreamResult(fs, "application/pdf");
        }
        /// <summary>
        /// Runs a fixed sequence of text passes over the template. Each pass reads a snapshot of
        /// texTemplateFile line by line and replaces whole tag lines in the live string. Replace
        /// swaps every identical occurrence, so two identical tag lines get the same output. The
        /// order matters: list and table tags are expanded before the section tags are evaluated,
        /// and placeholders are filled last. The caller owns the returned stream, and the .tex,
        /// .pdf and .log files stay on disk until cleaned up.
        /// </summary>
        private void GenerateReport(Dictionary<string, string> results, string template, out Guid nonRepeatGuid, out FileStream fileStream)
        {
            // Assigned before the try so the catch block can find the <guid>.log written by LaTeX
            // for this run.
            nonRepeatGuid = Guid.NewGuid();
            try
            {
                // A null TemplateFolder becomes an empty string, which makes the path relative to
                // the process's current directory.
                var filename = Path.Combine(FileSettingsFull.TemplateFolder ?? "", template + ".tex");

                // Starts from the built-in document and is overwritten only if a template file is
                // found.
                var texTemplateFile = _emptyTexDocument;
                // When the exact name is missing, the first file whose full path contains the
                // template name, compared in upper case, is used. For example, "intake" matches
                // ".../PatientIntake.tex". FirstOrDefault gives null when nothing matches, and
                // File.Exists(null) returns false.
                if (!System.IO.File.Exists(filename))
                {
                    var templateFiles = Directory.GetFiles(FileSettingsFull.TemplateFolder);
                    filename = templateFiles.FirstOrDefault(f=>f.ToUpper().Contains(template.ToUpper()));
                }
                if (System.IO.File.Exists(filename))
                {
                    texTemplateFile = System.IO.File.ReadAllText(filename);
                }
                else
                {
                    // No template was found, so a document is generated that lists every key. The
                    // key is shown escaped, and its <\#key> placeholder is filled by the final
                    // pass.
                    string allElements = string.Empty;
                    foreach (var key in results.Keys)
                    {
                        // Two newlines create a blank line, which LaTeX treats as a paragraph
                        // break, so each key appears as its own paragraph, such as "name : value".
                        allElements += $"{NormilizeTexString(key)} : <\\#{key}>{Environment.NewLine}{Environment.NewLine}";
                    }
                    texTemplateFile = texTemplateFile.Replace("<\\#DATA>", allElements, StringComparison.InvariantCultureIgnoreCase);
                }
                // State for the final pass, which collects an indexed array (key[0], key[1], ...)
                // into one grouped value before writing it into <\#key>.
                var firstRun = false;
                var currentField = string.Empty;
                var currentValue = string.Empty;

                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // Expands a <questions> line into one row per indexed entry. The text
                        // after the tag is split on ';' into name, id, question field, comment
                        // field, line-break text and row template. The parts are not trimmed, and
                        // fewer than six parts throws IndexOutOfRangeException.
                        if (line.Contains("<questions>"))
                        {
                            // <questions>Section A; sectionA[#]; Question_1; Comment_1; <br>; Please provide the patient's answers to questions 1 - 4 marked 'F'. If a question was not asked, please enter 'NA' and provide the reason in the 'Comment' box.; </questions>
                            var questionSection = line.Replace("<questions>", "", StringComparison.InvariantCultureIgnoreCase);
                            var questionSections = questionSection.Split(';');
                            var name = questionSections[0];
                            var id = questionSections[1];
                            var questionField = questionSections[2];
                            var commentField = questionSections[3];
                            var breakLine = questionSections[4];
                            var rowTemplate = questionSections[5];
                            var resultTex = new List<string>();
                            // Rows are numbered from 0 up to at most 100. The loop stops at the
                            // first index for which no key contains "name[i]", so a gap in the
                            // indices ends the table.
                            for (var i = 0; i < 100; i++)
                            {
                                // Contains, not StartsWith, so the name may appear anywhere in the
                                // key. "name[1]" does not match "name[10]", because the closing
                                // bracket must follow the digit.
                                var resultsForSection = results.Keys.Where(k => k.Contains($"{name}[{i}]"));
                                if (!resultsForSection.Any())
                                {
                                    break;
                                }
                                var answer = "";
                                var comment = "";
                                var questionList = new List<string>();
                                // When several keys end with the same field text, the last one in
                                // dictionary order wins. Every key containing the comment field is
                                // collected.
                                foreach (var resultKey in resultsForSection)
                                {
                                    if (resultKey.EndsWith(id))
                                    {
                                        answer = results[resultKey];
                                    }
                                    if (resultKey.EndsWith(questionField))
                                    {
                                        comment = results[resultKey];
                                    }
                                    if (resultKey.Contains(commentField))
                                    {
                                        questionList.Add(results[resultKey]);
                                    }
                                }
                                // The value of the key ending with id replaces "#id", the value
                                // ending with the question field replaces "#questionField", and
                                // the collected values replace "#commentField". The join happens
                                // before escaping, so the separator is escaped along with the
                                // values.
                                resultTex.Add(rowTemplate.Replace("#"+id, NormilizeTexString(answer)).Replace("#" + questionField, NormilizeTexString(comment)).Replace("#" + commentField, NormilizeTexString(string.Join(breakLine, questionList))));
                            }
                            var val = string.Join("", resultTex);
                            // The whole tag line becomes the concatenated rows, with no separator
                            // added between them.
                            texTemplateFile = texTemplateFile.Replace(line, val);
                        }
                    }
                }
                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // Turns an <inlineList> line into one comma-separated sentence. The text
                        // after the tag is split on '|' into field name, text for an empty list,
                        // and ending punctuation. Fewer than three parts throws.
                        if (line.Contains("<inlineList>"))
                        {
                            // <inlineList>lstPastMedicalHistory|Patient does not have any past medical history documented.|.</inlineList>

                            var patternExtractor = line.Replace("<inlineList>", "");
                            var patternSections = patternExtractor.Split('|');
                            var searchField = patternSections[0];
                            var defaultDataPattern = patternSections[1];
                            var endingPunctuation = patternSections[2];
                            var resultTex = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                // Matches keys such as lstPastMedicalHistory[0] and
                                // lstPastMedicalHistory[1], skipping the "[]" marker and blank
                                // values.
                                if (resultKey.StartsWith($"{searchField}[") && (results[resultKey] != "[]" && !string.IsNullOrWhiteSpace(results[resultKey])))
                                {
                                    resultTex.Add(NormilizeTexString(results[resultKey]));
                                }
                            }
                            // For example, values "Asthma" and "Gout" with ending "." give
                            // "Asthma, Gout."; no usable values give the default text.
                            var val = resultTex.Any() ? string.Join(", ", resultTex) + endingPunctuation : defaultDataPattern;
                            texTemplateFile = texTemplateFile.Replace(line, val, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Turns a <testsList> line into LaTeX table rows. The ';'-separated parts
                        // give the test key prefix, the reference key prefix, the normal cell text
                        // and the cell text for the flagged type. Each test fills four cells: its
                        // name, then quant, qual and reflex cells. A cell gets the flagged text
                        // when the test's reference value names that type, and the normal text
                        // otherwise.
                        if (line.Contains("<testsList>"))
                        {
                            // <testsList>lstEkgPerformed[0];lstEkgPerformedRef[0];EKG not performed.;Test not performed.</testsList>
                            var patternExtractor = line.Replace("<testsList>", "");
                            var patternSections = patternExtractor.Split(';');
                            var searchEkgPerformed = patternSections[0];
                            var searchEkgPerformedRef = patternSections[1];
                            var defaultDataPatternForTest = patternSections[2];
                            var defaultDataPatternForComb = patternSections[3];

                            var resultsForTest = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                // Prefix match over all keys in dictionary order. "[]" markers are
                                // skipped here but not in the reference list below.
                                if (resultKey.StartsWith(searchEkgPerformed) && (results[resultKey] != "[]"))
                                {
                                    resultsForTest.Add(NormilizeTexString(results[resultKey]));
                                }
                            }
                            // Read by index alongside resultsForTest, so each test at position x
                            // needs a reference entry at the same position, or the indexing
                            // throws.
                            var resultsForRef = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                if (resultKey.StartsWith(searchEkgPerformedRef))
                                {
                                    resultsForRef.Add(NormilizeTexString(results[resultKey]));
                                }
                            }
                            var val = "";
                            // With no tests the tag line becomes an empty string, so the template
                            // must tolerate a missing table body.
                            if (resultsForTest.Any())
                            {
                                int col = 2;
                                int row = 0;
                                // Two tests sit side by side, each taking four cells, for eight
                                // cells per table row.
                                var cellCount = col * 4;
                                // Row count: more than 10 tests gives ceil(n/2) rows, 6 to 10
                                // gives a fixed 5 rows, and 5 or fewer gives n rows, one per test.
                                // For example, 13 tests give 7 rows and 7 tests give 5 rows.
                                if (resultsForTest.Count > 10)
                                {
                                    row = resultsForTest.Count % 2 > 0 ? resultsForTest.Count / 2 + 1 : resultsForTest.Count / 2;
                                }
                                if (resultsForTest.Count <= 10)
                                {
                                    row = 5;
                                }
                                if (resultsForTest.Count <= 5)
                                {
                                    row = resultsForTest.Count;
                                }
                                // Cells left unfilled stay null and print as empty text, so short
                                // lists give blank right-hand cells.
                                var matrix = new string[row, cellCount];
                                var x = 0;
                                // Filled column-group first. With 7 tests and 5 rows, tests 0 to 4
                                // fill the left group, tests 5 and 6 fill rows 0 and 1 on the
                                // right, and the right cells of rows 2 to 4 stay empty.
                                for (var i = 0; i < cellCount; i += 4)
                                {
                                    for (var j = 0; j < row; j++)
                                    {
                                        if (resultsForTest.Count > x)
                                        {
                                            matrix[j, i] = resultsForTest[x];
                                            matrix[j, i + 1] = resultsForRef[x] == "quant" ?  defaultDataPatternForComb : defaultDataPatternForTest;
                                            matrix[j, i + 2] = resultsForRef[x] == "qual" ?  defaultDataPatternForComb : defaultDataPatternForTest;
                                            matrix[j, i + 3] = resultsForRef[x] == "reflex" ?  defaultDataPatternForComb : defaultDataPatternForTest;

                                            x++;
                                        }
                                    }
                                }
                                for (var j = 0; j < row; j++)
                                {
                                    for (var i = 0; i < cellCount; i++)
                                    {
                                        // Cells are joined by " & ", and the last cell of a row
                                        // ends with the LaTeX row break \\.
                                        val = val + matrix[j, i] + (i != cellCount - 1 ? " & " : " \\\\ ");
                                    }
                                    val += "\\hline ";
                                }
                            }
                            // The tag line is replaced by rows ending in \hline, so the template
                            // supplies the tabular environment and column layout.
                            texTemplateFile = texTemplateFile.Replace(line, val, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Same layout as testsList but with three cells per analyte: the name,
                        // then a cell that gets trueDataPattern when the reference value is
                        // "true", and one that gets it when the reference value is "false". Any
                        // other value leaves both cells at the default text.
                        if (line.Contains("<analytesList>"))
                        {
                            // <analytesList>lstAnalyteList_AnalyteResults_Analyte[0];lstAnalyteList_AnalyteResults_AbnormalType[0];notAvailable;abnormal</analytesList>
                            var patternExtractor = line.Replace("<analytesList>", "", StringComparison.InvariantCultureIgnoreCase);
                            // Needs at least four ';'-separated parts. Only the opening tag is
                            // removed before splitting.
                            var patternSections = patternExtractor.Split(';');
                            var searchEkgPerformed = patternSections[0];
                            var searchEkgPerformedRef = patternSections[1];
                            var defaultDataPattern = patternSections[2];
                            var trueDataPattern = patternSections[3];


                            var resultsForTest = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                if (resultKey.StartsWith(searchEkgPerformed) && (results[resultKey] != "[]"))
                                {
                                    resultsForTest.Add(NormilizeTexString(results[resultKey]));
                                }
                            }
                            var resultsForRef = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                if (resultKey.StartsWith(searchEkgPerformedRef))
                                {
                                    resultsForRef.Add(NormilizeTexString(results[resultKey]));
                                }
                            }
                            var val = "";
                            if (resultsForTest.Any())
                            {
                                int col = 2;
                                int row = 0;
                                // Two analytes per row, each taking three cells, for six cells per
                                // row. The row count follows the same thresholds as testsList.
                                var cellCount = col * 3;
                                if (resultsForTest.Count > 10)
                                {
                                    row = resultsForTest.Count % 2 > 0 ? resultsForTest.Count / 2 + 1 : resultsForTest.Count / 2;
                                }
                                if (resultsForTest.Count <= 10)
                                {
                                    row = 5;
                                }
                                if (resultsForTest.Count <= 5)
                                {
                                    row = resultsForTest.Count;
                                }
                                var matrix = new string[row, cellCount];
                                var x = 0;
                                // Filled column-group first: the left three cells run down all
                                // rows before the right three cells are used.
                                for (var i = 0; i < cellCount; i += 3)
                                {
                                    for (var j = 0; j < row; j++)
                                    {
                                        if (resultsForTest.Count > x)
                                        {
                                            matrix[j, i] = resultsForTest[x];
                                            // Exact, case-sensitive comparison against the escaped
                                            // reference value.
                                            matrix[j, i + 1] = resultsForRef[x] == "true" ? trueDataPattern : defaultDataPattern;
                                            matrix[j, i + 2] = resultsForRef[x] == "false" ? trueDataPattern : defaultDataPattern;
                                            x++;
                                        }
                                    }
                                }
                                for (var j = 0; j < row; j++)
                                {
                                    for (var i = 0; i < cellCount; i++)
                                    {
                                        val = val + matrix[j, i] + (i != cellCount - 1 ? " & " : " \\\\ ");
                                    }
                                    val += "\\hline ";
                                }
                            }
                            texTemplateFile = texTemplateFile.Replace(line, val, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lays out <list> or <listBold> values in two columns. The field name is
                        // the rest of the line once the tag is removed, and every key starting
                        // with it is included.
                        if (line.Contains("<list>") || line.Contains("<listBold>"))
                        {
                            var isBold = line.Contains("<listBold>");
                            // Both tags are stripped whichever one matched, so the remaining text
                            // is used only as a key prefix.
                            var fieldName = line.Replace("<list>", "", StringComparison.InvariantCultureIgnoreCase).Replace("<listBold>", "", StringComparison.InvariantCultureIgnoreCase);
                            var resultTex3Col = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                if (resultKey.StartsWith(fieldName) && results[resultKey] != "[]")
                                {
                                    // Values are escaped before being wrapped in \textbf, so the
                                    // added braces are not escaped.
                                    if(isBold)
                                    {
                                        resultTex3Col.Add(@"\textbf{" + NormilizeTexString(results[resultKey]) + "}");
                                    }
                                    else
                                    {
                                        resultTex3Col.Add(NormilizeTexString(results[resultKey]));
                                    }
                                }
                            }
                            var valOptions2Col = "";
                            if (resultTex3Col.Any())
                            {
                                int col = 2;
                                int row = 0;
                                // Row count: more than 12 values gives ceil(n/2) rows, 6 to 12
                                // gives a fixed 6 rows, and 5 or fewer gives n rows. For example,
                                // 8 values fill all 6 left cells and the top 2 right cells.
                                if (resultTex3Col.Count > 12)
                                {
                                    row = resultTex3Col.Count % 2 > 0 ? resultTex3Col.Count / 2 + 1 : resultTex3Col.Count / 2;
                                }
                                if (resultTex3Col.Count <= 12)
                                {
                                    row = 6;
                                }
                                if (resultTex3Col.Count <= 5)
                                {
                                    row = resultTex3Col.Count;
                                }
                                var matrix = new string[row, col];
                                var x = 0;
                                // Column-major fill: the left column takes the first row-count
                                // values and the right column takes the rest.
                                for (var i = 0; i < col; i++)
                                {
                                    for (var j = 0; j < row; j++)
                                    {
                                        if (resultTex3Col.Count > x)
                                            matrix[j, i] = resultTex3Col[x++];
                                    }
                                }
                                for (var j = 0; j < row; j++)
                                {
                                    for (var i = 0; i < col; i++)
                                    {
                                        // Rows end with \\ and, unlike the other tables, get no
                                        // \hline.
                                        valOptions2Col = valOptions2Col + matrix[j, i] + (i != col - 1 ? " & " : " \\\\ ");
                                    }
                                }
                            }
                            texTemplateFile = texTemplateFile.Replace(line, valOptions2Col, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lays out <specialList> values in four columns, using the same prefix
                        // matching and "[]" skipping as <list>.
                        if (line.Contains("<specialList>"))
                        {
                            var fieldName = line.Replace("<specialList>", "", StringComparison.InvariantCultureIgnoreCase);
                            var resultTex5Col = new List<string>();
                            foreach (var resultKey in results.Keys)
                            {
                                if (resultKey.StartsWith(fieldName) && results[resultKey] != "[]")
                                {
                                    resultTex5Col.Add(NormilizeTexString(results[resultKey]));
                                }
                            }
                            var valOptions4Col = "";
                            if (resultTex5Col.Any())
                            {
                                int col = 4;
                                int row = 0;
                                // Row count: more than 20 values gives ceil(n/4) rows, 6 to 20
                                // gives a fixed 5 rows, and 5 or fewer gives n rows, which puts
                                // every value in the first column. For example, 12 values fill the
                                // columns 5, 5, 2 and 0 deep.
                                if (resultTex5Col.Count > 20)
                                {
                                    row = resultTex5Col.Count % 4 > 0 ? resultTex5Col.Count / 4 + 1 : resultTex5Col.Count / 4;
                                }
                                if (resultTex5Col.Count <= 20)
                                {
                                    row = 5;
                                }
                                if (resultTex5Col.Count <= 5)
                                {
                                    row = resultTex5Col.Count;
                                }
                                var matrix = new string[row, col];
                                var x = 0;
                                for (var i = 0; i < col; i++)
                                {
                                    for (var j = 0; j < row; j++)
                                    {
                                        if (resultTex5Col.Count > x)
                                            matrix[j, i] = resultTex5Col[x++];
                                    }
                                }
                                // Each row ends with \\ followed by \hline.
                                for (var j = 0; j < row; j++)
                                {
                                    for (var i = 0; i < col; i++)
                                    {
                                        valOptions4Col = valOptions4Col + matrix[j, i] + (i != col - 1 ? " & " : " \\\\ ");
                                    }
                                    valOptions4Col += "\\hline ";
                                }
                            }
                            texTemplateFile = texTemplateFile.Replace(line, valOptions4Col, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                // Removes conditional sections. An opening line such as
                // <hideSection>allergies;hasAllergies;false pairs with a closing line
                // <hideSection>allergies. The document is rebuilt from the lines this loop keeps,
                // and every tag line is left out.
                using (var reader = new StringReader(texTemplateFile))
                {
                    string line = string.Empty;
                    string lineToWrite = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("<hideSection>"))
                        {
                            var fieldName = line.Replace("<hideSection>", "", StringComparison.InvariantCultureIgnoreCase);
                            // The closing marker has no ';', so it splits into one part and is
                            // dropped without being evaluated.
                            var fieldArray = fieldName.Split(';');
                            if (fieldArray.Count() != 1)
                            {
                                var sectionName = fieldArray[0];
                                var fieldKey = "DataObject." + fieldArray[1];
                                var templateValue = fieldArray[2];
                                // The key is looked up with a "DataObject." prefix. When the key
                                // is missing, the section is kept and only the markers disappear.
                                if (results.ContainsKey(fieldKey))
                                {
                                    var fieldValue = results[fieldKey];
                                    // Hides when the value equals the template value, or when both
                                    // are empty or null. For example,
                                    // results["DataObject.hasAllergies"] = "false" hides the
                                    // allergies section.
                                    if (templateValue == fieldValue || (string.IsNullOrEmpty(templateValue) && string.IsNullOrEmpty(fieldValue)))
                                    {
                                        texTemplateFile = texTemplateFile.Replace(line, "", StringComparison.InvariantCultureIgnoreCase);
                                        // Reads and discards every line up to and including the
                                        // matching closing marker. Without a closing marker, the
                                        // rest of the document is discarded.
                                        while ((line = reader.ReadLine()) != null && line != "<hideSection>" + sectionName)
                                        {
                                        }
                                    }
                                }
                                texTemplateFile = texTemplateFile.Replace("<hideSection>" + sectionName, "", StringComparison.InvariantCultureIgnoreCase);
                            }
                        }
                        else
                        {
                            // Kept lines are rejoined with "\n", whatever line endings the
                            // template used.
                            lineToWrite = lineToWrite + line + "\n";
                        }
                    }
                    // The rebuilt text becomes the document for the following passes.
                    texTemplateFile = lineToWrite;
                }
                // Same mechanism as hideSection with the opposite test. The key is used exactly as
                // written, with no "DataObject." prefix, and the section is hidden when the value
                // differs from the template value.
                using (var reader = new StringReader(texTemplateFile))
                {
                    string lineToWrite = "";
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("<hideNotSection>"))
                        {
                            var fieldName = line.Replace("<hideNotSection>", "", StringComparison.InvariantCultureIgnoreCase);
                            var fieldArray = fieldName.Split(';');
                            if (fieldArray.Count() != 1)
                            {
                                var sectionName = fieldArray[0];
                                // example: <hideNotSection>requiredCheck;intakeViewModel.hasAlertTriggered;false;Status</hideNotSection>
                                var fieldKey = fieldArray[1];
                                var templateValue = fieldArray[2];
                                // A missing key keeps the section.
                                if (results.ContainsKey(fieldKey))
                                {
                                    var fieldValue = results[fieldKey];
                                    // Ordinal comparison. For example, a template value of "false"
                                    // with an actual value of "False" hides the section.
                                    if (templateValue != fieldValue)
                                    {
                                        texTemplateFile = texTemplateFile.Replace(line, "", StringComparison.InvariantCultureIgnoreCase);
                                        while ((line = reader.ReadLine()) != null && line != "<hideNotSection>" + sectionName)
                                        {
                                        }
                                    }
                                }
                                texTemplateFile = texTemplateFile.Replace("<hideNotSection>" + sectionName, "", StringComparison.InvariantCultureIgnoreCase);
                            }
                        }
                        else
                        {
                            lineToWrite = lineToWrite + line + "\n";
                        }
                    }
                    texTemplateFile = lineToWrite;
                }
                // Third section filter, using the same marker pairing and line rebuilding as the
                // two above.
                using (var reader = new StringReader(texTemplateFile))
                {
                    string lineToWrite = "";
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("<hideNotEmptySection>"))
                        {
                            var fieldName = line.Replace("<hideNotEmptySection>", "", StringComparison.InvariantCultureIgnoreCase);
                            var fieldArray = fieldName.Split(';');
                            if (fieldArray.Count() != 1)
                            {
                                var sectionName = fieldArray[0];
                                var fieldKey = fieldArray[1];
                                var templateValue = fieldArray[2];
                                if (results.ContainsKey(fieldKey))
                                {
                                    var fieldValue = results[fieldKey];
                                    // Hides when the values differ or when both are non-empty. The
                                    // section survives only when the template value is empty and
                                    // the field's value is the empty string; a null field value
                                    // counts as different and hides it.
                                    if (templateValue != fieldValue || (!string.IsNullOrEmpty(templateValue) && !string.IsNullOrEmpty(fieldValue)))
                                    {
                                        texTemplateFile = texTemplateFile.Replace(line, "", StringComparison.InvariantCultureIgnoreCase);
                                        while ((line = reader.ReadLine()) != null && line != "<hideNotEmptySection>" + sectionName)
                                        {
                                        }
                                    }
                                }
                                texTemplateFile = texTemplateFile.Replace("<hideNotEmptySection>" + sectionName, "", StringComparison.InvariantCultureIgnoreCase);
                            }
                        }
                        else
                        {
                            lineToWrite = lineToWrite + line + "\n";
                        }
                    }
                    texTemplateFile = lineToWrite;
                }
                // Final pass over every key in dictionary order. Keys ending in "[0]" open a
                // group, later keys ending in "]" extend it, and the next plain key or "[0]" key
                // writes the group into <\#field> wrapped in \bgroup\obeylines. This relies on an
                // array's indexed keys arriving next to each other.
                foreach (var resultKey in results.Keys)
                {
                    // Escaped once per key and reused for every substitution below.
                    var newVal = NormilizeTexString(results[resultKey]);

                    #region Skip Repeats
                    // For example, allergies[0]=Dust, allergies[1]=Pollen, then name=Ann turns
                    // <\#allergies> into "\bgroup\obeylines Dust, \newline Pollen\egroup ".
                    if (resultKey.EndsWith("[0]"))
                    {
                        // A new array starts while another group is still open, so the previous
                        // group is written out first.
                        if (firstRun)
                        {
                            firstRun = false;
                            // The group placeholder uses the field name without "[0]", such as
                            // <\#allergies>.
                            texTemplateFile = texTemplateFile.Replace("<\\#" + currentField + ">", "\\bgroup\\obeylines " + currentValue + "\\egroup ", StringComparison.InvariantCultureIgnoreCase);
                            texTemplateFile = texTemplateFile.Replace("<\\#" + resultKey + ">", newVal, StringComparison.InvariantCultureIgnoreCase);
                        }
                        // A group is now open for this "[0]" key, whether or not one was just
                        // closed.
                        firstRun = true;
                        // Only the first "[0]" occurrence is removed when deriving the group name.
                        currentField = resultKey.Replace("[0]", "", StringComparison.InvariantCultureIgnoreCase);
                        currentValue = newVal;
                    }
                    else if (resultKey.EndsWith("]"))
                    {
                        // Any key ending in "]" joins whichever group is open, so keys such as
                        // x[1] must directly follow x[0].
                        currentValue = currentValue + ", \\newline " + newVal;
                    }
                    #endregion
                    else
                    {
                        // Handles <hideNullOrEmpty> lines that mention this plain key: the tag is
                        // stripped, and the line is removed when the escaped value is null or
                        // empty.
                        using (var reader = new StringReader(texTemplateFile))
                        {
                            string line = string.Empty;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.Contains("<hideNullOrEmpty>") && line.Contains("<\\#" + resultKey + ">"))
                                {
                                    // This Replace uses ordinal comparison, unlike most others in
                                    // this method.
                                    var lineWithoutTag = line.Replace("<hideNullOrEmpty>", "");
                                    texTemplateFile = texTemplateFile.Replace(line, lineWithoutTag);
                                    // NormilizeTexString returns null for a null value, so a null
                                    // or empty value removes the line.
                                    if (string.IsNullOrEmpty(newVal))
                                    {
                                        texTemplateFile = texTemplateFile.Replace(lineWithoutTag, "", StringComparison.InvariantCultureIgnoreCase);
                                    }
                                }
                            }
                        }
                        // A plain key ends the open group, so the group is written before this
                        // key's own placeholder.
                        if (firstRun)
                        {
                            firstRun = false;
                            texTemplateFile = texTemplateFile.Replace("<\\#" + currentField + ">", "\\bgroup\\obeylines " + currentValue + "\\egroup ", StringComparison.InvariantCultureIgnoreCase);
                        }
                        // A null newVal removes the placeholder, because Replace treats a null
                        // replacement as an empty string.
                        texTemplateFile = texTemplateFile.Replace("<\\#" + resultKey + ">", newVal, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
                // Writes a group still open when the keys run out, such as an array that is the
                // last entry in the dictionary.
                if (firstRun)
                {
                    texTemplateFile = texTemplateFile.Replace("<\\#" + currentField + ">", "\\bgroup\\obeylines " + currentValue + "\\egroup ", StringComparison.InvariantCultureIgnoreCase);
                }
                // The GUID base name keeps concurrent reports from sharing .tex, .pdf or .log
                // files.
                var fileTemp = Path.Combine(FileSettingsFull.TemplateFolder ?? "", nonRepeatGuid.ToString() ?? "");
                // Strips tags left on lines whose key was never in results; any unfilled <\#key>
                // placeholders remain as literal text.
                texTemplateFile = texTemplateFile.Replace("<hideNullOrEmpty>", "", StringComparison.InvariantCultureIgnoreCase);
                System.IO.File.WriteAllText(fileTemp + ".tex", texTemplateFile);
                // Waits up to 60 seconds for LaTeX. The exit code is not checked, so a failed
                // compile shows up only on the next line.
                ProcessTex2PdfV2(nonRepeatGuid.ToString());
                // FileMode.Open throws when no PDF was produced, and that exception reaches the
                // catch block below.
                fileStream = new FileStream(fileTemp + ".pdf", FileMode.Open);
            }
            catch (Exception ex)
            {
                // Builds one message: a heading, the tail of the LaTeX log if one exists, and the
                // exception text.
                var stringError = new List<string>();
                stringError.Add("ERROR Trying to Create a PDF Report:");
                var logPath = Path.Combine(FileSettingsFull.TemplateFolder, nonRepeatGuid.ToString() + ".log");
                if (System.IO.File.Exists(logPath))
                {
                    var logLines = System.IO.File.ReadAllLines(logPath);
                    stringError.Add("LOG (last 50 lines) For Report Creation:");
                    for (int i = Math.Max(0, logLines.Count() - 50); i < logLines.Count(); i++)
                    {
                        stringError.Add(logLines[i]);
                    }
                }
                stringError.Add("ERROR as Reported:\n " + ex.ToString() + ";");
                // Posted before rethrowing, so the report goes out even though the caller receives
                // the exception.
                Slack.PostMessage(string.Join("\n", stringError.ToArray()));
                fileStream = null;
                // Rethrows with the original stack trace. The out stream is null, so callers must
                // not touch it after a failure.
                throw;
            }
        }
        /// <summary>
        /// Merges already compiled PDFs. Each entry is a base name without extension that resolves
        /// in TemplateFolder, because the LaTeX process runs there.
        /// </summary>
        private void CombineFiles(List<string> files, out Guid nonRepeatGuid, out FileStream fileStream)
        {
            // merge.tex must contain the marker "#files". The fallback document has no such
            // marker, so without merge.tex no pages would be included.
            var filename = Path.Combine(FileSettingsFull.TemplateFolder ?? "", "merge.tex");
            var texTemplateFile = _emptyTexDocument;
            if (System.IO.File.Exists(filename))
            {
                texTemplateFile = System.IO.File.ReadAllText(filename);
            }
            // pages=- includes every page of each file. For example, ["a","b"] becomes
            // "\includepdf[pages=-]{a.pdf} \includepdf[pages=-]{b.pdf}".
            var filesPrepared = string.Join(" ", files.Select(f => "\\includepdf[pages=-]{" + f + ".pdf}"));
            // Ordinal, case-sensitive replacement of every "#files" occurrence.
            texTemplateFile = texTemplateFile.Replace("#files", filesPrepared);
            nonRepeatGuid = Guid.NewGuid();
            // A fresh GUID, so the merged output never overwrites one of its own inputs.
            var fileTemp = Path.Combine(FileSettingsFull.TemplateFolder ?? "", nonRepeatGuid.ToString() ?? "");
            System.IO.File.WriteAllText(fileTemp + ".tex", texTemplateFile);
            // The input PDFs must still exist at this point, which holds because their cleanup
            // waits ninety seconds.
            ProcessTex2PdfV2(nonRepeatGuid.ToString());
            fileStream = new FileStream(fileTemp + ".pdf", FileMode.Open);

        }
        /// <summary>
        /// Receives multipart uploads and reports their count, total byte length and a temporary
        /// file path.
        /// </summary>
        [HttpPost("CombinePdf")]
        public async Task<IActionResult> CombinePdf(List<IFormFile> files)
        {
            // Sums the lengths of all uploads, empty ones included.
            var size = files.Sum(f => f.Length);

            // full path to file in temp location
            var filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            foreach (var formFile in files)
            {
                // Empty uploads are skipped for copying but still counted.
                if (formFile.Length > 0)
                {
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        await formFile.CopyToAsync(stream);
                    }
                }
            }
            return Ok(new
            {
                count = files.Count,
                size,
                filePath
            });
        }
        /// <summary>
        /// The size limit is lifted because requests can carry many data objects or base64-encoded
        /// PDFs. The MediatR handler returns the finished PDF bytes.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost("download")]
        public async Task<IActionResult> Download([FromBody] OldDownloadReportsRequest request, CancellationToken cancellationToken)
        {
            var byteArray = await Mediator.Send(request, cancellationToken).ConfigureAwait(false);
            return new FileContentResult(byteArray, "application/pdf");
        }
        /// <summary>
        /// Wraps the raw JSON body in an OldReportCreationRequest. The handler returns the PDF
        /// bytes, which are sent back whole.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        public async Task<IActionResult> CreateReport([FromBody] object dataObject, CancellationToken cancellationToken)
        {
            var request = new OldReportCreationRequest
            {
                DataObject = dataObject
            };
            var byteArray = await Mediator.Send(request, cancellationToken)
                .ConfigureAwait(false);

            return new FileContentResult(byteArray, "application/pdf");
        }
        /// <summary>
        /// Builds one merged PDF, either by rendering each data object through Template or, when
        /// Template is empty, by decoding each item as a base64 PDF. The parts are then combined
        /// with CombineFiles.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost("downloadold")]
        public IActionResult DownloadReports([FromBody] ALDANIX.Business.Request.DownloadReportsRequest request)
        {
            Guid outputFile;
            var filesToClean = new List<string>();
            FileStream reportsStream;
            // A non-empty Template selects rendering mode; otherwise every item must be a base64
            // string.
            if (!string.IsNullOrEmpty(request.Template))
            {
                // The cast throws InvalidCastException unless DataObjects is a List<object>.
                foreach (var dataObject in (List<object>)request.DataObjects)
                {
                    Guid nonRepeatGuid;
                    FileStream fileStream;
                    // Flattens the object into the key/value form that GenerateReport's passes and
                    // placeholders expect.
                    var results = Utilities.FlattenJson(dataObject);
                    GenerateReport(results, request.Template, out nonRepeatGuid, out fileStream);
                    // Only the file on disk is needed for merging, so the stream is closed at
                    // once.
                    fileStream.Dispose();
                    filesToClean.Add(nonRepeatGuid.ToString() ?? "");
                    // nonRepeatGuid is declared inside the loop, so each cleanup task captures its
                    // own value.
                    Task.Run(() => CleanupDataFolder(nonRepeatGuid.ToString()));
                }
            }
            else
            {
                foreach (var b64String in (List<object>)request.DataObjects)
                {
                    var nonRepeatGuid = Guid.NewGuid();
                    var fileTemp = Path.Combine(FileSettingsFull.TemplateFolder ?? "", nonRepeatGuid.ToString() + ".pdf");
                    // Convert.FromBase64String throws FormatException on invalid input, and
                    // (string) throws if the item is not a string.
                    var pdfBytes = Convert.FromBase64String((string)b64String);
                    System.IO.File.WriteAllBytes(fileTemp, pdfBytes);
                    filesToClean.Add(nonRepeatGuid.ToString());
                    Task.Run(() => CleanupDataFolder(nonRepeatGuid.ToString()));
                }
            }
            // Runs synchronously, well inside the ninety-second window before the part files are
            // deleted.
            CombineFiles(filesToClean, out outputFile, out reportsStream);
            // Also schedules cleanup of the merged output. The response stream is already open,
            // but the file must be streamed before the delay ends.
            Task.Run(() => CleanupDataFolder(outputFile.ToString()));
            return File(reportsStream, "application/pdf");
        }
        [HttpPost("ExportCSV")]
        public IActionResult ExportCSV([FromBody] object dataObject)
        {
            // A fresh GUID names the CSV that Export writes and then schedules for deletion.
            Guid csvGuid = Guid.NewGuid();
            return File(Export("csv", dataObject, csvGuid), "application/csv");
        }
        /// <summary>
        /// Appends rows to &lt;fileGuid&gt;.csv across several calls, so a client can send a large
        /// grid in pages and fetch the result later with GetCSV. The header is written only when
        /// the file does not yet exist.
        /// </summary>
        [HttpPost("AppendCsv")]
        public async Task<IActionResult> AppendCsv([FromBody] object dataObject)
        {
            // The body is converted to a JObject so fileGuid and data can be read by name.
            var requestObj = (JObject)JToken.FromObject(dataObject);
            // Guid.Parse throws when fileGuid is missing or not a valid GUID.
            Guid? csvGuid = Guid.Parse((string)requestObj["fileGuid"]);

            var jObj = (JObject)requestObj["data"];
            var columns = new List<GridColumnInfo>();
            List<GridColumnInfo> detailsColumns = new List<GridColumnInfo>();
            // detailsProp names an array on each item; when present, each detail entry becomes its
            // own CSV row.
            string detailsProp = (string)jObj["detailsProp"];

            string userLocalTime = (string)jObj["userLocalTime"];

            // The time zone is optional; userLocalTime is read either way and passed to every date
            // conversion.
            string userLocalTimeZone = "";
            if (jObj.ContainsKey("userLocalTimeZone"))
            {
                userLocalTimeZone = (string)jObj["userLocalTimeZone"];
            }

            int columnsCount = 0;
            // Both "columns" and "detailsColumns" must be present. An empty array skips
            // deserialization and keeps the empty list.
            if (jObj["columns"].Any())
            {
                columns = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GridColumnInfo>>((jObj["columns"]).ToString());
            }
            if (jObj["detailsColumns"].Any())
            {
                detailsColumns = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GridColumnInfo>>((jObj["detailsColumns"]).ToString());
            }
            if (!csvGuid.HasValue)
            {
                csvGuid = Guid.NewGuid();
            }
            // Same folder and naming as GetCSV, which reads this file back.
            var csvPath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", $"{csvGuid}.csv");
            // Checked before the writer creates the file, so only the first call of a series
            // writes the header row.
            bool writeHeaders = !System.IO.File.Exists(csvPath);

            var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                MissingFieldFound = null,
                ShouldSkipRecord = record => record.Row.Parser.Record.All(string.IsNullOrWhiteSpace)
            };

            // append: true creates the file on the first call and adds to it on later ones.
            using (var stringWriter = new StreamWriter(csvPath, append: true))
            using (var csv = new CsvWriter(stringWriter, csvConfig, leaveOpen: false))
            {
                // The header lists the column names followed by the details column names, matching
                // the field order of every full row.
                if (writeHeaders)
                {
                    foreach (var column in columns)
                    {
                        csv.WriteField(column.ColumnName);
                        columnsCount++;
                    }

                    foreach (var detailsColumn in detailsColumns)
                    {
                        csv.WriteField(detailsColumn.ColumnName);
                        columnsCount++;
                    }

                    csv.NextRecord();
                }

                // Each element of data must be a JSON object, or the cast throws.
                foreach (JObject val in jObj["data"])
                {
                    var valProps = val.Properties();
                    // Without detailsProp, both column lists are read from the item itself, giving
                    // one row per item.
                    if (string.IsNullOrEmpty(detailsProp))
                    {
                        foreach (var column in columns)
                        {
                            // Field names match case-insensitively. First throws
                            // InvalidOperationException when an item lacks a column's field.
                            var focusColumn = valProps.First(p => p.Name.Equals(column.FieldName, StringComparison.InvariantCultureIgnoreCase));
                            WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                        }
                        foreach (var column in detailsColumns)
                        {
                            var focusColumn = valProps.First(p => p.Name.Equals(column.FieldName, StringComparison.InvariantCultureIgnoreCase));
                            WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                        }
                        csv.NextRecord();

                        continue;
                    }

                    // With detailsProp, the parent's fields are repeated on every detail row.
                    var details = val[detailsProp];

                    // An item with no details still gets one row, holding only the parent columns.
                    if (details == null || !details.Any())
                    {
                        foreach (var column in columns)
                        {
                            var focusColumn = valProps.First(p => p.Name.Equals(column.FieldName, StringComparison.InvariantCultureIgnoreCase));
                            WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                        }
                        csv.NextRecord();
                    }
                    else
                    {
                        // For example, an item with three details gives three rows, each repeating
                        // the parent columns followed by that detail's columns.
                        foreach (JObject detail in details)
                        {
                            foreach (var column in columns)
                            {
                                var focusColumn = valProps.First(p => p.Name.Equals(column.FieldName, StringComparison.InvariantCultureIgnoreCase));
                                WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                            }
                            foreach (var column in detailsColumns)
                            {
                                var focusColumn = detail.Properties().First(p => p.Name.Equals(column.FieldName, StringComparison.InvariantCultureIgnoreCase));
                                WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                            }
                            csv.NextRecord();
                        }
                    }
                }
                // Flushes the buffered rows before the writers are disposed.
                stringWriter.Flush();
            }

            // The work is synchronous; the result is only wrapped in a completed task.
            return await Task.FromResult(Ok());
        }
        /// <summary>
        /// Builds the CSV, renders it through the csvToPdf template, and returns the PDF bytes.
        /// </summary>
        [HttpPost("ExportPDF")]
        public IActionResult ExportPDF([FromBody] object dataObject)
        {
            return File(Export("pdf", dataObject), "application/pdf");
        }

        /// <summary>
        /// Returns a CSV built by AppendCsv or Export and schedules its deletion ninety seconds
        /// later.
        /// </summary>
        [HttpGet("GetCSV")]
        public async Task<IActionResult> GetCSV([FromQuery] Guid guid)
        {
            var path = Path.Combine(FileSettingsFull.TemplateFolder ?? "", $"{guid}.csv");
            // FileMode.Open throws when the GUID has no file, for example after cleanup has
            // already run.
            var fs = new FileStream(path, FileMode.Open);
            // The response must finish streaming before the delay ends and the file is deleted.
            Task.Run(() => CleanupDataFolder(guid.ToString()));
            return File(fs, "application/csv");
        }


        /// <summary>
        /// Writes the grid to a GUID-named CSV. For "pdf" it also compiles the csvToPdf template,
        /// which reads that CSV by name. The chosen file is read fully into memory before
        /// returning, so the scheduled deletions do not affect the result.
        /// </summary>
        private byte[] Export(string fileType, object dataObject, Guid? csvGuid = null)
        {
            // The result is read by key like a JSON object: string settings plus columns,
            // detailsColumns and data arrays.
            var jObj = Utilities.CreateDictionary(dataObject);

            var columns = new List<GridColumnInfo>();
            List<GridColumnInfo> detailsColumns = new List<GridColumnInfo>();
            string detailsProp = (string)jObj["detailsProp"];

            string userLocalTime = (string)jObj["userLocalTime"];

            string userLocalTimeZone = "";
            if (jObj.ContainsKey("userLocalTimeZone"))
            {
                userLocalTimeZone = (string)jObj["userLocalTimeZone"];
            }

            int columnsCount = 0;
            
            // As in AppendCsv, both column keys must be present, and empty arrays leave the lists
            // empty.
            if (jObj["columns"].Any())
            {
                columns = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GridColumnInfo>>((jObj["columns"]).ToString());
            }
            if (jObj["detailsColumns"].Any())
            {
                detailsColumns = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GridColumnInfo>>((jObj["detailsColumns"]).ToString());
            }
            if (!csvGuid.HasValue)
            {
                csvGuid = Guid.NewGuid();
            }
            var csvPath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", $"{csvGuid}.csv");

            var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                MissingFieldFound = null,
                ShouldSkipRecord = record => record.Row.Parser.Record.All(string.IsNullOrWhiteSpace)
            };

            // The GUID is normally new, so the file starts empty and gets exactly one header row.
            using (var stringWriter = new StreamWriter(csvPath, append: true))
            using (var csv = new CsvWriter(stringWriter, csvConfig, leaveOpen: false))
            {
                // columnsCount counts both header lists and later sets the width of each PDF
                // column.
                foreach (var column in columns)
                {
                    csv.WriteField(column.ColumnName);
                    columnsCount++;
                }
                foreach (var detailsColumn in detailsColumns)
                {
                    csv.WriteField(detailsColumn.ColumnName);
                    columnsCount++;
                }
                csv.NextRecord();
                // The row expansion matches AppendCsv: one row per item, one per detail entry, or
                // a parent-only row when details are missing or empty.
                foreach (JObject val in jObj["data"])
                {
                    if(string.IsNullOrEmpty(detailsProp))
                    {
                        foreach (var column in columns)
                        {
                            // Upper-casing both names makes the match case-insensitive. First
                            // throws when a field is missing.
                            var focusColumn = val.Properties().First(p => p.Name.ToUpper() == column.FieldName.ToUpper());
                            WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                        }
                        foreach (var column in detailsColumns)
                        {
                            var focusColumn = val.Properties().First(p => p.Name.ToUpper() == column.FieldName.ToUpper());
                            WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                        }
                        csv.NextRecord();

                        continue;
                    }

                    var details = val[detailsProp];

                    if (details == null || !details.Any())
                    {
                        foreach (var column in columns)
                        {
                            var focusColumn = val.Properties().First(p => p.Name.ToUpper() == column.FieldName.ToUpper());
                            WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                        }
                        csv.NextRecord();
                    }
                    else
                    {
                        foreach (JObject detail in details)
                        {
                            foreach (var column in columns)
                            {
                                var focusColumn = val.Properties().First(p => p.Name.ToUpper() == column.FieldName.ToUpper());  
                                WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                            }
                            foreach (var column in detailsColumns)
                            {
                                var focusColumn = detail.Properties().First(p => p.Name.ToUpper() == column.FieldName.ToUpper());
                                WriteValueToCSV(csv, focusColumn, column.DataType, userLocalTime, userLocalTimeZone);
                            }
                            csv.NextRecord();
                        }
                    }
                }
                stringWriter.Flush();
            }

            string filename = csvPath;
            // Any other fileType returns the CSV bytes unchanged.
            if (fileType.ToLower() == "pdf")
            {
                string csvReportFileName = "csvToPdf";

                // csvToPdf.tex must contain "#filename" and "#columnWidth"; the fallback document
                // has neither marker.
                var tempFile = Path.Combine(FileSettingsFull.TemplateFolder ?? "", csvReportFileName + ".tex");
                var texTemplateFile = _emptyTexDocument;
                if (System.IO.File.Exists(tempFile))
                {
                    texTemplateFile = System.IO.File.ReadAllText(tempFile);
                }
                Guid nonRepeatGuid = Guid.NewGuid();
                var fileTemp = Path.Combine(FileSettingsFull.TemplateFolder ?? "", nonRepeatGuid.ToString() ?? "");
                // Splits a total width of 33 evenly across columns. For example, 6 columns give
                // 5.5 each.
                var cols = 33.0 / columnsCount;
                // Only the file name is inserted; LaTeX finds the CSV because it runs in
                // TemplateFolder.
                texTemplateFile = texTemplateFile.Replace("#filename", $"{csvGuid}.csv");
                texTemplateFile = texTemplateFile.Replace("#columnWidth", $"{cols}");
                System.IO.File.WriteAllText(fileTemp + ".tex", texTemplateFile);
                // Compiles synchronously, so the PDF exists, if compilation succeeded, before its
                // bytes are read.
                ProcessTex2PdfV2(nonRepeatGuid.ToString());
                filename = fileTemp + ".pdf";
                // Removes the PDF's .tex, .pdf and log files ninety seconds later.
                Task.Run(() => CleanupDataFolder(nonRepeatGuid.ToString()));
            }
            // Removes the CSV ninety seconds later. This also runs for CSV exports, whose bytes
            // are already being returned.
            Task.Run(() => CleanupDataFolder(csvGuid.ToString()));
            // Reads either the CSV or the compiled PDF. File.ReadAllBytes throws if the PDF was
            // not produced.
            return System.IO.File.ReadAllBytes(filename);
        }

        /// <summary>
        /// Writes one CSV field, formatted according to the column's declared .NET type name.
        /// </summary>
        private void WriteValueToCSV(CsvWriter csv, JProperty val, string columnType, string userLocalTime, string userLocalTimeZone)
        {
            // Starts from the token's text; values that fail to parse as dates are written as they
            // are.
            string fieldVal = Convert.ToString(val.Value);

            switch (columnType)
            {
                // Full timestamps are converted with the user's local time values, then written
                // with the server culture's default format.
                case "System.DateTime":
                    DateTime dt;
                    if (DateTime.TryParse(fieldVal, out dt))  // look for every date, and convert it
                    {
                        dt = dt.ToUserTimeZone(userLocalTime, userLocalTimeZone);
                        fieldVal = dt.ToString();
                    }
                    break;
                // Date-only values are written as a short date with no time-zone conversion.
                case "System.DateOnly":
                    DateTime date;
                    if (DateTime.TryParse(fieldVal, out date))
                    {
                        fieldVal = date.ToShortDateString();
                    }
                    break;
                // Converted like System.DateTime but written as a short date, so the conversion
                // can change the calendar day.
                case "System.Date":
                    DateTime newdate;
                    if (DateTime.TryParse(fieldVal, out newdate))
                    {
                        newdate = newdate.ToUserTimeZone(userLocalTime, userLocalTimeZone);
                        fieldVal = newdate.ToShortDateString();
                    }
                    break;
                default:
                    break;
            }

            // Checked after the switch, so an array value replaces any date formatting with its
            // distinct elements joined by commas.
            if (val.Value.Type == JTokenType.Array)
            {
                fieldVal = string.Join(',', ((JArray)val.Value).Distinct().AsEnumerable());
            }

            // CsvWriter adds quoting when the joined text contains commas.
            csv.WriteField(fieldVal);
        }
        
        /// <summary>
        /// Replaces commas, the ↵ character and CRLF pairs with spaces, then trims. A null value
        /// stays null.
        /// </summary>
        private string CutStringForPDF(string value)
        {
            return value?.Replace(",", " ").Replace("↵", " ").Replace("\r\n", " ").Trim();
        }

        /// <summary>
        /// Deletes every file sharing a base name once ninety seconds have passed. Callers start it
        /// with Task.Run and do not await it.
        /// </summary>
        private async Task CleanupDataFolder(string fileBase)
        {
            // Strips an extension, so "abc.pdf" and "abc" remove the same set of files.
            fileBase = Path.GetFileNameWithoutExtension(fileBase);

            // ReportCreationRequest should not have been cached, so wait a min and cleanup
            await Task.Delay(90000);

            // File.Delete does nothing for paths that do not exist, so these two calls tolerate
            // missing files.
            var fPath = Path.Combine(FileSettingsFull.TemplateFolder ?? "", fileBase ?? "");
            System.IO.File.Delete(fPath + ".tex");
            System.IO.File.Delete(fPath + ".pdf");

            // Catches the remaining outputs with the same base name, such as .log, .aux and .csv
            // files.
            DirectoryInfo di = new DirectoryInfo(FileSettingsFull.TemplateFolder);
            foreach (var file in di.EnumerateFiles(fileBase + ".*"))
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Compiles &lt;base&gt;.tex in TemplateFolder; the PDF and log are written there with the
        /// same base name.
        /// </summary>
        private void ProcessTex2PdfV2(string baseFileName)
        {
            // using disposes the Process handle when the method returns, whether the compile
            // finished or was killed.
            using var p = new Process();
            p.EnableRaisingEvents = false;
            // LatexCommand must be an executable that the server can start.
            p.StartInfo.FileName = PdfSetting.LatexCommand;
            p.StartInfo.WorkingDirectory = FileSettingsFull.TemplateFolder;
            // The file name is quoted so paths with spaces pass as one argument. nonstopmode keeps
            // LaTeX from pausing for input on errors.
            p.StartInfo.Arguments = "\"" + baseFileName + ".tex\"" + " -interaction=nonstopmode -quiet";
            p.Start();
            // Waits at most 60 seconds and then kills the process; a killed run usually leaves no
            // PDF for the caller to open.
            if (!p.WaitForExit(60000))
            {
                p.Kill();
            }
        }

        /// <summary>
        /// Escapes text so that LaTeX prints it literally. The backslash is replaced first, so
        /// backslashes added by later replacements are not escaped again. $, { and } are escaped
        /// before the symbol replacements that insert them, so ≥ becomes "$ \geq $" unharmed. For
        /// example, "50% &amp; up" becomes "50\% \&amp; up", and "\n\n\n\n" collapses to "\n\n".
        /// </summary>
        private string NormilizeTexString(string tex)
        {
            // A null input stays null, which later Replace calls treat as an empty string.
            if (tex == null) return null;
            // Normailise for tex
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
                .Replace("’","\\textquotesingle ");

            return tex;
        }
    }
}
