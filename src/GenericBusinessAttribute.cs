/*
 * Holds one named attribute value together with its declared data type. The general constructor
 * passes the value through the Value setter, which converts it to the declared type and turns any
 * failure into an InvalidCastException. The typed constructors take the type from the argument's
 * own type and store the value directly, without going through that check. Name and type cannot
 * change after construction, so each later assignment is converted against the same type.
 */
using System;


namespace BusinessConnector
{
	/// <summary>
	/// Class for holding the CRM attribute.
	/// </summary>
	[Serializable]
	public class GenericBusinessAttribute
	{

		#region private member variables
		private string _attribute;
		private BusinessAttributeDataType _type;
		private object _value;
		#endregion

		#region constructor
		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, BusinessAttributeDataType type, object value)
		{
			_attribute = attribute;
			_type = type;
			// Set after _type so the setter converts against the type just given.
			Value = value;
		}

		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, string value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.String;
			// Stored as given, so a null string stays null; the setter would turn null into an
			// empty string through Convert.ToString.
			_value = value;
		}
		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, int value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.Int32;
			_value = value;
		}
		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, long value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.Int64;
			_value = value;
		}
		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, double value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.Double;
			_value = value;
		}
		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, Guid value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.Guid;
			_value = value;
		}
		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, DateTime value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.DateTime;
			_value = value;
		}

		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, PicklistType value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.Picklist;
			_value = value;
		}

		/// <summary>
		/// Construcutor for GenericBusinessAttribute.
		/// </summary>
		public GenericBusinessAttribute(string attribute, LookupType value)
		{
			_attribute = attribute;
			_type = BusinessAttributeDataType.Lookup;
			_value = value;
		}

		#endregion

		#region Properties
		/// <summary>
		/// The name of the attribute.
		/// </summary>
		public string Attribute
		{
			get
			{
				return _attribute;
			}
		}

		/// <summary>
		/// The Type of the attribute.
		/// </summary>
		public BusinessAttributeDataType Type
		{
			get
			{
				return _type;
			}
		}

		/// <summary>
		/// The Value of the attribute
		/// </summary>
		public object Value
		{
			get
			{
				return _value;
			}

			set
			{
				// Every failure inside, including the setter's own Lookup, Picklist and
				// NotSupported exceptions, becomes one InvalidCastException, so the caller cannot
				// tell which check failed.
				try
				{
					switch(_type)
					{
						case BusinessAttributeDataType.DateTime:
							_value = Convert.ToDateTime(value);
							break;
						case BusinessAttributeDataType.Double:
							_value = Convert.ToDouble(value);
							break;
						case BusinessAttributeDataType.Guid:
							// Going through ToString accepts both a Guid and its text form; a null
							// value throws and is reported as a cast failure.
							_value = new Guid(value.ToString());
							break;
						// Convert rounds a double to the nearest even integer, so 2.5 becomes 2,
						// and parses text such as "42"; a value outside the Int32 range overflows
						// and is reported as a cast failure.
						case BusinessAttributeDataType.Int32:
							_value = Convert.ToInt32(value);
							break;
						case BusinessAttributeDataType.Int64:
							_value = Convert.ToInt64(value);
							break;
						case BusinessAttributeDataType.String:
							_value = Convert.ToString(value);
							break;
						case BusinessAttributeDataType.Lookup:
							// A value of another type fails this cast; a null value passes the
							// cast but then fails when Value is read.
							LookupType lt = (LookupType) value;
							if((lt.Value != null))
								_value = value;
							else
								throw new Exception("Lookup incorrect");
							break;
						case BusinessAttributeDataType.Picklist:
							// Unlike a lookup, a picklist needs both Value and Name set.
							PicklistType pt = (PicklistType)value;
							if(pt.Value != null && pt.Name != null)
								_value = value;
							else
								throw new Exception("Picklist incorrect");
							break;
						// Any value is kept unchanged, null included.
						case BusinessAttributeDataType.Unknown:
							_value = value;
							break;
						// Any other member of the data type enumeration is rejected.
						default:
							throw new NotSupportedException("Updation of this attribute not supported");
					}
				}
				catch(Exception)
				{
					throw new InvalidCastException("Data is not of the given type");
				}
			}
		}
		#endregion
	}
}
