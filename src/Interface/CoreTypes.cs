// The properties of a dynamic entity and the value types that they carry, in the CRM server's
// 2006 web services, as a web reference makes them.
using System;
using System.Xml.Serialization;

namespace BusinessConnector.Interface
{
	/// <summary>
	/// Every concrete property class is listed with XmlInclude, so XmlSerializer can tag each entry
	/// of a Property[] array with an xsi:type naming its subclass and rebuild that subclass when
	/// reading. Serialising a subclass that is not listed here through this base type throws.
	/// </summary>
	[XmlType(Namespace = Schemas.WebServices)]
	[XmlInclude(typeof(StringProperty)), XmlInclude(typeof(StateProperty)), XmlInclude(typeof(CrmBooleanProperty))]
	[XmlInclude(typeof(CrmDateTimeProperty)), XmlInclude(typeof(CrmDecimalProperty)), XmlInclude(typeof(CrmFloatProperty))]
	[XmlInclude(typeof(CrmMoneyProperty)), XmlInclude(typeof(CrmNumberProperty)), XmlInclude(typeof(KeyProperty))]
	[XmlInclude(typeof(UniqueIdentifierProperty)), XmlInclude(typeof(OwnerProperty)), XmlInclude(typeof(CustomerProperty))]
	[XmlInclude(typeof(LookupProperty)), XmlInclude(typeof(PicklistProperty)), XmlInclude(typeof(StatusProperty))]
	[XmlInclude(typeof(EntityNameReferenceProperty))]
	public abstract class Property
	{
		/// <summary>
		/// XmlAttribute writes Name on the property's own element rather than as a child element,
		/// so an entry reads like &lt;Property xsi:type="StringProperty" Name="..."&gt;.
		/// </summary>
		[XmlAttribute]
		public string Name;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class StringProperty : Property
	{
		/// <summary>
		/// StringProperty and StateProperty hold a bare string, written as a child element Value
		/// with the text inside, while every other property wraps its value in one of the core type
		/// classes below.
		/// </summary>
		public string Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class StateProperty : Property
	{
		public string Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CrmBooleanProperty : Property
	{
		public CrmBoolean Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CrmDateTimeProperty : Property
	{
		public CrmDateTime Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CrmDecimalProperty : Property
	{
		public CrmDecimal Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CrmFloatProperty : Property
	{
		public CrmFloat Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CrmMoneyProperty : Property
	{
		public CrmMoney Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CrmNumberProperty : Property
	{
		public CrmNumber Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class KeyProperty : Property
	{
		public Key Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class UniqueIdentifierProperty : Property
	{
		public UniqueIdentifier Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class OwnerProperty : Property
	{
		public Owner Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class CustomerProperty : Property
	{
		public Customer Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class LookupProperty : Property
	{
		public Lookup Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class PicklistProperty : Property
	{
		public Picklist Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class StatusProperty : Property
	{
		public Status Value;
	}

	[XmlType(Namespace = Schemas.WebServices)]
	public class EntityNameReferenceProperty : Property
	{
		public EntityNameReference Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class CrmBoolean
	{
		[XmlAttribute]
		public string name;
		/// <summary>
		/// XmlText makes Value the text of the element, and XmlAttribute puts name on that same
		/// element, so a true value is written as &lt;Value&gt;true&lt;/Value&gt; with an optional
		/// name attribute; the core types below follow the same pattern.
		/// </summary>
		[XmlText]
		public bool Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class CrmDateTime
	{
		/// <summary>
		/// The date is kept as text, so XmlSerializer neither parses nor formats it; the code that
		/// sets or reads Value chooses the format.
		/// </summary>
		[XmlText]
		public string Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class CrmDecimal
	{
		/// <summary>
		/// XmlSerializer writes and reads numbers through XmlConvert, so the text is
		/// culture-invariant: 1234.5 is written 1234.5 even where the local decimal separator is a
		/// comma.
		/// </summary>
		[XmlText]
		public decimal Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class CrmFloat
	{
		[XmlText]
		public double Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class CrmMoney
	{
		[XmlText]
		public decimal Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class CrmNumber
	{
		/// <summary>
		/// Text that is not a whole number within Int32 range makes Deserialize throw instead of
		/// being truncated or rounded.
		/// </summary>
		[XmlText]
		public int Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class Key
	{
		[XmlText]
		public Guid Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class UniqueIdentifier
	{
		[XmlText]
		public Guid Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class Owner
	{
		[XmlAttribute]
		public string type;
		[XmlAttribute]
		public string name;
		[XmlText]
		public Guid Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class Customer
	{
		[XmlAttribute]
		public string type;
		[XmlAttribute]
		public string name;
		[XmlText]
		public Guid Value;
	}

	/// <summary>
	/// Lookup, Owner and Customer share one shape: another record's id as text, plus type and name
	/// attributes, where type holds the referenced record's entity name. They are still separate
	/// types, so one can't be assigned where another is declared.
	/// </summary>
	[XmlType(Namespace = Schemas.CoreTypes)]
	public class Lookup
	{
		[XmlAttribute]
		public string type;
		[XmlAttribute]
		public string name;
		[XmlText]
		public Guid Value;
	}

	/// <summary>
	/// Picklist and Status carry the chosen option's number as text and may carry its label in
	/// name.
	/// </summary>
	[XmlType(Namespace = Schemas.CoreTypes)]
	public class Picklist
	{
		[XmlAttribute]
		public string name;
		[XmlText]
		public int Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class Status
	{
		[XmlAttribute]
		public string name;
		[XmlText]
		public int Value;
	}

	[XmlType(Namespace = Schemas.CoreTypes)]
	public class EntityNameReference
	{
		[XmlText]
		public string Value;
	}
}
