using System.IO;
using System.Xml.Linq;

namespace DalroFen.Utils.XmlRepositories.Repositories.Provider
{
    /// <summary>
    /// One XML store file under the install folder (CPRegistry.InstalledDirPath). A missing file is
    /// created with an empty "root" element, which every repository takes as its parent.
    /// </summary>
    public class XDocumentProvider
    {
        private readonly string _filePath;
        private XDocument _document;

        public XDocumentProvider(string fileName)
        {
            _filePath = CPRegistry.InstalledDirPath + fileName;
        }

        /// <summary>
        /// The document is read on the first call and kept; reload reads the file again.
        /// </summary>
        public XDocument GetDocument(bool reload)
        {
            if (_document == null || reload)
            {
                if (!File.Exists(_filePath))
                {
                    new XDocument(new XElement("root")).Save(_filePath);
                }
                _document = XDocument.Load(_filePath);
            }
            return _document;
        }

        public void Save()
        {
            GetDocument(false).Save(_filePath);
        }
    }
}
