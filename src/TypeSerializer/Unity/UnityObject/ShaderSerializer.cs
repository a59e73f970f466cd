using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
	/// <summary>
	/// Shader type serializer.
	/// </summary>
	public class ShaderSerializer : UnityObjectSerializer
	{
		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(Shader);
		}

		#endregion

		/// <summary>
		/// Creates an instance of the specified type with the specified type.
		/// </summary>
		/// <returns>The instance.</returns>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		protected override object CreateInstance(LoadContext context, Type type)
		{
			// This is reached only when TryLoadInstanceFromSaveItComponent found no resource
			// entry, because shaders cannot be rebuilt from saved data.
			throw new SaveItInvalidOperationException(
				"Shader can not be serialized and deserialized. You need to run the SaveIt verification tool to fix this.");
		}
	}
}
