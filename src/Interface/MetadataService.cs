// The client of the CRM server's 2006 metadata web service and its types, written as a web
// reference makes them: each call is a SOAP 1.1 document/literal POST to Url.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace BusinessConnector.Interface
{
	/// <summary>
	/// The SOAP actions of this service are named in the WebServices namespace, like those of
	/// CrmService, while the types it returns are in the Metadata namespace.
	/// </summary>
	[WebServiceBinding(Name = "MetadataServiceSoap", Namespace = Schemas.WebServices)]
	public class MetadataService : SoapHttpClientProtocol
	{
		[SoapDocumentMethod(Schemas.WebServices + "/RetrieveMetadata", RequestNamespace = Schemas.WebServices, ResponseNamespace = Schemas.WebServices,
			Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public Metadata RetrieveMetadata(MetadataFlags flags)
		{
			// An enum travels as the text of its member's name, so flags is sent as EntitiesOnly.
			// A member name in the reply that these enums lack makes deserialisation throw.
			return (Metadata)Invoke("RetrieveMetadata", new object[] { flags })[0];
		}

		[SoapDocumentMethod(Schemas.WebServices + "/RetrieveEntityMetadata", RequestNamespace = Schemas.WebServices, ResponseNamespace = Schemas.WebServices,
			Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public EntityMetadata RetrieveEntityMetadata(string entityName, EntityFlags flags)
		{
			// In the wrapped style each argument becomes a child element named after its
			// parameter, here entityName and then flags, inside a RetrieveEntityMetadata element.
			return (EntityMetadata)Invoke("RetrieveEntityMetadata", new object[] { entityName, flags })[0];
		}

		[SoapDocumentMethod(Schemas.WebServices + "/RetrieveAttributeMetadata", RequestNamespace = Schemas.WebServices, ResponseNamespace = Schemas.WebServices,
			Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public AttributeMetadata RetrieveAttributeMetadata(string entityName, string attributeName)
		{
			// The declared result is AttributeMetadata, but the reply's xsi:type can make it a
			// PicklistAttributeMetadata, StateAttributeMetadata or StatusAttributeMetadata, and
			// its Options can be reached only through a cast to one of those.
			return (AttributeMetadata)Invoke("RetrieveAttributeMetadata", new object[] { entityName, attributeName })[0];
		}
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public enum MetadataFlags
	{
		EntitiesOnly
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public enum EntityFlags
	{
		IncludeRelationships
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class Metadata
	{
		public EntityMetadata[] Entities;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class EntityMetadata
	{
		public string Name;
		public string PrimaryKey;
		public int ObjectTypeCode;
		public AttributeMetadata[] Attributes;
		/// <summary>
		/// ReferencesFrom holds the relationships in which this entity's lookup attribute points at
		/// another entity. ReferencesTo holds those in which another entity's attribute points at
		/// this one.
		/// </summary>
		public RelationshipMetadata[] ReferencesFrom;
		public RelationshipMetadata[] ReferencesTo;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class RelationshipMetadata
	{
		public string ReferencingEntity;
		public string ReferencingAttribute;
		public string ReferencedEntity;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public enum AttributeType
	{
		Boolean,
		Customer,
		DateTime,
		Decimal,
		EntityNameReference,
		Float,
		Integer,
		Lookup,
		Money,
		Owner,
		Picklist,
		PrimaryKey,
		State,
		Status,
		String,
		UniqueIdentifier
	}

	[XmlType(Namespace = Schemas.Metadata)]
	[XmlInclude(typeof(PicklistAttributeMetadata)), XmlInclude(typeof(StateAttributeMetadata)), XmlInclude(typeof(StatusAttributeMetadata))]
	public class AttributeMetadata
	{
		public string Name;
		/// <summary>
		/// Picklist, State and Status attributes come as the subclasses below, which add the list
		/// of allowed values.
		/// </summary>
		public AttributeType Type;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class PicklistAttributeMetadata : AttributeMetadata
	{
		/// <summary>
		/// Each option pairs the number stored on a record, OptionValue, with its label,
		/// Description.
		/// </summary>
		public Option[] Options;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class StateAttributeMetadata : AttributeMetadata
	{
		public StateOption[] Options;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class StatusAttributeMetadata : AttributeMetadata
	{
		public StatusOption[] Options;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class Option
	{
		public string Description;
		public int OptionValue;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class StateOption
	{
		public string Description;
		public int OptionValue;
	}

	[XmlType(Namespace = Schemas.Metadata)]
	public class StatusOption
	{
		public string Description;
		public int OptionValue;
	}
}
