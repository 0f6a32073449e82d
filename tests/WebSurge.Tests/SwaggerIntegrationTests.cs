/*
 * Checks that SwaggerIntegration.Import turns OpenAPI 3 and Swagger 2 definitions into
 * HttpRequestData lists, reads JSON and YAML alike, and returns null with ErrorMessage set for
 * input that is not a definition. The same OpenAPI document in both formats must yield requests
 * whose header text, body, name and group match one for one.
 */
using System.Linq;
using WebSurge.Support;
using Xunit;

namespace WebSurge.Tests
{
    public class SwaggerIntegrationTests
    {
        /// <summary>
        /// The JSON and YAML constants describe the same document: one path with a get and a post,
        /// the post carrying an example JSON body.
        /// </summary>
        private const string OpenApiJson = @"{
  ""openapi"": ""3.0.1"",
  ""servers"": [ { ""url"": ""https://api.example.org/v1"" } ],
  ""paths"": {
    ""/orders"": {
      ""get"": { ""summary"": ""List orders"", ""tags"": [ ""Orders"" ] },
      ""post"": {
        ""summary"": ""Create order"", ""tags"": [ ""Orders"" ],
        ""requestBody"": { ""content"": { ""application/json"": { ""example"": { ""id"": 1, ""paid"": true } } } }
      }
    }
  }
}";

        private const string OpenApiYaml = @"openapi: 3.0.1
servers:
  - url: https://api.example.org/v1
paths:
  /orders:
    get:
      summary: List orders
      tags: [Orders]
    post:
      summary: Create order
      tags: [Orders]
      requestBody:
        content:
          application/json:
            example:
              id: 1
              paid: true
";

        [Fact]
        public void JsonAndYamlGiveSameRequests()
        {
            var fromJson = new SwaggerIntegration().Import(OpenApiJson);
            var fromYaml = new SwaggerIntegration().Import(OpenApiYaml);

            Assert.Equal(2, fromJson.Count);
            // Index 1 is the post; the first server URL is prefixed to the path.
            Assert.Equal("https://api.example.org/v1/orders", fromJson[1].Url);
            Assert.Equal("POST", fromJson[1].HttpVerb);
            Assert.Equal("Create order", fromJson[1].Name);
            Assert.Equal("Orders", fromJson[1].Group);
            Assert.Equal("application/json", fromJson[1].RequestContentType);
            // From YAML the example must come out as the same JSON text, which the comparison
            // below enforces.
            Assert.Contains("\"paid\": true", fromJson[1].RequestContent);
            // Each request is flattened to one string, so order and every listed field must agree
            // between the two imports.
            Assert.Equal(fromJson.Select(r => r.ToRequestHttpHeader() + r.RequestContent + r.Name + r.Group),
                fromYaml.Select(r => r.ToRequestHttpHeader() + r.RequestContent + r.Name + r.Group));
        }

        [Fact]
        public void Swagger2UsesHostAndBasePath()
        {
            var requests = new SwaggerIntegration().Import(@"{
  ""swagger"": ""2.0"", ""host"": ""petstore.example"", ""basePath"": ""/api"", ""schemes"": [""http""],
  ""consumes"": [""application/xml""],
  ""paths"": { ""/pets/{id}"": { ""put"": { ""operationId"": ""updatePet"",
      ""parameters"": [ { ""in"": ""body"", ""name"": ""pet"", ""schema"": { ""example"": ""<pet/>"" } } ] } } }
}");
            var request = Assert.Single(requests);
            // Path templates such as {id} stay as they are.
            Assert.Equal("http://petstore.example/api/pets/{id}", request.Url);
            // With no summary given, the operationId becomes the name.
            Assert.Equal("updatePet", request.Name);
            // The content type comes from the document-level consumes list and the body from the
            // body parameter's schema example.
            Assert.Equal("application/xml", request.RequestContentType);
            Assert.Equal("<pet/>", request.RequestContent);
        }

        [Fact]
        public void InvalidDefinitionSetsErrorMessage()
        {
            var integration = new SwaggerIntegration();
            // Valid JSON without an openapi or swagger member is rejected, and so is text that
            // cannot be parsed.
            Assert.Null(integration.Import("{ \"name\": \"not a definition\" }"));
            Assert.False(string.IsNullOrEmpty(integration.ErrorMessage));
            Assert.Null(integration.Import("{ broken"));
            Assert.False(string.IsNullOrEmpty(integration.ErrorMessage));
        }
    }
}
