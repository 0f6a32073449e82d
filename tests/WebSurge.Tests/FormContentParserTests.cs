/*
 * Checks FormContentParser in both directions, for URL-encoded bodies and for multipart bodies
 * read back from a stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using WebSurge.Core;
using WebSurge.Core.Utilities;
using Xunit;

namespace WebSurge.Tests
{
    public class FormContentParserTests
    {
        [Fact]
        public void UrlEncodedBodyParsesAndWritesBack()
        {
            var vars = FormContentParser.ParseUrlEncodedContent("name=Jane+Doe&city=New%20York&empty=");

            Assert.Equal(3, vars.Count);
            Assert.Equal("name", vars[0].Key);
            Assert.Equal("Jane Doe", vars[0].Value);
            Assert.Equal("New York", vars[1].Value);
            Assert.Equal("", vars[2].Value);
            // Writing back encodes spaces as +, so the %20 from the input returns as +; the round
            // trip keeps the values, not the exact text.
            Assert.Equal("name=Jane+Doe&city=New+York&empty=", FormContentParser.GetStringFromUrlEncodedFormVariables(vars));
        }

        [Fact]
        public void MultipartBodyRoundTripsThroughStream()
        {
            var vars = new List<HttpFormVariable>
            {
                new HttpFormVariable { Key = "title", Value = "Hello" },
                new HttpFormVariable { Key = "notes", Value = "line one\r\nline two" }
            };
            string body = FormContentParser.GetStringFromMultipartFormVariables(vars, Encoding.UTF8, "----Boundary42");

            // No boundary is passed (null), so the test expects the parser to find it in the body
            // and keep the CRLF inside a value intact.
            var parsed = FormContentParser.ParseMultipartContent(new MemoryStream(Encoding.UTF8.GetBytes(body)), null);

            Assert.Equal(2, parsed.Count);
            Assert.Equal("title", parsed[0].Key);
            Assert.Equal("Hello", parsed[0].Value);
            Assert.Equal("line one\r\nline two", parsed[1].Value);
        }
    }
}
