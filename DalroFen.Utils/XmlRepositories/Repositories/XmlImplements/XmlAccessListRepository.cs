/*
 * Maps AccessList objects to accessList elements under the first root element of the document that
 * the XDocumentProvider returns. The base EntityXmlRepository drives the work: Selector reads an
 * element, CreateXElement builds one for inserts, SetXElementValue applies updates,
 * GetParentElement finds the container and GetEntityId gives the key. Enum, bool and DateTime
 * values are written through XAttribute, which stores their text form, and are parsed back by the
 * To... extension methods.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    #region XmlAccessListRepository Class

    /// <summary>
    /// Xml Access List Repository
    /// </summary>
    public class XmlAccessListRepository : EntityXmlRepository<AccessList>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="xDocumentProvider"></param>
        public XmlAccessListRepository(XDocumentProvider xDocumentProvider)
            : base(XName.Get("accessList"), xDocumentProvider)
        {
        }

        /// <summary>
        /// Only the attributes listed here are read back. A missing Name attribute makes .Value
        /// throw NullReferenceException.
        /// </summary>
        protected override Func<XElement, AccessList> Selector
        {
            get
            {
                // Each attribute read here must be written by CreateXElement under the same name,
                // or a round trip loses the value.
                return x => new AccessList()
                {
                    Id = x.Attribute(XName.Get("Id")).ToInt(),
                    Type = x.Attribute(XName.Get("Type")).ToAccessControlListType(),
                    Name = x.Attribute(XName.Get("Name")).Value,
                    InUse = x.Attribute(XName.Get("InUse")).ToBoolean(),
                    Inclusion =
                        x.Attribute(XName.Get("Inclusion")).ToAccessControlPolicyType(),
                    UserSourceType =
                        x.Attribute(XName.Get("UserSourceType")).ToDataSourceType(),
                    CreatedDate = x.Attribute(XName.Get("CreatedDate")).ToDateTime(),
                    DeletedDate = x.Attribute(XName.Get("DeletedDate")).ToDateTime(),
                };
            }
        }

        protected override XElement CreateXElement(AccessList accessList)
        {
            // The model's Id is ignored. The new Id is one more than the largest Id among all
            // current children, or 1 when there are none; for example, Ids 1, 2 and 5 give 6.
            // Elements with a DeletedDate set still count, so their Ids are not reused.
            return new XElement(ElementName,
                                new XAttribute(XName.Get("Id"),
                                               ParentElement.Elements().Count() == 0 ? 1 : ParentElement.Elements().Max(e => e.Attribute(XName.Get("Id")).ToInt()) + 1),
                                new XAttribute(XName.Get("InUse"), accessList.InUse),
                                new XAttribute(XName.Get("Name"), accessList.Name),
                                new XAttribute(XName.Get("Inclusion"),
                                               accessList.Inclusion),
                                new XAttribute(XName.Get("CreatedDate"),
                                               accessList.CreatedDate),
                                new XAttribute(XName.Get("DeletedDate"),
                                               accessList.DeletedDate),
                                new XAttribute(XName.Get("UserSourceType"),
                                               accessList.UserSourceType),
                                new XAttribute(XName.Get("Type"),
                                               accessList.Type));
        }

        protected override void SetXElementValue(AccessList model, XElement element)
        {
            // Id is never changed on update, and every attribute must already exist on the
            // element, since Attribute returns null for a missing one.
            element.Attribute(XName.Get("InUse")).SetValue(model.InUse);
            element.Attribute(XName.Get("Name")).SetValue(model.Name);
            element.Attribute(XName.Get("Inclusion"))
                .SetValue(model.Inclusion);
            element.Attribute(XName.Get("CreatedDate")).SetValue(model.CreatedDate);
            element.Attribute(XName.Get("UserSourceType")).SetValue(model.UserSourceType);
            element.Attribute(XName.Get("DeletedDate")).SetValue(model.DeletedDate);
            element.Attribute(XName.Get("Type")).SetValue(model.Type);
        }

        protected override XElement GetParentElement()
        {
            // First throws InvalidOperationException when the document has no root element.
            return XDocumentProvider.GetDocument(false).Elements(XName.Get("root")).First();
        }

        protected override object GetEntityId(AccessList accessList)
        {
            return accessList.Id;
        }

    }

    #endregion
}
