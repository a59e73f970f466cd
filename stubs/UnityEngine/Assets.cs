// Stand-in for the Unity engine (UnityEngine), the host of the SaveIt library; not the engine.
// Assets and built-in components, each with the plain state that the library saves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        internal string[] propertyNames;

        /// <summary>Host's side: a shader that carries the given properties, as the engine loads one.</summary>
        public Shader(params string[] propertyNames)
        {
            this.propertyNames = propertyNames;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.propertyNames.Contains(propertyName);
        }
    }

    public class Texture : Object
    {
    }

    public enum TextureFormat
    {
        Alpha8,
        RGB24,
        RGBA32,
        ARGB32
    }

    public class Texture2D : Texture
    {
        private readonly List<Color[]> mipLevels = new List<Color[]>();

        private readonly int textureWidth, textureHeight;
        private readonly TextureFormat textureFormat;

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            textureWidth = width;
            textureHeight = height;
            textureFormat = format;
            for (int w = width, h = height; ; w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
            {
                mipLevels.Add(new Color[w * h]);
                if (!mipmap || (w == 1 && h == 1))
                    break;
            }
        }

        public int width { get { return textureWidth; } }
        public int height { get { return textureHeight; } }
        public TextureFormat format { get { return textureFormat; } }

        public int mipmapCount
        {
            get { return mipLevels.Count; }
        }

        public Color[] GetPixels(int miplevel)
        {
            return (Color[])mipLevels[miplevel].Clone();
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            colors.CopyTo(mipLevels[miplevel], 0);
        }

        /// <summary>The engine uploads the pixels to the GPU; there is none here, so the set pixels stand.</summary>
        public void Apply(bool updateMipmaps)
        {
        }
    }

    public class AnimationClip : Object
    {
    }

    public class AnimationState
    {
        public float speed = 1;

        internal AnimationClip stateClip;

        public AnimationClip clip
        {
            get { return stateClip; }
        }
    }

    public class Animation : Behaviour, IEnumerable
    {
        private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        public void AddClip(AnimationClip clip, string newName)
        {
            states[newName] = new AnimationState { stateClip = clip };
        }

        public AnimationState this[string name]
        {
            // A name with no state throws KeyNotFoundException from the dictionary here, whereas
            // Unity's indexer gives null.
            get { return states[name]; }
        }

        public IEnumerator GetEnumerator()
        {
            return states.Values.GetEnumerator();
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1;

        private bool playing;

        public bool isPlaying
        {
            get { return playing; }
        }

        /// <summary>
        /// Here isPlaying turns true with no clip needed and never turns false again; in Unity it
        /// turns false once the clip ends.
        /// </summary>
        public void Play()
        {
            playing = true;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
    }

    public class ParticleSystem : Component
    {
        private Particle[] particles = new Particle[0];

        public struct Particle
        {
            public Vector3 position;
        }

        public int particleCount
        {
            get { return particles.Length; }
        }

        public int GetParticles(Particle[] destination)
        {
            int count = Math.Min(destination.Length, particles.Length);
            Array.Copy(particles, destination, count);
            return count;
        }

        public void SetParticles(Particle[] source, int size)
        {
            particles = source.Take(size).ToArray();
        }
    }

    public class SkinnedMeshRenderer : Component
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }
}
