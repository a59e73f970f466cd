using System;

namespace SaveIt
{
	/// <summary>
	/// Serializable table.
	/// Container for the <see cref="SerializableObject"/> table content.
	/// </summary>
	[Serializable]
	public struct SerializableTable
	{
		/// <summary>
		/// The Content of the table.
		/// </summary>
		public SerializableObject[] Content;
	}
}
