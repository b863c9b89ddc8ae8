using System;

namespace BusinessConnector
{
	/// <summary>
	/// Class for holding the CRM entity.
	/// </summary>
	[Serializable]
	public class GenericBusinessEntity
	{
		#region private member variables
		/// <summary>
		/// Stays null until it is set by the constructor or SetId.
		/// </summary>
		private string _entityId;
		/// <summary>
		/// Null after the default constructor; callers reading collection must allow for that.
		/// </summary>
		private GenericBusinessAttributeCollection _attributeCollection;
		#endregion

		#region constructors
		/// <summary>
		/// Default Constructor
		/// </summary>
		public GenericBusinessEntity()
		{
		}

		/// <summary>
		/// Construcutor for GenericBusinessEntity.
		/// </summary>
		public GenericBusinessEntity(string id, GenericBusinessAttributeCollection collection)
		{
			_entityId = id;
			// The collection is stored by reference, so changes made by the caller afterwards show
			// up here.
			_attributeCollection = collection;
		}
		#endregion

		#region public properties
		/// <summary>
		/// String containing the id of the entity.
		/// </summary>
		public string Id
		{
			get
			{
				return _entityId;
			}
		}

		/// <summary>
		/// GenericbusinesAttribute Collection containing the Business Attribute.
		/// </summary>
		public GenericBusinessAttributeCollection collection
		{
			get
			{
				return _attributeCollection;
			}
		}
		#endregion

		#region public method
		/// <summary>
		/// Method for setting the Id.
		/// </summary>
		public void SetId(string Id)
		{
			// Allows the id to be set after creation, for example once CreateEntity returns one.
			_entityId = Id;
		}

		#endregion

	}
}
