using UnityEngine;
using System.Collections;

/// <summary>
/// Fades a full-screen overlay to black and back. It runs on unscaled time, because menus fade while
/// timeScale is 0. One per scene; Instance is the current scene's.
/// </summary>
public class FadeManager : MonoBehaviour
{
    public static FadeManager Instance { get; private set; }

    [Header("Overlay")]
    [Tooltip("CanvasGroup de la imagen negra a pantalla completa")]
    [SerializeField] private CanvasGroup fadeCanvasGroup;

    [Header("Durations")]
    public float fadeOutDuration = 1f;
    public float fadeInDuration = 1f;

    void Awake()
    {
        Instance = this;
    }

    public void FadeToBlack(System.Action onComplete)
    {
        StartCoroutine(Fade(1f, fadeOutDuration, onComplete));
    }

    public void FadeToClear(System.Action onComplete)
    {
        StartCoroutine(Fade(0f, fadeInDuration, onComplete));
    }

    /// <summary>
    /// Lerps the overlay's alpha to targetAlpha, lands exactly on it, then calls onComplete when it
    /// is set.
    /// </summary>
    IEnumerator Fade(float targetAlpha, float duration, System.Action onComplete)
    {
        if (fadeCanvasGroup != null)
        {
            float startAlpha = fadeCanvasGroup.alpha;
            float timer = 0f;
            while (timer < duration)
            {
                timer += Time.unscaledDeltaTime;
                fadeCanvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, timer / duration);
                yield return null;
            }
            fadeCanvasGroup.alpha = targetAlpha;
        }

        if (onComplete != null) onComplete();
    }
}
