namespace WebSurge.Core
{
    /// <summary>
    /// A single HTTP header of a request
    /// </summary>
    public class HttpRequestHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString() => Name + ": " + Value;
    }
}
