using System;
using System.Collections.Generic;
using System.Linq;
using SaveIt.TableSerializer;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity
{
	/// <summary>
	/// GameObject type serializer.
	/// </summary>
	public class GameObjectSerializer : ClassSerializer
	{
		#region Static Methods

		/// <summary>
		/// Called when a <see cref="GameObject"/> has been created.
		/// Argument[0] (<see cref="GameObject"/>): The newly created <see cref="GameObject"/>.
		/// Argument[1] (string): The UniqueId of the created GameObject.
		/// </summary>
		public static Action<GameObject, string> Created;

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns whether this serializer is usable to the specified type.
		/// </summary>
		/// <param name="type">Type to use with this serializer.</param>
		/// <returns>true if this serializer type can support the specified type, else false.</returns>
		public override bool IsUsable(Type type)
		{
			return type == typeof(GameObject);
		}

		/// <summary>
		/// Serialize the object what to the specified context.
		/// </summary>
		/// <param name="what">What.</param>
		/// <param name="context">Context.</param>
		public override void Serialize(object what, SaveContext context)
		{
			var go = what as GameObject;
			// The unique ID is saved first so that loading can find this same scene object again
			// before creating a new one. GetUniqueId adds a UniqueIdentifier component when there
			// is none, so saving can change the object.
			context.Save(UniqueIdentifier.GetUniqueId(go), "[UniqueId]");
			SerializeMembers(what, context);

			var saveable = go.GetComponent<Saveable>();

			// A prefab path is stored only when a Saveable names a prefab. Loading instantiates
			// that prefab when no scene object carries the saved ID.
			if (saveable != null && saveable.Prefab != null)
			{
				// A matching resource entry has the prefab's name, so the name serves both ways.
				context.Save(saveable.Prefab.name, "[PrefabPath]");
			}
			// Only child names are stored, not the children. CleanChildren tests the same
			// condition on load, so both sides must agree or the child keys will be missing.
			if (saveable == null || saveable.SaveChildren)
			{
				context.Save(go.transform.childCount, "[ChildCount]");

				for (var i = 0; i < go.transform.childCount; i++)
				{
					context.Save(go.transform.GetChild(i).name, "[Child." + i + "]");
				}
			}

			var components = go.GetComponents<UnityEngine.Component>();
			// index counts only the components actually saved, so the keys Component.0 to
			// Component.N-1 stay contiguous when null or ignored entries are skipped.
			var index = 0;

			for (var i = 0; i < components.Length; i++)
			{
				// A null entry is skipped, as from a missing script.
				if (components[i] == null)
				{
					continue;
				}
				if (saveable != null && saveable.ComponentsToIgnore.Contains(components[i].GetType()))
				{
					continue;
				}

				if(components[i].GetType() != typeof(Behaviour))
				{
					context.Save(components[i].GetType().GetSaveItTypeName(), "[Component." + index + ".Type]");
				}
				else
				{
					// This strips every occurrence of the object's name, the parentheses and the
					// UnityEngine. prefix from ToString. For example, "Hero (UnityEngine.Foo)" on
					// an object named "Hero" gives "Foo". The leading '$' tells Deserialize to
					// look the type up by name.
					var componentName = components[i].ToString().Replace(go.name, string.Empty).Replace("(", string.Empty).Replace(")", string.Empty).Trim().Replace("UnityEngine.", string.Empty);
					context.Save("$" + componentName, "[Component." + index + ".Type]");
				}
				context.Save(components[i], "[Component." + index + ".Value]");
				index++;
			}
			
			// The count is written after the loop because it is only known once the skipped
			// components are excluded.
			context.Save(index, "[ComponentCount]");
		}

		/// <summary>
		/// Deserialize from the specified context into the specified type.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="context">Context.</param>
		public override void Deserialize(Type type, LoadContext context)
		{
			var uniqueId = context.Load<string>("[UniqueId]");
			var instance = context.CurrentInstance as GameObject;
			var fromPrefab = false;

			// When no instance is supplied, an existing scene object with the saved ID is reused
			// first. A prefab is tried next, and an empty GameObject last.
			if (context.CurrentInstance == null)
			{
				instance = UniqueIdentifier.FindGameObjectWithUniqueId(uniqueId);

				if (instance == null)
				{
					if (context.Exists("[PrefabPath]"))
					{
						string prefabPath = context.Load<string>("[PrefabPath]");
						UnityEngine.Object prefab = null;
						var prefabEntry = context.ResourceEntries.FirstOrDefault(
							entry =>
							entry.Name == prefabPath && entry.TypeName == typeof(GameObject).FullName);

						if (prefabEntry != null)
						{
							prefab = prefabEntry.Resource;
						}
						else
						{
							// This falls back to a Resources folder with the extension removed, so
							// "Enemy.prefab" becomes "Enemy".
							prefab = Resources.Load(prefabPath.Replace(".prefab", string.Empty));
						}

						if(prefab == null)
						{
							throw new SaveItInvalidOperationException("Prefab '" + prefabPath + "' not found.");
						}

						instance = (GameObject)UnityEngine.Object.Instantiate(prefab);
						fromPrefab = true;
					}
					else
					{
						instance = new GameObject();
					}
				}
				else
				{
					// A reused scene object is pruned like a prefab instance, so children and
					// components that were not saved get removed.
					fromPrefab = true;
				}

				context.CurrentInstance = instance;
			}

			// Only reused or prefab-made objects are pruned, because a new GameObject starts with
			// just its Transform.
			if (fromPrefab)
			{
				CleanChildren(context, instance);
				CleanComponents(context, instance);
			}
			
			DeserializeMembers(instance, context);

			// The object is kept inactive while components are added and filled, so they get no
			// Awake or OnEnable before their saved values are in place. It is reactivated on
			// LoadCompleted. An object that was already inactive stays inactive.
			if(instance.active)
			{
				instance.active = false;

				context.LoadCompleted += go =>
				{
					instance.active = true;
				};
			}

			var componentCount = context.Load<int>("[ComponentCount]");
			var components = new List<UnityEngine.Component>();
			// The first pass finds or adds every component and the second loads their values, so
			// every component exists before any saved value is applied.
			for (var i = 0; i < componentCount; i++)
			{
				var componentTypeString = context.Load<string>("[Component." + i + ".Type]");

				UnityEngine.Component component = null;

				// The '$' prefix marks a type that was saved by name.
				if (componentTypeString[0] == '$')
				{
					component = instance.GetComponent(componentTypeString.Remove(0, 1));
				}
				else
				{
					component = instance.GetComponent(Type.GetType(componentTypeString));
				}

				if (component == null)
				{
					if (componentTypeString[0] == '$')
					{
						component = instance.AddComponent(componentTypeString.Remove(0, 1));
					}
					else
					{
						component = instance.AddComponent(Type.GetType(componentTypeString));
					}
				}

				components.Add(component);
			}

			for (var i = 0; i < componentCount; i++)
			{
				context.LoadToInstance("[Component." + i + ".Value]", components[i]);
			}

			// This runs after all components are loaded, and is skipped when the instance has been
			// destroyed.
			NotifyGameObjectCreation(uniqueId, instance);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Removes component, if present, that was not serialized with this GameObject.
		/// This can happen if using <see cref="SaveItTransform"/>, for example, to load a Saveable prefab and
		/// the prefab itself has a Box Collider (or another feature) attached to it from the Inspector.
		/// 
		/// NOTE: The SaveIt.verify detects this, though you should be cognizant of this re-adding of components that may be omitted from saving, as this will not warn you.
		/// </summary>
		/// <param name="context">Context.</param>
		/// <param name="instance">Instance.</param>
		private void CleanComponents(LoadContext context, GameObject instance)
		{
			var saveable = instance.GetComponent<Saveable>();
			// A component is kept when its saved type is found on the object. Everything else is
			// destroyed unless its type is in ComponentsToIgnore.
			var componentCount = context.Load<int>("[ComponentCount]");
			var components = new List<UnityEngine.Component>();
			for (var i = 0; i < componentCount; i++)
			{
				var componentTypeString = context.Load<string>("[Component." + i + ".Type]");

				UnityEngine.Component component = null;

				if (componentTypeString[0] == '$')
				{
					component = instance.GetComponent(componentTypeString.Remove(0, 1));
				}
				else
				{
					component = instance.GetComponent(Type.GetType(componentTypeString));
				}

				if (component != null)
				{
					components.Add(component);
				}
			}
			var thisComponents = instance.GetComponents<UnityEngine.Component>();
			// Except compares by reference.
			var componentsToRemove = thisComponents.Except(components)
				.Where(c => saveable == null || !saveable.ComponentsToIgnore.Contains(c.GetType())).ToArray();

			// Under Unity's overloaded ==, destroyed components compare equal to null, which is
			// what ends this loop. A pass that destroys none ends it too, as when a kept component
			// requires one of them.
			var left = componentsToRemove.Count(c => c != null);
			var before = -1;
			while (left > 0 && left != before)
			{
				before = left;
				foreach (var t in componentsToRemove)
				{
					if (saveable != null && saveable.ComponentsToIgnore.Contains(t.GetType()))
					{
						continue;
					}
					UnityEngine.Object.DestroyImmediate(t);
				}
				left = componentsToRemove.Count(c => c != null);
			}
		}

		/// <summary>
		/// Removes children, if present, that were not serialized with this GameObject.
		/// This can happen if using <see cref="SaveItTransform"/>, for example, to load a Saveable prefab and
		/// the prefab itself has a child GameObject (or another feature) attached to itfrom the Inspector.
		/// 
		/// NOTE: The SaveIt.verify detects this, though you should be cognizant of this re-adding of child GameObjects that may be
		/// omitted from saving, as this will not warn you.
		/// </summary>
		/// <param name="context">Context.</param>
		/// <param name="instance">Instance.</param>
		private static void CleanChildren(LoadContext context, GameObject instance)
		{
			var saveable = instance.GetComponent<Saveable>();
			// This is the same condition Serialize used. When it is false, no child keys were
			// written and none are read.
			if (saveable == null || saveable.SaveChildren)
			{
				var childCount = context.Load<int>("[ChildCount]");
				var children = new List<Transform>();
				for (var i = 0; i < childCount; i++)
				{
					var childName = context.Load<string>("[Child." + i + "]");
					// A child is matched by name only, so when two children share a name only the
					// one FindChild returns is kept.
					var child = instance.transform.FindChild(childName);
					if (child != null)
					{
						children.Add(child);
					}
				}
				var thisChildren = new List<Transform>();
				for (var i = 0; i < instance.transform.childCount; i++)
				{
					thisChildren.Add(instance.transform.GetChild(i));
				}
				var childrenToRemove = thisChildren.Except(children).ToArray();

				foreach (var t in childrenToRemove)
				{
					// DestroyImmediate removes the child at once rather than at the end of the
					// frame.
					UnityEngine.Object.DestroyImmediate(t.gameObject);
				}
			}
		}

		private void NotifyGameObjectCreation(string uniqueId, GameObject instance)
		{
			if (Created != null && instance)
			{
				UnityEngine.Debug.Log(instance.name + " has been created.");
				Created(instance, uniqueId);
			}
		}
		#endregion
	}
}
