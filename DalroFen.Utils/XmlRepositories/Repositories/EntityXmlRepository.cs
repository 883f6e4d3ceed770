/*
 * Resolves a repository's parent element lazily. The first read calls the subclass's
 * GetParentElement and caches the result, so later reads reuse it unless a subclass replaces it
 * through the protected setter.
 */
using System.Xml.Linq;

namespace DalroFen.Utils.XmlRepositories.Repositories
{
    public abstract class EntityXmlRepository<T> : XmlRepositoryBase<T>
    {
        #region [Properties]

        private XElement _parentElement;
        public override XElement ParentElement
        {
            get { return _parentElement ?? (_parentElement = GetParentElement()); }
            protected set { _parentElement = value; }
        }

        #endregion

        protected abstract XElement GetParentElement();

        protected EntityXmlRepository(XName entityName, Provider.XDocumentProvider xDocumentProvider)
            : base(entityName, xDocumentProvider)
        {
        }
    }
}
