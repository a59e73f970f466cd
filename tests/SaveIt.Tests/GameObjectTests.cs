using System;
using System.Collections.Generic;
using System.Linq;
using SaveIt;
using SaveIt.TypeSerializer.Unity;
using UnityEngine;
using Xunit;

namespace SaveIt.Tests
{
    /// <summary>
    /// A test component whose public Health field is the value the tests save, change and check
    /// after loading.
    /// </summary>
    public class Stats : MonoBehaviour
    {
        public int Health;
    }

    /// <summary>
    /// A test asset type whose Volume field is what ScriptableObjectIsMadeAndFilled round-trips.
    /// </summary>
    public class Settings : ScriptableObject
    {
        public int Volume;
    }

    public class GameObjectTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before each one. With no level
        /// builder, loading a level destroys every live game object not kept by DontDestroyOnLoad
        /// and adds none, so no test finds objects left over from another.
        /// </summary>
        public GameObjectTests()
        {
            Application.LevelBuilder = null;
            Application.LoadLevel("Empty");
        }

        /// <summary>
        /// A game object with one child, Arm, and the components Transform, Saveable and Stats in
        /// that order, with Health at 10. It gets no UniqueIdentifier of its own.
        /// </summary>
        private static GameObject Hero()
        {
            GameObject hero = new GameObject("Hero");
            new GameObject("Arm").transform.parent = hero.transform;
            hero.AddComponent<Saveable>();
            hero.AddComponent<Stats>().Health = 10;
            return hero;
        }

        /// <summary>
        /// The component type names in list order, so a test can compare both which components a
        /// game object has and their order.
        /// </summary>
        private static string[] Names(IEnumerable<UnityEngine.Component> components)
        {
            return components.Select(c => c.GetType().Name).ToArray();
        }

        [Fact]
        public void ExistingGameObjectIsFoundAndPruned()
        {
            GameObject hero = Hero();
            // Everything changed after the save (Health, the extra child, the Camera) must be
            // undone by the load, which gives back the same live instance instead of a new one.
            LoadContext context = Capture.RoundTrip(c => c.Save(hero, "go"));
            hero.GetComponent<Stats>().Health = 1;
            new GameObject("Extra").transform.parent = hero.transform;
            hero.AddComponent<Camera>();

            Assert.Same(hero, context.Load<GameObject>("go"));
            Assert.Equal(10, hero.GetComponent<Stats>().Health);
            // Only Arm is left, so a child that was not in the save is destroyed on load, and so
            // is the Camera below.
            Assert.Equal(1, hero.transform.childCount);
            Assert.Equal("Arm", hero.transform.GetChild(0).name);
            Assert.Null(hero.GetComponent<Camera>());
        }

        [Fact]
        public void DestroyedGameObjectIsMadeAgain()
        {
            GameObject hero = Hero();
            LoadContext context = Capture.RoundTrip(c => c.Save(hero, "go"));
            // Hero adds no UniqueIdentifier, so the one read here was added during the save. Its
            // Id is what the newly made object must carry.
            string id = hero.GetComponent<UniqueIdentifier>().Id;
            UnityEngine.Object.DestroyImmediate(hero);

            // Starting at true means Assert.False below passes only if the Created handler ran and
            // saw the new game object still inactive; the load makes it active afterwards.
            bool activeWhenCreated = true;
            string createdId = null;
            Action<GameObject, string> created = (go, goId) => { activeWhenCreated = go.active; createdId = goId; };
            // Created is static, so the handler is removed in finally, even when the load throws;
            // otherwise later tests would still run it.
            GameObjectSerializer.Created += created;
            GameObject loaded;
            try
            {
                loaded = context.Load<GameObject>("go");
            }
            finally
            {
                GameObjectSerializer.Created -= created;
            }

            Assert.NotSame(hero, loaded);
            Assert.Equal(id, createdId);
            Assert.Equal(id, loaded.GetComponent<UniqueIdentifier>().Id);
            Assert.False(activeWhenCreated);
            Assert.True(loaded.active);
            // The order matches the saved object: Saveable and Stats from Hero, then the
            // UniqueIdentifier that the save added.
            Assert.Equal(new[] { "Transform", "Saveable", "Stats", "UniqueIdentifier" }, Names(loaded.GetComponents<UnityEngine.Component>()));
            Assert.Equal(10, loaded.GetComponent<Stats>().Health);
        }

        [Fact]
        public void GameObjectIsMadeFromItsPrefab()
        {
            GameObject prefab = Hero();
            prefab.name = "Enemy";
            // Register takes the prefab and its Arm child out of the live objects, so the level
            // holds only the clone made next, which Instantiate names Enemy(Clone).
            Resources.Register("Enemy", prefab);
            GameObject enemy = (GameObject)UnityEngine.Object.Instantiate(prefab);
            enemy.GetComponent<Saveable>().Prefab = prefab;
            enemy.GetComponent<Stats>().Health = 3;
            LoadContext context = Capture.RoundTrip(c => c.Save(enemy, "go"));
            UnityEngine.Object.DestroyImmediate(enemy);

            // The clone is destroyed and the prefab is not live, so the load makes the object from
            // the prefab. The name and Arm come through, and Health is the saved 3, not the
            // prefab's 10.
            GameObject loaded = context.Load<GameObject>("go");
            Assert.Equal("Enemy(Clone)", loaded.name);
            Assert.Equal(3, loaded.GetComponent<Stats>().Health);
            Assert.Equal("Arm", loaded.transform.GetChild(0).name);
            Assert.Same(prefab, loaded.GetComponent<Saveable>().Prefab);

            // Lost is never registered and is destroyed before the load, so the prefab named in
            // the save is found nowhere and the load throws with that name.
            GameObject lost = new GameObject("Lost");
            GameObject orphan = Hero();
            orphan.GetComponent<Saveable>().Prefab = lost;
            context = Capture.RoundTrip(c => c.Save(orphan, "go"));
            UnityEngine.Object.DestroyImmediate(orphan);
            UnityEngine.Object.DestroyImmediate(lost);
            var error = Assert.Throws<SaveItInvalidOperationException>(() => context.Load<GameObject>("go"));
            Assert.Equal("Prefab 'Lost' not found.", error.Message);
        }

        [Fact]
        public void SaveableOptionsLimitWhatIsSavedAndRemoved()
        {
            GameObject hero = Hero();
            Saveable saveable = hero.GetComponent<Saveable>();
            // With SaveChildren false no [ChildCount] property is written, Camera is left out of
            // the components, and localPosition is left out of the Transform's members.
            saveable.SaveChildren = false;
            saveable.ComponentsToIgnore.Add(typeof(Camera));
            saveable.MembersToIgnore.Add(new KeyValuePair<Type, List<string>>(typeof(Transform), new List<string> { "localPosition" }));
            hero.AddComponent<Camera>();
            hero.transform.localPosition = new Vector3(1, 1, 1);
            Capture capture = new Capture();
            SaveContext save = new SaveContext(capture);
            save.Save(hero, "go");
            save.Flush();
            // Collects the properties of every object in the capture's table, so a stray entry
            // anywhere fails the checks below.
            var names = capture.Table.Content.SelectMany(o => o.Properties).ToList();
            Assert.DoesNotContain(names, p => p.Name == "[ChildCount]" || p.Name == "[localPosition]");
            // Component types are written as properties whose names end in ".Type]" and whose
            // values hold the type name; none may name Camera.
            Assert.DoesNotContain(names, p => p.Name.EndsWith(".Type]") && ((string)p.Value).Contains("Camera"));

            hero.transform.localPosition = new Vector3(5, 5, 5);
            new GameObject("Extra").transform.parent = hero.transform;
            // The load leaves what the options excluded alone: Extra stays as a second child, the
            // Camera is kept, and localPosition stays at 5,5,5 instead of going back to 1,1,1.
            new LoadContext(capture).Load<GameObject>("go");
            Assert.Equal(2, hero.transform.childCount);
            Assert.NotNull(hero.GetComponent<Camera>());
            Assert.Equal(new Vector3(5, 5, 5), hero.transform.localPosition);
        }

        [Fact]
        public void TransformParentAndLocalValuesComeBack()
        {
            GameObject parent = new GameObject("Parent");
            GameObject child = new GameObject("Child");
            child.transform.parent = parent.transform;
            child.transform.localPosition = new Vector3(1, 2, 3);
            child.transform.localRotation = new Quaternion(0, 1, 0, 0);
            child.transform.localScale = new Vector3(2, 2, 2);
            Capture capture = new Capture();
            SaveContext save = new SaveContext(capture);
            // The child is saved before its parent.
            save.Save(child, "child");
            save.Save(parent, "parent");
            save.Flush();

            child.transform.parent = null;
            child.transform.localScale = new Vector3(1, 1, 1);
            // With the parent still live, loading only the child sets its parent link and local
            // scale back.
            new LoadContext(capture).Load<GameObject>("child");
            Assert.Same(parent.transform, child.transform.parent);
            Assert.Equal(new Vector3(2, 2, 2), child.transform.localScale);

            // Destroying the parent also destroys the child, so the fresh context below must make
            // both again.
            UnityEngine.Object.DestroyImmediate(parent);
            LoadContext context = new LoadContext(capture);
            GameObject newChild = context.Load<GameObject>("child");
            // The parent is not loaded yet in this context, so the new child has no parent;
            // loading the parent next links the child to it.
            Assert.Null(newChild.transform.parent);
            GameObject newParent = context.Load<GameObject>("parent");
            Assert.Same(newParent.transform, newChild.transform.parent);
            Assert.Equal(new Vector3(1, 2, 3), newChild.transform.localPosition);
            Assert.Equal(new Quaternion(0, 1, 0, 0), newChild.transform.localRotation);
            Assert.Equal(new Vector3(2, 2, 2), newChild.transform.localScale);
        }

        /// <summary>
        /// The saved object is destroyed before loading, so callers get a newly made object, never
        /// the original.
        /// </summary>
        private static GameObject Reload(GameObject go)
        {
            LoadContext context = Capture.RoundTrip(c => c.Save(go, "go"));
            UnityEngine.Object.DestroyImmediate(go);
            return context.Load<GameObject>("go");
        }

        [Fact]
        public void BuiltInComponentsComeBack()
        {
            GameObject go = new GameObject("Thing");
            go.AddComponent<AudioSource>().Play();
            go.AddComponent<Camera>().fieldOfView = 30;
            go.AddComponent<ParticleSystem>().SetParticles(new[] { new ParticleSystem.Particle { position = new Vector3(1, 0, 0) }, new ParticleSystem.Particle { position = new Vector3(2, 0, 0) } }, 2);
            Animation animation = go.AddComponent<Animation>();
            animation.AddClip(new AnimationClip { name = "Run" }, "Run");
            animation["Run"].speed = 2;

            GameObject loaded = Reload(go);
            Assert.True(loaded.GetComponent<AudioSource>().isPlaying);
            Assert.Equal(30, loaded.GetComponent<Camera>().fieldOfView);
            // GetParticles copies no more than the array holds, so an array of 2 is needed to take
            // both saved particles.
            ParticleSystem.Particle[] particles = new ParticleSystem.Particle[2];
            loaded.GetComponent<ParticleSystem>().GetParticles(particles);
            Assert.Equal(new[] { 1f, 2f }, particles.Select(p => p.position.x));
            Assert.Equal(2, loaded.GetComponent<Animation>()["Run"].speed);
            Assert.Equal("Run", loaded.GetComponent<Animation>()["Run"].clip.name);
        }

        [Fact]
        public void SkinnedMeshRendererBonesPointAtTheLoadedTransforms()
        {
            GameObject body = new GameObject("Body");
            GameObject bone = new GameObject("Bone");
            bone.transform.parent = body.transform;
            body.AddComponent<SkinnedMeshRenderer>().bones = new[] { bone.transform };
            // Both objects are saved under one key. Destroying Body also destroys its child Bone,
            // so both are made again, and the check is that bones points at the new Bone's
            // Transform rather than at a separate copy.
            LoadContext context = Capture.RoundTrip(c => c.Save(new[] { body, bone }, "all"));
            UnityEngine.Object.DestroyImmediate(body);

            GameObject[] loaded = context.Load<GameObject[]>("all");
            Assert.Same(loaded[1].transform, loaded[0].GetComponent<SkinnedMeshRenderer>().bones[0]);
        }

        [Fact]
        public void MaterialAndTextureComeBack()
        {
            Shader shader = new Shader("_Color", "_MainTex") { name = "Diffuse" };
            // With mipmaps, each level's sides halve but stay at least 1: 4x2, then 2x1, then 1x1,
            // where the loop stops, giving the three levels asserted below. Each level is filled
            // with a color whose red is its level number, so a mix-up of levels fails the pixel
            // checks.
            Texture2D texture = new Texture2D(4, 2, TextureFormat.RGBA32, true);
            for (int level = 0; level < texture.mipmapCount; level++)
                texture.SetPixels(Enumerable.Repeat(new Color(level, 0.5f, 0, 1), texture.GetPixels(level).Length).ToArray(), level);
            Material material = new Material(shader) { color = new Color(1, 0, 0, 1), mainTexture = texture, mainTextureOffset = new Vector2(0.5f, 0), mainTextureScale = new Vector2(2, 2) };
            // The shader goes in as a resource entry, so the load gives back this same Shader
            // object.
            ResourceEntry[] entries = { new ResourceEntry { Name = "Diffuse", TypeName = "UnityEngine.Shader", Resource = shader } };

            Material loaded = Capture.RoundTrip(c => c.Save(material, "m"), entries).Load<Material>("m");
            Assert.Same(shader, loaded.shader);
            Assert.Equal(material.color, loaded.color);
            Assert.Equal(material.mainTextureOffset, loaded.mainTextureOffset);
            Assert.Equal(material.mainTextureScale, loaded.mainTextureScale);
            Texture2D loadedTexture = (Texture2D)loaded.mainTexture;
            Assert.Equal(new object[] { 4, 2, TextureFormat.RGBA32, 3 }, new object[] { loadedTexture.width, loadedTexture.height, loadedTexture.format, loadedTexture.mipmapCount });
            for (int level = 0; level < 3; level++)
                Assert.Equal(texture.GetPixels(level), loadedTexture.GetPixels(level));

            // Without the entry, the shader cannot go through, and the round trip or the load
            // throws.
            var error = Assert.Throws<SaveItInvalidOperationException>(() => Capture.RoundTrip(c => c.Save(material, "m")).Load<Material>("m"));
            Assert.StartsWith("Shader can not be serialized", error.Message);
        }

        [Fact]
        public void ResourceEntryMeshSavesByName()
        {
            Mesh mesh = new Mesh { name = "Rock" };
            ResourceEntry[] entries = { new ResourceEntry { Name = "Rock", TypeName = "UnityEngine.Mesh", Resource = mesh } };
            Assert.Same(mesh, Capture.RoundTrip(c => c.Save(mesh, "mesh"), entries).Load<Mesh>("mesh"));

            // An entry found by its object, under another name, and a built-in primitive's '$' entry.
            entries[0].Name = "Boulder";
            Assert.Same(mesh, Capture.RoundTrip(c => c.Save(mesh, "mesh"), entries).Load<Mesh>("mesh"));
            // CreatePrimitive shares one Mesh per primitive type, named after it, here Cube.
            Mesh cube = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
            // This entry's resource is the Rock mesh, so getting Rock back shows that the cube
            // mesh went through the "$Cube" entry rather than coming back as itself.
            entries[0] = new ResourceEntry { Name = "$Cube", TypeName = "UnityEngine.Mesh", Resource = mesh };
            Assert.Same(mesh, Capture.RoundTrip(c => c.Save(cube, "mesh"), entries).Load<Mesh>("mesh"));
        }

        [Fact]
        public void ScriptableObjectIsMadeAndFilled()
        {
            Settings settings = (Settings)ScriptableObject.CreateInstance(typeof(Settings));
            settings.Volume = 8;
            // The original is still live, yet the load makes a new instance with the saved Volume,
            // unlike the live game object in the first test, which is found and reused.
            Settings loaded = Capture.RoundTrip(c => c.Save(settings, "s")).Load<Settings>("s");
            Assert.NotSame(settings, loaded);
            Assert.Equal(8, loaded.Volume);
        }
    }
}
