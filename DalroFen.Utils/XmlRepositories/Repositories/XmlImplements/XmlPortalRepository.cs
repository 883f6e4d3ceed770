/*
 * Maps Portal entities to "portal" elements under the document's top-level root element for the
 * generic XML repository base. Selector reads each attribute into a typed field and treats a
 * missing AllowView attribute as false. CreateXElement writes every field with the next free Id.
 * SetXElementValue updates the editable attributes with SetAttributeValue, which also adds any
 * attribute that an element lacks.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    public class XmlPortalRepository : EntityXmlRepository<Portal>
    {
        protected override Func<XElement, Portal> Selector
        {
            get
            {
                // AllowView is checked for presence first, so elements without it load with
                // AllowView false instead of failing. Name must be present, because .Value on a
                // missing attribute throws.
                return x => new Portal
                {
                    Id = x.Attribute("Id").ToInt(),
                    AccessId = x.Attribute("AccessId").ToInt(),
                    PolicyId = x.Attribute("PolicyId").ToInt(),
                    Type = x.Attribute("Type").ToInt(),
                    IncludeSub = x.Attribute("IncludeSub").ToBoolean(),
                    Active = x.Attribute("Active").ToBoolean(),
                    ItemGuid = x.Attribute("ItemGuid").ToGuid(),
                    CreatedDate = x.Attribute("CreatedDate").ToDateTime(),
                    DeletedDate = x.Attribute("DeletedDate").ToDateTime(),
                    Name = x.Attribute("Name").Value,
                    AllowView = x.Attribute("AllowView") != null && x.Attribute("AllowView").ToBoolean()
                };
            }
        }


        public XmlPortalRepository(XDocumentProvider xDocumentProvider)
            : base("portal", xDocumentProvider)
        {
        }

        protected override XElement CreateXElement(Portal portal)
        {
            // The Id is the current maximum child Id plus one, or 1 when the parent is empty, so
            // with portals 1 and 4 the next Id is 5. A null Name makes the XAttribute constructor
            // throw ArgumentNullException.
            return new XElement(
                this.ElementName,
                new XAttribute("Id", this.ParentElement.Elements().Count() == 0 ? 1 : this.ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                new XAttribute("AccessId", portal.AccessId),
                new XAttribute("PolicyId", portal.PolicyId),
                new XAttribute("Type", portal.Type),
                new XAttribute("IncludeSub", portal.IncludeSub),
                new XAttribute("Active", portal.Active),
                new XAttribute("ItemGuid", portal.ItemGuid),
                new XAttribute("CreatedDate", portal.CreatedDate),
                new XAttribute("DeletedDate", portal.DeletedDate),
                new XAttribute("Name", portal.Name),
                new XAttribute("AllowView", portal.AllowView));
        }

        /// <summary>
        /// Unlike the log and policy repositories, this uses SetAttributeValue, which creates
        /// missing attributes, so an element without AllowView gains it on update. A null value
        /// removes the attribute instead, and a removed Name makes Selector throw on the next read.
        /// Id and CreatedDate are not changed.
        /// </summary>
        protected override void SetXElementValue(Portal model, XElement element)
        {
            element.SetAttributeValue("AccessId", model.AccessId);
            element.SetAttributeValue("PolicyId", model.PolicyId);
            element.SetAttributeValue("Type", model.Type);
            element.SetAttributeValue("IncludeSub", model.IncludeSub);
            element.SetAttributeValue("Active", model.Active);
            element.SetAttributeValue("ItemGuid", model.ItemGuid);
            element.SetAttributeValue("DeletedDate", model.DeletedDate);
            element.SetAttributeValue("Name", model.Name);
            element.SetAttributeValue("AllowView", model.AllowView);
        }

        protected override XElement GetParentElement()
        {
            // First() throws InvalidOperationException when the document has no top-level root
            // element.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }

        protected override object GetEntityId(Portal portal)
        {
            return portal.Id;
        }
    }
}
