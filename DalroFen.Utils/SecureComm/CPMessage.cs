using System;

namespace DalroFen.Utils.SecureComm
{
    /// <summary>
    /// This class define for message service
    /// </summary>
    public class CPMessage
    {
        public CPCommand Command { get; set; }
        /// <summary>
        /// Message stays null until assigned; nothing here checks it.
        /// </summary>
        public String Message { get; set; } 
    }   
}
