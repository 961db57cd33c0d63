// Stand-in for the organization server's SDK: only the types and members that the package calls.
using System.Collections.ObjectModel;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Sdk
{
    public class Entity
    {
        public Entity(string logicalName)
        {
            LogicalName = logicalName;
        }

        public Guid Id { get; set; }

        public string LogicalName { get; set; }

        public AttributeCollection Attributes { get; } = new AttributeCollection();

        public object this[string attributeName]
        {
            get { return Attributes[attributeName]; }
            set { Attributes[attributeName] = value; }
        }

        public T GetAttributeValue<T>(string attributeName)
        {
            return Attributes.TryGetValue(attributeName, out var value) ? (T)value : default(T);
        }
    }

    public class AttributeCollection : Dictionary<string, object>
    {
        public new ICollection<object> Values
        {
            get { return base.Values; }
        }
    }

    public class DataCollection<T> : Collection<T>
    {
    }

    public class EntityCollection
    {
        public DataCollection<Entity> Entities { get; } = new DataCollection<Entity>();
    }

    /// <summary>
    /// Empty here; the SDK's OrganizationRequest carries a RequestName and Parameters.
    /// </summary>
    public class OrganizationRequest
    {
    }

    public class OrganizationResponse
    {
    }
}

namespace Microsoft.Xrm.Sdk.Query
{
    public enum ConditionOperator
    {
        /// <summary>
        /// In is the only operator defined, unlike the SDK, which defines many.
        /// </summary>
        In
    }

    public class ColumnSet
    {
        public ColumnSet(params string[] columns)
        {
            Columns.AddRange(columns);
        }

        public List<string> Columns { get; } = new List<string>();

        public void AddColumn(string column)
        {
            Columns.Add(column);
        }
    }

    public record ConditionExpression(string AttributeName, ConditionOperator Operator, object[] Values);

    public class FilterExpression
    {
        public List<ConditionExpression> Conditions { get; } = new List<ConditionExpression>();

        public void AddCondition(string attributeName, ConditionOperator conditionOperator, params object[] values)
        {
            Conditions.Add(new ConditionExpression(attributeName, conditionOperator, values));
        }
    }

    public class QueryExpression
    {
        public QueryExpression(string entityName)
        {
            EntityName = entityName;
        }

        public string EntityName { get; set; }

        public ColumnSet ColumnSet { get; set; } = new ColumnSet();

        public FilterExpression Criteria { get; } = new FilterExpression();
    }
}

namespace Microsoft.Xrm.Sdk.Messages
{
    public class CreateRequest : OrganizationRequest
    {
        public Entity Target { get; set; }
    }
}

namespace Microsoft.Crm.Sdk.Messages
{
    public class WhoAmIRequest : OrganizationRequest
    {
    }

    public class WhoAmIResponse : OrganizationResponse
    {
        /// <summary>
        /// Settable here; in the SDK this property is read-only and is read from the response's
        /// Results.
        /// </summary>
        public Guid OrganizationId { get; set; }
    }
}
