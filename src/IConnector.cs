using System.Collections;

namespace BusinessConnector
{
	/// <summary>
	/// Interface for defining the CRM related operations.
	/// </summary>
	public interface IConnector
	{	

		/// <summary>
		/// Method for establishing the connection.
		/// </summary>
		void Initialize(string url);

		/// <summary>
		/// Method for retrieving all the entities.
		/// </summary>
		GenericBusinessEntityCollection RetrieveAllEntities(string entityName, string retrieveXml, bool retrieveDistinct, int pageInfo);

		/// <summary>
		/// Method for retrieving the Related Entity List.
		/// </summary>
		ArrayList RetrieveRelatedEntityList(string entityName);

		/// <summary>
		/// Method for retrieving the Related Entity Details.
		/// </summary>
		GenericBusinessEntity RetrieveRelatedEntityDetails(string parentEntityName, string childEntityName, 
			string parentEntityId, string parentAttribute, string childAttribute, ArrayList columnDetails );

		/// <summary>
		/// Method for retrieving the entity details.
		/// </summary>
		GenericBusinessEntity RetrieveEntityDetails(string entityName, string entityId, ArrayList columnDetails);

		/// <summary>
		/// Method for retrieving the options availble for the picklist.
		/// </summary>
		ArrayList RetrievePicklistOptions(string entityName, string attribute);

		/// <summary>
		/// Method for creating an entity.
		/// </summary>
		string CreateEntity(GenericBusinessEntity genericBusinessEntity, string entityName);

		/// <summary>
		/// Method for updating an existing entity.
		/// </summary>
		void UpdateEntity(GenericBusinessEntity genericBusinessEntity, string entityName);

		/// <summary>
		/// Method for deleting the entity.
		/// </summary>
		void DeleteEntity(string entityId);

		/// <summary>
		/// Method for adding the document.
		/// </summary>
		void AttachDocument(string entityName, string entityId, string documentPath);

		/// <summary>
		/// Method for closing the connection and clean up process.
		/// </summary>
		void Dispose();
		
		/// <summary>
		/// Method for calling custom CRM methods.
		/// </summary>
		object CallMethod(object ClassName, object method, object parameters);
	}
}
