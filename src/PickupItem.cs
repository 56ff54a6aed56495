/*
 * Makes a ground flask or chest that gives random potions once, with collection kept in
 * PlayerPrefs under a key built from uniqueID. Start reads that key and either shows the collected
 * state or resets the object to be interactable. Trigger enter and exit with the Player tag track
 * range and the player's RetroMovement. Update then starts InteractionSequence on the interact
 * input, which plays the player's animation, waits, and calls CollectItem. CollectItem saves the
 * state, rolls loot and passes it to InventoryManager, directly for flasks or through the chest
 * opening sequence.
 */
using UnityEngine;
using System.Collections;
using System;

public class PickupItem : MonoBehaviour
{
    public enum PickupSource { GroundItem, Chest }
    public enum ItemType { HPPotion, RevivePotion }

    [Header("Configuración Principal")]
    public PickupSource sourceType;
    [Tooltip("ID único. Si se deja vacío, se generará uno temporal.")]
    public string uniqueID;

    [Header("Configuración Interacción")]
    [SerializeField] private KeyCode interactKey = KeyCode.E;
    
    [Tooltip("Tiempo de espera para sincronizar con la animación de recoger")]
    [SerializeField] private float interactAnimationDelay = 0.5f;

    /// <summary>
    /// Layer set on spawn; it is replaced by layer 0 once the item is collected or an opened chest
    /// is restored.
    /// </summary>
    [SerializeField] private int interactableLayerIndex = 7; // Default 7 (Interactable)

    [Range(0f, 1f)] public float chestOpenVolume = 1f;

    [Header("Referencias (Solo para Cofres)")]
    public Animator chestAnimator;
    public ParticleSystem chestParticles;
    public AudioClip chestOpenSound;
    public AudioSource audioSource;

    [Header("Ajustes Visuales Cofre")]
    [SerializeField] private float chestParticleDuration = 3f; 
    [Tooltip("Tiempo de espera antes de que aparezca el texto de +Items en pantalla.")]
    [SerializeField] private float chestTextDelay = 1.0f;

    private bool isCollected = false;
    private bool isPlayerInRange = false;
    /// <summary>
    /// Blocks new sequences during the interact delay; it is not reset, since collection follows.
    /// </summary>
    private bool isInteracting = false;
    private RetroMovement playerRef; 

    public bool IsCollected => isCollected;

    void Start()
    {
        if (string.IsNullOrEmpty(uniqueID)) uniqueID = System.Guid.NewGuid().ToString();
        if (audioSource == null) audioSource = GetComponent<AudioSource>();

        // A value of 1 means collected earlier; any other value, including the default 0, treats
        // the item as new.
        int status = PlayerPrefs.GetInt($"PickedUp_{uniqueID}", 0);
        Debug.Log($"[PickupItem] ID: {uniqueID} | Status Load: {status} | Time: {Time.time}");

        if (status == 1)
        {
            isCollected = true;
            HandleAlreadyCollected();
        }
        else
        {
            HandleNotCollected();
        }
    }

    void HandleNotCollected()
    {
        // Siempre ponemos la capa Interactable por defecto al aparecer.
        // Esto limpia cualquier estado anterior.
        gameObject.layer = interactableLayerIndex;

        if (sourceType == PickupSource.Chest)
        {
            if (chestAnimator)
            {
                // Rebinding and playing Idle from time 0 put the chest in its closed pose;
                // clearing Open drops any pending open trigger.
                chestAnimator.Rebind();
                chestAnimator.Play("Idle", 0, 0f);
                chestAnimator.ResetTrigger("Open");
            }
            if (chestParticles) chestParticles.gameObject.SetActive(false);
        }
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (isPlayerInRange && !isCollected && !isInteracting)
        {
            // Interaction is blocked while game time is frozen or the inventory is open.
            if (Time.timeScale == 0f) return; 
            if (InventoryManager.Instance != null && InventoryManager.Instance.IsInventoryOpen) return;

            if (Input.GetKeyDown(interactKey) || Input.GetButtonDown("Submit") || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                StartCoroutine(InteractionSequence());
            }
        }
    }

    IEnumerator InteractionSequence()
    {
        isInteracting = true;
        if (playerRef != null)
        {
            // The animation is asked to last 0.2 s longer than the wait, so it is still playing
            // when the item is collected. LookAt uses the player's own height, so the player turns
            // only on the horizontal plane.
            playerRef.PlayInteractAnimation(interactAnimationDelay + 0.2f);
            playerRef.transform.LookAt(new Vector3(transform.position.x, playerRef.transform.position.y, transform.position.z));
        }
        yield return new WaitForSeconds(interactAnimationDelay);
        CollectItem();
    }

    void HandleAlreadyCollected()
    {
        if (sourceType == PickupSource.GroundItem) 
        {
            // Los frascos simplemente desaparecen (queda Interactable pero inactivo)
            gameObject.SetActive(false); 
        }
        else 
        {
            // Jumps to the end of the Open state (normalized time 1). A chest without an animator
            // keeps the interactable layer.
            if (chestAnimator) 
            {
                chestAnimator.Play("Open", 0, 1); 
                if (chestParticles) chestParticles.gameObject.SetActive(false); 
                
                // IMPORTANTE: Cambiamos la capa a "Default" para que la cámara no lo bloquee.
                gameObject.layer = 0; 
            }
        }
    }

    void CollectItem()
    {
        isCollected = true;
        SaveState();

        int hp = 0, rev = 0;

        if (sourceType == PickupSource.GroundItem)
        {
            // Flask gives exactly one item: an HP potion with 70% chance, otherwise a revive
            // potion.
            if (UnityEngine.Random.value < 0.7f) hp = 1; else rev = 1;
            EntregarRecompensa(hp, rev, true, 0f);
            
            // Auto-apagado para frascos
            gameObject.SetActive(false); 
        }
        else
        {
            // Three 50/50 rolls, so a chest always gives 3 items in total, for example 2 HP and 1
            // revive.
            for(int i=0; i<3; i++) 
            {
                if (UnityEngine.Random.value < 0.5f) hp++; else rev++;
            }
            StartCoroutine(OpenChestSequence(hp, rev));
        }

        // IMPORTANTE: Apagamos la capa Interactable para que la cámara ignore este objeto
        gameObject.layer = 0;
    }

    /// <summary>
    /// Plays the chest sound, animation and particles, gives the loot after 0.5 s with no pickup
    /// sound and with chestTextDelay for the text, then after chestParticleDuration more seconds
    /// stops and hides the particles.
    /// </summary>
    IEnumerator OpenChestSequence(int hp, int revive)
    {
        if (audioSource && chestOpenSound) 
            audioSource.PlayOneShot(chestOpenSound, chestOpenVolume);

        if (chestAnimator) chestAnimator.SetTrigger("Open");

        if (chestParticles)
        {
            chestParticles.gameObject.SetActive(true);
            chestParticles.Play();
        }

        yield return new WaitForSeconds(0.5f); // Delay global para que caigan las items
        EntregarRecompensa(hp, revive, false, chestTextDelay);

        yield return new WaitForSeconds(chestParticleDuration);

        if (chestParticles)
        {
            chestParticles.Stop();
            chestParticles.gameObject.SetActive(false);
        }
    }

    void EntregarRecompensa(int hp, int revive, bool playSound, float delay)
    {
        // Without an InventoryManager the loot is dropped, but the item still counts as collected.
        if (InventoryManager.Instance != null)
            InventoryManager.Instance.AddLoot(hp, revive, playSound, delay);
    }

    void SaveState()
    {
        PlayerPrefs.SetInt($"PickedUp_{uniqueID}", 1);
        // Writes to disk at once, so the collected flag survives a scene change or quit.
        PlayerPrefs.Save(); 
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            isPlayerInRange = true;
            // If the player has no RetroMovement, playerRef is null and the sequence skips the
            // animation but still collects.
            playerRef = other.GetComponent<RetroMovement>();
        }
    }
    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            isPlayerInRange = false;
            playerRef = null;
        }
    }
}
