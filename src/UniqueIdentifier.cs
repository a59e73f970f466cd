using System;
using System.Linq;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

/// <summary>
/// Use this to unique identify GameObjects.
/// 
/// This allows a GameObject to be found with the SaveIt.GameObjectSerializer
/// rather than instantiated in the open level.
/// </summary>
[AddComponentMenu("SaveIt/Automatically created/Unique Identifier (do not use manually)")]
public sealed class UniqueIdentifier : MonoBehaviour
{
	/// <summary>
	/// A GUID string.
	/// </summary>
	public string id;

	/// <summary>
	/// Raises the awake event.
	/// </summary>
	private void Awake()
	{
		EnsureId();
	}

	/// <summary>
	/// Ensures an <see cref="id"/> when it is null or empty.
	/// Gets called in Awake automatically.
	/// </summary>
	public void EnsureId()
	{
		if (string.IsNullOrEmpty(id))
		{
			id = Guid.NewGuid().ToString();
		}
	}

	/// <summary>
	/// The unique identifier for this component.
	/// 
	/// Used by SaveIt to find the GameObject in an open level.
	/// </summary>
	/// <value>The identifier.</value>
	public string Id
	{
		get { return id; }
	}

	/// <summary>
	/// If there is a <see cref="UniqueIdentifier"/> assigned to that GameObject, it will return that instance's <see cref="Id"/>.
	/// Else it will generate a <see cref="UniqueIdentifier"/> and assign it to the GameObject, thus providing the required <see cref="id"/> string.
	/// </summary>
	/// <param name="go">Go.</param>
	/// <returns>Id of the assigned UniqueIdentifer.</returns>
	public static string GetUniqueId(GameObject go)
	{
		var uid = go.GetComponent<UniqueIdentifier>();
		if (uid == null)
		{
			uid = go.AddComponent<UniqueIdentifier>();
			uid.EnsureId();
		}
		return uid.Id;
	}

	/// <summary>
	/// Finds an instance of a GameObject via its unique identifier Id.
	/// </summary>
	/// <returns>The game object with unique identifier.</returns>
	/// <param name="uniqueId">Unique identifier.</param>
	public static GameObject FindGameObjectWithUniqueId(string uniqueId)
	{
		var availableInstances = UnityEngine.Resources.FindObjectsOfTypeAll(typeof(UniqueIdentifier)).Select(element => (UniqueIdentifier)element);
		var uniqueIdentifier = availableInstances.FirstOrDefault(element => element.Id == uniqueId);

		if (uniqueIdentifier != null)
		{
			return uniqueIdentifier.gameObject;
		}

		return null;
	}
}
