// Stand-in for the CRM server's data: an organization service that keeps records in memory.
// The factory hands back the service itself; members that nothing calls throw.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class InMemoryOrganizationService : IOrganizationService, IOrganizationServiceFactory
    {
        private readonly List<Entity> records = new List<Entity>();

        /// <summary>
        /// Ignores userId and returns this same instance, unlike the platform's factory, which
        /// gives a service acting as that user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId) => this;

        public Guid Create(Entity entity)
        {
            if (entity.Id == Guid.Empty)
                entity.Id = Guid.NewGuid();
            records.Add(entity);
            return entity.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(records.Single(r => r.LogicalName == entityName && r.Id == id), columnSet);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a QueryByAttribute is handled; other query types fail this cast, though the
            // platform also accepts QueryExpression and FetchExpression.
            QueryByAttribute q = (QueryByAttribute)query;
            IEnumerable<Entity> found = records.Where(r => r.LogicalName == q.EntityName
                && q.Attributes.Select((a, i) => Equals(r.GetAttributeValue<object>(a), q.Values[i])).All(m => m));
            return new EntityCollection(found.Select(r => Project(r, q.ColumnSet)).ToList());
        }

        // As the server does: only the requested columns that hold a value, with their labels.
        private static Entity Project(Entity record, ColumnSet columnSet)
        {
            Entity result = new Entity(record.LogicalName, record.Id);
            foreach (KeyValuePair<string, object> a in record.Attributes)
            {
                if (a.Value == null || !(columnSet.AllColumns || columnSet.Columns.Contains(a.Key)))
                    continue;
                result[a.Key] = a.Value;
                if (record.FormattedValues.ContainsKey(a.Key))
                    result.FormattedValues[a.Key] = record.FormattedValues[a.Key];
            }
            return result;
        }

        public void Update(Entity entity) => throw new NotSupportedException();

        public void Delete(string entityName, Guid id) => throw new NotSupportedException();

        public OrganizationResponse Execute(OrganizationRequest request) => throw new NotSupportedException();

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();
    }
}
