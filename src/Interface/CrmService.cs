// The client of the CRM server's 2006 SOAP web services, written as a web reference makes it:
// each call is serialised by XmlSerializer into a SOAP 1.1 document/literal request and posted to
// Url; the server does the work.
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace BusinessConnector.Interface
{
	/// <summary>
	/// These are constants because attribute arguments must be constants. An element is matched by
	/// name and namespace together, so changing one of these strings turns the same element into a
	/// different one.
	/// </summary>
	internal static class Schemas
	{
		public const string WebServices = "http://schemas.microsoft.com/crm/2006/WebServices";
		public const string Query = "http://schemas.microsoft.com/crm/2006/Query";
		public const string CoreTypes = "http://schemas.microsoft.com/crm/2006/CoreTypes";
		public const string Metadata = "http://schemas.microsoft.com/crm/2006/Metadata";
	}

	[WebServiceBinding(Name = "CrmServiceSoap", Namespace = Schemas.WebServices)]
	public class CrmService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Every operation of this service goes through Execute, and the Request subclass that is
		/// passed decides which one. The SOAPAction header is the WebServices namespace followed by
		/// /Execute, and the wrapped style puts the argument inside an Execute element as a child
		/// named Request.
		/// </summary>
		[SoapDocumentMethod(Schemas.WebServices + "/Execute", RequestNamespace = Schemas.WebServices, ResponseNamespace = Schemas.WebServices,
			Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public Response Execute(Request Request)
		{
			// Invoke serialises the argument, posts it to Url and reads the reply, whose single
			// result is the Response cast here; a SOAP fault in the reply is thrown as
			// SoapException instead.
			return (Response)Invoke("Execute", new object[] { Request })[0];
		}
	}

	/// <summary>
	/// XmlInclude lists each Request subclass, so the Request element can carry an xsi:type naming
	/// which one it is; serialising a subclass that is not listed here throws.
	/// </summary>
	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(WhoAmIRequest)), XmlInclude(typeof(RetrieveMultipleRequest)), XmlInclude(typeof(RetrieveRequest))]
	[XmlInclude(typeof(CreateRequest)), XmlInclude(typeof(UpdateRequest)), XmlInclude(typeof(DeleteRequest))]
	[XmlInclude(typeof(UploadFromBase64DataAnnotationRequest))]
	public abstract class Request
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(WhoAmIResponse)), XmlInclude(typeof(RetrieveMultipleResponse)), XmlInclude(typeof(RetrieveResponse))]
	[XmlInclude(typeof(CreateResponse)), XmlInclude(typeof(UpdateResponse)), XmlInclude(typeof(DeleteResponse))]
	[XmlInclude(typeof(UploadFromBase64DataAnnotationResponse))]
	public abstract class Response
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class WhoAmIRequest : Request
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class WhoAmIResponse : Response
	{
		public Guid UserId;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class RetrieveMultipleRequest : Request
	{
		public QueryExpression Query;
		/// <summary>
		/// BusinessEntity lists DynamicEntity as its only subclass, so the entities in a reply can
		/// be read only as dynamic entities, which is the form this flag names.
		/// </summary>
		public bool ReturnDynamicEntities;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class RetrieveMultipleResponse : Response
	{
		public BusinessEntityCollection BusinessEntityCollection;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class RetrieveRequest : Request
	{
		public TargetRetrieve Target;
		public ColumnSet ColumnSet;
		public bool ReturnDynamicEntities;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class RetrieveResponse : Response
	{
		public BusinessEntity BusinessEntity;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CreateRequest : Request
	{
		public TargetCreate Target;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CreateResponse : Response
	{
		/// <summary>
		/// XmlSerializer takes the element name from the field name, so the lower-case id must stay
		/// as it is; if it were renamed, the reply's element would go unread and the field would
		/// keep its default.
		/// </summary>
		public Guid id;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class UpdateRequest : Request
	{
		public TargetUpdate Target;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class UpdateResponse : Response
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class DeleteRequest : Request
	{
		public TargetDelete Target;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class DeleteResponse : Response
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class UploadFromBase64DataAnnotationRequest : Request
	{
		public Guid AnnotationId;
		public string FileName;
		public string MimeType;
		/// <summary>
		/// Base64Data carries a file's bytes as Base64 text, so the file grows by a third in the
		/// request: every 3 bytes become 4 characters.
		/// </summary>
		public string Base64Data;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class UploadFromBase64DataAnnotationResponse : Response
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(TargetRetrieveDynamic))]
	public abstract class TargetRetrieve
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class TargetRetrieveDynamic : TargetRetrieve
	{
		public string EntityName;
		public Guid EntityId;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(TargetCreateDynamic)), XmlInclude(typeof(TargetCreateAnnotation))]
	public abstract class TargetCreate
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class TargetCreateDynamic : TargetCreate
	{
		public DynamicEntity Entity;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class TargetCreateAnnotation : TargetCreate
	{
		/// <summary>
		/// Unlike the dynamic targets, this one carries the typed annotation class, whose fields
		/// are written as child elements named exactly as the fields.
		/// </summary>
		public annotation Annotation;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(TargetUpdateDynamic))]
	public abstract class TargetUpdate
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class TargetUpdateDynamic : TargetUpdate
	{
		public DynamicEntity Entity;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(TargetDeleteDynamic))]
	public abstract class TargetDelete
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class TargetDeleteDynamic : TargetDelete
	{
		public string EntityName;
		public Guid EntityId;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(DynamicEntity))]
	public abstract class BusinessEntity
	{
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class DynamicEntity : BusinessEntity
	{
		[XmlAttribute]
		public string Name;
		/// <summary>
		/// XmlArrayItem names each array entry Property, so the list reads
		/// &lt;Properties&gt;&lt;Property xsi:type="..." Name="..."&gt;. The declared type
		/// Property[] is why each entry carries an xsi:type.
		/// </summary>
		[XmlArrayItem("Property")]
		public Property[] Properties;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class BusinessEntityCollection
	{
		[XmlArrayItem("BusinessEntity")]
		public BusinessEntity[] BusinessEntities;
	}

	/// <summary>
	/// XmlSerializer leaves a null field out of the XML, so a note can be sent with only the fields
	/// that are set; the lower-case field names are the element names the server sees.
	/// </summary>
	[XmlType(Namespace = Schemas.WebServices)]
	public class annotation
	{
		public Lookup objectid;
		public CrmBoolean isdocument;
		public EntityNameReference objecttypecode;
		public string notetext;
		public string subject;
	}
}
