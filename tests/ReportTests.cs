/*
 * Drives the report endpoints of an in-memory service end to end and checks the resulting PDFs by
 * their extracted text. Each test gets a fresh ServiceHost whose template folder receives the
 * templates the test needs, plus a temporary folder where the local storage service keeps
 * encrypted reports. Create posts an order report, and the response JSON is reused as the report
 * list for the download and prepare endpoints. FollowText and Flat turn the returned links or
 * bytes into text with whitespace collapsed, so assertions match regardless of layout line breaks.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExtensionsCore.Tests
{
    public class ReportTests : IDisposable
    {
        private readonly ServiceHost _host = new ServiceHost();
        /// <summary>
        /// Reports stored through Settings land here, and each report's storageLocation is resolved
        /// relative to this folder.
        /// </summary>
        private readonly string _store = Directory.CreateTempSubdirectory("extensions-core-store-").FullName;

        public ReportTests()
        {
            // A hidden section may run to the end of the template.
            _host.WriteTemplate("order.tex", "\\documentclass{article}\n\\begin{document}\nOrder <\\#DataObject.KeyToUpper> for <\\#DataObject.Patient>.\n\n<inlineList>DataObject.Tests|No tests.|.\n\nTubes: <\\#DataObject.Tubes>\n\\end{document}\n<hideSection>tail;KeyToUpper;ORD1\n");
        }

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Sent with every storing request, so the service keeps reports with its local service
        /// under _store.
        /// </summary>
        private object Settings => new { serviceToUse = "local", reportStorageLocation = _store };
        /// <summary>
        /// These are the keys that LoadDecryptedFile is given in ReportIsCreatedAndStoredEncrypted
        /// to read a stored file back.
        /// </summary>
        private static object Keys => new { cryptKey = "k1", authKey = "a1" };

        private async Task<JObject> Create(string key)
        {
            // The name holds a space, '#' and '%', which have meaning in URLs and in LaTeX, so
            // every later download runs with such a name. The data object has no Tests, so the
            // inline list prints its fallback, as in 'Order ORD1 for Pat ORD1. No tests. Tubes:
            // red'.
            var response = await _host.PostJson("api/report", new
            {
                template = "order", clientCode = "C1", keys = Keys, settings = Settings,
                info = new { name = key + " #1 50%.pdf", typeOfReport = "Lab", attachedToKey = key },
                dataObject = new { KeyToUpper = key, Patient = "Pat " + key, Tubes = new[] { "red" } },
            });
            // The parsed body is the stored report's info, sent back unchanged in the reports
            // arrays of the download and prepare requests.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private async Task<string> FollowText(string link)
        {
            // Links are absolute, but the test server is in memory, so only the path and query go
            // through its client.
            var pdf = await _host.Client.GetByteArrayAsync(new Uri(link).PathAndQuery);
            return Regex.Replace(ServiceHost.PdfText(pdf), @"\s+", " ");
        }

        private static string Flat(byte[] pdf) => Regex.Replace(ServiceHost.PdfText(pdf), @"\s+", " ");

        [Fact]
        public async Task ReportIsCreatedAndStoredEncrypted()
        {
            var info = await Create("ORD1");

            // Storing moves the PDF out of the info: its bytes come back null, and storageLocation
            // names the file relative to the store folder.
            Assert.Equal(JTokenType.Null, info["attachmentFileBytes"].Type);
            // The stored file carries the .encrypted extension in place of the name's own.
            var stored = Path.ChangeExtension(Path.Combine(_store, (string)info["storageLocation"]), ".encrypted");
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await ExtensionsCore.Encryption.AESHMAC512.LoadDecryptedFile(stored, "k1", "a1", default)));
            // The raw file read as text shows no PDF header, so what is on disk is not the plain
            // PDF.
            Assert.DoesNotContain("%PDF", File.ReadAllText(stored));
        }

        [Fact]
        public async Task StoredReportsAreFetchedAndMerged()
        {
            var one = await Create("ORD1");
            var two = await Create("ORD2");
            // This report was never stored, so its place in the merged PDF holds the 'Report not
            // found' text asserted below.
            var gone = new JObject { ["name"] = "GONE.pdf", ["storageLocation"] = "0/GONE.pdf" };

            var single = await (await _host.PostJson("api/report/download", new { clientCode = "C1", keys = Keys, settings = Settings, reports = new[] { one } })).Content.ReadAsStringAsync();
            var several = await (await _host.PostJson("api/report/download", new { clientCode = "C1", keys = Keys, settings = Settings, reports = new[] { one, two, gone } })).Content.ReadAsStringAsync();

            Assert.Matches(@"^http://127\.0\.0\.1:5000/api/pdf/download/_[0-9a-f-]+/1_Reports$", single);
            Assert.Contains("Order ORD1 for Pat ORD1. No tests. Tubes: red", await FollowText(single));
            // The expected order puts ORD2 before ORD1, the reverse of the request, with the
            // missing report last.
            Assert.Matches("Order ORD2.*Order ORD1.*Report not found", await FollowText(several));
        }

        [Fact]
        public async Task PreparedLinkGivesTheMergedReports()
        {
            var reports = new[] { await Create("ORD1"), await Create("ORD2") };

            var link = await (await _host.PostJson("api/report/prepare", new { clientCode = "C1", keys = Keys, settings = Settings, reports })).Content.ReadAsStringAsync();
            // The first visit answers with a redirect to the merged PDF.
            var redirect = await _host.Client.GetAsync(new Uri(link).PathAndQuery);

            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            Assert.Matches("Order ORD2.*Order ORD1", await FollowText(redirect.Headers.Location.ToString()));
            // A second visit to the same link gets 204 No Content, so a prepared link serves its
            // reports only once.
            Assert.Equal(HttpStatusCode.NoContent, (await _host.Client.GetAsync(new Uri(link).PathAndQuery)).StatusCode);
        }

        [Fact]
        public async Task SummaryHasABlockPerRecord()
        {
            // The trailing <SubTemplateStart> after \end{document} has no end marker; the
            // assertion shows that the closed block is still repeated once per record.
            _host.WriteTemplate("summary.tex", "\\documentclass{article}\n\\begin{document}\nSummary\n<SubTemplateStart>\n\nPatient <\\#DataObject.Patient>: <\\#DataObject.Result>\n<SubTemplateEnd>\n\nEnd.\n\\end{document}\n<SubTemplateStart>\nunclosed\n");
            // Three records share key S1 and give three blocks, in the order of the array.
            var records = new[] { ("Ann", "normal"), ("Bo", "high"), ("Cy", "low") }.Select(r => new { key = "S1", Patient = r.Item1, Result = r.Item2 });

            var response = await _host.PostJson("api/report/summary", new { template = "summary", clientCode = "C1", dataObjects = records });

            Assert.Matches("Summary Patient Ann: normal Patient Bo: high Patient Cy: low End", Flat(await response.Content.ReadAsByteArrayAsync()));
            // Its files, named after the request's base with a suffix, are removed.
            for (var i = 0; i < 50 && Directory.GetFiles(_host.TemplateFolder, "_*").Any(); i++) await Task.Delay(100);
            // The polling above allows up to 50 × 100 ms, five seconds, for the removal to finish
            // before this check.
            Assert.Empty(Directory.GetFiles(_host.TemplateFolder, "_*"));
        }

        /// <summary>
        /// Main holds ###Inner1, Inner1 holds ###Inner2 and Inner2 holds ###Inner3, so each level
        /// nests the next; the last block opens without an end marker, and &lt;Engine&gt; names the
        /// LaTeX program.
        /// </summary>
        private const string Manifest = @"<Engine>pdflatex.exe
\documentclass{article}
\begin{document}
###Main
\end{document}
<SubTemplateStart>###Main
Facility <\#DataObject.FacilityName>:
###Inner1
<SubTemplateEnd>
<SubTemplateStart>###Inner1
test <\#DataObject.TestsString>:
###Inner2
<SubTemplateEnd>
<SubTemplateStart>###Inner2
tube <\#DataObject.Tube>:
###Inner3
<SubTemplateEnd>
<SubTemplateStart>###Inner3
sample <\#DataObject.SampleId>
<SubTemplateEnd>
<SubTemplateStart>###Unclosed
";

        /// <summary>
        /// Without groupBy, North's CBC records each fill their own tube line, so N1, N2 and N3
        /// keep their order. With Tube as a third key, N1 and N3 share the red group and its
        /// ###Inner3 lists both samples; groups follow first appearance, so red (from N1) precedes
        /// blue (from N2). setPageNumbers adds 'Page 1 of 1' after the page number.
        /// </summary>
        [Theory]
        [InlineData("", true, "Facility North: test CBC: tube red: sample N1 tube blue: sample N2 tube red: sample N3 test Lipid: tube red: sample N4 Facility South: test CBC: tube red: sample S1 1 Page 1 of 1")]
        [InlineData("facilityName,TestsString,Tube", false, "Facility North: test CBC: tube red: sample N1 sample N3 tube blue: sample N2 test Lipid: tube red: sample N4 Facility South: test CBC: tube red: sample S1 1")]
        public async Task ManifestIsGrouped(string groupBy, bool pageNumbers, string expected)
        {
            // Two groups fill ###Inner2 per record; three fill ###Inner3 per record under it.
            _host.WriteTemplate("manifest.tex", groupBy == "" ? Manifest.Replace("###Inner3\n", "sample <\\#DataObject.SampleId>\n") : Manifest);
            // Five records: North has four under two tests, South has one.
            var records = new[] { ("North", "CBC", "red", "N1"), ("North", "CBC", "blue", "N2"), ("North", "CBC", "red", "N3"), ("North", "Lipid", "red", "N4"), ("South", "CBC", "red", "S1") }
                .Select(r => new { facilityName = r.Item1, TestsString = r.Item2, Tube = r.Item3, SampleId = r.Item4 });

            var response = await _host.PostJson("api/report/manifest", new
            {
                template = "manifest", clientCode = "C1", dataObjects = records, setPageNumbers = pageNumbers,
                dataRequest = new { groupBy = groupBy.Split(',', StringSplitOptions.RemoveEmptyEntries) },
            });

            Assert.Equal(expected, Flat(await response.Content.ReadAsByteArrayAsync()).Trim());
        }

        [Fact]
        public async Task ManifestOrderResultsHoldOnlyTheirOwnLabels()
        {
            _host.WriteTemplate("labels.tex", "\\documentclass{article}\n\\begin{document}\n###Main\n\\end{document}\n<SubTemplateStart>###Main\n###Inner1\n<SubTemplateEnd>\n<SubTemplateStart>###Inner1\n###Inner2\n<SubTemplateEnd>\n"
                + "<SubTemplateStart>###Inner2\nsample <\\#DataObject.SampleId>: ###Labels; results: ###OrderResultsLabels\n<SubTemplateEnd>\n"
                + "<SubTemplateStart>###Labels\nlabel <\\#DataObject.Labels.Name>\n<SubTemplateEnd>\n<SubTemplateStart>###OrderResultsLabels\nresult <\\#DataObject.OrderResults.Name>\n<SubTemplateEnd>\n");
            // One record with one label and one order result; the expected text shows ###Labels
            // and ###OrderResultsLabels each filled only from its own array.
            var record = new { facilityName = "North", TestsString = "CBC", SampleId = "N1", Labels = new[] { new { Name = "L1" } }, OrderResults = new[] { new { Name = "R1" } } };

            var response = await _host.PostJson("api/report/manifest", new { template = "labels", clientCode = "C1", dataObjects = new[] { record }, dataRequest = new { groupBy = new string[0] } });

            Assert.Equal("sample N1: label L1 ; results: result R1 1", Flat(await response.Content.ReadAsByteArrayAsync()).Trim());
        }

        [Fact]
        public async Task DataObjectsAndBase64PdfsAreMergedIntoTheResult()
        {
            // With a template, each data object becomes its own rendered order: Tests are joined
            // with ', ', and an empty Tests list gives the fallback text. The response body is the
            // merged PDF in base64.
            var merged = await (await _host.PostJson("api/report/merge", new { template = "order", dataObjects = new[] { new { KeyToUpper = "M1", Patient = "Ann", Tests = new[] { "CBC", "50% lipid" }, Tubes = new[] { "red", "blue" } }, new { KeyToUpper = "M2", Patient = "Bo", Tests = new string[0], Tubes = new[] { "green" } } } })).Content.ReadAsStringAsync();
            Assert.Matches(@"Order M1 for Ann\. CBC, 50% lipid\. Tubes: red, blue .*Order M2 for Bo\. No tests\. Tubes: green", Flat(Convert.FromBase64String(merged)));

            // Without a template, base64 PDF strings are merged in order, so passing the first
            // result twice gives M1, M2, M1, M2.
            var again = await (await _host.PostJson("api/report/merge", new { dataObjects = new[] { merged, merged } })).Content.ReadAsStringAsync();
            Assert.Matches("Order M1.*Order M2.*Order M1.*Order M2", Flat(Convert.FromBase64String(again)));
        }
    }
}
