namespace BusinessConnector
{
	/// <summary>
	/// Data types of a GenericBusinessAttribute; the Value setter converts to the chosen type.
	/// </summary>
	public enum BusinessAttributeDataType
	{
		String,
		Int32,
		Int64,
		Double,
		Guid,
		DateTime,
		Picklist,
		Lookup,
		Unknown
	}
}
