namespace DalroFen.Utils
{
    /// <summary>
    /// One path/value pair of flattened form XML (see CipherInfopath).
    /// </summary>
    public class ItemXml
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
