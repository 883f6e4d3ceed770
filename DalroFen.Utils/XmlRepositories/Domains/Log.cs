/*
 * Plain data record for one log entry: id, source, severity, message, two creation dates and a
 * deletion date.
 */
using System;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class Log
    {
        public Int32 Id { get; set; }
        public DateTime SPCreatedDate { get; set; }
        public DateTime KMCreatedDate { get; set; }
        public string Source { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
        public DateTime DeletedDate { get; set; }
    }
}
