/*
 * Maps Log entities to and from "log" elements under the document's top-level root element for the
 * generic XML repository base. Selector reads each attribute into a Log, CreateXElement writes a
 * new element with the next free Id, and SetXElementValue overwrites the editable attributes in
 * place. GetEntityId exposes the Id to the base class.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Security;

using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;

namespace DalroFen.Utils.XmlRepositories.Repositories.XmlImplements
{
    using Log = DalroFen.Utils.XmlRepositories.Domains.Log;

    public class XmlLogRepository : EntityXmlRepository<Log>
    {
        protected override Func<XElement, Log> Selector
        {
            get
            {
                // Calling .Value on a missing Source, Severity or Message attribute throws
                // NullReferenceException, so every stored element needs those attributes.
                return x => new Log
                {
                    Id = x.Attribute("Id").ToInt(),
                    SPCreatedDate = x.Attribute("SPCreatedDate").ToDateTime(),
                    KMCreatedDate = x.Attribute("KMCreatedDate").ToDateTime(),
                    Source = x.Attribute("Source").Value,
                    Severity = x.Attribute("Severity").Value,
                    Message = x.Attribute("Message").Value,
                    DeletedDate = x.Attribute("DeletedDate").ToDateTime(),
                };
            }
        }

        public XmlLogRepository(XDocumentProvider xDocumentProvider)
            : base("log", xDocumentProvider)
        {
        }

        protected override XElement CreateXElement(Log log)
        {
            // The Id is one more than the largest Id among all children of the parent, whatever
            // their names, or 1 when there are none, so ids 1, 2 and 5 give 6. The model's own Id
            // is ignored. A null Source, Severity or Message makes the XAttribute constructor
            // throw ArgumentNullException.
            return new XElement(
                this.ElementName,
                new XAttribute("Id", this.ParentElement.Elements().Count() == 0 ? 1 : this.ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                new XAttribute("SPCreatedDate", log.SPCreatedDate),
                new XAttribute("KMCreatedDate", log.KMCreatedDate),
                new XAttribute("Source", log.Source),
                new XAttribute("Severity", log.Severity),
                new XAttribute("Message", log.Message),
                new XAttribute("DeletedDate", log.DeletedDate));
        }

        protected override void SetXElementValue(Log model, XElement element)
        {
            // Id is not rewritten. XAttribute.SetValue throws on null, and a missing attribute
            // makes Attribute(...) return null, so every attribute must already exist and hold a
            // non-null value.
            element.Attribute("SPCreatedDate").SetValue(model.SPCreatedDate);
            element.Attribute("KMCreatedDate").SetValue(model.KMCreatedDate);
            element.Attribute("Source").SetValue(model.Source);
            element.Attribute("Severity").SetValue(model.Severity);
            element.Attribute("Message").SetValue(model.Message);
            element.Attribute("DeletedDate").SetValue(model.DeletedDate);
        }

        protected override XElement GetParentElement()
        {
            // First() throws InvalidOperationException when the document has no top-level root
            // element.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }

        protected override object GetEntityId(Log log)
        {
            return log.Id;
        }
    }
}
