using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
	/// <summary>
	/// Animation type serializer.
	/// </summary>
	public class AnimationSerializer : UnityObjectSerializer
	{
		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(Animation);
		}

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public override void Serialize(object what, SaveContext context)
		{
			var animation = (Animation)what;
			
			var animationClipCount = 0;
			// Each state and its clip share an index, and the count is written after the loop.
			foreach (AnimationState animationState in animation)
			{
				context.Save(animationState, "[animationState." + animationClipCount + "]");
				context.Save(animationState.clip, "[animationClip." + animationClipCount + "]");
				animationClipCount++;
			}
			context.Save(animationClipCount, "[animationClipCount]");
			base.Serialize(what, context);
		}

		/// <summary>
		/// Deserialize from the specified context into the specified type.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		public override void Deserialize(Type type, LoadContext context)
		{
			// The base call runs first so that CurrentInstance holds the Animation.
			base.Deserialize(type, context);
			var animation = (Animation)context.CurrentInstance;

			var animationClipCount = context.Load<int>("[animationClipCount]");
			for (var i = 0; i < animationClipCount; i++)
			{
				var animationClip = context.Load<AnimationClip>("[animationClip." + i + "]");
				// The clip is added under its own name and the state is fetched by that name, so
				// the saved state lands on the clip just added.
				animation.AddClip(animationClip, animationClip.name);
				var animationState = animation[animationClip.name];
				context.LoadToInstance("[animationState." + i + "]", animationState);
			}
		}

		#endregion
	}
}
