/*
 * Keeps a license as one '#'-separated string, encrypts it to a file through the base class and
 * reads its fields back. The fields are, in order: customer name, edition name, start ticks, end
 * ticks, the tick span between them, and the number of WFEs allowed. Data is loaded from the file
 * on first read. The getters return demo values when the file is missing or the decrypted text is
 * empty. Reset and the CreateLicenseFile overloads build the string and write it with Serialize,
 * and IsValid checks the stored span and the date range against the current time.
 */
using System;
using System.IO;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.CPEncryptionFiles
{
    public class CPLicense : CpEncryptionFileBase<String>
    {
        /// <summary>
        /// Set only by the path constructor or by the first FilePath read, then reused.
        /// </summary>
        private String _filePath;
        protected override String FilePath
        {
            get
            {
                // The path is built once from the install directory and cached, so a path passed
                // to the constructor is never replaced.
                if (String.IsNullOrEmpty(_filePath))
                {
                    _filePath = CPRegistry.InstalledDirPath + "Config\\license.cpf";
                }
                return _filePath;
            }
        }
        protected override String EncryptPassword
        {
            get
            {
                return "<license-encryption-password>";
            }
        }

        public CPEdition CurrentEdition
        {
            get
            {
                // File.Exists is tested first so that a missing file short-circuits before Data
                // runs Deserialize, whose FileMode.OpenOrCreate would create an empty file.
                if (!System.IO.File.Exists(FilePath) || String.IsNullOrEmpty(Data))
                {
                    return CPEdition.Demo;
                }
                var arr = Data.Split(new char[] { '#' });
                // Field 1 holds the enum name that string.Format wrote, such as "Demo", and
                // Enum.Parse turns it back. Enum.Parse throws if the text is not a CPEdition name.
                return (CPEdition)Enum.Parse(typeof(CPEdition), arr[1]);
            }
        }
        public Int32 CurrentWFEsAllowed
        {
            get
            {
                if (!System.IO.File.Exists(FilePath) || String.IsNullOrEmpty(Data))
                {
                    // Two WFEs are allowed when no license is stored.
                    return 2;
                }
                string[] arr = Data.Split(new char[] { '#' });
                // Field 5, the last field, is the WFE count.
                return Convert.ToInt32(arr[5]);
            }
        }

        public String CustomerName
        {
            get
            {
                if (!System.IO.File.Exists(FilePath) || String.IsNullOrEmpty(Data))
                {
                    return "Install Demo license";
                }
                var arr = Data.Split(new char[] { '#' });
                // Field 0 is the customer name.
                return arr[0];
            }
        }
        
        /// <summary>
        /// ToByteArray here and ToDefaultEncodingString in GetObject must use matching encodings,
        /// or the text will not round-trip through the file.
        /// </summary>
        protected override Byte[] GetDataToSerialize()
        {
            return Data.ToByteArray();
        }

        protected override String GetObject()
        {
            // Deserialize returns null for an empty file, which ends up as string.Empty, and the
            // getters treat that as no license.
            var toDeserialized = Deserialize();
            if (toDeserialized != null)
            {
                return toDeserialized.ToDefaultEncodingString();
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Uses the default path under the install directory.
        /// </summary>
        public CPLicense()
        {
        }

        /// <summary>
        /// Uses the given path instead of the install directory.
        /// </summary>
        public CPLicense(String filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Restarts a one-year period from midnight today while keeping the name, edition and WFE
        /// count. The getters are evaluated as string.Format arguments before Data is replaced, so
        /// they read the old license, or the demo defaults if none is stored. Example: run on any
        /// day at 15:00, the start is that day at 00:00, the end is the same date a year later at
        /// 00:00, and field 4 is the difference of those ticks.
        /// </summary>
        public void Reset()
        {
            DateTime startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);//Exactly Today
                                                                                                      
            Data = string.Format("{0}#{1}#{2}#{3}#{4}#{5}",
                        this.CustomerName,//0
                        this.CurrentEdition,//1
                        startDate.Ticks,//2: From today
                        startDate.AddYears(1).Ticks,//1 year for demo version
                        startDate.AddYears(1).Subtract(startDate).Ticks,
                        this.CurrentWFEsAllowed);

            //Serialize to file
            this.Serialize();
        }

        /// <summary>
        /// Covers whole days: the start is cut back to 00:00:00 and the end is pushed to 23:59:59,
        /// so the last day still passes IsValid's inclusive check. Field 4 stores end minus start
        /// in ticks, and IsValid recomputes it.
        /// </summary>
        public void CreateLicenseFile(string customerName, CPEdition edition, DateTime startDate, DateTime endDate, Int32 numberOfWFEs)
        {
            startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
            endDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59);
            
            Data = string.Format("{0}#{1}#{2}#{3}#{4}#{5}",
                        customerName,//0
                        edition,//1
                        startDate.Ticks,//2
                        endDate.Ticks,
                        endDate.Subtract(startDate).Ticks,
                        numberOfWFEs);//#WFEs

            //Serialize to file
            this.Serialize();
        }

        /// <summary>
        /// The period is in months and ends at 23:59:59 on the day it lands on. Example: a start on
        /// the 1st with period 12 ends on the 1st twelve months later at 23:59:59.
        /// </summary>
        public void CreateLicenseFile(String customerName, CPEdition edition, DateTime startDate, int period, Int32 numberOfWFEs)
        {
            startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
            var endDate = startDate.AddMonths(period).AddHours(23).AddMinutes(59).AddSeconds(59);
            
            Data = string.Format("{0}#{1}#{2}#{3}#{4}#{5}",
                        customerName,//0
                        edition,//1
                        startDate.Ticks,//2
                        endDate.Ticks,//3
                        endDate.Subtract(startDate).Ticks,//4
                        numberOfWFEs);//#WFEs

            //Serialize to file
            this.Serialize();
        }
        
        /// <summary>
        /// Returns false for empty Data. Otherwise it returns true when the end date falls on
        /// DateTime.MaxValue's day, or when the stored span equals end minus start and now is
        /// within start..end inclusive. Reading Data here goes to the file without a File.Exists
        /// check.
        /// </summary>
        public bool IsValid()
        {
            if (String.IsNullOrEmpty(Data))
            {
                return false;
            }
            string[] arr = Data.Split(new char[] { '#' });

            DateTime startDate;
            // Dates are normally stored as tick counts. If that conversion throws, the field is
            // parsed as date text instead.
            try
            {
                startDate = new DateTime(Convert.ToInt64(arr[2]));
            }
            catch
            {
                startDate = DateTime.Parse(arr[2]);
            }

            DateTime endDate;
            try
            {
                endDate = new DateTime(Convert.ToInt64(arr[3]));
            }
            catch
            {
                endDate = DateTime.Parse(arr[3]);                
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "License", "Mode= " + arr[1] + "start date = " + startDate + ", end date = " + endDate + "tick count = " + arr[4]);

            // An end date on DateTime.MaxValue's day means no expiry and skips the span and range
            // checks.
            if (endDate.ToShortDateString() == DateTime.MaxValue.ToShortDateString())
            {
                return true;
            }

            //Check valid
            if (endDate.Subtract(startDate).Ticks != long.Parse(arr[4]))
            {
                return false;
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "License", "today = " + DateTime.Now);

            // Both bounds are inclusive.
            if (startDate <= DateTime.Now && DateTime.Now <= endDate)
            {
                return true;
            }

            return false;
        }
    }
}
