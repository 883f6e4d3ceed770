/*
 * Maps Key entities to "key" elements kept under the "root" element of the document from the
 * XDocumentProvider, by supplying the EntityXmlRepository<Key> overrides. Selector turns an
 * element into a Key. CreateXElement builds a new element with the next free Id. SetXElementValue
 * copies changed fields onto an existing element, and GetEntityId exposes the Id.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;
using DalroFen.Utils.XmlRepositories.Repositories.XmlImplements;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    public class XmlKeyRepository : EntityXmlRepository<Key>
    {
        public XmlKeyRepository(XDocumentProvider xDocumentProvider)
            : base("key", xDocumentProvider)
        {
        }

        protected override Func<XElement, Key> Selector
        {
            get
            {
                // Attribute returns null for a missing attribute, so reading .Value directly
                // requires KeyGuid, ActualKey and Hash to be present on every element.
                return
                    x =>
                    new Key
                    {
                        Id = x.Attribute("Id").ToInt(),
                        TopoId = x.Attribute("TopoId").ToInt(),
                        KeyGuid = x.Attribute("KeyGuid").Value,
                        ActualKey = x.Attribute("ActualKey").Value,                        
                        State = x.Attribute("State").ToKeyState(),
                        DeactivationInterval= x.Attribute("DeactivationInterval").ToInt(),
                        ExpirationInterval = x.Attribute("ExpirationInterval").ToInt(),
                        CreatedDate = x.Attribute("CreatedDate").ToDateTime(),    
                        DeletedDate = x.Attribute("DeletedDate").ToDateTime(),
                        Hash = x.Attribute("Hash").Value
                    };
            }
        }

        protected override XElement CreateXElement(Key key)
        {
            return new XElement(ElementName,
                                new XAttribute("Id",
                                               ParentElement.Elements().Count() == 0
                                                   ? 1
                                                   : ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                                new XAttribute("TopoId", key.TopoId),
                                new XAttribute("KeyGuid", key.KeyGuid),
                                new XAttribute("Hash", key.Hash),
                                new XAttribute("ActualKey", key.ActualKey),
                                new XAttribute("State", key.State),
                                new XAttribute("CreatedDate", key.CreatedDate),

                                new XAttribute("DeletedDate", key.DeletedDate),
                                new XAttribute("DeactivationInterval", key.DeactivationInterval),
                                new XAttribute("ExpirationInterval", key.ExpirationInterval));

        }

        /// <summary>
        /// Id and CreatedDate are left untouched, so an update keeps an entity's identity and
        /// creation time.
        /// </summary>
        protected override void SetXElementValue(Key model, XElement element)
        {
            element.Attribute("TopoId").SetValue(model.TopoId);
            element.Attribute("KeyGuid").SetValue(model.KeyGuid);
            element.Attribute("Hash").SetValue(model.Hash);
            element.Attribute("ActualKey").SetValue(model.ActualKey);                        
            element.Attribute("State").SetValue(model.State);
            element.Attribute("DeactivationInterval").SetValue(model.DeactivationInterval);
            element.Attribute("ExpirationInterval").SetValue(model.ExpirationInterval);
            element.Attribute("DeletedDate").SetValue(model.DeletedDate);
        }

        protected override XElement GetParentElement()
        {
            // Elements("root") on the document matches only a root element named "root". Otherwise
            // First throws InvalidOperationException.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }

        protected override object GetEntityId(Key key)
        {
            // The int Id is boxed to object.
            return key.Id;
        }
    }
}
