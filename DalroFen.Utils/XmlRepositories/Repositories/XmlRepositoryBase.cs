/*
 * Gives XML-backed repositories their common reads and writes over the children of ParentElement.
 * Subclasses supply the element-to-entity Selector, element creation, in-place updates and the
 * entity id. Writes change the in-memory document, and each calls Save through the provider unless
 * autoPersist is false. Deletion only stamps DeletedDate, so readers filter on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DalroFen.Utils.XmlRepositories.Repositories
{
    public abstract class XmlRepositoryBase<T> : IRepository<T>
    {

        #region [Properties]

        protected abstract Func<XElement, T> Selector { get; }

        protected Provider.XDocumentProvider XDocumentProvider;

        protected XName ElementName { get; private set; }

        public virtual XElement ParentElement { get; protected set; }

        #endregion

        #region [Protected Methods]

        protected abstract void SetXElementValue(T model, XElement element);

        protected abstract XElement CreateXElement(T model);

        protected abstract object GetEntityId(T entity);

        #endregion

        #region [Constructor]

        protected XmlRepositoryBase(XName elementName, Provider.XDocumentProvider xDocumentProvider)
        {
            ElementName = elementName;
            XDocumentProvider = xDocumentProvider;
        }

        #endregion

        #region [Public Methods]

        public IEnumerable<T> GetAll()
        {
            // Only this overload filters by ElementName; the predicate overloads below scan every
            // child. Results are deferred and map elements only when enumerated.
            return ParentElement.Elements(ElementName).Select(Selector);
        }

        public virtual IEnumerable<T> GetAll(object parentId)
        {
            throw new InvalidOperationException("This entity doesn't contains a parent.");
        }

        public virtual T Insert(T entity, bool autoPersist = true)
        {
            ParentElement.Add(CreateXElement(entity));

            if (autoPersist)
                Save();

            // XElement.Add appends, so the last child is the element just created. It is read back
            // to return the Id the subclass assigned.
            return ParentElement.Elements().Select(Selector).LastOrDefault();
        }

        public virtual void Update(T entity, bool autoPersist = true)
        {
            // When no Id matches, SetXElementValue receives null.
            SetXElementValue(entity, ParentElement.Elements().FirstOrDefault(a => a.Attribute("Id").Value == GetEntityId(entity).ToString()));

            if (autoPersist)
                Save();
        }

        public virtual void Delete(T entity, bool autoPersist = true)
        {
            // Stamps the current local time instead of removing the element.
            ParentElement.Elements().FirstOrDefault(a => a.Attribute("Id").Value == GetEntityId(entity).ToString()).Attribute("DeletedDate").SetValue(DateTime.Now);

            if (autoPersist)
                Save();
        }

        public virtual void Save()
        {
            XDocumentProvider.Save();
        }

        public virtual IEnumerable<T> GetAll(Func<XElement, bool> predicate)
        {
            return ParentElement.Elements().Where(predicate).Select(Selector);
        }

        public virtual bool Any(Func<XElement, bool> predicate)
        {
            try
            {
                return ParentElement.Elements().Any(predicate);
            }
            catch (System.Exception)
            {
                // A predicate that throws, such as one reading a missing attribute, makes Any
                // report true.
                return true;
            }
        }

        public virtual T GetOne(Func<XElement, bool> predicate)
        {
            return ParentElement.Elements().Where(predicate).Select(Selector).FirstOrDefault();
        }

        #endregion
    }
}
