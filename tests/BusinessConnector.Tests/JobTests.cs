/*
 * Runs each GenericBusinessConnector operation end to end against the CRM server that Server
 * starts: queries, single and related reads, picklist options, create, update, delete, notes and
 * attached documents. All tests share one server and its data. Records are therefore tagged with a
 * per-test GUID in accountnumber or lastname, and queries filter on that tag so that rows from
 * other tests stay out. Account writes such tagged rows, Tagged builds the queries that read them,
 * and Server.Column flattens the results to strings for comparison.
 */
using System;
using System.Collections;
using System.IO;
using System.Web.Services.Protocols;
using BusinessConnector;
using Xunit;

/// <summary>One test a job, through GenericBusinessConnector against the stand-in CRM server.</summary>
public class JobTests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own tag. The "N" format
	/// writes the GUID as 32 hex digits with no dashes.
	/// </summary>
	readonly string _tag = Guid.NewGuid().ToString("N");

	/// <summary>
	/// Creates an account with the tag in accountnumber and returns the id from CreateEntity.
	/// employees defaults to 0, so every tagged account has numberofemployees set for the numeric
	/// filters.
	/// </summary>
	string Account(GenericBusinessConnector connector, string name, int employees = 0)
	{
		return Server.Create(connector, "account", new GenericBusinessAttribute("name", name),
			new GenericBusinessAttribute("accountnumber", _tag), new GenericBusinessAttribute("numberofemployees", employees));
	}

	/// <summary>
	/// Puts the given attribute and order elements into an account query whose top-level and-filter
	/// requires the tag. Any extra conditions go inside that same filter, so they can only narrow
	/// the result.
	/// </summary>
	string Tagged(string attributes, string filters = "")
	{
		return "<entity name='account'>" + attributes + "\n<filter type='and'><condition attribute='accountnumber' operator='eq' value='" + _tag + "'/>"
			+ filters + "</filter>\n</entity>";
	}

	[Fact]
	public void ConnectsWithAndWithoutTheScheme()
	{
		// Initialize must accept the address both with and without the scheme. Getting the four
		// industrycode options back shows the connection works.
		foreach (string url in new[] { Server.Address, "http://" + Server.Address })
		{
			GenericBusinessConnector connector = new GenericBusinessConnector();
			connector.Initialize(url);
			Assert.Equal(4, connector.RetrievePicklistOptions("account", "industrycode").Count);
		}
	}

	[Fact]
	public void QueryAppliesNestedFiltersAndOrder()
	{
		GenericBusinessConnector connector = Server.Connect();
		Account(connector, "Alpha");
		Account(connector, "Beta", 500);
		Account(connector, "Gamma", 5);

		// The nested or-filter keeps Alpha, whose name matches 'alpha' despite the case, and Beta,
		// whose 500 employees exceed 100. It drops Gamma with 5, and descending order puts Beta
		// first.
		string query = Tagged("<attribute name='name'/><order attribute='name' descending='true'/>",
			"<filter type='or'><condition attribute='name' operator='eq' value='alpha'/><condition attribute='numberofemployees' operator='gt' value='100'/></filter>");

		Assert.Equal(new[] { "Beta", "Alpha" }, Server.Column(connector.RetrieveAllEntities("account", query), "name"));
		// A filter with no type acts as and. Under 100 employees and a name ending in a keeps
		// Gamma (5) and Alpha (0), but drops Beta (500).
		string untyped = Tagged("<attribute name='name'/><order attribute='name' descending='true'/>",
			"<filter><condition attribute='numberofemployees' operator='lt' value='100'/><condition attribute='name' operator='like' value='%a'/></filter>");
		Assert.Equal(new[] { "Gamma", "Alpha" }, Server.Column(connector.RetrieveAllEntities("account", untyped), "name"));
	}

	[Fact]
	public void QueryKeepsRowsWhoseLinkedRecordMatches()
	{
		GenericBusinessConnector connector = Server.Connect();
		// Each contact is tagged through lastname and points through parentcustomerid at its own
		// account, Alpha Ltd or Beta Ltd.
		foreach (string name in new[] { "Alpha", "Beta" })
			Server.Create(connector, "contact", new GenericBusinessAttribute("firstname", name), new GenericBusinessAttribute("lastname", _tag),
				new GenericBusinessAttribute("parentcustomerid", new LookupType { Value = Account(connector, name + " Ltd") }));

		// The linked-entity joins parentcustomerid to accountid and keeps a contact only if its
		// account's name starts with A, so Beta's contact is dropped.
		string query = "<entity name='contact'><attribute name='firstname'/>\n<filter type='and'><condition attribute='lastname' operator='eq' value='" + _tag + "'/></filter>\n"
			+ "<linked-entity name='account' from='parentcustomerid' to='accountid'><filter type='and'><condition attribute='name' operator='like' value='A%'/></filter></linked-entity></entity>";

		Assert.Equal(new[] { "Alpha" }, Server.Column(connector.RetrieveAllEntities("contact", query), "firstname"));
	}

	[Fact]
	public void QueryReturnsDistinctRowsOrOnePage()
	{
		GenericBusinessConnector connector = Server.Connect();
		Account(connector, "Same");
		Account(connector, "Same");
		Account(connector, "Zulu");
		string query = Tagged("<attribute name='name'/><order attribute='name'/>");

		// With distinct true, the two identical Same rows collapse into one. The int overload
		// returns only the first 2 rows in name order, so both Same rows come back and Zulu does
		// not.
		Assert.Equal(new[] { "Same", "Zulu" }, Server.Column(connector.RetrieveAllEntities("account", query, true), "name"));
		Assert.Equal(new[] { "Same", "Same" }, Server.Column(connector.RetrieveAllEntities("account", query, 2), "name"));
	}

	[Fact]
	public void QueryWithInTakesTheConditionsValues()
	{
		GenericBusinessConnector connector = Server.Connect();
		Account(connector, "One", 1);
		Account(connector, "Two", 2);
		Account(connector, "Three", 3);

		// The in operator takes its list from nested value elements, not from a value attribute.
		// Values 1 and 3 match One and Three, and ordering on numberofemployees puts One first.
		string query = Tagged("<attribute name='name'/><order attribute='numberofemployees'/>",
			"<condition attribute='numberofemployees' operator='in'><value>1</value><value>3</value></condition>");

		Assert.Equal(new[] { "One", "Three" }, Server.Column(connector.RetrieveAllEntities("account", query), "name"));
	}

	[Fact]
	public void CompactQueryWithAnXmlDeclarationReadsTheElementAfterAFilter()
	{
		GenericBusinessConnector connector = Server.Connect();
		Account(connector, "Compact");
		Account(connector, "Other");

		// The query has a leading XML declaration and no whitespace between elements. The
		// attribute and order elements come after an empty filter and a linked-entity, so the
		// parser must keep reading siblings after a filter closes. Both accounts are expected back
		// in name order.
		string query = "<?xml version=\"1.0\"?><entity name='account'><filter type='and'><condition attribute='accountnumber' operator='eq' value='" + _tag
			+ "'/></filter><filter type='and'/><linked-entity name='systemuser' from='ownerid' to='systemuserid'><filter type='and'>"
			+ "<condition attribute='fullname' operator='not-null'/></filter></linked-entity><attribute name='name'/><order attribute='name'/></entity>";

		Assert.Equal(new[] { "Compact", "Other" }, Server.Column(connector.RetrieveAllEntities("account", query), "name"));
	}

	[Fact]
	public void QueryXmlWithAnUnknownElementOrOperatorIsRefused()
	{
		GenericBusinessConnector connector = Server.Connect();

		// Assert.Throws matches the exact type, so an unknown element such as column and an
		// unsupported operator such as between must each raise Exception itself, with these exact
		// messages.
		Assert.Equal("Query Xml is malformed", Assert.Throws<Exception>(() => connector.RetrieveAllEntities("account", Tagged("<column name='name'/>"))).Message);
		Assert.Equal("Condition in expression not supported", Assert.Throws<Exception>(() => connector.RetrieveAllEntities("account",
			Tagged("", "<condition attribute='name' operator='between' value='A'/>"))).Message);
	}

	[Fact]
	public void ReadsOneRecordByItsColumnsOnANewConnector()
	{
		// The record is created on one connector and read on another, so the read must work
		// without any state left by the create.
		string id = Account(Server.Connect(), "Read", 7);
		GenericBusinessConnector connector = Server.Connect();

		GenericBusinessEntity found = connector.RetrieveEntityDetails("account", id, new ArrayList { "numberofemployees", "name", "industrycode" });

		// Columns come back in the requested order, which is why indexes 0 to 2 line up with the
		// list. industrycode is requested even though Account never sets it.
		Assert.Equal(new[] { "numberofemployees", "name", "industrycode" }, new[] { found.collection[0].Attribute, found.collection[1].Attribute, found.collection[2].Attribute });
		Assert.Equal(7, found.collection[0].Value);
		Assert.Equal("Read", found.collection[1].Value);
	}

	[Fact]
	public void ReadsTheRelatedRecordThroughItsParentsId()
	{
		GenericBusinessConnector connector = Server.Connect();
		string accountId = Account(connector, "Parent");
		Server.Create(connector, "contact", new GenericBusinessAttribute("lastname", _tag), new GenericBusinessAttribute("parentcustomerid", new LookupType { Value = accountId }));
		connector.RetrieveAllEntities("account", Tagged("<attribute name='accountnumber'/>"));

		// The contact is found by matching its parentcustomerid against the account id passed as
		// accountId, and it comes back with the requested columns.
		GenericBusinessEntity child = connector.RetrieveRelatedEntityDetails("account", "contact", accountId, "accountid", "parentcustomerid", new ArrayList { "lastname", "parentcustomerid" });

		Assert.Equal(_tag, child.collection.GetAttribute("lastname").Value);
		Assert.Equal(accountId, ((LookupType)child.collection.GetAttribute("parentcustomerid").Value).Value);
		// An account with no contact gives null rather than an exception.
		Assert.Null(connector.RetrieveRelatedEntityDetails("account", "contact", Account(connector, "Childless"), "accountid", "parentcustomerid", new ArrayList { "lastname" }));
	}

	[Fact]
	public void PicklistOptionsOfPicklistStateAndStatus()
	{
		GenericBusinessConnector connector = Server.Connect();
		// Flattens the options to "value=name " pairs in the order returned, so a single string
		// comparison checks both the values and their order.
		Func<string, string> options = attribute =>
		{
			string text = "";
			foreach (PicklistType option in connector.RetrievePicklistOptions("account", attribute))
				text += option.Value + "=" + option.Name + " ";
			return text;
		};

		Assert.Equal("1=Accounting 2=Agriculture 3=Consulting 4=Manufacturing ", options("industrycode"));
		// statecode and statuscode are answered as picklists too, each with its own numbering. A
		// plain string attribute such as name gives null, not an empty list.
		Assert.Equal("0=Active 1=Inactive ", options("statecode"));
		Assert.Equal("1=Active 2=Inactive ", options("statuscode"));
		Assert.Null(connector.RetrievePicklistOptions("account", "name"));
	}

	[Fact]
	public void CreateSendsEachKindOfValue()
	{
		GenericBusinessConnector connector = Server.Connect();
		string contactId = Server.Create(connector, "contact", new GenericBusinessAttribute("lastname", _tag));
		// Sends one attribute for each kind of value: string, int, double, DateTime, a bool typed
		// Unknown, a picklist, and a lookup to the contact created above.
		string id = Server.Create(connector, "account", new GenericBusinessAttribute("name", "Created"), new GenericBusinessAttribute("accountnumber", _tag),
			new GenericBusinessAttribute("numberofemployees", 250), new GenericBusinessAttribute("address1_latitude", 1.5),
			new GenericBusinessAttribute("lastusedincampaign", new DateTime(2026, 1, 2, 3, 4, 5)), new GenericBusinessAttribute("creditlimit", 1250.5),
			new GenericBusinessAttribute("donotphone", BusinessAttributeDataType.Unknown, true),
			new GenericBusinessAttribute("industrycode", new PicklistType { Name = "Consulting", Value = "3" }),
			new GenericBusinessAttribute("primarycontactid", new LookupType { Value = contactId }));

		GenericBusinessEntity found = connector.RetrieveAllEntities("account", Tagged("<attribute name='accountid'/><attribute name='name'/>"
			+ "<attribute name='numberofemployees'/><attribute name='address1_latitude'/><attribute name='lastusedincampaign'/>"
			+ "<attribute name='industrycode'/><attribute name='primarycontactid'/><attribute name='ownerid'/><attribute name='creditlimit'/><attribute name='donotphone'/>"))[0];

		Assert.Equal(id, found.Id);
		Assert.Equal("Created", found.collection.GetAttribute("name").Value);
		Assert.Equal(250, found.collection.GetAttribute("numberofemployees").Value);
		Assert.Equal(1.5, found.collection.GetAttribute("address1_latitude").Value);
		Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), found.collection.GetAttribute("lastusedincampaign").Value);
		Assert.Equal("Consulting", ((PicklistType)found.collection.GetAttribute("industrycode").Value).Name);
		Assert.Equal(contactId, ((LookupType)found.collection.GetAttribute("primarycontactid").Value).Value);
		// ownerid is never sent, so its lookup value is expected to be filled in on create.
		Assert.NotNull(((LookupType)found.collection.GetAttribute("ownerid").Value).Value);
		Assert.Equal(1250.5, found.collection.GetAttribute("creditlimit").Value);
		// The bool sent as Unknown comes back as a picklist whose Value is the text True.
		Assert.Equal("True", ((PicklistType)found.collection.GetAttribute("donotphone").Value).Value);
	}

	[Fact]
	public void CreateWithALookupOnAnAttributeThatIsNoLookupSendsNothing()
	{
		GenericBusinessConnector connector = Server.Connect();

		// The lookup is put on name, which is not a lookup field. The create is refused with the
		// message below, and the empty query afterwards shows that no account was written.
		Exception refused = Assert.Throws<Exception>(() => Server.Create(connector, "account", new GenericBusinessAttribute("accountnumber", _tag),
			new GenericBusinessAttribute("name", new LookupType { Value = Guid.NewGuid().ToString() })));

		Assert.Equal("Attribute name of Entity account not a lookup field", refused.Message);
		Assert.Empty(connector.RetrieveAllEntities("account", Tagged("<attribute name='name'/>")));
	}

	[Fact]
	public void UpdateChangesTheRecordNamedByItsId()
	{
		GenericBusinessConnector connector = Server.Connect();
		string id = Account(connector, "Before", 1);
		GenericBusinessAttributeCollection changes = new GenericBusinessAttributeCollection();
		changes.Add(new GenericBusinessAttribute("name", "After"));
		changes.Add(new GenericBusinessAttribute("industrycode", new PicklistType { Name = "Accounting", Value = "1" }));
		changes.Add(new GenericBusinessAttribute("lastusedincampaign", new DateTime(2026, 3, 4, 5, 6, 7)));

		// Only the three changed attributes are sent. numberofemployees is not in the collection
		// and must keep its earlier value of 1.
		connector.UpdateEntity(new GenericBusinessEntity(id, changes), "account");

		GenericBusinessEntity found = connector.RetrieveAllEntities("account", Tagged("<attribute name='name'/><attribute name='numberofemployees'/><attribute name='industrycode'/><attribute name='lastusedincampaign'/>"))[0];
		Assert.Equal("After", found.collection.GetAttribute("name").Value);
		Assert.Equal(1, found.collection.GetAttribute("numberofemployees").Value);
		Assert.Equal("Accounting", ((PicklistType)found.collection.GetAttribute("industrycode").Value).Name);
		Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), found.collection.GetAttribute("lastusedincampaign").Value);
	}

	[Fact]
	public void CreateNoteAddsANoteToTheRecord()
	{
		GenericBusinessConnector connector = Server.Connect();
		string accountId = Account(connector, "Noted");

		// CallMethod with CreateNote takes an Annotation naming the record and returns the new
		// note's id.
		object noteId = connector.CallMethod(null, "CreateNote", new Annotation { EntityName = "account", EntityId = accountId, Subject = "Call", NoteText = "Called them" });

		// Notes are found by objectid, which holds the id of the record they belong to.
		string query = "<entity name='annotation'><attribute name='annotationid'/><attribute name='subject'/><attribute name='notetext'/>\n"
			+ "<filter type='and'><condition attribute='objectid' operator='eq' value='" + accountId + "'/></filter>\n</entity>";
		GenericBusinessEntity note = connector.RetrieveAllEntities("annotation", query)[0];
		Assert.Equal(noteId.ToString(), note.Id);
		Assert.Equal("Call", note.collection.GetAttribute("subject").Value);
		Assert.Equal("Called them", note.collection.GetAttribute("notetext").Value);
		// An unknown method name such as sendmail returns null instead of throwing.
		Assert.Null(connector.CallMethod(null, "sendmail", null));
	}

	[Fact]
	public void RelatedEntityListNamesEachRelatedEntityOnce()
	{
		// Each related entity of contact is listed once, in no fixed order, so the list is sorted
		// before comparing.
		ArrayList related = Server.Connect().RetrieveRelatedEntityList("contact");

		related.Sort();
		Assert.Equal(new[] { "account", "annotation", "systemuser" }, related.ToArray());
	}

	[Fact]
	public void DeleteRemovesTheRecordOfAnyEntityByItsId()
	{
		GenericBusinessConnector connector = Server.Connect();
		string id = Server.Create(connector, "contact", new GenericBusinessAttribute("lastname", _tag));

		// DeleteEntity takes only the id, with no entity name.
		connector.DeleteEntity(id);

		// Reading the deleted record fails with a SoapException, while deleting it a second time
		// fails with an Exception of exactly that type.
		Assert.Throws<SoapException>(() => connector.RetrieveEntityDetails("contact", id, new ArrayList { "lastname" }));
		Assert.Throws<Exception>(() => connector.DeleteEntity(id));
	}

	[Fact]
	public void AttachedDocumentComesBackFromItsNote()
	{
		GenericBusinessConnector connector = Server.Connect();
		string accountId = Account(connector, "Attached");
		string path = Path.Combine(Path.GetTempPath(), _tag + ".bin");
		byte[] bytes = { 0, 1, 2, 250, 255 };
		File.WriteAllBytes(path, bytes);

		// Attaching makes a note on the account. Its subject and filename are the file's name, its
		// documentbody is the base64 of the bytes, and its filesize is their count, 5 here.
		connector.AttachDocument("account", accountId, path);

		string query = "<entity name='annotation'><attribute name='annotationid'/><attribute name='subject'/>\n"
			+ "<filter type='and'><condition attribute='objectid' operator='eq' value='" + accountId + "'/></filter>\n</entity>";
		GenericBusinessEntity note = connector.RetrieveAllEntities("annotation", query)[0];
		Assert.Equal(_tag + ".bin", note.collection.GetAttribute("subject").Value);
		GenericBusinessEntity document = connector.RetrieveEntityDetails("annotation", note.Id, new ArrayList { "filename", "documentbody", "filesize" });
		Assert.Equal(_tag + ".bin", document.collection[0].Value);
		Assert.Equal(bytes, Convert.FromBase64String((string)document.collection[1].Value));
		Assert.Equal(5, document.collection[2].Value);
		File.Delete(path);
	}

	[Fact]
	public void EachConnectorKeepsItsOwnConnectionUntilItIsDisposed()
	{
		// Disposing another connected connector and an uninitialised one must leave kept working,
		// so Dispose acts only on its own connection.
		GenericBusinessConnector kept = Server.Connect();
		Server.Connect().Dispose();
		new GenericBusinessConnector().Dispose();

		Assert.Equal(4, kept.RetrievePicklistOptions("account", "industrycode").Count);
	}
}
