/*
 * Stores SPContact records as spContact elements under the document's first root element,
 * converting each element's Id, Address and Port attributes to and from the model for the base
 * repository.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    public class XmlSPContactRepository : EntityXmlRepository<SPContact>
    {
        public XmlSPContactRepository(XDocumentProvider xDocumentProvider)
            : base("spContact", xDocumentProvider)
        {
        }

        #region Override

        protected override Func<XElement, SPContact> Selector
        {
            get
            {
                return e=>new SPContact
                {
                    Id = e.Attribute("Id").ToInt(),
                    Address = e.Attribute("Address").Value,
                    Port = e.Attribute("Port").ToInt()
                };

            }
        }

        protected override XElement CreateXElement(SPContact spContact)
        {
            // A new Id is one more than the highest Id among all children of the parent, or 1 when
            // there are none; for example, existing Ids 1 and 4 give 5, and a removed highest Id
            // can be issued again.
            return new XElement(ElementName,
                                new XAttribute("Id", ParentElement.Elements().Count() == 0 ? 1 : ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                                new XAttribute("Address", spContact.Address),
                                new XAttribute("Port", spContact.Port));
        }

        protected override void SetXElementValue(SPContact model, XElement element)
        {
            // Only Address and Port are updated; the element keeps its existing Id.
            element.Attribute("Address").SetValue(model.Address);
            element.Attribute("Port").SetValue(model.Port);
        }

        protected override XElement GetParentElement()
        {
            // First throws if the document has no root element.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }
        protected override object GetEntityId(SPContact spContact)
        {
            return spContact.Id;
        }

        #endregion
    }
}
