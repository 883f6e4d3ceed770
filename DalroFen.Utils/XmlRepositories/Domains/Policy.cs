/*
 * Plain property bag for a policy: name, algorithm, key length as text, the ChangeEvery and
 * KeepOldKeys counts, an in-use flag, and created and deleted dates, with no behavior.
 */
using System;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class Policy
    {
        public int Id { get; set; }
        public bool InUse { get; set; }
        public string PolicyName { get; set; }
        public string Algorithm { get; set; }
        public string KeyLength { get; set; }
        public DateTime DeletedDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public int ChangeEvery { get; set; }
        public int KeepOldKeys { get; set; }


    }

}
