namespace DalroFen.Utils.XmlRepositories.Domains
{
    /// <summary>
    /// Host address and port of a contact server, kept in spContact.xml.
    /// </summary>
    public class SPContact
    {
        /// <summary>
        /// Get, Set Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Server address
        /// </summary>
        public string Address { get; set; }
    }
}
