using System.IO;
using System.Xml.Linq;
using DalroFen.Utils.Crypt;

namespace DalroFen.Utils.XmlRepositories.Repositories.Provider
{
    /// <summary>
    /// One XML store file under the install folder (CPRegistry.InstalledDirPath), kept under the
    /// MEK through SecureXDocument. A missing file is created with an empty "root" element, which
    /// every repository takes as its parent.
    /// </summary>
    public class XDocumentProvider
    {
        private readonly string _filePath;
        private SecureXDocument _document;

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
                if (File.Exists(_filePath))
                {
                    _document = SecureXDocument.Load(_filePath);
                }
                else
                {
                    _document = new SecureXDocument();
                    _document.Add(new XElement("root"));
                    Save();
                }
            }
            return _document;
        }

        /// <summary>
        /// Until the console's first start writes the MEK to the registry (the KM service can run
        /// before it), the store is written plain, as SecureXDocument.Load reads it too.
        /// </summary>
        public void Save()
        {
            var document = (SecureXDocument)GetDocument(false);
            if (string.IsNullOrEmpty(CPRegistry.MekKey))
            {
                ((XDocument)document).Save(_filePath);
            }
            else
            {
                document.Save(_filePath);
            }
        }
    }
}
