/*
 * Defines a serializable log record and a helper that writes it to XML with XmlSerializer and
 * reads it back. Serialize either places the record in the WaitingTransfer folder under the
 * installed directory, named with a new GUID, or writes it to a given path. Deserialize loads one
 * such file back into a LogInfo.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.Log
{
    #region LogInfo
    /// <summary>
    /// 用于保存记录的类
    /// </summary>
    [Serializable]
	public class LogInfo
    {
        /// <summary>
        /// 日志发生时间
        /// </summary>
        public DateTime CreatedDate;
        /// <summary>
        /// 请观看Severity枚举
        /// </summary>
        public Severity Severity;
        /// <summary>
        /// 用于存储日志的来源
        /// </summary>
        public string Source;
        /// <summary>
        /// 用于存储日志的内容
        /// </summary>
        public string Message;
        /// <summary>
        /// 用于存储此行记录是否已经被转储
        /// </summary>
		public bool IsTransferred;
    }
    #endregion

    #region LogInfoSerializeUtil
    /// <summary>
    /// LogInfo序列化工具类
    /// </summary>
    public class LogInfoSerializeUtil
    {
        /// <summary>
        /// LogInfo序列化
        /// </summary>
        /// <param name="logInfo">将被序列化的对象</param>
        public static void Serialize(LogInfo logInfo)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializer xs = new XmlSerializer(typeof(LogInfo));
                xs.Serialize(ms, logInfo);

                // Serialization leaves the stream position at the end, so Read would copy nothing
                // unless the stream is rewound first.
                ms.Position = 0;
                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, bytes.Length);

                // A new GUID on each call gives every record its own file, so calls do not
                // overwrite one another. The path is built by concatenation, so InstalledDirPath
                // must end with a directory separator.
                File.WriteAllBytes(CPRegistry.InstalledDirPath + "WaitingTransfer\\" + Guid.NewGuid().ToString() + ".xml", bytes);
            };
        }

        /// <summary>
        /// LogInfo序列化
        /// </summary>
        /// <param name="logInfo">将被序列化的对象</param>
        /// <param name="fileName">将被序列化到的文件名</param>
        public static void Serialize(LogInfo logInfo, string fileName)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializer xs = new XmlSerializer(typeof(LogInfo));
                xs.Serialize(ms, logInfo);

                ms.Position = 0;
                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, bytes.Length);

                // Any existing file at fileName is overwritten.
                File.WriteAllBytes(fileName, bytes);
            };
        }


        /// <summary>
        /// LogInfo反序列化
        /// </summary>
        /// <param name="filePath">要被反序列化成Log Info对应的文件名</param>
        public static LogInfo Deserialize(string filePath)
		{
			XmlSerializer xs = new XmlSerializer(typeof(LogInfo));
			// The whole file is read into a string first, so the file is closed before parsing
			// begins.
			System.Xml.XmlTextReader xtr = new System.Xml.XmlTextReader(new StringReader(File.ReadAllText(filePath)));
			// With no resolver, references in the file to external DTDs or entities are not
			// fetched.
			xtr.XmlResolver = null;

			return (LogInfo)xs.Deserialize(xtr);
		}
    }
    #endregion
}
