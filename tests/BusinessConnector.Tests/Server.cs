/*
 * Starts one CRM server for the whole test run and gives the tests helpers to connect, create
 * records and read a column. Address is a static readonly field, so Start runs once, before Server
 * is first used, and every connector the tests make talks to that same server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BusinessConnector;

/// <summary>Starts the stand-in CRM server once for the test run, on a free loopback port.</summary>
static class Server
{
	public static readonly string Address = Start();

	static string Start()
	{
		// Port 0 lets the system choose a free loopback port. The probe is stopped at once so that
		// the CRM server can listen on that port.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		new CrmServer.CrmServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metadata.txt")).Start("http://localhost:" + port + "/");
		return "localhost:" + port;
	}

	public static GenericBusinessConnector Connect()
	{
		GenericBusinessConnector connector = new GenericBusinessConnector();
		connector.Initialize("http://" + Address);
		return connector;
	}

	public static string Create(GenericBusinessConnector connector, string entityName, params GenericBusinessAttribute[] attributes)
	{
		GenericBusinessAttributeCollection collection = new GenericBusinessAttributeCollection();
		foreach (GenericBusinessAttribute attribute in attributes)
			collection.Add(attribute);
		// The entity goes in with a null id, and the id the connector returns for the new record
		// is passed back to the caller.
		return connector.CreateEntity(new GenericBusinessEntity(null, collection), entityName);
	}

	/// <summary>The text of one column in each row.</summary>
	public static string[] Column(GenericBusinessEntityCollection rows, string attribute)
	{
		// Convert.ToString gives an empty string for a null value. GetAttribute returns null for a
		// missing column, so each row needs the named attribute.
		string[] values = new string[rows.Count];
		for (int i = 0; i < rows.Count; i++)
			values[i] = Convert.ToString(rows[i].collection.GetAttribute(attribute).Value);
		return values;
	}
}
