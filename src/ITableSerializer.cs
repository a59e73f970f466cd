namespace SaveIt
{
	/// <summary>
	/// Interface for table serializers.
	/// </summary>
	public interface ITableSerializer
	{
		/// <summary>
		/// Deserializes the table.
		/// </summary>
		/// <returns>The deserialized table.</returns>
		SerializableTable Deserialize();

		/// <summary>
		/// Serializes the specified table.
		/// </summary>
		/// <param name="table">Table.</param>
		void Serialize(SerializableTable table);
	}
}
