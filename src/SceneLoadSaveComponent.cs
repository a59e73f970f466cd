using UnityEngine;

/// <summary>
/// Saves and loads the scene with quick save and quick load keys.
/// </summary>
[AddComponentMenu("SaveIt/Quicksave and Quickload")]
public class SceneLoadSaveComponent : MonoBehaviour
{
	/// <summary>
	/// OnGUI can run several times in one frame while GetKeyDown stays true for that frame. This
	/// flag keeps one press from saving or loading more than once.
	/// </summary>
	private bool isKeyDown;

	/// <summary>
	/// Whether the quick save and quick load keys are active.
	/// </summary>
	public bool EnableQuickLoadAndSave = true;

	/// <summary>
	/// The save name used by quick save and quick load.
	/// </summary>
	public string QuickSaveName = "QuickSave";

	/// <summary>
	/// The quick save key.
	/// </summary>
	public KeyCode QuickSaveKey = KeyCode.F6;

	/// <summary>
	/// The quick load key.
	/// </summary>
	public KeyCode QuickLoadKey = KeyCode.F9;

	private void OnGUI()
	{
		if (EnableQuickLoadAndSave)
		{
			// Only one action runs per press, and save wins when both keys go down together.
			if (Input.GetKeyDown(QuickSaveKey) && !isKeyDown)
			{
				isKeyDown = true;
				SaveScene(QuickSaveName);
			}
			else if (Input.GetKeyDown(QuickLoadKey) && !isKeyDown)
			{
				isKeyDown = true;
				LoadScene(QuickSaveName);
			}

			// Releasing either key clears the flag.
			if (Input.GetKeyUp(QuickSaveKey) && isKeyDown)
			{
				isKeyDown = false;
				return;
			}
			if (Input.GetKeyUp(QuickLoadKey) && isKeyDown)
			{
				isKeyDown = false;
			}
		}
	}

	/// <summary>
	/// Saves the scene under the specified name.
	/// </summary>
	/// <param name="saveName">Save name.</param>
	public void SaveScene(string saveName)
	{
		// The same name on save and load selects the same stored table.
		var tableSerializer = new SaveIt.TableSerializer.Smart(saveName);
		var context = new SaveIt.SaveContext(tableSerializer);
		SaveIt.Scene.Save(context);
		context.Flush();
	}

	/// <summary>
	/// Loads the scene saved under the specified name.
	/// </summary>
	/// <param name="saveName">Save name.</param>
	public void LoadScene(string saveName)
	{
		var tableSerializer = new SaveIt.TableSerializer.Smart(saveName);
		var context = new SaveIt.LoadContext(tableSerializer);
		SaveIt.Scene.Load(context);
	}
}
