// Stand-in for the CRM server: answers the 2006 SOAP web services (crmservice.asmx and
// metadataservice.asmx) on loopback, keeps records in memory and computes every answer from what
// it was sent. Requests and answers are read and written with the BusinessConnector.Interface
// classes and XmlSerializer; an error becomes a SOAP fault.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using BusinessConnector.Interface;

namespace CrmServer
{
	public class CrmServer
	{
		const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

		readonly Dictionary<string, EntityMetadata> _entities = new Dictionary<string, EntityMetadata>();
		readonly Dictionary<AttributeMetadata, Dictionary<int, string>> _options = new Dictionary<AttributeMetadata, Dictionary<int, string>>();
		readonly Dictionary<AttributeMetadata, string[]> _referenced = new Dictionary<AttributeMetadata, string[]>();
		readonly Dictionary<string, Dictionary<Guid, Dictionary<string, object>>> _records = new Dictionary<string, Dictionary<Guid, Dictionary<string, object>>>();
		readonly Dictionary<string, XmlSerializer> _serializers = new Dictionary<string, XmlSerializer>();
		readonly HttpListener _listener = new HttpListener();
		readonly Guid _userId;

		public CrmServer(string metadataPath)
		{
			EntityMetadata entity = null;
			foreach (string line in File.ReadAllLines(metadataPath))
			{
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0 || words[0].StartsWith("#"))
					continue;
				if (words[0] == "entity")
				{
					entity = new EntityMetadata { Name = words[1], PrimaryKey = words[2], ObjectTypeCode = int.Parse(words[3]),
						Attributes = new AttributeMetadata[0], ReferencesFrom = new RelationshipMetadata[0] };
					_entities.Add(entity.Name, entity);
					_records.Add(entity.Name, new Dictionary<Guid, Dictionary<string, object>>());
					continue;
				}
				AttributeType type = (AttributeType)Enum.Parse(typeof(AttributeType), words[1]);
				Dictionary<int, string> options = words.Skip(2).Where(w => w.Contains("="))
					.ToDictionary(w => int.Parse(w.Split('=')[0]), w => w.Split('=')[1]);
				AttributeMetadata attribute;
				if (type == AttributeType.Picklist)
					attribute = new PicklistAttributeMetadata { Options = options.Select(o => new Option { OptionValue = o.Key, Description = o.Value }).ToArray() };
				else if (type == AttributeType.State)
					attribute = new StateAttributeMetadata { Options = options.Select(o => new StateOption { OptionValue = o.Key, Description = o.Value }).ToArray() };
				else if (type == AttributeType.Status)
					attribute = new StatusAttributeMetadata { Options = options.Select(o => new StatusOption { OptionValue = o.Key, Description = o.Value }).ToArray() };
				else
					attribute = new AttributeMetadata();
				attribute.Name = words[0];
				attribute.Type = type;
				_options[attribute] = options;
				_referenced[attribute] = words.Skip(2).Where(w => !w.Contains("=")).ToArray();
				entity.Attributes = entity.Attributes.Concat(new[] { attribute }).ToArray();
				entity.ReferencesFrom = entity.ReferencesFrom.Concat(_referenced[attribute]
					.Select(w => new RelationshipMetadata { ReferencingEntity = entity.Name, ReferencingAttribute = attribute.Name, ReferencedEntity = w })).ToArray();
			}
			foreach (EntityMetadata referenced in _entities.Values)
				referenced.ReferencesTo = _entities.Values.SelectMany(e => e.ReferencesFrom).Where(r => r.ReferencedEntity == referenced.Name).ToArray();
			_userId = Insert(Entity("systemuser"), new Dictionary<string, object> { { "fullname", "CRM Administrator" } });
		}

		/// <summary>Starts listening on the prefix and answers each request on a background thread.</summary>
		public void Start(string prefix)
		{
			// HttpListener answers anonymously by default, so callers give no credentials here,
			// unlike the CRM server, which requires Windows authentication of each caller.
			_listener.Prefixes.Add(prefix);
			_listener.Start();
			// A single thread answers requests one after another, whereas the CRM server serves
			// them in parallel, so one slow request here holds up all the others.
			new Thread(() => { while (true) Answer(_listener.GetContext()); }) { IsBackground = true }.Start();
		}

		void Answer(HttpListenerContext context)
		{
			MemoryStream answer = new MemoryStream();
			XmlWriter writer = XmlWriter.Create(answer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
			writer.WriteStartElement("soap", "Envelope", SoapNamespace);
			writer.WriteStartElement("soap", "Body", SoapNamespace);
			try
			{
				XmlReader reader = XmlReader.Create(context.Request.InputStream);
				reader.ReadToFollowing("Body", SoapNamespace);
				reader.Read();
				reader.MoveToContent();
				string path = context.Request.Url.AbsolutePath;
				Type service = path.EndsWith("/mscrmservices/2006/crmservice.asmx") ? typeof(CrmService)
					: path.EndsWith("/mscrmservices/2006/metadataservice.asmx") ? typeof(MetadataService) : null;
				MethodInfo method = service?.GetMethod(reader.LocalName);
				if (method == null)
					throw new Exception("No such service or method: " + path + " " + reader.LocalName);
				string ns = method.GetCustomAttribute<SoapDocumentMethodAttribute>().RequestNamespace;
				// Each parameter is read with the reader over the whole envelope, which knows the
				// prefixes that xsi:type values name.
				object[] arguments = method.GetParameters()
					.Select(p => reader.IsStartElement(p.Name, ns) || reader.ReadToFollowing(p.Name, ns) ? Serializer(p.ParameterType, p.Name, ns).Deserialize(reader) : null).ToArray();
				object result;
				try
				{
					result = GetType().GetMethod(method.Name).Invoke(this, arguments);
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException;
				}
				writer.WriteStartElement(method.Name + "Response", ns);
				Serializer(method.ReturnType, method.Name + "Result", ns).Serialize(writer, result);
				writer.WriteEndElement();
			}
			catch (Exception e)
			{
				context.Response.StatusCode = 500;
				writer.WriteStartElement("soap", "Fault", SoapNamespace);
				writer.WriteElementString("faultcode", "soap:Server");
				writer.WriteElementString("faultstring", e.Message);
				// The fault's detail has no content here, whereas the CRM server puts an error
				// element with a code and a description there, so callers that read the code get
				// nothing from this server.
				writer.WriteElementString("detail", "");
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.Flush();
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = answer.Length;
			context.Response.OutputStream.Write(answer.GetBuffer(), 0, (int)answer.Length);
			context.Response.Close();
		}

		XmlSerializer Serializer(Type type, string element, string ns)
		{
			string key = type.FullName + " " + element;
			if (!_serializers.ContainsKey(key))
				_serializers[key] = new XmlSerializer(type, new XmlRootAttribute(element) { Namespace = ns });
			return _serializers[key];
		}

		#region crmservice.asmx
		public Response Execute(Request Request)
		{
			switch (Request)
			{
				case WhoAmIRequest _:
					// WhoAmI always answers with the one user made in the constructor, whoever
					// calls, whereas the CRM server answers with the id of the authenticated
					// caller; this user is also the default ownerid of created records.
					return new WhoAmIResponse { UserId = _userId };
				case RetrieveMultipleRequest multiple:
					return new RetrieveMultipleResponse { BusinessEntityCollection = new BusinessEntityCollection { BusinessEntities = Query(multiple.Query) } };
				case RetrieveRequest retrieve:
					TargetRetrieveDynamic target = (TargetRetrieveDynamic)retrieve.Target;
					EntityMetadata entity = Entity(target.EntityName);
					return new RetrieveResponse { BusinessEntity = Shape(entity, Record(entity, target.EntityId), retrieve.ColumnSet) };
				case CreateRequest create when create.Target is TargetCreateDynamic dynamic:
					entity = Entity(dynamic.Entity.Name);
					return new CreateResponse { id = Insert(entity, ValuesOf(entity, dynamic.Entity)) };
				case CreateRequest create when create.Target is TargetCreateAnnotation note:
					return new CreateResponse { id = Insert(Entity("annotation"), typeof(annotation).GetFields()
						.Where(f => f.GetValue(note.Annotation) != null).ToDictionary(f => f.Name, f => f.GetValue(note.Annotation))) };
				case UpdateRequest update:
					DynamicEntity changed = ((TargetUpdateDynamic)update.Target).Entity;
					entity = Entity(changed.Name);
					KeyProperty key = changed.Properties.OfType<KeyProperty>().Single(p => p.Name == entity.PrimaryKey);
					Set(entity, Record(entity, key.Value.Value), ValuesOf(entity, changed));
					return new UpdateResponse();
				case DeleteRequest delete:
					TargetDeleteDynamic deleted = (TargetDeleteDynamic)delete.Target;
					entity = Entity(deleted.EntityName);
					Record(entity, deleted.EntityId);
					// Only this one record is removed, and lookups to it in other records stay,
					// whereas the CRM server applies each relationship's cascade rules, such as
					// deleting the notes attached to the record.
					_records[entity.Name].Remove(deleted.EntityId);
					return new DeleteResponse();
				case UploadFromBase64DataAnnotationRequest upload:
					entity = Entity("annotation");
					Set(entity, Record(entity, upload.AnnotationId), new Dictionary<string, object> { { "filename", upload.FileName }, { "mimetype", upload.MimeType },
						{ "documentbody", upload.Base64Data }, { "filesize", System.Convert.FromBase64String(upload.Base64Data).Length }, { "isdocument", true } });
					return new UploadFromBase64DataAnnotationResponse();
			}
			throw new Exception("Request not supported: " + Request.GetType().Name);
		}

		Guid Insert(EntityMetadata entity, Dictionary<string, object> values)
		{
			Dictionary<string, object> record = new Dictionary<string, object>();
			record[entity.PrimaryKey] = Guid.NewGuid();
			Dictionary<string, object> defaults = new Dictionary<string, object>
			{
				{ "ownerid", new Lookup { type = "systemuser", Value = _userId } },
				{ "createdon", DateTime.Now },
				{ "statecode", "0" },
				{ "statuscode", "1" },
			};
			Set(entity, record, defaults.Where(d => entity.Attributes.Any(a => a.Name == d.Key)).ToDictionary(d => d.Key, d => d.Value));
			Set(entity, record, values);
			Guid id = (Guid)record[entity.PrimaryKey];
			_records[entity.Name].Add(id, record);
			return id;
		}

		/// <summary>The values that the entity's properties carry; a string property is taken by a string attribute alone.</summary>
		static Dictionary<string, object> ValuesOf(EntityMetadata metadata, DynamicEntity entity)
		{
			foreach (StringProperty text in entity.Properties.OfType<StringProperty>())
				if (Attribute(metadata, text.Name).Type != AttributeType.String)
					throw new Exception("The value of " + text.Name + " is not of its type " + Attribute(metadata, text.Name).Type);
			return entity.Properties.ToDictionary(p => p.Name, p => p.GetType().GetField("Value").GetValue(p));
		}

		/// <summary>Stores each value in the form that its attribute's type calls for.</summary>
		void Set(EntityMetadata entity, Dictionary<string, object> record, Dictionary<string, object> values)
		{
			foreach (KeyValuePair<string, object> value in values)
			{
				AttributeMetadata attribute = Attribute(entity, value.Key);
				record[attribute.Name] = Convert(attribute, value.Value);
			}
		}

		object Convert(AttributeMetadata attribute, object sent)
		{
			if (sent == null)
				return null;
			FieldInfo field = sent is string || sent is DateTime ? null : sent.GetType().GetField("Value");
			object value = field == null ? sent : field.GetValue(sent);
			string text = System.Convert.ToString(value, Invariant);
			switch (attribute.Type)
			{
				case AttributeType.PrimaryKey:
				case AttributeType.UniqueIdentifier:
					return new Guid(text);
				case AttributeType.Lookup:
				case AttributeType.Owner:
				case AttributeType.Customer:
					string type = (string)sent.GetType().GetField("type")?.GetValue(sent);
					if (type != null && !_referenced[attribute].Contains(type))
						throw new Exception(attribute.Name + " can't look up a " + type);
					return new Lookup { type = type, Value = new Guid(text) };
				case AttributeType.Integer:
					return System.Convert.ToInt32(value, Invariant);
				case AttributeType.Float:
					return System.Convert.ToDouble(value, Invariant);
				case AttributeType.Decimal:
				case AttributeType.Money:
					return System.Convert.ToDecimal(value, Invariant);
				case AttributeType.Boolean:
					return System.Convert.ToBoolean(value, Invariant);
				case AttributeType.DateTime:
					return System.Convert.ToDateTime(value, Invariant);
				case AttributeType.Picklist:
				case AttributeType.Status:
				case AttributeType.State:
					Dictionary<int, string> options = _options[attribute];
					KeyValuePair<int, string> option = options.FirstOrDefault(o => o.Key.ToString(Invariant) == text || o.Value == text);
					if (option.Value == null)
						throw new Exception(text + " is not an option of " + attribute.Name);
					return attribute.Type == AttributeType.State ? (object)option.Value : option.Key;
				default:
					return text;
			}
		}

		/// <summary>Answers an attribute's value with the property that its type calls for.</summary>
		Property Answer(AttributeMetadata attribute, object value)
		{
			Lookup lookup = value as Lookup;
			Property property;
			switch (attribute.Type)
			{
				case AttributeType.PrimaryKey: property = new KeyProperty { Value = new Key { Value = (Guid)value } }; break;
				case AttributeType.UniqueIdentifier: property = new UniqueIdentifierProperty { Value = new UniqueIdentifier { Value = (Guid)value } }; break;
				case AttributeType.Lookup: property = new LookupProperty { Value = new Lookup { type = lookup.type, Value = lookup.Value } }; break;
				case AttributeType.Owner: property = new OwnerProperty { Value = new Owner { type = lookup.type, Value = lookup.Value } }; break;
				case AttributeType.Customer: property = new CustomerProperty { Value = new Customer { type = lookup.type, Value = lookup.Value } }; break;
				case AttributeType.Integer: property = new CrmNumberProperty { Value = new CrmNumber { Value = (int)value } }; break;
				case AttributeType.Float: property = new CrmFloatProperty { Value = new CrmFloat { Value = (double)value } }; break;
				case AttributeType.Decimal: property = new CrmDecimalProperty { Value = new CrmDecimal { Value = (decimal)value } }; break;
				case AttributeType.Money: property = new CrmMoneyProperty { Value = new CrmMoney { Value = (decimal)value } }; break;
				case AttributeType.Boolean: property = new CrmBooleanProperty { Value = new CrmBoolean { Value = (bool)value } }; break;
				case AttributeType.DateTime:
					property = new CrmDateTimeProperty { Value = new CrmDateTime { Value = ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ssK", Invariant) } };
					break;
				case AttributeType.Picklist: property = new PicklistProperty { Value = new Picklist { Value = (int)value, name = _options[attribute][(int)value] } }; break;
				case AttributeType.Status: property = new StatusProperty { Value = new Status { Value = (int)value, name = _options[attribute][(int)value] } }; break;
				case AttributeType.State: property = new StateProperty { Value = (string)value }; break;
				case AttributeType.EntityNameReference: property = new EntityNameReferenceProperty { Value = new EntityNameReference { Value = (string)value } }; break;
				default: property = new StringProperty { Value = (string)value }; break;
			}
			property.Name = attribute.Name;
			return property;
		}

		/// <summary>The record's requested columns that have a value, as the real service leaves out the others.</summary>
		DynamicEntity Shape(EntityMetadata entity, Dictionary<string, object> record, ColumnSet columns)
		{
			return new DynamicEntity
			{
				Name = entity.Name,
				Properties = columns.Attributes.Select(c => Attribute(entity, c)).Where(a => Get(record, a.Name) != null)
					.Select(a => Answer(a, record[a.Name])).ToArray()
			};
		}

		BusinessEntity[] Query(QueryExpression query)
		{
			EntityMetadata entity = Entity(query.EntityName);
			IEnumerable<Dictionary<string, object>> rows = _records[entity.Name].Values
				.Where(r => Matches(entity, r, query.Criteria) && (query.LinkEntities ?? new LinkEntity[0]).All(l => Linked(entity, r, l)));
			foreach (OrderExpression order in (query.Orders ?? new OrderExpression[0]).Reverse())
			{
				string name = Attribute(entity, order.AttributeName).Name;
				Comparer<Dictionary<string, object>> comparer = Comparer<Dictionary<string, object>>.Create((a, b) => Compare(Get(a, name), Get(b, name)));
				rows = order.OrderType == OrderType.Descending ? rows.OrderByDescending(r => r, comparer) : rows.OrderBy(r => r, comparer);
			}
			IEnumerable<DynamicEntity> shaped = rows.Select(r => Shape(entity, r, query.ColumnSet));
			if (query.Distinct)
				shaped = shaped.GroupBy(e => string.Join("\n", e.Properties.Select(Text)))
					.Select(g => g.First());
			if (query.PageInfo != null && query.PageInfo.Count > 0)
				shaped = shaped.Skip((query.PageInfo.PageNumber - 1) * query.PageInfo.Count).Take(query.PageInfo.Count);
			return shaped.ToArray();
		}

		static string Text(Property property)
		{
			object value = property.GetType().GetField("Value").GetValue(property);
			FieldInfo inner = value is string ? null : value.GetType().GetField("Value");
			return property.Name + "=" + (inner == null ? value : inner.GetValue(value));
		}

		bool Matches(EntityMetadata entity, Dictionary<string, object> record, FilterExpression filter)
		{
			if (filter == null)
				return true;
			List<bool> results = (filter.Conditions ?? new ConditionExpression[0]).Select(c => Test(entity, record, c))
				.Concat((filter.Filters ?? new FilterExpression[0]).Select(f => Matches(entity, record, f))).ToList();
			return filter.FilterOperator == LogicalOperator.Or && results.Count > 0 ? results.Contains(true) : !results.Contains(false);
		}

		/// <summary>A row stays when a record of the linked entity matches it, the link's criteria and its own links.</summary>
		bool Linked(EntityMetadata entity, Dictionary<string, object> record, LinkEntity link)
		{
			EntityMetadata linked = Entity(link.LinkToEntityName);
			object from = Get(record, Attribute(entity, link.LinkFromAttributeName).Name);
			string to = Attribute(linked, link.LinkToAttributeName).Name;
			return from != null && _records[linked.Name].Values.Any(r => Compare(from, Get(r, to)) == 0 && Matches(linked, r, link.LinkCriteria)
				&& (link.LinkEntities ?? new LinkEntity[0]).All(l => Linked(linked, r, l)));
		}

		bool Test(EntityMetadata entity, Dictionary<string, object> record, ConditionExpression condition)
		{
			AttributeMetadata attribute = Attribute(entity, condition.AttributeName);
			object value = Get(record, attribute.Name);
			Func<int, object> operand = i => Convert(attribute, condition.Values[i]);
			DateTime now = DateTime.Now;
			DateTime date = value is DateTime ? (DateTime)value : DateTime.MinValue;
			switch (condition.Operator)
			{
				case ConditionOperator.Null: return value == null;
				case ConditionOperator.NotNull: return value != null;
				case ConditionOperator.In:
				case ConditionOperator.NotIn:
					return value != null && (condition.Operator == ConditionOperator.In) == condition.Values.Where((v, i) => Compare(value, operand(i)) == 0).Any();
			}
			if (value == null)
				return false;
			switch (condition.Operator)
			{
				case ConditionOperator.Equal: return Compare(value, operand(0)) == 0;
				case ConditionOperator.GreaterThan: return Compare(value, operand(0)) > 0;
				case ConditionOperator.GreaterEqual: return Compare(value, operand(0)) >= 0;
				case ConditionOperator.LessThan: return Compare(value, operand(0)) < 0;
				case ConditionOperator.LessEqual: return Compare(value, operand(0)) <= 0;
				case ConditionOperator.Like:
					string pattern = "^" + Regex.Escape(condition.Values[0].ToString()).Replace("%", ".*").Replace("_", ".") + "$";
					return Regex.IsMatch(value.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
				case ConditionOperator.EqualUserId: return Compare(value, _userId) == 0;
				case ConditionOperator.LastXDays:
					return date <= now && date >= now.Date.AddDays(-System.Convert.ToInt32(condition.Values[0], Invariant));
				case ConditionOperator.On: return date.Date == ((DateTime)operand(0)).Date;
				case ConditionOperator.OnOrAfter: return date.Date >= ((DateTime)operand(0)).Date;
				case ConditionOperator.OnOrBefore: return date.Date <= ((DateTime)operand(0)).Date;
				case ConditionOperator.ThisMonth: return date.Year == now.Year && date.Month == now.Month;
				case ConditionOperator.LastMonth: return date.Year == now.AddMonths(-1).Year && date.Month == now.AddMonths(-1).Month;
				case ConditionOperator.NextMonth: return date.Year == now.AddMonths(1).Year && date.Month == now.AddMonths(1).Month;
				case ConditionOperator.ThisYear: return date.Year == now.Year;
				case ConditionOperator.LastYear: return date.Year == now.Year - 1;
				case ConditionOperator.NextYear: return date.Year == now.Year + 1;
			}
			throw new Exception("Condition operator not supported: " + condition.Operator);
		}

		/// <summary>Orders values as a database does: nulls first, text without case, lookups by their id.</summary>
		static int Compare(object a, object b)
		{
			a = a is Lookup ? ((Lookup)a).Value : a;
			b = b is Lookup ? ((Lookup)b).Value : b;
			if (a == null || b == null)
				return a == null ? (b == null ? 0 : -1) : 1;
			return a is string ? string.Compare((string)a, (string)b, true, Invariant) : ((IComparable)a).CompareTo(b);
		}

		static object Get(Dictionary<string, object> record, string name)
		{
			object value;
			return record.TryGetValue(name, out value) ? value : null;
		}

		Dictionary<string, object> Record(EntityMetadata entity, Guid id)
		{
			if (!_records[entity.Name].ContainsKey(id))
				throw new Exception(entity.Name + " With Id = " + id + " Does Not Exist");
			return _records[entity.Name][id];
		}
		#endregion

		#region metadataservice.asmx
		public Metadata RetrieveMetadata(MetadataFlags flags)
		{
			return new Metadata { Entities = _entities.Values.Select(e => new EntityMetadata { Name = e.Name, PrimaryKey = e.PrimaryKey, ObjectTypeCode = e.ObjectTypeCode }).ToArray() };
		}

		public EntityMetadata RetrieveEntityMetadata(string entityName, EntityFlags flags)
		{
			EntityMetadata entity = Entity(entityName);
			return new EntityMetadata { Name = entity.Name, PrimaryKey = entity.PrimaryKey, ObjectTypeCode = entity.ObjectTypeCode,
				ReferencesFrom = entity.ReferencesFrom, ReferencesTo = entity.ReferencesTo };
		}

		public AttributeMetadata RetrieveAttributeMetadata(string entityName, string attributeName)
		{
			return Attribute(Entity(entityName), attributeName);
		}

		EntityMetadata Entity(string name)
		{
			if (!_entities.ContainsKey(name))
				throw new Exception("Could not find entity: " + name);
			return _entities[name];
		}

		static AttributeMetadata Attribute(EntityMetadata entity, string name)
		{
			AttributeMetadata attribute = entity.Attributes.FirstOrDefault(a => a.Name == name);
			if (attribute == null)
				throw new Exception("Attribute " + name + " of entity " + entity.Name + " does not exist");
			return attribute;
		}
		#endregion
	}
}
