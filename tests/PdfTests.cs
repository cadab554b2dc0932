/*
 * Integration tests that post JSON to the PDF endpoints of a ServiceHost and check the returned
 * bytes, mostly through the extracted PDF text. They cover template markers, the listing shown
 * when no template exists, merging, serving generated files, grid export to CSV and PDF in the
 * user's zone, CSV appended in parts, and upload counting. xUnit creates a new instance for each
 * test, so every test gets its own host with the person template, and Dispose stops that host.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExtensionsCore.Tests
{
    public class PdfTests : IDisposable
    {
        /// <summary>
        /// As the expected text reads these markers: hideSection hides its text when the field
        /// equals the value, hideNotSection when the field differs, and hideNotEmptySection when
        /// the field is not empty. &lt;patientsInfos&gt; fills &lt;info&gt; from Info.
        /// &lt;inlineList&gt; joins the items, or gives the text after the first bar when there are
        /// none, and ends with the text after the second bar.
        /// </summary>
        private const string PersonTemplate = @"\documentclass{article}
\begin{document}
Name: <\#DataObject.Name> from <\#DataObject.City>

\begin{tabular}{ll}
<list>DataObject.Pets
\end{tabular}

<hideSection>vip;Vip;false
VIP customer
<hideSection>vip
<hideNotSection>kids;Kids;yes
Has kids
<hideNotSection>kids
<hideNotEmptySection>noted;Kids;
Kids noted
<hideNotEmptySection>noted
<patientsInfos>Info;info
Info: <info>
</patientsInfos>
Pets: <\#DataObject.Pets>

<inlineList>DataObject.Pets|No pets.|.

End.
\end{document}
<hideSection>tail;Vip;true
A hidden section may run to the end.
";
        private readonly ServiceHost _host = new ServiceHost();

        public PdfTests()
        {
            _host.WriteTemplate("person.tex", PersonTemplate);
        }

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Fails the test on any status but 200, so callers only handle the body.
        /// </summary>
        private async Task<byte[]> Post(string url, object body)
        {
            var response = await _host.PostJson(url, body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Collapses every run of white space, line breaks included, into one space, so text split
        /// across PDF lines still matches.
        /// </summary>
        private static string Flat(string text) => Regex.Replace(text, @"\s+", " ");

        /// <summary>
        /// Info holds a percent sign, which starts a comment in LaTeX, so finding "50% done" in the
        /// PDF shows that the value was escaped.
        /// </summary>
        private static object Person(string name, string vip, string kids, params string[] pets) =>
            new { Name = name, City = "Oslo", Vip = vip, Kids = kids, Info = "50% done", Pets = pets };

        private static int Pages(byte[] pdf) => PdfSharpCore.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import).PageCount;

        [Fact]
        public async Task TemplateIsFilledWithHiddenSectionsAndLists()
        {
            // The first person has Vip "true", Kids "yes" and two pets. The second has Vip
            // "false", Kids "no" and seven pets.
            var ann = Flat(ServiceHost.PdfText(await Post("api/pdf", new { template = "person", dataObject = Person("Ann Lee", "true", "yes", "cat", "dog") })));
            var bo = Flat(ServiceHost.PdfText(await Post("api/pdf", new { template = "person", dataObject = Person("Bo", "false", "no", "a", "b", "c", "d", "e", "f", "g") })));

            Assert.Contains("Name: Ann Lee from Oslo", ann);
            Assert.Contains("VIP customer", ann);
            Assert.Contains("Has kids", ann);
            Assert.Matches("cat.*dog", ann);
            Assert.DoesNotContain("Kids noted", ann);
            Assert.Contains("Info: 50% done", ann);
            Assert.Contains("Pets: cat, dog", ann);
            Assert.Contains("cat, dog. End.", ann);
            Assert.Contains("Name: Bo from Oslo", bo);
            Assert.DoesNotContain("VIP customer", bo);
            Assert.DoesNotContain("Has kids", bo);
            // Seven items take two columns of six rows: a and g share the first row.
            Assert.Matches(@"a g", bo);
        }

        [Fact]
        public async Task EachSampleTestTakesItsOwnLocationTemplate()
        {
            // The expected text shows how the <T> blocks are chosen. The PCR item takes the PCR
            // block and renders its locations with onePoint. The other item takes the default
            // block and gets one severalPoints line per location.
            _host.WriteTemplate("samples.tex", @"\documentclass{article}
\begin{document}
<listTemplated>DataObject.SampleTests
<T>default
Test <\#Name>: <SampleLocation>
</T>
<T>TestType;PCR;onePoint
PCR <\#Name>: <SampleLocation>
</T>
<T>severalPoints
point <pointNumber> at <\#Site>
</T>
<T>onePoint
types <\#SampleTypes>
</T>
<T>sampleLocation
#Main.
</T>
</listTemplated>
\end{document}
");
            var locations = new[] { 10, 50 }.Select(x => new { Point = new { X = x, Y = 20, Width = 100, Height = 100 }, Details = new { Site = "arm " + x } });
            var tests = new object[] { new { Name = "Flu", TestType = "PCR", SampleTypes = new[] { "swab", "saliva" }, SampleLocation = locations }, new { Name = "CBC", TestType = "Blood", SampleLocation = locations } };

            var text = Flat(ServiceHost.PdfText(await Post("api/pdf", new { template = "samples", dataObject = new { SampleTests = tests } })));

            // <pointNumber> counts from 1 in list order. SampleTypes is joined with ", ", as in a
            // plain placeholder.
            Assert.Contains("PCR Flu: types swab, saliva . Test CBC: point 1 at arm 10 point 2 at arm 50 .", text);
        }

        [Fact]
        public async Task MissingTemplateListsTheData()
        {
            var data = new Dictionary<string, string> { ["Name"] = "Bo Ek", ["City"] = "Rome", ["Rate%"] = "5" };
            var text = Flat(ServiceHost.PdfText(await Post("api/pdf", new { template = "nosuch", dataObject = data })));
            var unnamed = Flat(ServiceHost.PdfText(await Post("api/pdf", new { dataObject = data })));
            // The same listing is expected whether the template is unknown, not named at all, or
            // used through the downloadold merge.
            var merged = Flat(ServiceHost.PdfText(await Post("api/pdf/downloadold", new { template = "nosuch", dataObjects = new[] { new { dataObject = data } } })));

            // Each field is listed as its full path under DataObject, a colon with spaces around
            // it, then the value. Rate% checks escaping in keys.
            Assert.Contains("DataObject.Name : Bo Ek", text);
            Assert.Contains("DataObject.City : Rome", text);
            Assert.Contains("DataObject.Rate% : 5", text);
            Assert.Contains("DataObject.Rate% : 5", unnamed);
            Assert.Contains("DataObject.Rate% : 5", merged);
        }

        [Fact]
        public async Task FailedReportLeavesTheTemplateFolder()
        {
            _host.WriteTemplate("broken.tex", "\\documentclass{article}\n\\begin{document}\n\\input{nopart}\n\\end{document}\n");

            var response = await _host.PostJson("api/pdf", new { template = "broken", dataObject = new { Name = "Ann" } });
            // The wait gives any cleanup after the failure time to finish before the folder is
            // checked.
            await Task.Delay(1000);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // A file already present in the template folder must survive the failed report.
            Assert.True(File.Exists(Path.Combine(_host.TemplateFolder, ".gitignore")));
        }

        [Theory]
        [InlineData("api/pdf/download")]
        [InlineData("api/pdf/downloadold")]
        public async Task DataObjectsAndBase64PdfsAreMergedInOrder(string url)
        {
            // Three people give three pages, one each, in the order sent. The first and third have
            // no pets, so their inline list reads "No pets.".
            var merged = await Post(url, new { template = "person", dataObjects = new[] { Person("Ann", "true", "no"), Person("Bo", "true", "no", "fish"), Person("Cy", "true", "no") }.Select(p => new { dataObject = p }) });
            Assert.Equal(3, Pages(merged));
            Assert.Matches(@"Name: Ann.*No pets\..*Name: Bo.*Pets: fish.*fish\..*Name: Cy.*No pets\.", Flat(ServiceHost.PdfText(merged)));

            var sample = await _host.Client.GetByteArrayAsync("api/pdf/download");
            // Strings in dataObjects are read as base64 PDFs and appended whole: the three-page
            // merge plus the one-page sample gives four pages.
            var twice = await Post(url, new { dataObjects = new[] { Convert.ToBase64String(merged), Convert.ToBase64String(sample) } });
            Assert.Equal(4, Pages(twice));
            Assert.Matches("Name: Cy.*Sample report", Flat(ServiceHost.PdfText(twice)));
        }

        [Fact]
        public async Task SamplePdfIsDownloaded()
        {
            var response = await _host.Client.GetAsync("api/pdf/download");

            Assert.Equal("sample.pdf", response.Content.Headers.ContentDisposition.FileName);
            Assert.Contains("Sample report", ServiceHost.PdfText(await response.Content.ReadAsByteArrayAsync()));
        }

        [Fact]
        public async Task GeneratedPdfIsServedByBothForms()
        {
            var sample = await _host.Client.GetByteArrayAsync("api/pdf/download");
            // A '!' in the requested name stands for a folder separator. "_doc!one" is served from
            // _doc!one.pdf, and the file is moved to _doc/one.pdf.
            File.WriteAllBytes(Path.Combine(_host.TemplateFolder, "_doc!one.pdf"), sample);
            File.WriteAllBytes(Path.Combine(_host.TemplateFolder, "_doc!two.pdf"), sample);

            var moved = await _host.Client.GetAsync("api/pdf/download/_doc!one");
            Assert.Equal(sample, await moved.Content.ReadAsByteArrayAsync());
            Assert.True(File.Exists(Path.Combine(_host.TemplateFolder, "_doc", "one.pdf")));
            // The slash form returns the same bytes with an inline disposition. A name with no
            // file gives 204.
            var inline = await _host.Client.GetAsync("api/pdf/download/_doc/two");
            Assert.Equal("inline", inline.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal(sample, await inline.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.NoContent, (await _host.Client.GetAsync("api/pdf/download/_doc/none")).StatusCode);

            // A name whose folder part is ".." gives 204, and the file stays where it was.
            File.WriteAllBytes(Path.Combine(_host.TemplateFolder, "..!out.pdf"), sample);
            Assert.Equal(HttpStatusCode.NoContent, (await _host.Client.GetAsync("api/pdf/download/..!out")).StatusCode);
            Assert.True(File.Exists(Path.Combine(_host.TemplateFolder, "..!out.pdf")));
        }

        /// <summary>
        /// Four columns, one for each date kind, plus a detail column; each detail row becomes its
        /// own output row that repeats its parent's cells. The local time text carries +02:00,
        /// which is used when zone is empty.
        /// </summary>
        private static object Grid(string zone) => new
        {
            columns = new[]
            {
                new { columnName = "Order", fieldName = "order", dataType = "System.String" },
                new { columnName = "Created", fieldName = "created", dataType = "System.DateTime" },
                new { columnName = "Due", fieldName = "due", dataType = "System.Date" },
                new { columnName = "Born", fieldName = "born", dataType = "System.DateOnly" },
            },
            detailsColumns = new[] { new { columnName = "Test", fieldName = "test", dataType = "System.String" } },
            detailsProp = "details",
            data = new object[]
            {
                new { order = "A-1", created = "2026-12-14T23:30:00", due = "2026-12-14T23:30:00", born = "1990-05-01T23:30:00", details = new[] { new { test = "CBC" }, new { test = "Lipid" } } },
                new { order = "B-2", created = "2026-12-13T08:00:00", due = "2026-12-13T01:00:00", born = "1985-01-31", details = new object[0] },
            },
            userLocalTime = "Mon Dec 14 2026 10:00:00 GMT+0200",
            userLocalTimeZone = zone,
        };

        [Fact]
        public async Task GridIsExportedToCsvInTheUsersZone()
        {
            // With no zone, the +02:00 offset applies. 23:30 UTC becomes 01:30 the next day, and
            // Due, shifted the same way, shows only that next day's date.
            var byOffset = System.Text.Encoding.UTF8.GetString(await Post("api/pdf/ExportCSV", Grid("")));
            var byZone = System.Text.Encoding.UTF8.GetString(await Post("api/pdf/ExportCSV", Grid("America/New_York")));

            // Born, a DateOnly column, is not shifted, so 23:30 stays on its own day. A row with
            // no details ends after Born with no trailing comma, and lines end in CRLF.
            Assert.Equal(new[]
            {
                "Order,Created,Due,Born,Test",
                "A-1,12/15/2026 01:30:00,12/15/2026,05/01/1990,CBC",
                "A-1,12/15/2026 01:30:00,12/15/2026,05/01/1990,Lipid",
                "B-2,12/13/2026 10:00:00,12/13/2026,01/31/1985",
            }, byOffset.Trim().Split("\r\n"));
            // The zone id wins over the offset text. New York is five hours behind UTC in
            // December, so 23:30 becomes 18:30 on the same day.
            Assert.Contains("A-1,12/14/2026 18:30:00,12/14/2026,05/01/1990,CBC", byZone);
            // 08:00 UTC becomes 03:00. Due at 01:00 UTC falls at 20:00 the evening before, so its
            // date moves back one day.
            Assert.Contains("B-2,12/13/2026 03:00:00,12/12/2026,01/31/1985", byZone);
        }

        [Fact]
        public async Task CsvAppendedInPartsHasItsHeadersOnce()
        {
            var guid = Guid.NewGuid();
            await Post("api/pdf/AppendCsv", new { fileGuid = guid, data = Grid("") });
            await Post("api/pdf/AppendCsv", new { fileGuid = guid, data = Grid("America/New_York") });

            var lines = (await _host.Client.GetStringAsync($"api/pdf/GetCSV?guid={guid}")).Trim().Split("\r\n");

            // One header plus three data rows from each part: 1 + 3 + 3 = 7.
            Assert.Equal(7, lines.Length);
            Assert.Single(lines, l => l.StartsWith("Order,"));
            // The last line comes from the second part, shifted to the New York zone.
            Assert.Equal("B-2,12/13/2026 03:00:00,12/12/2026,01/31/1985", lines[6]);
        }

        [Fact]
        public async Task GridIsExportedToPdf()
        {
            var text = ServiceHost.PdfText(await Post("api/pdf/ExportPDF", Grid("")));

            Assert.Matches(@"Order\s+Created\s+Due\s+Born\s+Test", text);
            Assert.Matches(@"A-1\s+12/15/2026 01:30:00\s+12/15/2026\s+05/01/1990\s+Lipid", text);
            // The row with no details ends after Born, with nothing in the Test column.
            Assert.Matches(@"B-2\s+12/13/2026 10:00:00\s+12/13/2026\s+01/31/1985\s*\n", text);
        }

        [Fact]
        public async Task UploadedFilesAreCounted()
        {
            // Both parts use the field name "files". Sizes of 10 and 5 bytes give a total size of
            // 15.
            using var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(new byte[10]), "files", "a.pdf" },
                { new ByteArrayContent(new byte[5]), "files", "b.pdf" },
            };

            var body = JObject.Parse(await (await _host.Client.PostAsync("api/pdf/CombinePdf", form)).Content.ReadAsStringAsync());

            Assert.Equal(2, (int)body["count"]);
            Assert.Equal(15, (int)body["size"]);
            Assert.True(File.Exists((string)body["filePath"]));
        }
    }
}
