using System;
using UnityEngine;

/// <summary>
/// Holds the resource entries used to identify assets while saving and loading.
/// </summary>
[AddComponentMenu("SaveIt/Automatically created/SaveIt Resource Library (do not use manually)")]
public class SaveItComponent : MonoBehaviour
{
	/// <summary>
	/// The name of the prefab.
	/// </summary>
	public string PrefabName;

	/// <summary>
	/// Called on every update once no level is being loaded.
	/// </summary>
	public Action UpdateCompletedLevelLoaded;

	/// <summary>
	/// The resource entries.
	/// </summary>
	public SaveIt.ResourceEntry[] ResourceEntries = new SaveIt.ResourceEntry[0];

	/// <summary>
	/// Raises the update event.
	/// </summary>
	public void Update()
	{
		// This fires on every frame in which no level is loading, for as long as a handler is
		// attached.
		if (!Application.isLoadingLevel && UpdateCompletedLevelLoaded != null)
		{
			UpdateCompletedLevelLoaded();
		}
	}
}
