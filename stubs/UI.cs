// Stand-in for the Unity engine: UI, TextMeshPro, video and scene management, as state the host can show.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Sprite : Object
    {
        /// <summary>A blank placeholder sprite with a name.</summary>
        public static Sprite Create(string name) => new Sprite { name = name };
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class AsyncOperation
    {
        internal string sceneName;
        public bool allowSceneActivation = true;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { public Sprite sprite; }
    public class RawImage : Graphic { }
    public class Text : Graphic { public string text = ""; }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text = ""; }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Video
{
    /// <summary>Plays for its length on unscaled time, then raises loopPointReached.</summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;
        /// <summary>Host side: the clip's length in seconds.</summary>
        public double length = 1.0;
        private bool playing;
        private double startedAt;

        public bool isPlaying => playing;
        public void Play() { playing = true; startedAt = Time.unscaledTimeAsDouble; }
        public void Stop() => playing = false;

        internal override void EngineTick()
        {
            if (!playing || Time.unscaledTimeAsDouble - startedAt < length) return;
            playing = false;
            loopPointReached?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.activeScene };

        /// <summary>Loads at the end of the frame.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestLoad(sceneName);

        /// <summary>Switches at the end of a frame once allowSceneActivation is true.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            Engine.pendingAsync = new AsyncOperation { sceneName = sceneName };
            return Engine.pendingAsync;
        }
    }
}
