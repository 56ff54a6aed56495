// Stand-in for the Unity engine: physics queries, sound, particles, animation, cameras and PlayerPrefs.
// Sound and video are not heard or seen: they keep the state and timing the scripts read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual float Radius => 0.5f;

        internal bool Overlaps(Vector3 center, float radius) => Vector3.Distance(center, transform.position) <= radius + Radius;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override float Radius => radius * Math.Max(transform.localScale.x, Math.Max(transform.localScale.y, transform.localScale.z));
    }

    /// <summary>Moves without solid collisions; it enters and leaves triggers as a sphere of its radius.</summary>
    public class CharacterController : Collider
    {
        public float radius = 0.5f;
        internal override float Radius => radius;
        public void Move(Vector3 motion) { if (enabled) transform.position += motion; }
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
            => Engine.objects.Where(go => !go.destroyed && go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                .SelectMany(go => go.components.OfType<Collider>())
                .Where(c => c.enabled && c.Overlaps(position, radius)).ToArray();
    }

    public class AudioClip : Object
    {
        internal float clipLength;
        public float length => clipLength;
        /// <summary>A placeholder clip with a name and a length in seconds.</summary>
        public static AudioClip Create(string name, float length) => new AudioClip { name = name, clipLength = length };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        private bool playing, paused;
        private double startedAt, pausedAt;

        public bool isPlaying => playing && !paused && gameObject.activeInHierarchy && clip != null
                                 && (loop || Time.unscaledTimeAsDouble - startedAt < clip.length / Math.Max(pitch, 0.01f));

        public void Play() { playing = true; paused = false; startedAt = Time.unscaledTimeAsDouble; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing && !paused) { paused = true; pausedAt = Time.unscaledTimeAsDouble; } }
        public void UnPause() { if (paused) { paused = false; startedAt += Time.unscaledTimeAsDouble - pausedAt; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) LastOneShot = clip; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { }

        /// <summary>Host side: the last clip played as a one-shot.</summary>
        public AudioClip LastOneShot { get; private set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    /// <summary>Plays for its duration on scaled time, or until stopped when it loops.</summary>
    public class ParticleSystem : Component
    {
        public float duration = 1f;
        public bool loop;
        private bool playing;
        private double startedAt;

        public bool isPlaying => playing && gameObject.activeInHierarchy && (loop || Time.timeAsDouble - startedAt < duration);
        public void Play() { playing = true; startedAt = Time.timeAsDouble; }
        public void Stop() => playing = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;
        public void Clear() { }
    }

    /// <summary>Parameters as set; a trigger or Play moves the state to that name, as the controllers'
    /// states are named after their triggers.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();
        public float speed = 1f;
        public string state { get; private set; } = "";

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) { triggers.Add(name); state = name; }
        public void ResetTrigger(string name) => triggers.Remove(name);
        public void Play(string stateName) => state = stateName;
        public void Play(string stateName, int layer, float normalizedTime) => state = stateName;
        public void Rebind() { bools.Clear(); triggers.Clear(); state = ""; }
    }

    public class Camera : Behaviour { }

    public static class Gizmos
    {
        public static Color color;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    /// <summary>Kept in a file, so what was saved is there on the next run.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "unity-standin", "PlayerPrefs.txt");

        /// <summary>Host side: the file the preferences live in.</summary>
        public static string FilePath { get => filePath; set { filePath = value; values = null; } }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(filePath))
                    foreach (string line in File.ReadAllLines(filePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = "i" + value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = "f" + value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => Values[key] = "s" + value;
        public static int GetInt(string key, int defaultValue = 0) => Get(key, 'i', out string v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, 'f', out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, 's', out string v) ? v : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            File.WriteAllLines(filePath, Values.Select(kv => kv.Key + "\t" + kv.Value));
        }

        private static bool Get(string key, char type, out string value)
        {
            value = null;
            if (!Values.TryGetValue(key, out string stored) || stored.Length == 0 || stored[0] != type) return false;
            value = stored.Substring(1);
            return true;
        }
    }
}
