/*
 * Builds session requests from a Swagger 2 or OpenAPI 3 definition read from a file, a URL or
 * text. Text starting with "{" is parsed as JSON; other text is read as YAML, serialized to JSON
 * and parsed, so both formats reach the same JObject code. The base URL comes from the first
 * server (OpenAPI) or from schemes, host and basePath (Swagger). Each path then yields one request
 * for each listed verb that has an operation object. The request is named by its summary or
 * operationId and grouped by its first tag, and AddBody adds its body. Failures return null with
 * ErrorMessage set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSurge.Core;
using YamlDotNet.Serialization;

namespace WebSurge.Support
{
    /// <summary>
    /// Turns a Swagger 2 or OpenAPI 3 definition, in JSON or YAML, into session requests:
    /// one request for each path and verb
    /// </summary>
    public class SwaggerIntegration
    {
        /// <summary>
        /// This order sets the order of requests within a path. Path item keys that aren't listed
        /// here are ignored.
        /// </summary>
        private static readonly string[] Verbs = { "get", "post", "put", "patch", "delete", "head", "options" };

        public string ErrorMessage { get; set; }

        public List<HttpRequestData> ImportFromFile(string fileName)
        {
            try
            {
                // Only read errors are caught here; Import handles errors in the text itself.
                return Import(File.ReadAllText(fileName));
            }
            catch (IOException ex)
            {
                ErrorMessage = ex.Message;
                return null;
            }
        }

        public List<HttpRequestData> Import(Uri url)
        {
            // A temporary StressTester supplies its interactive client, with the shared cookie
            // container and proxy setting. The finally block disposes the client.
            var tester = new StressTester();
            try
            {
                // GetStringAsync throws HttpRequestException for a failing status, and that is the
                // only exception caught here.
                var text = tester.GetHttpClient().GetStringAsync(url).GetAwaiter().GetResult();
                return Import(text);
            }
            catch (HttpRequestException ex)
            {
                ErrorMessage = ex.Message;
                return null;
            }
            finally
            {
                tester.CloseHttpClients();
            }
        }

        /// <summary>
        /// Imports the definition's raw JSON or YAML text. Returns null and sets ErrorMessage
        /// when the text is no Swagger or OpenAPI definition.
        /// </summary>
        public List<HttpRequestData> Import(string definition)
        {
            ErrorMessage = null;
            JObject doc;
            try
            {
                definition = definition?.Trim() ?? string.Empty;
                if (definition.StartsWith("{"))
                    doc = JObject.Parse(definition);
                else
                {
                    // Unquoted YAML scalars such as true or 3.0 become booleans and numbers
                    // instead of strings. Empty text gives null, which ends up as a JSON string
                    // and fails the check below.
                    var yaml = new DeserializerBuilder().WithAttemptingUnquotedStringTypeDeserialization().Build().Deserialize<object>(definition);
                    doc = JToken.Parse(JsonConvert.SerializeObject(yaml ?? string.Empty)) as JObject;
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is YamlDotNet.Core.YamlException)
            {
                ErrorMessage = "Invalid JSON or YAML: " + ex.Message;
                return null;
            }

            // A definition needs an openapi or swagger key and a paths object.
            if (doc == null || (doc["openapi"] == null && doc["swagger"] == null) || doc["paths"] is not JObject paths)
            {
                ErrorMessage = "The text isn't a Swagger or OpenAPI definition.";
                return null;
            }

            string baseUrl;
            if (doc["openapi"] != null)
                baseUrl = (string) doc["servers"]?.FirstOrDefault()?["url"] ?? string.Empty;
            else
                baseUrl = doc["host"] == null
                    ? (string) doc["basePath"] ?? string.Empty
                    : ((string) doc["schemes"]?.FirstOrDefault() ?? "https") + "://" + doc["host"] + doc["basePath"];

            var requests = new List<HttpRequestData>();
            foreach (var path in paths.Properties())
            {
                if (path.Value is not JObject pathItem)
                    continue;
                foreach (var verb in Verbs)
                {
                    if (pathItem[verb] is not JObject operation)
                        continue;

                    // An empty base URL leaves "/pets" relative, so FixupUrl resolves it against
                    // SiteBaseUrl when it is sent. Path templates such as {petId} have single
                    // braces and are not replaced as session variables.
                    var request = new HttpRequestData
                    {
                        HttpVerb = verb.ToUpper(),
                        Url = baseUrl.TrimEnd('/') + "/" + path.Name.TrimStart('/'),
                        Name = (string) operation["summary"] ?? (string) operation["operationId"],
                        Group = (string) operation["tags"]?.FirstOrDefault()
                    };
                    AddBody(request, doc, operation);
                    requests.Add(request);
                }
            }
            return requests;
        }

        private static void AddBody(HttpRequestData request, JObject doc, JObject operation)
        {
            string contentType = null;
            JToken example = null;

            // For OpenAPI 3, the first media type sets the content type. The example comes from
            // its example, then the first entry of its examples, then its schema's example.
            if (operation["requestBody"]?["content"] is JObject content && content.Properties().Any())
            {
                var first = content.Properties().First();
                contentType = first.Name;
                example = first.Value["example"] ?? first.Value["examples"]?.Values().FirstOrDefault()?["value"] ??
                          first.Value["schema"]?["example"];
            }
            else if (operation["parameters"]?.FirstOrDefault(p => (string) p["in"] == "body") is JToken bodyParameter)
            {
                contentType = (string) (operation["consumes"] ?? doc["consumes"])?.FirstOrDefault() ?? "application/json";
                example = bodyParameter["schema"]?["example"] ?? bodyParameter["x-example"];
            }

            // The Content-Type header is added even when no example was found.
            if (contentType != null)
                request.AddHeader("Content-Type", contentType);
            if (example != null)
                request.RequestContent = example.Type == JTokenType.String
                    ? (string) example
                    : example.ToString(Formatting.Indented);
        }
    }
}
