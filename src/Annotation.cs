/*
 * Plain holder of four public strings: entity name, entity id, note text and subject.
 */
namespace BusinessConnector
{
	public class Annotation
	{
		public string EntityName;
		public string EntityId;
		public string NoteText;
		public string Subject;
	}
}
