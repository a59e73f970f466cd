/*
 * Drives whole-level saving through a scripted engine loop: the constructor registers a builder
 * for the "Main" level and loads it. Each test therefore starts with a [SaveIt] object holding
 * SaveItComponent, a Keys object whose SceneLoadSaveComponent quick-saves to quick.saveIt, and a
 * Player with a child Hand, both with UniqueIdentifier ids. Tests advance time with Frame, which
 * feeds key presses and releases into Input before running one frame. The constructor empties the
 * static key history so presses from one test never appear as releases in the next.
 */
using System.IO;
using System.Linq;
using SaveIt;
using UnityEngine;
using Xunit;

namespace SaveIt.Tests
{
    public class LevelTests
    {
        public LevelTests()
        {
            previous = new KeyCode[0];
            Input.SetKeys(previous, previous);
            Application.LevelBuilder = name =>
            {
                // Only "Main" gets content, so any other name, such as "Other" below, yields an
                // empty level; that is how the save test shows that loading brings Main back.
                if (name != "Main")
                    return;
                new GameObject("[SaveIt]").AddComponent<SaveItComponent>();
                new GameObject("Keys").AddComponent<SceneLoadSaveComponent>().QuickSaveName = "quick.saveIt";
                GameObject player = new GameObject("Player");
                player.AddComponent<Saveable>();
                player.AddComponent<UniqueIdentifier>().id = "player";
                GameObject hand = new GameObject("Hand");
                hand.AddComponent<UniqueIdentifier>().id = "hand";
                hand.transform.parent = player.transform;
            };
            Application.LoadLevel("Main");
        }

        private static KeyCode[] previous = new KeyCode[0];

        /// <summary>One frame: the given keys go down, those of the frame before come up.</summary>
        private static void Frame(params KeyCode[] down)
        {
            Input.SetKeys(down, previous);
            // Keeping this frame's keys lets the next call report them as released, so Frame()
            // with no arguments is the key-up frame.
            previous = down;
            Application.RunFrame();
        }

        [Fact]
        public void LevelIsSavedAndLoaded()
        {
            GameObject prefab = new GameObject("Coin");
            // The prefab points at itself and is registered as the "Coin" resource, so the saved
            // clone can be recreated; Health 5 checks that its component data returns too.
            prefab.AddComponent<Saveable>().Prefab = prefab;
            prefab.AddComponent<Stats>();
            Resources.Register("Coin", prefab);
            GameObject coin = (GameObject)Object.Instantiate(prefab);
            coin.GetComponent<Stats>().Health = 5;
            GameObject.Find("Player").transform.localPosition = new Vector3(1, 2, 3);
            GameObject.Find("Hand").transform.localPosition = new Vector3(0, 1, 0);
            Scene.SaveToFile("level.saveIt");

            // Moving Player, destroying Hand and switching levels undo the saved state in memory,
            // so the asserts can only pass if the file restored it.
            GameObject.Find("Player").transform.localPosition = new Vector3(9, 9, 9);
            Object.DestroyImmediate(GameObject.Find("Hand"));
            Application.LoadLevel("Other");
            Scene.LoadFromFile("level.saveIt");
            Frame();

            Assert.Equal("Main", Application.loadedLevelName);
            GameObject player = GameObject.Find("Player");
            Assert.Equal(new Vector3(1, 2, 3), player.transform.localPosition);
            Assert.Equal(1, player.transform.childCount);
            Assert.Equal(new Vector3(0, 1, 0), player.transform.GetChild(0).localPosition);
            Assert.Equal(5, GameObject.Find("Coin(Clone)").GetComponent<Stats>().Health);
            Assert.Null(GameObject.Find("[SaveIt] (old)"));
        }

        [Fact]
        public void QuickKeysSaveAndLoadOncePerPress()
        {
            File.Delete("quick.saveIt");
            GameObject.Find("Player").transform.localPosition = new Vector3(1, 2, 3);
            Frame(KeyCode.F6);
            Assert.True(File.Exists("quick.saveIt"));
            GameObject.Find("Player").transform.localPosition = new Vector3(4, 4, 4);
            // RunFrame without Frame keeps F6 held for a second frame. The later F9 load gives (1,
            // 2, 3) rather than (4, 4, 4), which shows the held key did not save again.
            Application.RunFrame();
            Frame();

            GameObject.Find("Player").transform.localPosition = new Vector3(7, 7, 7);
            Frame(KeyCode.F9);
            Frame();
            Assert.Equal(new Vector3(1, 2, 3), GameObject.Find("Player").transform.localPosition);

            File.Delete("quick.saveIt");
            GameObject.Find("Keys").GetComponent<SceneLoadSaveComponent>().EnableQuickLoadAndSave = false;
            Frame(KeyCode.F6);
            Assert.False(File.Exists("quick.saveIt"));
        }

        [Fact]
        public void LevelResourceEntriesAreUsedByAContextWithoutAny()
        {
            Mesh mesh = new Mesh { name = "Rock" };
            // The entry is set only on the level's SaveItComponent and RoundTrip passes no
            // entries, yet the same Mesh instance comes back.
            GameObject.Find("[SaveIt]").GetComponent<SaveItComponent>().ResourceEntries = new[] { new ResourceEntry { Name = "Rock", TypeName = "UnityEngine.Mesh", Resource = mesh } };
            Assert.Same(mesh, Capture.RoundTrip(c => c.Save(mesh, "mesh")).Load<Mesh>("mesh"));
        }
    }
}
