using System;
using SaveIt.TableSerializer;
using UnityEngine;
using Object = System.Object;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
	/// <summary>
	/// Material type serializer.
	/// </summary>
	public class MaterialSerializer : UnityObjectSerializer
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MaterialSerializer"/> class.
		/// </summary>
		public MaterialSerializer()
		{
			// These members read the shader properties _Color and _MainTex. They are kept out of
			// automatic saving and written only after HasProperty confirms the shader has them.
			this.forbiddenAutoSerializeMemberNames.AddRange(
				new [] {"color", "mainTexture", "mainTextureOffset", "mainTextureScale"});
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(Material);
		}

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public override void Serialize(object what, SaveContext context)
		{
			base.Serialize(what, context);
			var material = (Material) what;
			if (material.HasProperty("_Color"))
			{
				context.SaveMember("color");
			}
			if (material.HasProperty("_MainTex"))
			{
				context.SaveMember("mainTexture");
				context.SaveMember("mainTextureOffset");
				context.SaveMember("mainTextureScale");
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
			// Each member is loaded only if it was saved, since a shader without the property
			// leaves no entry.
			if(context.MemberExists("color"))
			{
				context.LoadMember("color");
			}

			if (context.MemberExists("mainTexture"))
			{
				context.LoadMember("mainTexture");
			}
			if (context.MemberExists("mainTextureOffset"))
			{
				context.LoadMember("mainTextureOffset");
			}
			if (context.MemberExists("mainTextureScale"))
			{
				context.LoadMember("mainTextureScale");
			}
		}

		/// <summary>
		/// Creates an instance of the specified type with the specified type.
		/// </summary>
		/// <returns>The instance.</returns>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		protected override Object CreateInstance(LoadContext context, Type type)
		{
			// Material has no parameterless constructor, so the shader member is loaded first to
			// build it. Shaders themselves resolve only through resource entries.
			var shader = context.Load<Shader>("member:shader");
			var material = new Material(shader);
			return material;
		}
		#endregion
	}
}
