// Example: uses GenericBusinessConnector against the CRM server whose url is the argument.
using System;
using BusinessConnector;

public static class Program
{
	public static void Main(string[] args)
	{
		GenericBusinessConnector connector = new GenericBusinessConnector();
		// Main needs at least one argument; with none, args[0] throws IndexOutOfRangeException
		// before any call is made.
		connector.Initialize(args[0]);

		GenericBusinessAttributeCollection account = new GenericBusinessAttributeCollection();
		account.Add(new GenericBusinessAttribute("name", "Example Ltd"));
		account.Add(new GenericBusinessAttribute("industrycode", new PicklistType { Name = "Consulting", Value = "3" }));
		// The string that CreateEntity returns is kept as the account's id, because the contact
		// and the note below both refer to it, so the account has to be created first.
		string accountId = connector.CreateEntity(new GenericBusinessEntity(null, account), "account");
		Console.WriteLine("created account " + accountId);

		GenericBusinessAttributeCollection contact = new GenericBusinessAttributeCollection();
		contact.Add(new GenericBusinessAttribute("lastname", "Example"));
		// The contact's lookup is given the id of the account created above.
		contact.Add(new GenericBusinessAttribute("parentcustomerid", new LookupType { Value = accountId }));
		Console.WriteLine("created contact " + connector.CreateEntity(new GenericBusinessEntity(null, contact), "contact"));

		string query = "<entity name=\"account\"><attribute name=\"accountid\"/><attribute name=\"name\"/><attribute name=\"industrycode\"/>"
			+ "<order attribute=\"name\"/><filter type=\"and\"><condition attribute=\"name\" operator=\"like\" value=\"Ex%\"/></filter></entity>";
		// In the condition, % is a wildcard, so the query asks for accounts whose name begins with
		// Ex, ordered by name. The loop body casts the industrycode value to PicklistType, which
		// throws InvalidCastException for a value of any other type.
		foreach (GenericBusinessEntity found in connector.RetrieveAllEntities("account", query))
			Console.WriteLine("account " + found.Id + ": " + found.collection.GetAttribute("name").Value
				+ ", industry " + ((PicklistType)found.collection.GetAttribute("industrycode").Value).Name);

		foreach (PicklistType option in connector.RetrievePicklistOptions("account", "industrycode"))
			Console.WriteLine("industrycode option " + option.Value + " = " + option.Name);

		Annotation note = new Annotation { EntityName = "account", EntityId = accountId, Subject = "Welcome", NoteText = "First call made." };
		// CallMethod gets null as its first argument and the method name createnote, and the
		// Annotation names the account by EntityName and EntityId.
		Console.WriteLine("added note " + connector.CallMethod(null, "createnote", note));
		connector.Dispose();
	}
}
