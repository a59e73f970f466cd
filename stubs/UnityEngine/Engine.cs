// Stand-in for the Unity engine (UnityEngine), the host of the SaveIt library; not the engine.
// The engine's services: levels and frames, preferences, web requests, assets, keys and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Host's side: builds the named level, as the engine does from its scene files.</summary>
        public static Action<string> LevelBuilder;

        /// <summary>Host's side: whether the game runs as a web player.</summary>
        public static bool isWebPlayer;

        public static string loadedLevelName { get; private set; } = string.Empty;

        /// <summary>
        /// Always false, since LoadLevel here finishes within the call; in Unity it is true while a
        /// level is still loading.
        /// </summary>
        public static bool isLoadingLevel
        {
            get { return false; }
        }

        public static void LoadLevel(string name)
        {
            foreach (GameObject go in Object.liveObjects.ToList())
                if (!IsKept(go))
                    Object.DestroyImmediate(go);
            loadedLevelName = name;
            if (LevelBuilder != null)
                LevelBuilder(name);
        }

        private static bool IsKept(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                if (t.gameObject.keptOnLoad)
                    return true;
            return false;
        }

        /// <summary>
        /// Host's side: one frame. Calls Update, then OnGUI, of each MonoBehaviour on the active objects.
        /// </summary>
        public static void RunFrame()
        {
            foreach (string method in new[] { "Update", "OnGUI" })
            {
                var behaviours = Object.liveObjects.Where(go => go.active).SelectMany(go => go.components).OfType<MonoBehaviour>().ToList();
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    MethodInfo m = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (behaviour && m != null)
                        m.Invoke(behaviour, null);
                }
            }
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Prefs live in PlayerPrefs.dat in the working directory, are read once on first access
        /// and are written only by Save. Unity keeps them in a per-platform store, such as the
        /// registry on Windows.
        /// </summary>
        private const string FileName = "PlayerPrefs.dat";
        private static Dictionary<string, string> prefs;

        private static Dictionary<string, string> Prefs
        {
            get
            {
                if (prefs == null)
                {
                    prefs = new Dictionary<string, string>();
                    if (System.IO.File.Exists(FileName))
                        using (BinaryReader reader = new BinaryReader(System.IO.File.OpenRead(FileName)))
                            for (int count = reader.ReadInt32(); count > 0; count--)
                                prefs[reader.ReadString()] = reader.ReadString();
                }
                return prefs;
            }
        }

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
        }

        public static string GetString(string key)
        {
            string value;
            return Prefs.TryGetValue(key, out value) ? value : string.Empty;
        }

        public static void Save()
        {
            using (BinaryWriter writer = new BinaryWriter(System.IO.File.Create(FileName)))
            {
                writer.Write(Prefs.Count);
                foreach (KeyValuePair<string, string> pair in Prefs)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
            }
        }
    }

    public class WWW
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>Downloads from the url.</summary>
        public WWW(string url) : this(new HttpRequestMessage(HttpMethod.Get, url))
        {
        }

        /// <summary>Uploads the data to the url.</summary>
        public WWW(string url, byte[] postData) : this(new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(postData) })
        {
        }

        /// <summary>
        /// Blocks until the whole response is read, so bytes is ready when the constructor returns;
        /// Unity's WWW downloads in the background and is polled or yielded on until isDone.
        /// </summary>
        private WWW(HttpRequestMessage request)
        {
            using (HttpResponseMessage response = client.Send(request))
                body = response.Content.ReadAsByteArrayAsync().Result;
        }

        private readonly byte[] body;

        public byte[] bytes
        {
            get { return body; }
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// Host's side: registers an asset under a path. A GameObject leaves the level with its children.
        /// </summary>
        public static void Register(string path, Object asset)
        {
            assets[path] = asset;
            GameObject go = asset as GameObject;
            if (go != null)
                foreach (GameObject member in Tree(go))
                    Object.liveObjects.Remove(member);
        }

        public static Object Load(string path)
        {
            Object asset;
            return assets.TryGetValue(path, out asset) ? asset : null;
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var assetObjects = assets.Values.OfType<GameObject>().SelectMany(Tree);
            return Object.FindIn(assetObjects, type)
                .Concat(assets.Values.Where(asset => !(asset is GameObject) && type.IsInstanceOfType(asset)))
                .Concat(Object.FindObjectsOfType(type))
                .ToArray();
        }

        private static IEnumerable<GameObject> Tree(GameObject go)
        {
            return new[] { go }.Concat(go.transform.children.SelectMany(child => Tree(child.gameObject)));
        }
    }

    public static class Input
    {
        private static KeyCode[] down = new KeyCode[0];
        private static KeyCode[] up = new KeyCode[0];

        /// <summary>Host's side: the keys that went down and came up in this frame.</summary>
        public static void SetKeys(KeyCode[] keysDown, KeyCode[] keysUp)
        {
            down = keysDown;
            up = keysUp;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return up.Contains(key);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
