/*
 * Answers GET api/values with the running API's version string; the other actions are route
 * placeholders that return a fixed value or do nothing.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;

namespace ExtensionsCore.Controllers {
    [Route("api/[controller]")]
    public class ValuesController : Controller {
        // GET api/values
        [HttpGet]
        public IEnumerable<string> Get()
        {
            // The version comes from the entry assembly's informational version attribute; if
            // either is absent, this chain throws NullReferenceException.
            string version = Assembly
            .GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                .InformationalVersion;

            return new string[] { "LWPv8.Core.Extensions webAPI Version", version };
        }

        // GET api/values/5
        [HttpGet("{id}")]
        public string Get(int id) {
            // Every id gets the same text.
            return "value";
        }

        // POST api/values
        [HttpPost]
        public void Post([FromBody]string value) { }

        // PUT api/values/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody]string value) { }

        // DELETE api/values/5
        [HttpDelete("{id}")]
        public void Delete(int id) { }
    }
}
