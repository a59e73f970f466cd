using System;

namespace SaveIt
{
	/// <summary>
	/// Interface for seriaizers of any data type.
	/// </summary>
	public interface ITypeSerializer
	{
		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <returns><c>true</c>, if usable was ised, <c>false</c> otherwise.</returns>
		/// <param name="type">Type to use with this serializer.</param>
		bool IsUsable(Type type);

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		void Serialize(object what, SaveContext context);

		/// <summary>
		/// Deserialize from the specified context into the specified type.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		void Deserialize(Type type, LoadContext context);
	}
}
