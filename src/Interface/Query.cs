// The query types of the CRM server's 2006 web services, as a web reference makes them.
using System.Xml.Serialization;

namespace BusinessConnector.Interface
{
	/// <summary>
	/// Members left null are omitted from the XML, so a query names only the parts it uses:
	/// Criteria filters, LinkEntities join to other entities, Orders sort and PageInfo cuts out one
	/// page.
	/// </summary>
	[XmlType(Namespace = Schemas.Query)]
	public class QueryExpression
	{
		public string EntityName;
		public ColumnSet ColumnSet;
		public bool Distinct;
		public PagingInfo PageInfo;
		public LinkEntity[] LinkEntities;
		public FilterExpression Criteria;
		public OrderExpression[] Orders;
	}

	[XmlType(Namespace = Schemas.Query)]
	public class ColumnSet
	{
		[XmlArrayItem("Attribute")]
		public string[] Attributes;
	}

	[XmlType(Namespace = Schemas.Query)]
	public class PagingInfo
	{
		public int Count;
		/// <summary>
		/// With Count 50 and PageNumber 2, the page asked for holds results 51 to 100.
		/// </summary>
		public int PageNumber;
	}

	[XmlType(Namespace = Schemas.Query)]
	public class FilterExpression
	{
		/// <summary>
		/// FilterOperator joins both the Conditions and the nested Filters, so mixing and with or
		/// takes a nested FilterExpression.
		/// </summary>
		public LogicalOperator FilterOperator;
		public ConditionExpression[] Conditions;
		public FilterExpression[] Filters;
	}

	[XmlType(Namespace = Schemas.Query)]
	public enum LogicalOperator
	{
		And,
		Or
	}

	[XmlType(Namespace = Schemas.Query)]
	public class ConditionExpression
	{
		public string AttributeName;
		public ConditionOperator Operator;
		[XmlArrayItem("Value")]
		public object[] Values;
	}

	[XmlType(Namespace = Schemas.Query)]
	public enum ConditionOperator
	{
		Equal,
		Like,
		GreaterThan,
		GreaterEqual,
		LessThan,
		LessEqual,
		LastXDays,
		On,
		OnOrAfter,
		OnOrBefore,
		Null,
		NotNull,
		ThisMonth,
		LastMonth,
		NextMonth,
		ThisYear,
		LastYear,
		NextYear,
		EqualUserId,
		In,
		NotIn
	}

	[XmlType(Namespace = Schemas.Query)]
	public class OrderExpression
	{
		public string AttributeName;
		public OrderType OrderType;
	}

	[XmlType(Namespace = Schemas.Query)]
	public enum OrderType
	{
		Ascending,
		Descending
	}

	[XmlType(Namespace = Schemas.Query)]
	public class LinkEntity
	{
		public string LinkFromAttributeName;
		public string LinkFromEntityName;
		public string LinkToEntityName;
		public string LinkToAttributeName;
		public FilterExpression LinkCriteria;
		/// <summary>
		/// LinkEntities nest, so a link can join onward from the entity it reaches.
		/// </summary>
		public LinkEntity[] LinkEntities;
	}
}
