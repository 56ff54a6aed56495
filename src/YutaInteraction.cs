using UnityEngine;

/// <summary>
/// Plays idle particles and ambient clips in rotation until StopYutaEffects is called. Its trigger
/// tracks whether the player is nearby.
/// </summary>
public class YutaInteraction : MonoBehaviour
{
    [SerializeField] private MenuController menuController;
    
    [Header("Yuta Visuals")]
    [Tooltip("Partículas que se reproducen mientras Yuta espera")]
    [SerializeField] private ParticleSystem idleParticles;

    [Header("Yuta Audio Loop")]
    [Tooltip("Fuente de audio (El componente AudioSource en el objeto)")]
    [SerializeField] private AudioSource audioSource;
    [Tooltip("Lista de sonidos que se reproducirán en secuencia (1 -> 2 -> 3 -> 1...)")]
    [SerializeField] private AudioClip[] ambientSounds;

    public bool IsPlayerNearby { get; private set; } = false;
    
    private int currentSoundIndex = 0;
    private bool isStopped = false;

    void Start()
    {
        // Arranca las partículas si no están activas
        if (idleParticles != null && !idleParticles.isPlaying)
        {
            idleParticles.Play();
        }

        // Iniciar la cadena de audios en secuencia
        if (audioSource != null && ambientSounds.Length > 0)
        {
            // With looping off, isPlaying turns false at the end of each clip, which Update uses
            // to advance to the next.
            audioSource.loop = false; // Desactivar el loop individual para poder hacer nuestra rotación
            PlayNextSound();
        }
    }

    void Update()
    {
        // Once stopped, the audio is never restarted.
        if (isStopped) return;

        // Verifica si la fuente de audio terminó de reproducir el clip actual
        if (audioSource != null && ambientSounds.Length > 0 && !audioSource.isPlaying)
        {
            PlayNextSound();
        }
    }

    private void PlayNextSound()
    {
        // Asigna el audio con base en nuestro índice actual
        audioSource.clip = ambientSounds[currentSoundIndex];
        audioSource.Play();

        // Incrementa el índice para el siguiente audio
        currentSoundIndex++;
        
        // Si llegamos al último audio, regresamos al primero
        if (currentSoundIndex >= ambientSounds.Length)
        {
            currentSoundIndex = 0;
        }
    }

    public void StopYutaEffects()
    {
        isStopped = true;
        // Detener las partículas
        if (idleParticles != null)
        {
            idleParticles.Stop();
        }
        
        // Detener el audio
        if (audioSource != null)
        {
            audioSource.Stop();
        }
    }

    void OnTriggerEnter(Collider other)
    {
        // Only colliders tagged "Player" count. This object's collider must be a trigger.
        if (other.CompareTag("Player"))
        {
            IsPlayerNearby = true;
            if (menuController != null) menuController.SetNearYuta(true);
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            IsPlayerNearby = false;
            if (menuController != null) menuController.SetNearYuta(false);
        }
    }
}
