namespace WebSurge.Core
{
    /// <summary>
    /// One form variable of a request body: Key and Value. Name is the same value
    /// under the name that the user content view binds.
    /// </summary>
    public class HttpFormVariable
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public string Name
        {
            get => Key;
            set => Key = value;
        }

        public override string ToString() => Key + "=" + Value;
    }
}
