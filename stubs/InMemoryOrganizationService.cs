// Stand-in for the CRM organization service behind the signed-in connection: a small in-memory
// replacement that keeps records and answers the requests the service sends from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class InMemoryOrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> records = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>The systemuser record the host signed in as; WhoAmI answers it.</summary>
        public Guid CallerId { get; set; }

        public Guid Create(Entity entity)
        {
            foreach (string party in new[] { "to", "from" }) // party lists hold activityparty records only
                if (entity.Contains(party) && !(entity[party] is Entity[] || entity[party] is EntityCollection))
                    throw new InvalidOperationException("Incorrect type of attribute value for party list " + party);
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            Entity stored = Project(entity, null);
            stored.Id = id;
            stored[entity.LogicalName + "id"] = id;
            if ((stored.Contains("firstname") || stored.Contains("lastname")) && !stored.Contains("fullname"))
                stored["fullname"] = (stored.GetAttributeValue<string>("firstname") + " " + stored.GetAttributeValue<string>("lastname")).Trim();
            if (!records.ContainsKey(entity.LogicalName))
                records[entity.LogicalName] = new Dictionary<Guid, Entity>();
            // A record created with an id that already exists replaces the stored one here, where
            // the CRM service rejects the duplicate key.
            records[entity.LogicalName][id] = stored;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
            Project(Find(entityName, id), columnSet.AllColumns ? null : columnSet.Columns);

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case WhoAmIRequest _:
                    var whoAmI = new WhoAmIResponse();
                    // Only UserId is filled here; the CRM service's WhoAmI response also carries
                    // the business unit and organization ids.
                    whoAmI.Results["UserId"] = CallerId;
                    return whoAmI;
                case SetStateRequest setState:
                    Entity record = Find(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
                    record["statecode"] = setState.State;
                    record["statuscode"] = setState.Status;
                    return new SetStateResponse();
                case RetrieveMultipleRequest retrieve when retrieve.Query is FetchExpression fetch:
                    var response = new RetrieveMultipleResponse();
                    response.Results["EntityCollection"] = new EntityCollection(Fetch(XElement.Parse(fetch.Query).Element("entity")));
                    return response;
                default:
                    throw new NotSupportedException("Request not supported: " + request.RequestName);
            }
        }

        private List<Entity> Fetch(XElement query)
        {
            string name = (string)query.Attribute("name");
            IEnumerable<Entity> matches = records.TryGetValue(name, out var table) ? table.Values.Where(e => Matches(e, query)) : Enumerable.Empty<Entity>();
            foreach (XElement order in query.Elements("order").Reverse()) // a stable sort, last key first, so the first order leads
            {
                string attribute = (string)order.Attribute("attribute");
                Func<Entity, string> key = e => e.Contains(attribute) ? Text(e[attribute]) : "";
                matches = (string)order.Attribute("descending") == "true"
                    ? matches.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                    : matches.OrderBy(key, StringComparer.OrdinalIgnoreCase);
            }
            string[] columns = query.Element("all-attributes") != null ? null : query.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray();
            return matches.Select(e => Project(e, columns)).ToList();
        }

        /// <summary>An entity element or a filter: its conditions and nested filters, joined by "and" unless type is "or".</summary>
        private static bool Matches(Entity entity, XElement filter)
        {
            IEnumerable<bool> parts = filter.Elements().Where(x => x.Name == "filter" || x.Name == "condition")
                .Select(x => x.Name == "filter" ? Matches(entity, x) : Condition(entity, x));
            return (string)filter.Attribute("type") == "or" ? parts.Any(b => b) : parts.All(b => b);
        }

        private static bool Condition(Entity entity, XElement condition)
        {
            string op = (string)condition.Attribute("operator");
            // Only eq is understood here, compared as text ignoring case; FetchXML itself defines
            // many more operators, such as like, null and in.
            if (op != "eq")
                throw new NotSupportedException("FetchXML operator not supported: " + op);
            string attribute = (string)condition.Attribute("attribute");
            return entity.Contains(attribute) && string.Equals(Text(entity[attribute]), (string)condition.Attribute("value"), StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(object value) => value is EntityReference reference ? reference.Id.ToString() : value?.ToString();

        private Entity Find(string entityName, Guid id) =>
            records.TryGetValue(entityName, out var table) && table.TryGetValue(id, out var entity)
                ? entity
                : throw new InvalidOperationException(entityName + " with id " + id + " does not exist");

        /// <summary>A copy holding the Id, the primary key and each asked column that holds a value (all when columns is null).</summary>
        private static Entity Project(Entity entity, ICollection<string> columns)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
                if (columns == null || attribute.Key == entity.LogicalName + "id" || columns.Contains(attribute.Key))
                    copy[attribute.Key] = attribute.Value;
            return copy;
        }

        /// <summary>
        /// Update, Delete, Associate, Disassociate and RetrieveMultiple throw here, though the CRM
        /// service carries them out; only Create, Retrieve and the three requests in Execute work.
        /// </summary>
        public void Update(Entity entity) => throw new NotSupportedException("Update is not supported");
        public void Delete(string entityName, Guid id) => throw new NotSupportedException("Delete is not supported");
        public EntityCollection RetrieveMultiple(QueryBase query) => throw new NotSupportedException("RetrieveMultiple is not supported; send a RetrieveMultipleRequest");
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException("Associate is not supported");
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException("Disassociate is not supported");
    }
}
