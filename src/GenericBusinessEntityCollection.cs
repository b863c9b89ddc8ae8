using System;
using System.Collections;

namespace BusinessConnector
{
	/// <summary>
	/// Class for holding the collection of the Generic Business entities.
	/// </summary>
	[Serializable]
	public class GenericBusinessEntityCollection : CollectionBase
	{
		#region constructors
		/// <summary>
		/// Default Constructor
		/// </summary>
		public GenericBusinessEntityCollection()
		{
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Method for adding the Generic Business Entity.
		/// </summary>
		public void Add(GenericBusinessEntity GenericBusinessEntity)
		{
			List.Add(GenericBusinessEntity);
		}

		/// <summary>
		/// Method for removing the generic business entity.
		/// </summary>
		public void Remove(GenericBusinessEntity GenericBusinessEntity)
		{
			List.Remove(GenericBusinessEntity);
		}

		/// <summary>
		/// Method for getting the generic business entity.
		/// </summary>
		public GenericBusinessEntity this[int index] 
		{
			get 
			{
				return (GenericBusinessEntity)List[index];
			}
		} 

		/// <summary>
		/// Method for checking the existance of the generic business entity.
		/// </summary>
		public bool Contains(GenericBusinessEntity GenericBusinessEntity)
		{
			return (List.Contains(GenericBusinessEntity));
		}
		#endregion
	}
}
