/*
 * Maps Policy entities to "policy" elements under the document's top-level root element for the
 * generic XML repository base, using the same scheme as the log and portal repositories. Selector
 * converts attributes into typed fields with the ToInt, ToBoolean and ToDateTime extensions.
 * CreateXElement assigns the next Id, and SetXElementValue updates an existing element in place.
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
    public class XmlPolicyRepository : EntityXmlRepository<Policy>
    {
        protected override Func<XElement, Policy> Selector
        {
            get
            {
                // Calling .Value on a missing Algorithm, PolicyName or KeyLength attribute throws
                // NullReferenceException.
                return x => new Policy
                {
                    Id = x.Attribute("Id").ToInt(),
                    Algorithm = x.Attribute("Algorithm").Value,
                    ChangeEvery = x.Attribute("ChangeEvery").ToInt(),
                    PolicyName = x.Attribute("PolicyName").Value,
                    KeyLength = x.Attribute("KeyLength").Value,
                    KeepOldKeys = x.Attribute("KeepOldKeys").ToInt(),
                    InUse = x.Attribute("InUse").ToBoolean(),
                    CreatedDate = x.Attribute("CreatedDate").ToDateTime(),
                    DeletedDate = x.Attribute("DeletedDate").ToDateTime()
                };
            }
        }

        public XmlPolicyRepository(XDocumentProvider xDocumentProvider)
            : base("policy", xDocumentProvider)
        {
        }

        /// <summary>
        /// The new Id is the maximum Id under the parent plus one, or 1 for an empty parent. If the
        /// top element is removed from the document, its Id is given out again: with ids 1 to 3 and
        /// element 3 removed, the next Id is 3.
        /// </summary>
        protected override XElement CreateXElement(Policy policy)
        {
            // Bool values are written as "true" or "false", which ToBoolean reads back. A null
            // PolicyName, Algorithm or KeyLength makes the XAttribute constructor throw
            // ArgumentNullException.
            return new XElement(
                this.ElementName,
                new XAttribute("Id", this.ParentElement.Elements().Count() == 0 ? 1 : this.ParentElement.Elements().Max(e => e.Attribute("Id").ToInt()) + 1),
                new XAttribute("InUse", policy.InUse),
                new XAttribute("PolicyName", policy.PolicyName),
                new XAttribute("Algorithm", policy.Algorithm),
                new XAttribute("KeyLength", policy.KeyLength),
                new XAttribute("CreatedDate", policy.CreatedDate),
                new XAttribute("ChangeEvery", policy.ChangeEvery),
                new XAttribute("KeepOldKeys", policy.KeepOldKeys),
                new XAttribute("DeletedDate", policy.DeletedDate));
        }

        protected override void SetXElementValue(Policy model, XElement element)
        {
            // Id and CreatedDate are left untouched, so an element keeps its identity and creation
            // date across updates. A missing attribute makes Attribute(...) return null, and
            // SetValue on it then throws.
            element.Attribute("InUse").SetValue(model.InUse);
            element.Attribute("PolicyName").SetValue(model.PolicyName);
            element.Attribute("Algorithm").SetValue(model.Algorithm);
            element.Attribute("KeyLength").SetValue(model.KeyLength);
            element.Attribute("ChangeEvery").SetValue(model.ChangeEvery);
            element.Attribute("KeepOldKeys").SetValue(model.KeepOldKeys);
            element.Attribute("DeletedDate").SetValue(model.DeletedDate);
        }

        protected override XElement GetParentElement()
        {
            // First() throws InvalidOperationException when the document has no top-level root
            // element.
            return XDocumentProvider.GetDocument(false).Elements("root").First();
        }

        protected override object GetEntityId(Policy policy)
        {
            return policy.Id;
        }
    }
}
