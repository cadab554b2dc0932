/*
 * Checks the error body written for a failing request. A file guid that cannot be parsed must give
 * status 500 with a JSON object whose Item1 is a fixed message and whose Item2 repeats the status.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExtensionsCore.Tests
{
    public class ErrorBodyTests
    {
        [Fact]
        public async Task AFailingRequestGivesTheFixedJsonBody()
        {
            using var host = new ServiceHost();

            var response = await host.PostJson("api/pdf/AppendCsv", new { fileGuid = "not-a-guid", data = new { } });

            Assert.Equal(500, (int)response.StatusCode);
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("An unexpected error occurred while processing the request.", (string)body["Item1"]);
            Assert.Equal(500, (int)body["Item2"]);
        }
    }
}
