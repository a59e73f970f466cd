using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
	/// <summary>
	/// Mesh type serializer.
	/// </summary>
	public class MeshSerializer : UnityObjectSerializer
	{
		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(Mesh);
		}

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public override void Serialize(object what, SaveContext context)
		{
			// Meshes use the base path: a matching resource entry saves only its name, otherwise
			// the save method or the members are written.
			base.Serialize(what, context);
		}

		#endregion
	}
}
