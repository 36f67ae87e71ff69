/*
 * Stand-in for the Unity engine's rendering, audio, navigation and asset bundle types. Renderers
 * and audio sources only keep the state that is set on them (nothing is drawn or heard), the nav
 * mesh is the open floor that colliders cut, and an asset bundle is a plain text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        private readonly Dictionary<string, Color> colors = new();

        /// <summary>
        /// Colors from each block are merged into those that earlier blocks set and are never
        /// cleared, whereas Unity's SetPropertyBlock replaces the renderer's whole block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            foreach (var pair in properties.colors) colors[pair.Key] = pair.Value;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public Material sharedMaterial { get; set; }
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the given name, whereas Unity's Shader.Find gives null
        /// for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public Color color { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new();

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public enum AudioRolloffMode { Linear }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples => data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        /// <summary>
        /// The stream argument is ignored here.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Keeps its settings and a play position that follows Time.unscaledTime; no sound is made.</summary>
    public sealed class AudioSource : Behaviour
    {
        private float startedAt;
        private float offset;
        private bool playing;

        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }

        public float time
        {
            get => playing ? Time.unscaledTime - startedAt : offset;
            set { offset = value; startedAt = Time.unscaledTime - value; }
        }

        public bool isPlaying => playing && clip && time < clip.length;

        public void Play()
        {
            startedAt = Time.unscaledTime - offset;
            playing = true;
        }

        /// <summary>
        /// Stop leaves in place the offset last assigned through time, so a later Play starts from
        /// that offset (zero if time was never set); Unity's Stop rewinds the source to the start.
        /// </summary>
        public void Stop() => playing = false;
    }

    /// <summary>
    /// Reads the plain text bundle that the project ships: a first line "UnityStandInBundle", then
    /// "asset", a tab and the asset path, followed by its objects as "object", path, local position
    /// and component names, tab-separated, the first object being the asset's root.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> assets = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0 && line[0] != '#').ToArray();
            if (lines.Length == 0 || lines[0] != "UnityStandInBundle") return null;
            var bundle = new AssetBundle();
            var holder = new GameObject("Asset bundle");
            holder.SetActive(false);
            var objects = new Dictionary<string, GameObject>();
            string asset = null;
            foreach (var fields in lines.Skip(1).Select(line => line.Split('\t')))
            {
                if (fields[0] == "asset") { asset = fields[1]; continue; }
                var path = fields[1];
                var cut = path.LastIndexOf('/');
                var gameObject = new GameObject(path.Substring(cut + 1));
                gameObject.transform.SetParentRaw(cut < 0 ? holder.transform : objects[path.Substring(0, cut)].transform);
                var position = fields[2].Split(' ').Select(float.Parse).ToArray();
                gameObject.transform.localPosition = new Vector3(position[0], position[1], position[2]);
                foreach (var component in fields.Skip(3))
                    gameObject.components.Add(CreateComponent(component, gameObject));
                objects[path] = gameObject;
                if (cut < 0) bundle.assets[asset] = gameObject;
            }
            return bundle;
        }

        private static Component CreateComponent(string name, GameObject gameObject)
        {
            var component = (Component)Activator.CreateInstance(typeof(Object).Assembly.GetType("UnityEngine." + name, true));
            component.gameObject = gameObject;
            return component;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in assets.Values) Destroy(asset);
            destroyed = true;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    /// <summary>The nav mesh is the open floor: the agent stands on it while it is active, and colliders cut it.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh => isActiveAndEnabled;

        public Vector3 nextPosition
        {
            get => transform.position;
            set => transform.position = value;
        }

        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit)
        {
            var start = nextPosition + Vector3.up * 0.25f;
            var path = targetPosition + Vector3.up * 0.25f - start;
            var blocked = Physics.Raycast(start, path, out var obstacle, path.magnitude, ~0, QueryTriggerInteraction.Ignore);
            hit = new NavMeshHit { position = blocked ? obstacle.point - Vector3.up * 0.25f : targetPosition };
            return blocked;
        }
    }
}
