using System;
using System.Collections;

namespace BusinessConnector
{
	/// <summary>
	/// Class for defining all the CRM related operations.
	/// </summary>
	public sealed class GenericBusinessConnector : IConnector, IDisposable
	{

		#region private member variables
		/// <summary>
		/// reference for the CRM connector.
		/// </summary>
		private  IConnector _connector;
		/// <summary>
		/// Whether the connection is initialized; not read.
		/// </summary>
		private  bool _isInitialized = false;
		
		#endregion

		#region public methods

		/// <summary>
		/// Construcor , that initializes the CRM connector. 
		/// </summary>
		public GenericBusinessConnector()
		{
			// Each instance has its own connector, so instances don't share a connection.
			_connector = new CrmConnector(); 
		}
		
		/// <summary>
		/// Method for intitializing the connection with the CRM Server.
		/// </summary>
		public void Initialize(string url)
		{
			_connector.Initialize(url);
		}

		/// <summary>
		/// Method for retrieving all the entities.
		/// </summary>
		public GenericBusinessEntityCollection RetrieveAllEntities(string entityName, string retrieveXml)
		{
			// Defaults to retrieveDistinct false and pageInfo 0.
			return _connector.RetrieveAllEntities(entityName,retrieveXml, false, 0);
		}

		/// <summary>
		/// Method for retrieving all the entities.
		/// </summary>
		public GenericBusinessEntityCollection RetrieveAllEntities(string entityName, string retrieveXml, int pageInfo)
		{
			// Passes retrieveDistinct as false.
			return _connector.RetrieveAllEntities(entityName,retrieveXml, false, pageInfo);
		}

		/// <summary>
		/// Method for retrieving all the entities.
		/// </summary>
		public GenericBusinessEntityCollection RetrieveAllEntities(string entityName, string retrieveXml, bool retrieveDistinct)
		{
			// Passes pageInfo as 0.
			return _connector.RetrieveAllEntities(entityName, retrieveXml, retrieveDistinct, 0);
		}

		/// <summary>
		/// Method for retrieving all the entities.
		/// </summary>
		public GenericBusinessEntityCollection RetrieveAllEntities(string entityName, string retrieveXml, bool retrieveDistinct, int pageInfo)
		{
			return _connector.RetrieveAllEntities(entityName, retrieveXml, retrieveDistinct, pageInfo);
		}

		/// <summary>
		/// Method for retrieving the Related Entity List.
		/// </summary>
		public ArrayList RetrieveRelatedEntityList(string entityName)
		{
			return _connector.RetrieveRelatedEntityList(entityName);
		}

		/// <summary>
		/// Method for retrieving the Related Entity Details.
		/// </summary>
		public GenericBusinessEntity RetrieveRelatedEntityDetails(string parentEntityName, string childEntityName,
			string parentEntityId, string parentAttribute, string childAttribute, ArrayList columnDetails )
		{
			return _connector.RetrieveRelatedEntityDetails(parentEntityName, childEntityName,parentEntityId,
				parentAttribute,childAttribute, columnDetails);
		}

		/// <summary>
		/// Method for retrieving the entity details.
		/// </summary>
		public GenericBusinessEntity RetrieveEntityDetails(string entityName, string entityId, ArrayList columnDetails)
		{
			return _connector.RetrieveEntityDetails(entityName, entityId, columnDetails);
		}

		/// <summary>
		/// Method for retrieving the picklist options.
		/// </summary>
		public ArrayList RetrievePicklistOptions(string entityName, string attribute)
		{
			return _connector.RetrievePicklistOptions(entityName, attribute);
		}

		/// <summary>
		/// Method for Creating an entity
		/// </summary>
		public string CreateEntity(GenericBusinessEntity genericBusinessEntity, string entityName)
		{
			return _connector.CreateEntity(genericBusinessEntity, entityName);
		}

		/// <summary>
		/// Method for for updating the exisitng entity.
		/// </summary>
		public void UpdateEntity(GenericBusinessEntity genericBusinessEntity, string entityName)
		{
			_connector.UpdateEntity(genericBusinessEntity, entityName);
		}

		/// <summary>
		/// Method for deleting the entity.
		/// </summary>
		public void DeleteEntity(string entityId)
		{
			_connector.DeleteEntity(entityId);
		}

		/// <summary>
		/// Method for attaching the document.
		/// </summary>
		public void AttachDocument(string entityName, string entityId, string documentPath)
		{
			_connector.AttachDocument(entityName, entityId, documentPath);
		}

		/// <summary>
		/// Method for cleaning up.
		/// </summary>
		public void Dispose()
		{
			_connector.Dispose();
		}

		/// <summary>
		/// Method for calling tha custom CRM methods.
		/// </summary>
		public object CallMethod(object ClassName, object method, object parameters)
		{
			// The parameters are passed through untyped, so all type checks happen in the
			// connector.
			return _connector.CallMethod(ClassName, method, parameters);
		}
		#endregion
	}
}
