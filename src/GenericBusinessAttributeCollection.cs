using System;
using System.Collections;

namespace BusinessConnector
{
	/// <summary>
	/// Class for holding the collection of Generic BusinessAttributes.
	/// </summary>
	[Serializable]
	public class GenericBusinessAttributeCollection : CollectionBase
	{
		#region private member variables

		/// <summary>
		/// Hash table for holding the collection of BusinessAttributes.
		/// </summary>
		private Hashtable _hashedCollection = new Hashtable();

		#endregion

		#region constructors
		/// <summary>
		/// Default Constructor
		/// </summary>
		public GenericBusinessAttributeCollection()
		{
		}
		#endregion

		#region public methods
		/// <summary>
		/// Method for adding the generic business attribute.
		/// </summary>
		public void Add(GenericBusinessAttribute genericBusinessAttribute)
		{
			// Duplicate names are all kept in the list, but only the first one is indexed, so
			// GetAttribute returns the first added.
			List.Add(genericBusinessAttribute);
			if(!_hashedCollection.ContainsKey(genericBusinessAttribute.Attribute))
				_hashedCollection.Add(genericBusinessAttribute.Attribute, genericBusinessAttribute);
		}

		/// <summary>
		/// Method for removing the generic business attribute.
		/// </summary>
		public void Remove(GenericBusinessAttribute genericBusinessAttribute)
		{
			List.Remove(genericBusinessAttribute);
			// Removes the index entry only when it points to this attribute; a later duplicate of
			// the name is not indexed in its place.
			if(_hashedCollection[genericBusinessAttribute.Attribute] == genericBusinessAttribute)
				_hashedCollection.Remove(genericBusinessAttribute.Attribute);

		}

		/// <summary>
		/// Method for getting the item
		/// </summary>
		public GenericBusinessAttribute this[int index] 
		{
			get 
			{
				return (GenericBusinessAttribute)List[index];
			}
		} 

		/// <summary>
		/// Method for checking the existance of the particular attribute.
		/// </summary>
		public bool Contains(string attribute)
		{
			return (_hashedCollection.ContainsKey(attribute));
		}

		/// <summary>
		/// Method for getting the business attribute from the hash table.
		/// </summary>
		public GenericBusinessAttribute GetAttribute(string attribute)
		{
			// Returns null when the name is not present.
			return (GenericBusinessAttribute)_hashedCollection[attribute];
		}

		#endregion
	}
}
