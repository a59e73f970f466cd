using System;
using System.Collections.Generic;
using UnityEngine;

namespace SaveIt
{
    /// <summary>
    /// Represents a scene within saveit.
    /// </summary>
    public class Scene
    {
        [SerializeField]
        private GameObject[] gameObjects;
        private static bool isLoading;

        /// <summary>
        /// Initializes a new instance of the Scene class.
        /// </summary>
        public Scene()
        {
            // The GameObjects of the open level that carry a Saveable, each with all its
            // descendants when its SaveChildren is set, each once.
            var found = new List<GameObject>();
            foreach (Saveable saveable in UnityEngine.Object.FindObjectsOfType(typeof(Saveable)))
                Collect(saveable.gameObject, saveable.SaveChildren, found);
            gameObjects = found.ToArray();
        }

        private static void Collect(GameObject gameObject, bool withChildren, List<GameObject> found)
        {
            if (!found.Contains(gameObject))
                found.Add(gameObject);
            if (withChildren)
                for (int i = 0; i < gameObject.transform.childCount; i++)
                    Collect(gameObject.transform.GetChild(i).gameObject, true, found);
        }

        /// <summary>
        /// Loads a scene from SaveIt file.
        /// </summary>
        /// <param name="path">The path of the file to deserialize from.</param>
        public static void LoadFromFile(string path)
        {
            Load(new LoadContext(new TableSerializer.File(path)));
        }

        /// <summary>
        /// Loads a scene from PlayerPrefs.
        /// </summary>
        /// <param name="name">The name of the scene to load.</param>
        public static void LoadFromPlayerPrefs(string name)
        {
            Load(new LoadContext(new TableSerializer.PlayerPrefs(name)));
        }

        /// <summary>
        /// Saves a scene into a SaveIt file.
        /// </summary>
        /// <param name="path">The path of the file to serialize the scene into.</param>
        public static void SaveToFile(string path)
        {
            var context = new SaveContext(new TableSerializer.File(path));
            Save(context);
            context.Flush();
        }

        /// <summary>
        /// Saves a scene into PlayerPrefs.
        /// </summary>
        /// <param name="name">The name of the scene to save.</param>
        public static void SaveToPlayerPrefs(string name)
        {
            var context = new SaveContext(new TableSerializer.PlayerPrefs(name));
            Save(context);
            context.Flush();
        }

        /// <summary>
        /// Saves the scene into a given SaveContext.
        /// </summary>
        /// <param name="context">The SaveContext to serialize the scene into.</param>
        public static void Save(SaveContext context)
        {
            var scene = new Scene();
            // The level name is stored first under a fixed name, because Load has to load that
            // level before the scene content can be restored.
            context.Save(Application.loadedLevelName, "[LoadedLevelName]");
            context.Save(scene, "[Scene]");
        }

        /// <summary>
        /// Loads a scene from a given LoadContext.
        /// </summary>
        /// <param name="context">The LoadContext to load the scene from.</param>
        public static void Load(LoadContext context)
        {
            // Stays true from the start of Load until OnLevelLoaded has restored the scene.
            IsLoading = true;

            // A single holder named "[SaveIt]" carries the component that reports when the level
            // load has completed. An existing one is reused.
            GameObject saveItGameObject = GameObject.Find("[SaveIt]");

            if (saveItGameObject == null)
            {
                saveItGameObject = new GameObject("[SaveIt]");
            }

            SaveItComponent component = saveItGameObject.GetComponent<SaveItComponent>();
            if (component == null)
                component = saveItGameObject.AddComponent<SaveItComponent>();

            // Renamed and kept alive across the level change, so it is not confused with a
            // "[SaveIt]" object in the new level. OnLevelLoaded destroys it.
            saveItGameObject.name += " (old)";

            // The handler captures this context, so the scene is restored from the already loaded
            // data once the new level is up.
            component.UpdateCompletedLevelLoaded += () => OnLevelLoaded(context, saveItGameObject);

            UnityEngine.Object.DontDestroyOnLoad(saveItGameObject);
            var loadedLevelName = context.Load<string>("[LoadedLevelName]");
            Application.LoadLevel(loadedLevelName);
        }

        protected static void OnLevelLoaded(LoadContext context, GameObject oldSaveItGo)
        {
            GameObject.DestroyImmediate(oldSaveItGo);

            context.Load<Scene>("[Scene]");

            IsLoading = false;
        }

        protected static bool IsLoading
        {
            set
            {
                isLoading = value;
            }
        }
    }
}
