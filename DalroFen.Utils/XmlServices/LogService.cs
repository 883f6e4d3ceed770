/*
 * Reads, writes and soft-deletes log records through the inherited UnitOfWork's LogRepository. A
 * record counts as live while its DeletedDate is DateTime.MinValue, and every query filters on
 * that first. Queries filter by keyword and source without regard to case and order newest first
 * by KMCreatedDate. Insert stores the record and also writes it to the event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Resources;
using DalroFen.Utils.Log;
using DalroFen.Utils.Extension;

namespace DalroFen.Utils.XmlServices
{
    using Log = DalroFen.Utils.XmlRepositories.Domains.Log;

    /// <summary>
    /// Provides method for log object
    /// </summary>
    public class LogService : XmlServiceBase
    {
        /// <summary>
        /// Gets all log information
        /// </summary>
        /// <returns>A collection of Log</returns>
        public IList<Log> GetLogs(string source, string keyword)
        {
            // The keyword matches anywhere in Message, while source must equal Source in full; a
            // null or empty value for either turns that filter off.
            return UnitOfWork.LogRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue)
                                           .Where(l => (string.IsNullOrEmpty(keyword) || l.Message.ToLower().Contains(keyword.ToLower()))
                                                    && (string.IsNullOrEmpty(source) || l.Source.ToLower() == source.ToLower()))
                                           .OrderByDescending(d => d.KMCreatedDate)
                                           .ToList();
        }

        /// <summary>
        /// Gets all log information
        /// </summary>
        /// <returns>A collection of Log</returns>
        public IList<Log> GetLogs(string source, string keyword, int numberRecord, decimal currentPage)
        {
            return UnitOfWork.LogRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue)
                                           .Where(l => (string.IsNullOrEmpty(keyword) || l.Message.ToLower().Contains(keyword.ToLower()))
                                                    && (string.IsNullOrEmpty(source) || l.Source.ToLower() == source.ToLower()))
                                           .OrderByDescending(d => d.KMCreatedDate)
                                           .Skip(((int)(currentPage - 1) * numberRecord))
                                           .Take(numberRecord)
                                           .ToList();
        }

        /// <summary>
        /// Gets all Log source
        /// </summary>
        /// <returns>A collection of log sources</returns>
        public List<string> GetAllLogSource()
        {
            // Distinct compares sources with default string equality, so sources differing only in
            // case are listed separately, unlike the case-insensitive filter in GetLogs.
            return UnitOfWork.LogRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue)
                                           .Select(l => l.Source)
                                           .Distinct()
                                           .ToList();
        }

        /// <summary>
        /// Inserts a log built from the specified values.
        /// </summary>
        public void Insert(string sourceEvent, string logEvent, string source, string severity, DateTime createdDate, string message)
        {
            var log = new Log
            {
                Source = source,
                Severity = severity,
                SPCreatedDate = createdDate,
                KMCreatedDate = DateTime.Now,
                Message = message,
                DeletedDate = DateTime.MinValue
            };

            // For sources starting with the product name, the supplied createdDate is replaced
            // with the current time.
            if(source.StartsWith(KMResource.ProductName))
            {
                log.SPCreatedDate = DateTime.Now;
            }

            // The record is stored before the event log write, so it stays stored even if that
            // write throws.
            UnitOfWork.LogRepository.Insert(log, true);

            //Write to event viewer
            CPEventLog.Write(sourceEvent, logEvent,  message, 
                        severity.ToLower() == "one" || severity.ToLower() == "two"
                        ? System.Diagnostics.EventLogEntryType.Warning : System.Diagnostics.EventLogEntryType.Information);
        }

        /// <summary>
        /// Deletes the specified log identifier.
        /// </summary>
        /// <param name="logId">The log identifier.</param>
        public void Delete(int logId)
        {
            // The Id attribute is compared as a string, and only a record that is not already
            // soft-deleted matches.
            var log = UnitOfWork.LogRepository.GetOne(e => e.Attribute("Id").Value == logId.ToString() && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
            UnitOfWork.LogRepository.Delete(log, true);
        }
    }
}
