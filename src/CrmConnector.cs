/*
 * Lets callers query, read, create, update and delete CRM records, and attach files to them,
 * through a generic entity model instead of the CRM SOAP service types. Initialize must run first.
 * It points a CrmService proxy at the server and checks the caller with a WhoAmI request. Only if
 * that returns does it open the metadata service and cache each entity's metadata by name. Reads
 * parse query XML into a QueryExpression through ConvertQueryXmlToQE, EvaluateFilter and
 * EvaluateLinkedEntity, while writes map attributes to typed properties through
 * ConvertAttributeToProperty. Each record-returning read stores its requested columns in
 * _columnsToRetrieve, and the result converters use that list to shape every returned entity.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Web.Services.Protocols;
using BusinessConnector.Interface;

namespace BusinessConnector
{
    public sealed class CrmConnector : IConnector
    {
        /// <summary>
        /// Proxy for data requests. Every record read and write goes through its Execute method,
        /// using the process's default credentials set in Initialize.
        /// </summary>
        private CrmService    _crmService       = null;
        /// <summary>
        /// Proxy for schema lookups. It is created only after the WhoAmI check succeeds, so it
        /// stays null until Initialize has run and passed. Several methods call it once per
        /// attribute or per row, and each call is a separate server round trip.
        /// </summary>
        private MetadataService _metadataService = null;
        /// <summary>
        /// Maps each entity name to the EntityMetadata loaded once in Initialize. UpdateEntity and
        /// RetrieveRelatedEntityDetails read primary key names from it, CallMethod reads names from
        /// it and DeleteEntity iterates its keys. A name that is not cached looks up as null, and
        /// the member access after the cast then throws.
        /// </summary>
        private Hashtable       _metadata        = new Hashtable();
        /// <summary>
        /// Result of the WhoAmI check. Only whether it is null is used, to decide whether the
        /// connector counts as initialized.
        /// </summary>
        private WhoAmIResponse  _user            = null;
        /// <summary>
        /// Column names requested by the latest read, in request order. ConvertQueryXmlToQE and the
        /// two detail reads set it, and ConvertResultSetToGenericBusinessEntity consumes it. Two
        /// reads interleaved on one instance would therefore shape their results with each other's
        /// columns.
        /// </summary>
        private ArrayList       _columnsToRetrieve = null;

        /// <summary>
        /// Set only when WhoAmI returned a response. Dispose relies on it to know that both proxies
        /// exist.
        /// </summary>
        private bool            _isInitialized   = false;

        #region IConnector Members
        /// <summary>
        /// Accepts either a bare server name or a full base URL. Calling it a second time on the
        /// same instance adds the same entity names again, and Hashtable.Add throws.
        /// </summary>
        public void Initialize(string url)
        {
            string crmUrl = string.Empty;

            if (url.StartsWith("http://", true, CultureInfo.InvariantCulture) || url.StartsWith("https://", true, CultureInfo.InvariantCulture))
            {
                crmUrl = url;
            }
            else
            {
                crmUrl = "http://" + url;
            }

            this._crmService                    = new CrmService();
            // Both service endpoints are fixed paths appended to the same base URL.
            this._crmService.Url                = crmUrl + @"/mscrmservices/2006/crmservice.asmx";
            // DefaultCredentials sends the identity the process runs under; no user name or
            // password is taken by this method.
            this._crmService.Credentials        = CredentialCache.DefaultCredentials;

            WhoAmIRequest request               = new WhoAmIRequest();

            // The first round trip confirms that the server answers and accepts the identity
            // before any metadata is fetched.
            this._user                          = (WhoAmIResponse)this._crmService.Execute(request);

            if (this._user != null)
                this._isInitialized             = true;

            if (this._isInitialized)
            {
                this._metadataService           = new MetadataService();
                this._metadataService.Url       = crmUrl + @"/mscrmservices/2006/metadataservice.asmx";
                // Lets the metadata proxy reuse an authenticated connection across requests
                // instead of authenticating each one. This matters because attribute metadata is
                // fetched per attribute written and per picklist value read.
                this._metadataService.UnsafeAuthenticatedConnectionSharing
                                                = true;
                _metadataService.Credentials    = CredentialCache.DefaultCredentials;

                // EntitiesOnly loads entity-level metadata such as names and primary keys.
                // Attribute and relationship details are fetched later, on demand, by the methods
                // that need them.
                Metadata metadata               = this._metadataService.RetrieveMetadata(MetadataFlags.EntitiesOnly);

                for (int i = 0; i < metadata.Entities.Length; i++)
                {
                    EntityMetadata emd          = metadata.Entities[i];

                    // Hashtable.Add throws on a repeated key, so two entities reported under the
                    // same name would abort Initialize part way through.
                    this._metadata.Add(emd.Name,emd);
                }
            }

        }

        /// <summary>
        /// Runs an XML query and returns every matching record in generic form. Parsing the XML
        /// also records the requested columns, and those columns then shape each converted result.
        /// </summary>
        public GenericBusinessEntityCollection RetrieveAllEntities(string entityName, string retrieveXml, bool retrieveDistinct, int count)
        {
            RetrieveMultipleRequest request     = new RetrieveMultipleRequest();

            QueryExpression qe                  = this.ConvertQueryXmlToQE(retrieveXml);
            qe.Distinct                         = retrieveDistinct;

            // A count of 0 asks for all matching rows with no paging. Any other value requests
            // only the first page of that size, so a count of 10 returns at most ten records.
            if (count != 0)
            {
                PagingInfo pageInfo             = new PagingInfo();
                pageInfo.Count                  = count;
                pageInfo.PageNumber             = 1;
                qe.PageInfo                     = pageInfo;
            }

            request.Query                       = qe;
            // Dynamic entities are required because ConvertResultSetToGenericBusinessEntity casts
            // every returned entity to DynamicEntity.
            request.ReturnDynamicEntities       = true;

            RetrieveMultipleResponse response   = (RetrieveMultipleResponse)this._crmService.Execute(request);

            return this.ConvertResultSetToGenericBusinessEntityCollection(response.BusinessEntityCollection);
        }

        /// <summary>
        /// Returns the names of entities related to the given one. For example, if it references A
        /// twice and is referenced by A and B, the list is A, B, in that order.
        /// </summary>
        public ArrayList RetrieveRelatedEntityList(string entityName)
        {
            ArrayList result                    = new ArrayList();
            // Relationships are fetched live from the metadata service on each call, not from the
            // cache built in Initialize, which holds entity-level data only.
            EntityMetadata emd                  = this._metadataService.RetrieveEntityMetadata(entityName, EntityFlags.IncludeRelationships);

            // The entities that this one references and those that reference it, each listed once.
            foreach (RelationshipMetadata rel in emd.ReferencesFrom)
            {
                if (!result.Contains(rel.ReferencedEntity))
                    result.Add(rel.ReferencedEntity);
            }
            foreach (RelationshipMetadata rel in emd.ReferencesTo)
            {
                if (!result.Contains(rel.ReferencingEntity))
                    result.Add(rel.ReferencingEntity);
            }
            return result;
        }

        /// <summary>
        /// Finds one child record linked to a given parent record. The query targets the child
        /// entity and joins to the parent entity where the child's childAttribute equals the
        /// parent's parentAttribute. It then keeps only rows whose joined parent has a primary key
        /// equal to parentEntityId.
        /// </summary>
        public GenericBusinessEntity RetrieveRelatedEntityDetails(string parentEntityName, string childEntityName, string parentEntityId, string parentAttribute, string childAttribute, ArrayList columnDetails)
        {
            ColumnSet cols                              = new ColumnSet();
            // ToArray with the String type throws InvalidCastException if any entry in
            // columnDetails is not a string.
            cols.Attributes                             = (string[])columnDetails.ToArray(typeof(System.String));
            // Stored before the request so that the converter returns exactly these columns, in
            // this order.
            this._columnsToRetrieve                     = columnDetails;

            ConditionExpression condition               = new ConditionExpression();
            // The parent's primary key name comes from the metadata cached in Initialize, so
            // parentEntityName must be one of the cached entity names.
            condition.AttributeName                     = ((EntityMetadata)this._metadata[parentEntityName]).PrimaryKey;
            // The parent id is passed as the string given; it is not parsed as a Guid here.
            condition.Values                            = new object[]{parentEntityId};

            LinkEntity linkTo                           = new LinkEntity();
            linkTo.LinkToEntityName                     = parentEntityName;
            linkTo.LinkFromAttributeName                = childAttribute;
            linkTo.LinkToAttributeName                  = parentAttribute;
            linkTo.LinkCriteria                         = new FilterExpression();
            linkTo.LinkCriteria.FilterOperator          = LogicalOperator.And;
            // The parent-id condition sits in the link criteria, not in the child query's own
            // criteria, because it tests a column of the joined parent entity.
            linkTo.LinkCriteria.Conditions              = new ConditionExpression[]{condition};
            
            QueryExpression qe                          = new QueryExpression();
            qe.EntityName                               = childEntityName;
            qe.ColumnSet                                = cols;
            qe.LinkEntities                             = new LinkEntity[]{linkTo};

            RetrieveMultipleRequest request             = new RetrieveMultipleRequest();
           
            request.Query                               = qe;
            request.ReturnDynamicEntities               = true;

            RetrieveMultipleResponse response           = (RetrieveMultipleResponse)this._crmService.Execute(request);

            // Takes the first matching child record only; when no row matches there is none.
            if (response.BusinessEntityCollection.BusinessEntities.Length == 0) return null;
            return ConvertResultSetToGenericBusinessEntity(response.BusinessEntityCollection.BusinessEntities[0]);
        }

        /// <summary>
        /// Reads one record by id with the given columns. entityId must parse as a Guid, or the
        /// Guid constructor throws FormatException before any request is sent.
        /// </summary>
        public GenericBusinessEntity RetrieveEntityDetails(string entityName, string entityId, ArrayList columnDetails)
        {
            ColumnSet columns                           = new ColumnSet();
            columns.Attributes                          = new String[columnDetails.Count];
            this._columnsToRetrieve                     = columnDetails;

            // Copies the column names one by one; an element that is not a string throws
            // InvalidCastException.
            for (int i = 0;i < columnDetails.Count; i++)
            {
                columns.Attributes[i]                   = (string)columnDetails[i];
            }
            
            TargetRetrieveDynamic target                = new TargetRetrieveDynamic();
            target.EntityId                             = new Guid(entityId);
            target.EntityName                           = entityName;

            RetrieveRequest retrieveRequest             = new RetrieveRequest();
            retrieveRequest.ReturnDynamicEntities       = true;
            retrieveRequest.ColumnSet                   = columns;
            retrieveRequest.Target                      = target;

            RetrieveResponse rResponse                  = (RetrieveResponse)this._crmService.Execute(retrieveRequest);
            // A response without an entity yields null rather than an empty generic entity.
            if (rResponse.BusinessEntity == null) return null;

            return this.ConvertResultSetToGenericBusinessEntity(rResponse.BusinessEntity);
        }
  
        /// <summary>
        /// Lists the allowed values of a state, status or picklist attribute as PicklistType items.
        /// Each item's Name is the option description and its Value is the option number as text,
        /// so option 3 becomes "3". Any other attribute type returns null, not an empty list.
        /// </summary>
        public ArrayList RetrievePicklistOptions(string entityName, string attribute)
        {
            ArrayList result                  = null;
            // Fetched from the server on each call. The reported Type decides which metadata
            // subclass the attribute is cast to below.
            AttributeMetadata attributeMD     = this._metadataService.RetrieveAttributeMetadata(entityName, attribute);
            switch (attributeMD.Type)
            {
                case AttributeType.State:
                    StateAttributeMetadata state = (StateAttributeMetadata)attributeMD;

                    result = new ArrayList();
                    foreach (StateOption option in state.Options)
                    {
                        PicklistType optType = new PicklistType();
                        optType.Name = option.Description;
                        optType.Value = option.OptionValue.ToString();
                        result.Add(optType);
                    }
                    break;
                case AttributeType.Status:
                    StatusAttributeMetadata status = (StatusAttributeMetadata)attributeMD;

                    result = new ArrayList();
                    foreach (StatusOption option in status.Options)
                    {
                        PicklistType optType = new PicklistType();
                        optType.Name = option.Description;
                        optType.Value = option.OptionValue.ToString();
                        result.Add(optType);
                    }
                    break;
                case AttributeType.Picklist:
                    PicklistAttributeMetadata picklist = (PicklistAttributeMetadata)attributeMD;

                    result = new ArrayList();
                    foreach (Option option in picklist.Options)
                    {
                        PicklistType optType = new PicklistType();
                        optType.Name = option.Description;
                        optType.Value = option.OptionValue.ToString();
                        result.Add(optType);
                    }
                    break;

            }
            return result; 
        }

        /// <summary>
        /// Builds a dynamic entity from the generic attributes, creates it on the server and
        /// returns the new record's Guid in the default hyphenated string form. Picklist and lookup
        /// attributes are built here. Every other attribute goes through
        /// ConvertAttributeToProperty, which asks the metadata service for the attribute's declared
        /// type.
        /// </summary>
        public string CreateEntity(GenericBusinessEntity genericBusinessEntity,string entityName)
        {
            DynamicEntity newEntity                         = new DynamicEntity();
            ArrayList        rgProperties                   = new ArrayList();

            newEntity.Name                                  = entityName;
            
            foreach (GenericBusinessAttribute attr in genericBusinessEntity.collection)
            {
                // Every attribute that is neither lookup nor picklist is sent as the property that
                // its type in the metadata calls for; a null Value throws here.
                if (attr.Type != BusinessAttributeDataType.Lookup && attr.Type!=BusinessAttributeDataType.Picklist)
                {
                    rgProperties.Add(this.ConvertAttributeToProperty(entityName, attr));
                }
                else
                {
                    if (attr.Type == BusinessAttributeDataType.Picklist)
                    {
                        PicklistProperty picklistProperty          = new PicklistProperty();
                        picklistProperty.Name                      = attr.Attribute;
                        picklistProperty.Value                     = new Picklist();
                        // A picklist attribute's Value must be a PicklistType whose Value string
                        // parses as an int, so "2" becomes picklist value 2. Otherwise the cast or
                        // Convert.ToInt32 throws.
                        picklistProperty.Value.Value               = Convert.ToInt32(((PicklistType)attr.Value).Value);
                        rgProperties.Add(picklistProperty);                        
                    }
                    if (attr.Type == BusinessAttributeDataType.Lookup)
                    {
                        LookupProperty lookUpProperty              = new LookupProperty();
                        lookUpProperty.Name                        = attr.Attribute;
                        lookUpProperty.Value                       = new Lookup();
                        // Relationship metadata is fetched anew for each lookup attribute, costing
                        // one round trip per lookup.
                        EntityMetadata emd                         = this._metadataService.RetrieveEntityMetadata(entityName, EntityFlags.IncludeRelationships);
                        uint i                                        = 0;

                        // A linear, case-sensitive scan for the outgoing relationship whose
                        // referencing attribute has this lookup's name. If the second of three
                        // relationships matches, i stops at 1.
                        while(i<emd.ReferencesFrom.Length && lookUpProperty.Name!=emd.ReferencesFrom[i].ReferencingAttribute)
                            i++;
                        // Reaching the end means no outgoing relationship uses this attribute, so
                        // there is no target entity type to put on the lookup.
                        if (i == emd.ReferencesFrom.Length)
                            throw new Exception(String.Format("Attribute {0} of Entity {1} not a lookup field",lookUpProperty.Name,entityName));
                        // The lookup's type is the entity the relationship points to, which names
                        // the kind of record the Guid below refers to.
                        lookUpProperty.Value.type                  = emd.ReferencesFrom[i].ReferencedEntity;
                        // The LookupType's value is turned into a string and parsed as a Guid, so
                        // a malformed id throws FormatException.
                        lookUpProperty.Value.Value                 = new Guid(((LookupType)attr.Value).Value.ToString());
                        rgProperties.Add(lookUpProperty);
                    }
                }
            }
            
            // Converts the list into the typed Property array the proxy serializes; every element
            // is a Property subclass.
            newEntity.Properties                                = (Property[])rgProperties.ToArray(typeof(Property));

            // The create request wraps the dynamic entity in a target, and the response's id is
            // the Guid the server assigned to the new record.
            TargetCreateDynamic target                          = new TargetCreateDynamic();
            target.Entity                                       = newEntity;
   
            CreateRequest create                                = new CreateRequest();
            create.Target                                       = target;
            
            CreateResponse response                             = (CreateResponse)this._crmService.Execute(create);
            
            return response.id.ToString();
        }

        /// <summary>
        /// Maps the attributes exactly as CreateEntity does, then adds a key property carrying the
        /// record's id. Only the attributes present in the collection are sent.
        /// </summary>
        public void UpdateEntity(GenericBusinessEntity genericBusinessEntity, string entityName)
        {
            DynamicEntity entity                        = new DynamicEntity();
            entity.Name                                 = entityName;

            ArrayList rgProperties                      = new ArrayList();

            foreach (GenericBusinessAttribute attr in genericBusinessEntity.collection)
            {
                if (attr.Type != BusinessAttributeDataType.Lookup && attr.Type!=BusinessAttributeDataType.Picklist)
                {
                    rgProperties.Add(this.ConvertAttributeToProperty(entityName, attr));
                }
                else
                {
                    if (attr.Type == BusinessAttributeDataType.Picklist)
                    {
                        PicklistProperty picklistProperty          = new PicklistProperty();
                        picklistProperty.Name                      = attr.Attribute;
                        picklistProperty.Value                     = new Picklist();
                        picklistProperty.Value.Value               = Convert.ToInt32(((PicklistType)attr.Value).Value);
                        rgProperties.Add(picklistProperty);                        
                    }
                    if (attr.Type == BusinessAttributeDataType.Lookup)
                    {
                        LookupProperty lookUpProperty              = new LookupProperty();
                        lookUpProperty.Name                        = attr.Attribute;
                        lookUpProperty.Value                       = new Lookup();
                        EntityMetadata emd                         = this._metadataService.RetrieveEntityMetadata(entityName, EntityFlags.IncludeRelationships);
                        uint i                                        = 0;

                        while(i<emd.ReferencesFrom.Length && lookUpProperty.Name!=emd.ReferencesFrom[i].ReferencingAttribute)
                            i++;
                        if (i == emd.ReferencesFrom.Length)
                            throw new Exception(String.Format("Attribute {0} of Entity {1} not a lookup field",lookUpProperty.Name,entityName));
                        lookUpProperty.Value.type                  = emd.ReferencesFrom[i].ReferencedEntity;
                        lookUpProperty.Value.Value                 = new Guid(((LookupType)attr.Value).Value.ToString());
                        rgProperties.Add(lookUpProperty);
                    }
                }
            }

            KeyProperty keyProperty                         = new KeyProperty();
            // The key property's name is the entity's primary key from the cached metadata. An
            // entity name that is not cached makes this lookup null and the member access throw.
            keyProperty.Name                                = ((EntityMetadata)this._metadata[entityName]).PrimaryKey;
            keyProperty.Value                               = new Key();
            // The generic entity's Id must be a Guid string, or the Guid constructor throws
            // FormatException.
            keyProperty.Value.Value                         = new Guid(genericBusinessEntity.Id);

            rgProperties.Add(keyProperty);

            entity.Properties                               = (Property[])rgProperties.ToArray(typeof(Property));

            TargetUpdateDynamic target                      = new TargetUpdateDynamic();
            target.Entity                                   = entity;
   
            UpdateRequest update                            = new UpdateRequest();
            update.Target                                   = target;

            // The response carries nothing this method uses; a SOAP fault from the server surfaces
            // as an exception from Execute.
            this._crmService.Execute(update);
        }

        /// <summary>
        /// Hashtable key order is unspecified, so the order in which entity types are tried can
        /// vary. With N cached types, up to N delete requests are sent. Exceptions other than
        /// SoapException stop the loop at once. With nothing cached, the final exception is thrown
        /// immediately.
        /// </summary>
        public void DeleteEntity(string entityId)
        {
            // Only the id is given, so each entity type loaded in Initialize is tried until the
            // server deletes a record of it; its SoapException means that type holds no such record.
            foreach (string entityName in this._metadata.Keys)
            {
                TargetDeleteDynamic target              = new TargetDeleteDynamic();
                target.EntityName                       = entityName;
                // The id is parsed inside the loop, so a malformed id throws FormatException on
                // the first pass.
                target.EntityId                         = new Guid(entityId);

                DeleteRequest delete                    = new DeleteRequest();
                delete.Target                           = target;

                try
                {
                    // A successful Execute returns at once, so at most one record is deleted.
                    this._crmService.Execute(delete);
                    return;
                }
                catch (SoapException)
                {
                }
            }
            throw new Exception(String.Format("No entity with Id {0} could be deleted", entityId));
        }

        /// <summary>
        /// Attaches a file to a record in two server calls: CallMethod creates the note and returns
        /// its id, then the file contents are uploaded into that note. If the upload fails, the
        /// note already exists without the file.
        /// </summary>
        public void AttachDocument(string entityName, string entityId, string documentPath)
        {
            UploadFromBase64DataAnnotationRequest upload    = new UploadFromBase64DataAnnotationRequest();
            // File.ReadAllBytes holds the whole file in memory. Base64 then encodes each 3 bytes
            // as 4 characters, so a 3 MB file becomes a string of about 4 million characters.
            upload.Base64Data                               = Convert.ToBase64String(File.ReadAllBytes(documentPath));
            upload.FileName                                 = Path.GetFileName(documentPath);
            // A fixed generic MIME type is sent whatever the file's extension.
            upload.MimeType                                 = "application/octet-stream";

            // The document is attached to the record as a note named after the file.
            Annotation anno                                 = new Annotation();
            anno.EntityName                                 = entityName;
            anno.EntityId                                   = entityId;
            anno.Subject                                    = upload.FileName;
            // The unboxing cast to Guid depends on CallMethod recognising "createnote", which is
            // the only name for which it returns the created id.
            upload.AnnotationId                             = (Guid)this.CallMethod(null, "createnote", anno);

            this._crmService.Execute(upload);
        }

        /// <summary>
        /// Disposes both proxies only when Initialize succeeded, because only then do both exist.
        /// On an uninitialized connector it does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this._isInitialized)
            {
                this._crmService.Dispose();
                this._metadataService.Dispose();
            }
        }

        /// <summary>
        /// Dispatches a named operation. Only "createnote" does anything; it is compared after
        /// ToLower, so "CreateNote" also matches, and it returns the new note's Guid boxed as
        /// object. Any other name returns null. For createnote, parameters must be an Annotation
        /// whose EntityName is a cached entity.
        /// </summary>
        public object CallMethod(object ClassName, object method, object parameters)
        {
            if (method.ToString().ToLower() == "createnote")
            {
                TargetCreateAnnotation target               = new TargetCreateAnnotation();
                Annotation anno                             = (Annotation)parameters;

                CrmBoolean isDocument                       = new CrmBoolean();
                // The note is created without a file, which AttachDocument uploads afterwards into
                // the returned note id.
                isDocument.Value                            = false;

                Lookup lookupObj                            = new Lookup();
                // The lookup type, like objecttypecode below, takes the entity's name.
                lookupObj.type                              = ((EntityMetadata)this._metadata[anno.EntityName]).Name;
                // The note's object id points at the record it belongs to, so anno.EntityId must
                // parse as a Guid.
                lookupObj.Value                             = new Guid(anno.EntityId);

                EntityNameReference refObj                  = new EntityNameReference();
                refObj.Value                                = ((EntityMetadata)this._metadata[anno.EntityName]).Name;

                target.Annotation                           = new annotation();
                target.Annotation.objectid                  = lookupObj;
                target.Annotation.isdocument                = isDocument;
                target.Annotation.objecttypecode            = refObj;
                target.Annotation.notetext                  = anno.NoteText;

                // A null or empty subject leaves the field unset instead of sending an empty
                // value.
                if (anno.Subject != null && anno.Subject != string.Empty)
                {
                    target.Annotation.subject               = anno.Subject;
                }

                CreateRequest create                        = new CreateRequest();
                create.Target                               = target;
                CreateResponse response                     = (CreateResponse)this._crmService.Execute(create);
                return response.id; 
            }
 
            return null;
        }

        #endregion

        #region Non Interface Methods

        /// <summary>
        /// Converts each returned entity in order through ConvertResultSetToGenericBusinessEntity,
        /// so all entries have the same columns in the same order. An empty result gives an empty
        /// collection.
        /// </summary>
        private GenericBusinessEntityCollection ConvertResultSetToGenericBusinessEntityCollection(BusinessEntityCollection bec)
        {
            GenericBusinessEntityCollection myColl                  = new GenericBusinessEntityCollection();
            foreach (BusinessEntity be in bec.BusinessEntities)
            {
                GenericBusinessEntity genericBE                     = this.ConvertResultSetToGenericBusinessEntity(be);
                myColl.Add(genericBE);
            }
       
            return myColl;
        }

        /// <summary>
        /// Turns one dynamic entity into a generic one in two passes. First, each returned property
        /// is converted according to its runtime class name. Then the attributes are re-collected
        /// in the order of _columnsToRetrieve. The id is taken from a KeyProperty when one is
        /// returned; otherwise it stays String.Empty.
        /// </summary>
        private GenericBusinessEntity ConvertResultSetToGenericBusinessEntity(BusinessEntity be)
        {
            DynamicEntity de                                        = (DynamicEntity)be;
            GenericBusinessAttributeCollection attrColl             = new GenericBusinessAttributeCollection();
            String entityId                                         = String.Empty; 

            foreach (Property p in de.Properties)
            {
                GenericBusinessAttribute gba                        = null;

                Type t                                              = p.GetType();
                // Dispatch is by the simple class name as a string, so any property class not
                // listed here throws "Unsupported type" and fails the whole conversion.
                switch (t.Name)
                {
                    case "StringProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((StringProperty)p).Value);
                        break;
                    case "CrmBooleanProperty":
                        PicklistType boolean                        = new PicklistType();
                        boolean.Name                                = ((CrmBooleanProperty)p).Value.name;
                        // Booleans become a PicklistType with the server's display name as Name
                        // and Convert.ToString of the bool, "True" or "False", as Value.
                        boolean.Value                               = Convert.ToString(((CrmBooleanProperty)p).Value.Value);

                        gba                                         = new GenericBusinessAttribute(p.Name, boolean);
                        break;
                    case "CrmDateTimeProperty":
                        string datetime;
                        DateTime dateResult;
                        if (((CrmDateTimeProperty)p).Value == null)
                        {
                            datetime                                    = "";
                        }
                        else
                        {
                            datetime   = ((CrmDateTimeProperty)p).Value.Value;
                        }
                        // Parsing uses the invariant culture and AdjustToUniversal, so a value
                        // that carries an offset is returned converted to UTC.
                        dateResult = DateTime.Parse(datetime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

                        gba                                         = new GenericBusinessAttribute(p.Name,dateResult);
                        break;
                    case "CrmDecimalProperty":
                        // Decimal and money values are widened to double, so very large or very
                        // precise values can lose digits.
                        gba                                         = new GenericBusinessAttribute(p.Name, Convert.ToDouble(((CrmDecimalProperty)p).Value.Value));
                        break;
                    case "CrmFloatProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((CrmFloatProperty)p).Value.Value);
                        break;
                    case "CrmMoneyProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, Convert.ToDouble(((CrmMoneyProperty)p).Value.Value));
                        break;
                    case "CrmNumberProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((CrmNumberProperty)p).Value.Value);
                        break;
                    case "KeyProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((KeyProperty)p).Value.Value); 
                        // The record's id is taken from its key property, and the generic entity
                        // receives it as a string.
                        entityId                                    = ((KeyProperty)p).Value.Value.ToString();
                        break;
                    case "StateProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((StateProperty)p).Value);
                        break;
                    case "UniqueIdentifierProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((UniqueIdentifierProperty)p).Value.Value);
                        break;
                    case "OwnerProperty":
                        LookupType owner                            = new LookupType();
                        owner.Value                                 = ((OwnerProperty)p).Value.Value.ToString();
                        owner.Name                                  = ((OwnerProperty)p).Value.name;

                        gba                                         = new GenericBusinessAttribute(p.Name, owner);
                        break;
                    case "EntityNameReferenceProperty":
                        gba                                         = new GenericBusinessAttribute(p.Name, ((EntityNameReferenceProperty)p).Value.Value);
                        break;
                    case "PicklistProperty":
                        PicklistType picklist                       = new PicklistType();
                        picklist.Name                               = ((PicklistProperty)p).Value.name;
                        picklist.Value                              = ((PicklistProperty)p).Value.Value.ToString();
                        picklist.Options                            = new ArrayList();

                        // Each picklist value carries the attribute's full option list, fetched
                        // from the metadata service for every picklist property of every row. A
                        // query returning 50 rows with two picklists each makes 100 metadata
                        // calls.
                        PicklistAttributeMetadata picklistAttrMd    = (PicklistAttributeMetadata)this._metadataService.RetrieveAttributeMetadata(de.Name, p.Name);
                        foreach (Option opt in picklistAttrMd.Options)
                        {
                            PicklistType option = new PicklistType();
                            option.Name         = opt.Description;
                            option.Value        = opt.OptionValue.ToString();

                            picklist.Options.Add(option);
                        }

                        gba                                         = new GenericBusinessAttribute(p.Name, picklist);
                        break;
                    case "CustomerProperty":
                        LookupType customer                         = new LookupType();
                        // Customer references, like owner and plain lookups, become a LookupType
                        // holding the Guid as text and the display name.
                        customer.Value                              = ((CustomerProperty)p).Value.Value.ToString();
                        customer.Name                               = ((CustomerProperty)p).Value.name;

                        gba                                         = new GenericBusinessAttribute(p.Name, customer);
                        break;
                    case "StatusProperty":
                        PicklistType reason                         = new PicklistType();
                        reason.Name                                 = ((StatusProperty)p).Value.name;
                        // A status reason keeps its name and numeric value but, unlike a picklist,
                        // gets no option list.
                        reason.Value                                = ((StatusProperty)p).Value.Value.ToString();
                        
                        gba                                         = new GenericBusinessAttribute(p.Name, reason);
                        break;
                    case "LookupProperty":
                        LookupType lookup                           = new LookupType();
                        lookup.Value                                = ((LookupProperty)p).Value.Value.ToString();
                        lookup.Name                                 = ((LookupProperty)p).Value.name;

                        gba                                         = new GenericBusinessAttribute(p.Name, lookup);
                        break;
                    default:
                        throw new Exception("Unsupported type:" + t.Name);
                }

                attrColl.Add(gba);
            }

            GenericBusinessAttributeCollection result               = new GenericBusinessAttributeCollection();
            // _columnsToRetrieve is set by ConvertQueryXmlToQE, RetrieveEntityDetails and
            // RetrieveRelatedEntityDetails, so each result is shaped by the columns of its own call.
            for (int i=0; i<this._columnsToRetrieve.Count; i++)
            {
                // A requested column missing from the returned properties is filled with a
                // String-typed attribute whose value is null, and returned properties that were
                // not requested are dropped. With columns name and phone, and only name returned,
                // the result holds name's value followed by a null phone.
                if (attrColl.Contains(this._columnsToRetrieve[i].ToString()))
                {
                    result.Add(attrColl.GetAttribute(this._columnsToRetrieve[i].ToString()));
                }
                else
                {
                    result.Add(new GenericBusinessAttribute(this._columnsToRetrieve[i].ToString(),BusinessAttributeDataType.String,null));
                }
            }

            return new GenericBusinessEntity(entityId,result);
        }

        /// <summary>
        /// Converts a plain attribute into the typed property the service expects, asking the
        /// metadata service for the attribute's declared type on every call. Values are coerced
        /// with Convert.ChangeType under the invariant culture, so the string "1.5" becomes 1.5 for
        /// a float attribute whatever the thread culture. A value that cannot be converted throws
        /// FormatException or InvalidCastException.
        /// </summary>
        private Property ConvertAttributeToProperty(string entityName, GenericBusinessAttribute attr)
        {
            // The service takes a string property for a string attribute only; Convert.ChangeType
            // throws on a null Value.
            Property property;
            switch (this._metadataService.RetrieveAttributeMetadata(entityName, attr.Attribute).Type)
            {
                case AttributeType.Integer:
                    CrmNumberProperty number                = new CrmNumberProperty();
                    number.Value                            = new CrmNumber();
                    number.Value.Value                      = (int)Convert.ChangeType(attr.Value, typeof(int), CultureInfo.InvariantCulture);
                    property                                = number;
                    break;
                case AttributeType.Float:
                    CrmFloatProperty floatProperty          = new CrmFloatProperty();
                    floatProperty.Value                     = new CrmFloat();
                    floatProperty.Value.Value               = (double)Convert.ChangeType(attr.Value, typeof(double), CultureInfo.InvariantCulture);
                    property                                = floatProperty;
                    break;
                case AttributeType.Decimal:
                    CrmDecimalProperty decimalProperty      = new CrmDecimalProperty();
                    decimalProperty.Value                   = new CrmDecimal();
                    decimalProperty.Value.Value             = (decimal)Convert.ChangeType(attr.Value, typeof(decimal), CultureInfo.InvariantCulture);
                    property                                = decimalProperty;
                    break;
                case AttributeType.Money:
                    CrmMoneyProperty money                  = new CrmMoneyProperty();
                    money.Value                             = new CrmMoney();
                    money.Value.Value                       = (decimal)Convert.ChangeType(attr.Value, typeof(decimal), CultureInfo.InvariantCulture);
                    property                                = money;
                    break;
                case AttributeType.Boolean:
                    CrmBooleanProperty boolean              = new CrmBooleanProperty();
                    boolean.Value                           = new CrmBoolean();
                    // Converting a string this way accepts only "True" or "False", in any letter
                    // case, not "1" or "yes".
                    boolean.Value.Value                     = (bool)Convert.ChangeType(attr.Value, typeof(bool), CultureInfo.InvariantCulture);
                    property                                = boolean;
                    break;
                case AttributeType.DateTime:
                    CrmDateTimeProperty date                = new CrmDateTimeProperty();
                    date.Value                              = new CrmDateTime();
                    // The pattern drops fractional seconds. Its K part writes "Z" for a UTC value,
                    // the offset for a local value and nothing for an unspecified one.
                    date.Value.Value                        = ((DateTime)Convert.ChangeType(attr.Value, typeof(DateTime), CultureInfo.InvariantCulture)).ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
                    property                                = date;
                    break;
                default:
                    StringProperty nameProperty             = new StringProperty();
                    // Attribute types without a case of their own fall to this branch and are sent
                    // as the text of Value.ToString().
                    nameProperty.Value                      = attr.Value.ToString();
                    property                                = nameProperty;
                    break;
            }
            // The name is set once after the switch, so every branch's property receives it.
            property.Name                                   = attr.Attribute;
            return property;
        }

        /// <summary>
        /// How many values a condition operator takes: None for no operand, Single for one value
        /// attribute, Multi for a list of value child elements.
        /// </summary>
        enum ConditionType
        {
            None = 0,
            Single = 1,
            Multi = 2
        }

        /// <summary>
        /// Parses the query XML with a forward-only reader into a QueryExpression: the entity name,
        /// selected attributes, sort orders, top-level filters and linked entities. Elements are
        /// matched by name at any depth. An element inside a filter or linked entity is consumed by
        /// that element's ReadOuterXml and never reaches this switch.
        /// </summary>
        private QueryExpression ConvertQueryXmlToQE(string queryXml)
        {
            QueryExpression qe                              = new QueryExpression();

            ColumnSet cols                                  = new ColumnSet();
            ArrayList rgOrderBy                             = new ArrayList();
            ArrayList rgColumnSet                           = new ArrayList();
            ArrayList rgFilter                              = new ArrayList();
            ArrayList rgLinks                               = new ArrayList();

            XmlTextReader reader                            = new XmlTextReader(new StringReader(queryXml));
            // With no resolver, the reader fetches no external DTDs or entities that the query XML
            // refers to.
            reader.XmlResolver                              = null;
            
            bool onNextNode                                 = false;
            while (onNextNode || reader.Read())
            {
                onNextNode                                  = false;
                switch (reader.Name)
                {
                    case "entity":
                        // End tags carry the same Name as their element. This test keeps a closing
                        // entity tag from being read as a new entity name.
                        if (reader.IsStartElement())
                        {
                            // MoveToAttribute positions the reader on the attribute so that Value
                            // reads its text. MoveToElement returns to the element so the next
                            // Read continues from there.
                            reader.MoveToAttribute("name");
                            qe.EntityName = reader.Value;
                            reader.MoveToElement();
                        }
                        break;
                    case "attribute":
                        reader.MoveToAttribute("name");
                        rgColumnSet.Add(reader.Value);
                        reader.MoveToElement();
                        break;
                    case "order":
                        OrderExpression order       = new OrderExpression();

                        reader.MoveToAttribute("attribute");
                        order.AttributeName         = reader.Value;
                        reader.MoveToElement();

                        reader.MoveToAttribute("descending");
                        // Only the exact text "true" sorts descending; "True", "1" or a missing
                        // attribute all sort ascending.
                        order.OrderType             = (reader.Value == "true") ? OrderType.Descending : OrderType.Ascending;
                        rgOrderBy.Add(order);
                        reader.MoveToElement();
                        break;
                    case "filter":
                        // ReadOuterXml consumes the whole filter subtree and leaves the reader on
                        // the following node, so nested filter and condition elements never reach
                        // this switch and are handled recursively by EvaluateFilter instead; the
                        // loop reads that following node without stepping past it.
                        FilterExpression expr       = this.EvaluateFilter(reader.ReadOuterXml());

                        rgFilter.Add(expr);
                        reader.MoveToElement();
                        onNextNode                  = true;
                        break;
                    case "linked-entity":
                        // The link starts from whatever entity name has been read so far, so the
                        // entity element must come before any linked-entity element.
                        LinkEntity linked           = this.EvaluateLinkedEntity(qe.EntityName, reader.ReadOuterXml());

                        rgLinks.Add(linked);
                        reader.MoveToElement();
                        onNextNode                  = true;
                        break;
                    // Whitespace and text nodes have an empty Name and the XML declaration is named
                    // xml; they are skipped. Any other element name not listed above aborts the
                    // whole query.
                    case "xml":
                    case "":
                        reader.MoveToElement();
                        break;
                    default:
                        throw new Exception("Query Xml is malformed");
                }
            }

            // The column list is complete only after the whole document has been read, so the
            // column set and the shared column list are filled at the end.
            cols.Attributes                                 = (string[])rgColumnSet.ToArray(typeof(System.String));
            this._columnsToRetrieve                         = rgColumnSet;

            qe.Orders                                       = (OrderExpression[])rgOrderBy.ToArray(typeof(OrderExpression));

            // Each top-level filter becomes a child filter of one wrapping criteria expression.
            qe.Criteria                                     = new FilterExpression();
            qe.Criteria.Filters                             = (FilterExpression[])rgFilter.ToArray(typeof(FilterExpression));

            qe.ColumnSet                                    = cols;
            qe.LinkEntities                                 = (LinkEntity[])rgLinks.ToArray(typeof(LinkEntity));

            return qe;
        }

        /// <summary>
        /// Builds a FilterExpression from one filter element, first recursing into nested filter
        /// children and then reading its own conditions. For example, a filter with type "or" and
        /// two conditions gives an Or expression with two ConditionExpressions and no child
        /// filters. Condition values stay as strings.
        /// </summary>
        private FilterExpression EvaluateFilter(string filterXml)
        {
            FilterExpression expression                             = new FilterExpression();
            ArrayList rgConditions                                  = new ArrayList();
            ArrayList rgFilters                                     = new ArrayList();
            XmlDocument exprDoc                                     = new XmlDocument();
            // Every operator case below sets this before it is read, so no condition inherits the
            // previous condition's value count.
            ConditionType type                                      = ConditionType.None;

            exprDoc.XmlResolver                                     = null;
            exprDoc.LoadXml(filterXml);

            // A missing type attribute, or any value other than "or", means And.
            XmlNode typeNode                                        = exprDoc.SelectSingleNode("/filter/@type");
            expression.FilterOperator                               = (typeNode != null && typeNode.Value == "or") ? LogicalOperator.Or : LogicalOperator.And;
           
            foreach (XmlNode n in exprDoc.SelectNodes("/filter/filter"))
            {
                rgFilters.Add(this.EvaluateFilter(n.OuterXml));
            }

            if (rgFilters.Count > 0)
                expression.Filters                                  = (FilterExpression[])rgFilters.ToArray(typeof(FilterExpression));

            foreach (XmlNode cn in exprDoc.SelectNodes("/filter/condition"))
            {
                ConditionExpression condition                       = new ConditionExpression();
                // A condition without an attribute attribute makes SelectSingleNode return null,
                // and reading Value then throws.
                condition.AttributeName                             = cn.SelectSingleNode("@attribute").Value;

                // Operator names are matched exactly and case-sensitively, so "EQ" is rejected
                // like any unknown operator.
                switch (cn.SelectSingleNode("@operator").Value)
                {
                    case "eq":
                        condition.Operator                          = ConditionOperator.Equal;
                        type                                        = ConditionType.Single;
                        break;
                    case "like":
                        condition.Operator                          = ConditionOperator.Like;
                        type                                        = ConditionType.Single;
                        break;                    
                    case "gt":
                        condition.Operator                          = ConditionOperator.GreaterThan;
                        type                                        = ConditionType.Single;
                        break;
                    case "ge":
                        condition.Operator                          = ConditionOperator.GreaterEqual;
                        type                                        = ConditionType.Single;
                        break;
                    case "lt":
                        condition.Operator                          = ConditionOperator.LessThan;
                        type                                        = ConditionType.Single;
                        break;
                    case "le":
                        condition.Operator                          = ConditionOperator.LessEqual;
                        type                                        = ConditionType.Single;
                        break;
                    case "last-x-days":
                        condition.Operator                          = ConditionOperator.LastXDays;
                        type                                        = ConditionType.Single;
                        break;
                    case "on":
                        condition.Operator                          = ConditionOperator.On;
                        type                                        = ConditionType.Single;
                        break;
                    case "on-or-after":
                        condition.Operator                          = ConditionOperator.OnOrAfter;
                        type                                        = ConditionType.Single;
                        break;
                    case "on-or-before":
                        condition.Operator                          = ConditionOperator.OnOrBefore;
                        type                                        = ConditionType.Single;
                        break;
                    case "null":
                        condition.Operator                          = ConditionOperator.Null;
                        type                                        = ConditionType.None;
                        break;
                    case "not-null":
                        condition.Operator                          = ConditionOperator.NotNull;
                        type                                        = ConditionType.None;
                        break;
                    case "this-month":
                        condition.Operator                          = ConditionOperator.ThisMonth;
                        type                                        = ConditionType.None;
                        break;
                    case "last-month":
                        condition.Operator                          = ConditionOperator.LastMonth;
                        type                                        = ConditionType.None;
                        break;
                    case "next-month":
                        condition.Operator                          = ConditionOperator.NextMonth;
                        type                                        = ConditionType.None;
                        break;
                    case "this-year":
                        condition.Operator                          = ConditionOperator.ThisYear;
                        type                                        = ConditionType.None;
                        break;
                    case "last-year":
                        condition.Operator                          = ConditionOperator.LastYear;
                        type                                        = ConditionType.None;
                        break;
                    case "next-year":
                        condition.Operator                          = ConditionOperator.NextYear;
                        type                                        = ConditionType.None;
                        break;
                    case "eq-userid":
                        condition.Operator                          = ConditionOperator.EqualUserId;
                        type                                        = ConditionType.None;
                        break;
                    case "in":
                        condition.Operator                          = ConditionOperator.In;
                        type                                        = ConditionType.Multi;
                        break;
                    case "not-in":
                        condition.Operator                          = ConditionOperator.NotIn;
                        type                                        = ConditionType.Multi;
                        break;
                    default:
                        throw new Exception("Condition in expression not supported");
                }

                // Multi operators (in, not-in) take their values from the condition's value child
                // elements.
                if (type == ConditionType.Single)
                {
                    // A condition with operator gt and value 5 yields Values holding the single
                    // string "5". A missing value attribute throws here.
                    object value                                    = cn.SelectSingleNode("@value").Value;
                    condition.Values                                = new object[1]{value};
                }
                else if (type == ConditionType.None)
                {
                    // Operators without an operand, such as null or this-year, send no values.
                    condition.Values                                = null;
                }
                else
                {
                    ArrayList values                                = new ArrayList();
                    // Values are read from the condition's value child elements. An in condition
                    // with children 1 and 2 gives Values {"1", "2"}, and with no children it gives
                    // an empty array.
                    foreach (XmlNode vn in cn.SelectNodes("value"))
                        values.Add(vn.InnerText);
                    condition.Values                                = values.ToArray();
                }

                rgConditions.Add(condition);
            }

            expression.Conditions                                   = (ConditionExpression[])rgConditions.ToArray(typeof(ConditionExpression));

            return expression;
        }

        /// <summary>
        /// Builds a LinkEntity from one linked-entity element. Its name, from and to attributes set
        /// the link, and the link starts at entityName. Nested linked-entity children recurse with
        /// this link's target as their start, and each filter child becomes one of its criteria. A
        /// missing name, from or to attribute throws when Value is read.
        /// </summary>
        private LinkEntity EvaluateLinkedEntity(string entityName, string linkXml)
        {
            XmlDocument exprDoc                                     = new XmlDocument();
            ArrayList rgLinks                                       = new ArrayList();
            ArrayList rgCriteria                                    = new ArrayList();

            exprDoc.XmlResolver                                     = null;
            exprDoc.LoadXml(linkXml);

            LinkEntity linked                                       = new LinkEntity();
            linked.LinkToEntityName                                 = exprDoc.SelectSingleNode("/linked-entity/@name").Value;
            linked.LinkFromAttributeName                            = exprDoc.SelectSingleNode("/linked-entity/@from").Value;
            linked.LinkToAttributeName                              = exprDoc.SelectSingleNode("/linked-entity/@to").Value;
            linked.LinkFromEntityName                               = entityName;


            foreach (XmlNode n in exprDoc.SelectNodes("/linked-entity/linked-entity"))
            {
                LinkEntity child                                    = this.EvaluateLinkedEntity(linked.LinkToEntityName, n.OuterXml);

                rgLinks.Add(child);
            }
            // Assigned even when there are no nested links, giving an empty array rather than
            // null.
            linked.LinkEntities                                     = (LinkEntity[])rgLinks.ToArray(typeof(LinkEntity));

            foreach (XmlNode cn in exprDoc.SelectNodes("/linked-entity/filter"))
            {
                FilterExpression filter                             = this.EvaluateFilter(cn.OuterXml);

                rgCriteria.Add(filter);
            }

            linked.LinkCriteria                                     = new FilterExpression();
            // Several filter children of one linked entity are combined with And.
            linked.LinkCriteria.FilterOperator                      = LogicalOperator.And;
            linked.LinkCriteria.Filters                             = (FilterExpression[])rgCriteria.ToArray(typeof(FilterExpression));

            return linked;
        }

        #endregion
    }
}
