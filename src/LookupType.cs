/*
 * Two public strings; the attribute setter requires Value to be non-null.
 */
namespace BusinessConnector
{
	public class LookupType
	{
		public string Name;
		public string Value;
	}
}
