/*
 * Maps KMLogin entries to 'admin' elements under the document's top-level 'root' element and back,
 * for the shared repository base to read, add and update. New elements get the next free Id, and
 * updates rewrite only the password and description.
 */
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;
using System;
using System.Linq;
using System.Xml.Linq;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    public class XmlKMLoginRepository : EntityXmlRepository<KMLogin>
    {
        public XmlKMLoginRepository(XDocumentProvider xDocumentProvider)
            : base("admin", xDocumentProvider)
        {
        }

        protected override Func<XElement, KMLogin> Selector
        {
            get
            {
                return x => new KMLogin
                {
                    Id = x.Attribute("Id").ToInt(),
                    UserName = x.Attribute("UserName").Value,
                    Password = x.Attribute("Password").Value,
                    Description = x.Attribute("Description").Value,
                    CreatedDate = x.Attribute("CreatedDate").ToDateTime(),
                    DeletedDate = x.Attribute("DeletedDate").ToDateTime()
                };
            }
        }

        protected override XElement CreateXElement(KMLogin admin)
        {
            return new XElement(ElementName,
                new XAttribute("Id", ParentElement.Elements().Count() == 0 ? 1 : ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                new XAttribute("UserName", admin.UserName),
                new XAttribute("Password", admin.Password),
                new XAttribute("Description", admin.Description),
                new XAttribute("CreatedDate", admin.CreatedDate),
                new XAttribute("DeletedDate", admin.DeletedDate)
                );
        }

        protected override void SetXElementValue(KMLogin model, XElement element)
        {
            // UserName, Id and both dates keep their stored values, so an update cannot rename a
            // login.
            element.Attribute("Password").SetValue(model.Password);
            element.Attribute("Description").SetValue(model.Description);
        }

        protected override XElement GetParentElement()
        {
            // First throws InvalidOperationException when the document has no top-level 'root'
            // element.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }

        protected override object GetEntityId(KMLogin admin)
        {
            // The base class compares this value, via ToString, with each element's Id attribute
            // text to find the element to update or delete.
            return admin.Id;
        }
    }
}
