// Stand-in for the CRM server: starts it on the prefix given as the argument and serves until
// the process is stopped.
using System;
using System.IO;
using System.Threading;

namespace CrmServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string prefix = args.Length > 0 ? args[0] : "http://localhost:5555/";
			new CrmServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metadata.txt")).Start(prefix);
			Console.WriteLine("CRM server stand-in listening on " + prefix);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
