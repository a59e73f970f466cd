using System;
using System.Collections.Generic;
using System.Linq;
using SaveIt.TableSerializer;
using UnityEngine;
using Object = System.Object;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
	/// <summary>
	/// UnityObject serializer (UnityObject is a general Unity class, which generally contain GameObjects, Components and Assets).
	/// </summary>
	public class UnityObjectSerializer : ClassSerializer
	{
		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(UnityEngine.Object) || type.IsSubclassOf(typeof(UnityEngine.Object));
		}

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public override void Serialize(object what, SaveContext context)
		{
			// A known resource is saved as just its name, and loading resolves the same entry
			// instead of rebuilding it.
			if (TrySaveIdentifierFromSaveItComponent(what, context))
			{
				return;
			}

			// The object's own save method, when it runs, replaces member serialization.
			if (context.RunObjectSaveMethod())
			{
				return;
			}

			SerializeMembers(what, context);
		}

		/// <summary>
		/// Deserialize from the specified context into the specified type.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		public override void Deserialize(Type type, LoadContext context)
		{
			Object instance = context.CurrentInstance;
			// CurrentInstance is set before the load method and the members run, so both fill this
			// object.
			if (context.CurrentInstance == null)
			{
				if (TryLoadInstanceFromSaveItComponent(context, type))
				{
					return;
				}

				instance = CreateInstance(context, type);
				context.CurrentInstance = instance;
			}
			
			if (context.RunObjectLoadMethod())
			{
				return;
			}

			DeserializeMembers(instance, context);
		}

		/// <summary>
		/// Creates an instance of the specified type with the specified type.
		/// </summary>
		/// <returns>The instance.</returns>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		protected virtual object CreateInstance(LoadContext context, Type type)
		{
			// ScriptableObjects must come from ScriptableObject.CreateInstance. Other types need a
			// parameterless constructor for Activator.
			if (type.IsSubclassOf(typeof(ScriptableObject)))
			{
				ScriptableObject scriptableInstance = ScriptableObject.CreateInstance(type);
				return scriptableInstance;
			}
			var instance = Activator.CreateInstance(type);
			return instance;
		}

		/// <summary>
		/// Gets the name of the what.
		/// </summary>
		/// <returns>The resource name.</returns>
		/// <param name="what">What.</param>
		protected string GetResourceName(UnityEngine.Object what)
		{
			// Unity names runtime copies with an Instance suffix, so "Wood (Instance)" becomes
			// "Wood" and matches its asset entry.
			return what.name.Replace(" (Instance)", string.Empty).Replace(" Instance", string.Empty);
		}

		/// <summary>
		/// Tries the save from save it component.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public virtual bool TrySaveIdentifierFromSaveItComponent(object what, SaveContext context)
		{
			var resourceName = GetResourceName((UnityEngine.Object)what);
			var objectEntry =
				context.ResourceEntries.FirstOrDefault(
					entry =>

					entry.Resource == (UnityEngine.Object)what || resourceName == entry.Name && what.GetType().FullName == entry.TypeName);

			if (objectEntry == null)
			{
				//We assumes it is build-in Unity Primitive mesh, such as Cube, Sphere and Capsule.
				string internalName;
				if (!SearchUnityInternalName(context, (UnityEngine.Object) what, out internalName))
				{
					if (what is Mesh)
					{
						UnityEngine.Debug.LogError(what + " has nothing found.");
					}
					return false;
				}

				context.Save(internalName, "[SaveItName]");
				return true;
			}

			// The entry's name is stored, which TryLoadInstanceFromSaveItComponent matches
			// together with the type.
			context.Save(objectEntry.Name, "[SaveItName]");
			return true;
		}

		/// <summary>
		/// This is filled once per domain and shared by every instance.
		/// </summary>
		private static UnityEngine.Object[] primitives;
		private bool SearchUnityInternalName(ContextBase context, UnityEngine.Object what, out string name)
		{
			var resourceName = GetResourceName(what);

			name = null;
			if (primitives == null)
			{
				var goList = new[]
				{
					UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Capsule),
					UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube),
					UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cylinder),
					UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Plane),
					UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Sphere)
				};

				var temporaryResources = new List<UnityEngine.Object>();

				foreach (var go in goList)
				{
					temporaryResources.Add(go.GetComponent<MeshFilter>().sharedMesh);
					// The shared meshes are built-in assets and are kept after the temporary
					// objects are destroyed.
					UnityEngine.GameObject.DestroyImmediate(go);
				}

				foreach (var resource in temporaryResources)
				{
					name = resource.name.Replace(" (Instance)", string.Empty).Replace(" Instance", string.Empty);
				}

				primitives = temporaryResources.ToArray();
			}

			var primitive = primitives.FirstOrDefault(p => GetResourceName(p) == GetResourceName(what));
			if (primitive == null)
			{
				return false;
			}

			// The '$' prefix marks a built-in primitive name.
			name = "$" + GetResourceName(primitive);

			var fromScriptName = false;
			if (CanGetInstanceFromSaveItComponent(context, what.GetType(), name))
			{
				fromScriptName = true;
			}

			if (!fromScriptName)
			{
				UnityEngine.Debug.Log(name + ": "+what.GetType().FullName);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true only for an entry with exactly this name and full type name.
		/// </summary>
		public bool CanGetInstanceFromSaveItComponent(
			ContextBase context, Type type, string name)
		{
			var objectEntry =
				context.ResourceEntries.FirstOrDefault(
					entry =>
					entry.Name == name && entry.TypeName == type.FullName);

			if (objectEntry != null)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Tries the load from save it component.
		/// </summary>
		/// <returns><c>true</c>, if load instance from save it component was tryed, <c>false</c> otherwise.</returns>
		/// <param name="context">Context.</param>
		/// <param name="type">Type.</param>
		public bool TryLoadInstanceFromSaveItComponent(
			LoadContext context, Type type)
		{
			// Objects saved member by member have no SaveItName key. Returning false lets the
			// caller create the instance.
			if (!context.Exists("[SaveItName]"))
			{
				return false;
			}

			var name = context.Load<string>("[SaveItName]");
			var objectEntry =
				context.ResourceEntries.FirstOrDefault(
					entry =>
					entry.Name == name && entry.TypeName == type.FullName);
			if (objectEntry != null)
			{
				// The entry's own object becomes the instance.
				context.CurrentInstance = objectEntry.Resource;
				return true;
			}

			// When nothing matches, an error is logged and the caller falls back to
			// CreateInstance.
			UnityEngine.Debug.LogError("Unable to find ObjectEntry with Name: " + name + " (" + type + ")");
			return false;
		}
		#endregion
	}
}
