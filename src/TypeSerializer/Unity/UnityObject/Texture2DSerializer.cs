using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
	/// <summary>
	/// Texture type serializer.
	/// </summary>
	public class Texture2DSerializer : UnityObjectSerializer
	{
		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(Texture2D) || type.IsSubclassOf(typeof(Texture2D));
		}

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public override void Serialize(object what, SaveContext context)
		{
			base.Serialize(what, context);
			if (what is Texture2D)
			{
				var texture = (Texture2D) what;
				// These values are written without keys, so CreateInstance must read width,
				// height, format, mip count, then each level in exactly this order.
				context.Save(texture.width);
				context.Save(texture.height);
				context.Save(texture.format);
				context.Save(texture.mipmapCount);
				for (var i = 0; i < texture.mipmapCount; i++)
				{
					// One Color array is written per mip level. GetPixels requires a readable
					// texture.
					var pixels = texture.GetPixels(i);
					context.Save(pixels);
				}
			}
		}

		/// <summary>
		/// Deserialize from the specified context into the specified type.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		public override void Deserialize(Type type, LoadContext context)
		{
			base.Deserialize(type, context);
		}

		/// <summary>
		/// Creates an instance of the specified type with the specified type.
		/// </summary>
		/// <returns>The instance.</returns>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		protected override object CreateInstance(LoadContext context, Type type)
		{
			if (type == typeof(Texture2D))
			{
				var width = context.Load<int>();
				var height = context.Load<int>();
				var textureFormat = context.Load<TextureFormat>();
				var mipmapCount = context.Load<int>();
				// The mipmap flag is set when more than one level was saved. A full chain for
				// 256x256 has 9 levels.
				var texture = new Texture2D(width, height, textureFormat, mipmapCount > 1);
				for (var i = 0; i < mipmapCount; i++)
				{
					var pixels = context.Load<Color[]>();
					texture.SetPixels(pixels, i);
				}
				// Uploads the levels as loaded; recomputing the mipmaps would replace the saved ones.
				texture.Apply(false);
				return texture;
			}
			throw new SaveItInvalidDataException("Invalid Texture type.");
		}

		#endregion
	}
}
