/*
 * Maps access-list users to and from "accessUser" XML elements for the generic repository base.
 * Selector turns an element into an AccessUser, CreateXElement builds a new element for an insert,
 * and SetXElementValue copies a model onto an existing element. GetParentElement and GetEntityId
 * tell the base where the elements live and which value identifies each one.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    /// <summary>
    /// Stores access-list users as "accessUser" elements under the document's "root" element.
    /// </summary>
    public class XmlAccessUserRepository : EntityXmlRepository<AccessUser>
    {
        public XmlAccessUserRepository(XDocumentProvider xDocumentProvider)
            : base("accessUser", xDocumentProvider)
        {
        }

        protected override Func<XElement, AccessUser> Selector
        {
            get
            {
                // A missing UserLoginName falls back to the literal "UserID", while a missing
                // Location, UserId, UserName or UserType throws on .Value.
                return x =>
                    new AccessUser
                    {
                        Id = x.Attribute("Id").ToInt(),
                        AccessListId = x.Attribute("AccessListId").ToInt(),
                        UserId = x.Attribute("UserId").Value,
                        UserLoginName = x.Attribute("UserLoginName") == null ? "UserID" : x.Attribute("UserLoginName").Value,
                        Location = x.Attribute("Location").Value,
                        UserName = x.Attribute("UserName").Value,
                        CreatedDate = x.Attribute("CreatedDate").ToDateTime(),
                        DeletedDate = x.Attribute("DeletedDate").ToDateTime(),
                        UserType = x.Attribute("UserType").Value
                    };
            }
        }

        protected override XElement CreateXElement(AccessUser accessUser)
        {
            // The model's own Id is ignored. The new Id is one more than the largest Id among all
            // children of the parent, whatever their element name, so ids 1, 4 and 2 give 5, and
            // an empty parent gives 1. Deleting the element with the highest Id lets the next
            // insert reuse that number.
            return new XElement(ElementName,
                new XAttribute("Id", (ParentElement.Elements().Count() == 0) ? 1 : ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                new XAttribute("AccessListId", accessUser.AccessListId),
                new XAttribute("UserId", accessUser.UserId),
                new XAttribute("UserLoginName", accessUser.UserLoginName),
                new XAttribute("Location", accessUser.Location),
                new XAttribute("CreatedDate", accessUser.CreatedDate),
                new XAttribute("DeletedDate", accessUser.DeletedDate),
                new XAttribute("UserName", accessUser.UserName),
                new XAttribute("UserType", accessUser.UserType));
        }

        protected override void SetXElementValue(AccessUser model, XElement element)
        {
            element.Attribute("AccessListId").SetValue(model.AccessListId);
            element.Attribute("UserId").SetValue(model.UserId);
            // Adds UserLoginName to older elements that were written without it, instead of
            // calling SetValue on a null attribute.
            if (element.Attribute("UserLoginName") == null)
            {
                element.Add(new XAttribute("UserLoginName", model.UserLoginName));
            }
            else
            {
                element.Attribute("UserLoginName").SetValue(model.UserLoginName);
            }
            // Every other attribute is expected to exist; one that is missing throws a null
            // reference here. Id and CreatedDate are never rewritten.
            element.Attribute("Location").SetValue(model.Location);
            element.Attribute("UserName").SetValue(model.UserName);
            element.Attribute("DeletedDate").SetValue(model.DeletedDate);
            element.Attribute("UserType").SetValue(model.UserType);
        }

        /// <summary>
        /// The parent found here is also the one CreateXElement scans for the next Id, so both work
        /// over the same set of children.
        /// </summary>
        protected override XElement GetParentElement()
        {
            // Passes false to GetDocument and takes the first "root" element, which throws when
            // the document has none.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }

        /// <summary>
        /// Returns the stored Id as an object, so it is boxed.
        /// </summary>
        protected override object GetEntityId(AccessUser accessUser)
        {
            return accessUser.Id;
        }
    }
}
