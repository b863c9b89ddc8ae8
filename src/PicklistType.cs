/*
 * Name, value and options list; the attribute setter requires Name and Value.
 */
using System.Collections;

namespace BusinessConnector
{
	public class PicklistType
	{
		public string Name;
		public string Value;
		public ArrayList Options;
	}
}
