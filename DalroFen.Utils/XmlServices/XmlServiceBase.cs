using System.IO;
using System.Xml.Linq;
using DalroFen.Utils.XmlRepositories;

namespace DalroFen.Utils.XmlServices
{
    /// <summary>
    /// Gives the services (and the Portal and AccessList models) the XML stores and the topology
    /// document, topo.xml under the install folder.
    /// </summary>
    public class XmlServiceBase
    {
        private UnitOfWork _unitOfWork;

        /// <summary>
        /// The topology as last read by TopoDocument; inserts go into it and TopoService.Save
        /// writes it.
        /// </summary>
        protected XDocument _topoDocument;

        protected UnitOfWork UnitOfWork
        {
            get { return _unitOfWork ?? (_unitOfWork = new UnitOfWork()); }
        }

        /// <summary>
        /// Read again on each use, since the console and the KM service rewrite topo.xml when they
        /// fetch a new topology. With no topo.xml yet, an empty "topo" document.
        /// </summary>
        protected XDocument TopoDocument
        {
            get
            {
                string path = CPRegistry.InstalledDirPath + XmlFileNames.TOPO;
                _topoDocument = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("topo"));
                return _topoDocument;
            }
        }
    }
}
