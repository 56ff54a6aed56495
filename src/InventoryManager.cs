/*
 * Keeps the player's two potion counts in one instance that survives scene loads, stores them in
 * PlayerPrefs, and drives the HUD built around them: a toggled inventory panel, a floating pickup
 * message, an inventory button prompt and a contextual action prompt. A copy created by a later
 * scene hands its own UI objects to the kept instance through RefreshReferences and then destroys
 * itself. Other code reports state through SetActionPrompt, SetPlayerMoving, AddLoot and
 * UsePotion. Update, in the scene named "Exploration" only, watches input to swap prompt sprites,
 * time the hiding of the button prompt and toggle the panel. Loot, use and reset write the counts
 * to PlayerPrefs and save them straight away.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class InventoryManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake. Later copies leave it in place and pass their references
    /// to it.
    /// </summary>
    public static InventoryManager Instance { get; private set; }

    // ────────────────────────────────
    // TIPOS DE ACCIÓN
    // ────────────────────────────────
    public enum ActionPromptType
    {
        None,
        PickUp,
        Open,
        Talk,
        Break
    }

    /// <summary>
    /// Holds the last type given to SetActionPrompt. It stays set while movement or the open panel
    /// hides the prompt, so the same label returns once those clear.
    /// </summary>
    private ActionPromptType currentActionType = ActionPromptType.None;

    [Header("Potions Count")]
    [SerializeField] private int initialHPPotions = 5;
    [SerializeField] private int initialRevivePotions = 3;
    /// <summary>
    /// Live counts, read from PlayerPrefs in LoadPotions and changed only through AddLoot,
    /// UsePotion and ResetInventory.
    /// </summary>
    private int _hpPotions;
    private int _revivePotions;
    /// <summary>
    /// Upper bound for each count, applied in AddLoot. For example, 97 plus 5 stores 99.
    /// </summary>
    [SerializeField] private int maxPotions = 99;

    [Header("Potion Effects")]
    [SerializeField] private int healAmount = 20;
    [SerializeField] private int reviveAmount = 20;
    
    [Header("UI - HUD")]
    [SerializeField] private TextMeshProUGUI potionText;
    /// <summary>
    /// Seconds the floating pickup message stays visible after its start delay.
    /// </summary>
    [SerializeField] private float showTextDuration = 2.5f; 

    [Header("UI - Inventory Panel")]
    [SerializeField] private GameObject inventoryPanel;
    [SerializeField] private TextMeshProUGUI healPotionInventoryText;
    [SerializeField] private TextMeshProUGUI revivePotionInventoryText;

    [Header("UI - Inventory Button")]
    [SerializeField] private Image promptInventory;
    [SerializeField] private TextMeshProUGUI promptTextClosed;
    [SerializeField] private TextMeshProUGUI promptTextOpen;

    [SerializeField] private Sprite keyboardInventorySprite;
    [SerializeField] private Sprite controllerInventorySprite;

    [Header("UI - Action Prompts")]
    [SerializeField] private GameObject actionPanel;
    [SerializeField] private Image actionIcon;
    
    [Header("Action Text")]
    [SerializeField] private TextMeshProUGUI pickUpText;
    [SerializeField] private TextMeshProUGUI openText;
    [SerializeField] private TextMeshProUGUI talkText;
    [SerializeField] private TextMeshProUGUI breakText;
    
    [Header("Action Sprites")]
    [SerializeField] private Sprite interactKeySprite;
    [SerializeField] private Sprite interactPadSprite;
    [SerializeField] private Sprite breakKeySprite; 
    [SerializeField] private Sprite breakPadSprite;

    private bool inventoryPanelActive = false;
    private bool isPlayerMoving = false;

    [Header("UI General Settings")]
    [SerializeField] private float promptHideDelay = 0.5f;
    /// <summary>
    /// Counts down from promptHideDelay while the player moves. A value at or below zero means no
    /// hide is pending.
    /// </summary>
    private float hidePromptTimer;
    /// <summary>
    /// Chooses between keyboard and pad sprites. Only DetectInputMethodAndUpdatePrompt flips it.
    /// </summary>
    private bool lastInputWasController = false;

    [Header("Audio")]
    [SerializeField] private AudioClip pickupSound;
    [SerializeField] private AudioClip openInventorySound;
    [SerializeField] private AudioClip closeInventorySound;
    [Range(0f, 1f)]
    [SerializeField] private float pickupVolume = 1f;
    private AudioSource audioSource;

    /// <summary>
    /// Totals shown by the floating message. They pile up across pickups until a message runs to
    /// its end, so two single pickups within its display time read "+2".
    /// </summary>
    private int visualHpAccumulator = 0;
    private int visualReviveAccumulator = 0;
    /// <summary>
    /// The running ShowTextSequence, kept so that a new pickup can stop it and restart the timing.
    /// </summary>
    private Coroutine currentTextCoroutine;

    public int HealAmount => healAmount;
    public int ReviveAmount => reviveAmount;
    
    public int hpPotions => _hpPotions;
    public int revivePotions => _revivePotions;

    public bool IsInventoryOpen => inventoryPanelActive;

    // ============================================================
    // AWAKE
    // ============================================================
    void Awake()
    {
        // The first instance keeps its object across scene loads and reads the counts. A copy in a
        // newly loaded scene gives its serialized UI fields to the kept instance and then removes
        // its own object, so each scene supplies fresh UI while one set of counts persists.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            LoadPotions();
        }
        else
        {
            Instance.RefreshReferences(inventoryPanel, healPotionInventoryText, revivePotionInventoryText, promptInventory, potionText, 
                                       promptTextClosed, promptTextOpen, actionPanel, actionIcon, pickUpText, openText, talkText, breakText);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Rebinds every scene UI object and sets the panel to closed and the prompts to their idle
    /// state. It then reloads the counts from PlayerPrefs, so the kept instance picks up any values
    /// saved or reset while the scene changed.
    /// </summary>
    public void RefreshReferences(
        GameObject panel, TextMeshProUGUI healTxt, TextMeshProUGUI reviveTxt, Image prompt, 
        TextMeshProUGUI floatTxt, TextMeshProUGUI txtClosed, TextMeshProUGUI txtOpen,
        GameObject actPanel, Image actIcon, TextMeshProUGUI pickTxt, TextMeshProUGUI opnTxt, TextMeshProUGUI tlkTxt, TextMeshProUGUI brkTxt)
    {
        inventoryPanel = panel; healPotionInventoryText = healTxt; revivePotionInventoryText = reviveTxt; promptInventory = prompt;
        potionText = floatTxt; promptTextClosed = txtClosed; promptTextOpen = txtOpen;
        actionPanel = actPanel; actionIcon = actIcon; pickUpText = pickTxt; openText = opnTxt; talkText = tlkTxt; breakText = brkTxt;

        if (inventoryPanel != null) inventoryPanel.SetActive(false);
        if (potionText != null) potionText.gameObject.SetActive(false);
        if (actionPanel != null) actionPanel.SetActive(false);
        // The panel object was just hidden, so the flag is cleared to match. Without this, the
        // next H press would flip the flag to false and leave a hidden panel hidden.
        inventoryPanelActive = false;
        
        UpdateInventoryPromptSprite();

        LoadPotions();
        
        if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(true);
        if (promptTextOpen != null) promptTextOpen.gameObject.SetActive(false);
    }

    void Start()
    {
        // Only the kept instance sets up audio and the initial UI, because a copy is destroyed in
        // Awake.
        if (Instance == this) 
        {
            audioSource = GetComponent<AudioSource>();
            // PlaySound drops every clip while this is null, so a source is added if the object
            // has none.
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();

            if (inventoryPanel != null) inventoryPanel.SetActive(false);
            if (potionText != null) potionText.gameObject.SetActive(false);
            if (actionPanel != null) actionPanel.SetActive(false);
            
            if (promptInventory != null) 
            {
                promptInventory.gameObject.SetActive(true);
                UpdateInventoryPromptSprite();
            }

            if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(true);
            if (promptTextOpen != null) promptTextOpen.gameObject.SetActive(false);
        }
    }

    // ============================================================
    // UPDATE
    // ============================================================
    void Update()
    {
        // All per-frame prompt and input handling runs only in the scene with this exact name.
        if (SceneManager.GetActiveScene().name != "Exploration") return;

        // While the game is paused or an encounter is running, the action prompt is hidden and
        // input is ignored. The button prompt and its hide timer are left as they are.
        MenuController menu = FindObjectOfType<MenuController>();
        if (menu != null && menu.IsGamePaused)
        {
            if (actionPanel != null) actionPanel.SetActive(false);
            return; 
        }

        EncounterSystem encounter = FindObjectOfType<EncounterSystem>();
        if (encounter != null && encounter.IsEncounterActive)
        {
            if (actionPanel != null) actionPanel.SetActive(false);
            return; 
        }

        DetectInputMethodAndUpdatePrompt();
        UpdatePromptVisibility();

        // H on the keyboard or pad button 3 toggles the panel and gives the button prompt a short
        // press animation.
        if (Input.GetKeyDown(KeyCode.H) || Input.GetKeyDown(KeyCode.JoystickButton3))
        {
            ToggleInventoryPanel();
            if (promptInventory != null)
            {
                StartCoroutine(AnimatePromptScale(promptInventory));
            }
        }
    }

    // ============================================================
    // MANEJO DEL PANEL DE ACCIÓN CONTEXTUAL
    // ============================================================
    public void SetActionPrompt(ActionPromptType type)
    {
        // Other code reports the nearby interaction here. Passing None hides the action prompt.
        currentActionType = type;
        UpdateActionPromptVisuals();
    }

    public void TriggerActionAnimation()
    {
        // Only a visible action prompt is animated, so a press while it is hidden has no visual
        // effect.
        if (actionPanel != null && actionPanel.activeSelf && actionIcon != null)
        {
            StartCoroutine(AnimatePromptScale(actionIcon));
        }
    }

    private void UpdateActionPromptVisuals()
    {
        if (actionPanel == null) return;

        // Movement, an open inventory or no action hides the panel without clearing
        // currentActionType.
        if (currentActionType == ActionPromptType.None || isPlayerMoving || inventoryPanelActive)
        {
            actionPanel.SetActive(false);
            return;
        }

        actionPanel.SetActive(true);

        // All four labels are hidden first, so that only the one matching the action stays
        // visible.
        if (pickUpText != null) pickUpText.gameObject.SetActive(false);
        if (openText != null) openText.gameObject.SetActive(false);
        if (talkText != null) talkText.gameObject.SetActive(false);
        if (breakText != null) breakText.gameObject.SetActive(false);

        switch (currentActionType)
        {
            case ActionPromptType.PickUp:
                if (pickUpText != null) pickUpText.gameObject.SetActive(true);
                break;
            case ActionPromptType.Open:
                if (openText != null) openText.gameObject.SetActive(true);
                break;
            case ActionPromptType.Talk:
                if (talkText != null) talkText.gameObject.SetActive(true);
                break;
            case ActionPromptType.Break:
                if (breakText != null) breakText.gameObject.SetActive(true);
                break;
        }

        // This call sets the action icon to the interact or break sprite for the current device.
        // The label switch above never touches the icon, so the call is needed.
        UpdateInventoryPromptSprite();
    }

    // ============================================================
    // GESTIÓN DE LOOT
    // ============================================================
    
    public void AddLoot(int hpToAdd, int reviveToAdd, bool playPickupSound = true, float textDelay = 0f)
    {
        // A count rises only for a positive amount while it is below the cap, and the result is
        // then clamped with Mathf.Min. With 98 stored and a cap of 99, adding 3 stores 99.
        // Negative amounts are ignored.
        bool changed = false;

        if (hpToAdd > 0 && _hpPotions < maxPotions)
        {
            _hpPotions = Mathf.Min(_hpPotions + hpToAdd, maxPotions);
            PlayerPrefs.SetInt("HealPotions", _hpPotions);
            changed = true;
        }

        if (reviveToAdd > 0 && _revivePotions < maxPotions)
        {
            _revivePotions = Mathf.Min(_revivePotions + reviveToAdd, maxPotions);
            PlayerPrefs.SetInt("RevivePotions", _revivePotions);
            changed = true;
        }

        if (changed)
        {
            // One save covers both keys. The panel texts are refreshed only while the panel is
            // open, because opening it refreshes them anyway.
            PlayerPrefs.Save();
            if (inventoryPanelActive) UpdateInventoryPanelTexts();
        }

        if (playPickupSound) PlaySound(pickupSound, pickupVolume);
        
        // textDelay postpones only the message; the counts above are already stored.
        UpdateFloatingText(hpToAdd, reviveToAdd, textDelay);
    }

    private void UpdateFloatingText(int hp, int revive, float delay)
    {
        if (potionText == null) return;

        // New amounts add to any message still on screen. Stopping the running sequence keeps the
        // totals, so the restarted one shows the sum and waits the full delay and duration again.
        visualHpAccumulator += hp;
        visualReviveAccumulator += revive;

        if (currentTextCoroutine != null) StopCoroutine(currentTextCoroutine);
        currentTextCoroutine = StartCoroutine(ShowTextSequence(delay));
    }

    private IEnumerator ShowTextSequence(float startDelay)
    {
        if (startDelay > 0) yield return new WaitForSeconds(startDelay);

        string textToShow = "";

        // A line is added only for a positive total, and the two lines are split by a newline.
        // When both totals are zero, the text is set empty but is still shown.
        if (visualHpAccumulator > 0)
        {
            textToShow += $"+{visualHpAccumulator} Sakura Blessing";
        }

        if (visualReviveAccumulator > 0)
        {
            if (textToShow.Length > 0) textToShow += "\n";
            textToShow += $"+{visualReviveAccumulator} Fujin's Breath";
        }

        potionText.text = textToShow;
        potionText.gameObject.SetActive(true);

        yield return new WaitForSeconds(showTextDuration);

        // The reference is checked again because RefreshReferences can replace it during the wait.
        if (potionText != null) potionText.gameObject.SetActive(false);
        
        // Totals are cleared only when a message runs to its end, never when it is stopped early.
        visualHpAccumulator = 0;
        visualReviveAccumulator = 0;
        currentTextCoroutine = null;
    }

    /// <summary>
    /// Every type other than HPPotion adds a revive potion.
    /// </summary>
    public void AddPotion(PickupItem.ItemType type)
    {
        if (type == PickupItem.ItemType.HPPotion) AddLoot(1, 0); 
        else AddLoot(0, 1);
    }

    public void UsePotion(PickupItem.ItemType type)
    {
        // At zero a count stays as it is, and PlayerPrefs.Save still runs.
        switch (type)
        {
            case PickupItem.ItemType.HPPotion:
                if (_hpPotions > 0) { _hpPotions--; PlayerPrefs.SetInt("HealPotions", _hpPotions); }
                break;
            case PickupItem.ItemType.RevivePotion:
                if (_revivePotions > 0) { _revivePotions--; PlayerPrefs.SetInt("RevivePotions", _revivePotions); }
                break;
        }
        PlayerPrefs.Save();
        if (inventoryPanelActive) UpdateInventoryPanelTexts();
    }

    // ============================================================
    // PERSISTENCIA
    // ============================================================
    private void LoadPotions()
    {
        // While "NewGameStarted" is 1 and no count has been saved since New Game cleared the save,
        // the stock starts from the initial counts; later loads keep what was saved since then.
        if (PlayerPrefs.GetInt("NewGameStarted", 0) == 1 && !PlayerPrefs.HasKey("HealPotions"))
        {
            PlayerPrefs.DeleteKey("HealPotions"); PlayerPrefs.DeleteKey("RevivePotions");
            _hpPotions = initialHPPotions; _revivePotions = initialRevivePotions;
            PlayerPrefs.SetInt("HealPotions", _hpPotions);
            PlayerPrefs.SetInt("RevivePotions", _revivePotions);
        }
        else
        {
            // Missing keys fall back to the initial counts, and nothing is written back in that
            // case.
            _hpPotions = PlayerPrefs.GetInt("HealPotions", initialHPPotions);
            _revivePotions = PlayerPrefs.GetInt("RevivePotions", initialRevivePotions);
        }
    }

    /// <summary>
    /// Flips the open flag and the panel together. Opening refreshes the counts and swaps the
    /// button label. Closing shows the idle prompt only if the player is standing still.
    /// </summary>
    private void ToggleInventoryPanel()
    {
        if (inventoryPanel == null) return;

        inventoryPanelActive = !inventoryPanelActive;
        inventoryPanel.SetActive(inventoryPanelActive);

        if (inventoryPanelActive)
        {
            UpdateInventoryPanelTexts();
            if (promptInventory != null) promptInventory.gameObject.SetActive(true);
            if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(false);
            if (promptTextOpen != null) promptTextOpen.gameObject.SetActive(true);
            PlaySound(openInventorySound);
        }
        else
        {
            if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(!isPlayerMoving);
            if (promptTextOpen != null) promptTextOpen.gameObject.SetActive(false);
            
            if (promptInventory != null) 
                promptInventory.gameObject.SetActive(!isPlayerMoving);
                
            PlaySound(closeInventorySound);
        }
        
        // Re-evaluates the action prompt, which hides while the panel is open and comes back on
        // close if an action is still set.
        UpdateActionPromptVisuals();
    }

    private void PlaySound(AudioClip clip, float volume = 1f)
    {
        // Any sound requested before Start has found or added the source is dropped.
        if (clip != null && audioSource != null) audioSource.PlayOneShot(clip, volume);
    }

    private void UpdateInventoryPanelTexts()
    {
        if (healPotionInventoryText != null) healPotionInventoryText.text = $"Sakura Blessing x{_hpPotions}";
        if (revivePotionInventoryText != null) revivePotionInventoryText.text = $"Fujin's Breath x{_revivePotions}";
    }

    /// <summary>
    /// Starting to move hides the action prompt at once but only arms the timer for the button
    /// prompt. Stopping shows both again and clears the timer. While the panel is open, the button
    /// prompt is left alone.
    /// </summary>
    public void SetPlayerMoving(bool moving)
    {
        isPlayerMoving = moving;

        if (moving)
        {
            if (actionPanel != null) actionPanel.SetActive(false);
            
            if (!inventoryPanelActive)
            {
                hidePromptTimer = promptHideDelay;
            }
        }
        else
        {
            UpdateActionPromptVisuals();
            
            if (!inventoryPanelActive)
            {
                if (promptInventory != null) promptInventory.gameObject.SetActive(true);
                if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(true);
                hidePromptTimer = 0f;
            }
        }
    }

    /// <summary>
    /// Runs each frame from Update. With promptHideDelay at 0.5, the prompt hides after about half
    /// a second of continuous movement, and nothing more happens until SetPlayerMoving arms the
    /// timer again. When the player is not moving, a hidden prompt is shown again.
    /// </summary>
    private void UpdatePromptVisibility()
    {
        if (promptInventory == null || inventoryPanelActive) return;

        if (isPlayerMoving)
        {
            if (hidePromptTimer > 0f)
            {
                hidePromptTimer -= Time.deltaTime;
                if (hidePromptTimer <= 0f)
                {
                    promptInventory.gameObject.SetActive(false);
                    if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            if (!promptInventory.gameObject.activeSelf)
            {
                promptInventory.gameObject.SetActive(true);
                if (promptTextClosed != null) promptTextClosed.gameObject.SetActive(true);
            }
        }
    }

    private void DetectInputMethodAndUpdatePrompt()
    {
        // Only these keys count as keyboard use. Other keys leave the current sprite choice
        // unchanged.
        bool onKeyboard =
            Input.GetKey(KeyCode.H) ||
            Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.S) ||
            Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.Escape) ||
            Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow) || 
            Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.RightArrow);

        bool onController = false;

        for (KeyCode code = KeyCode.Joystick1Button0; code <= KeyCode.Joystick1Button19; code++)
        {
            // These key codes cover the first pad's twenty buttons; the loop stops at the first
            // held button, so one is enough to mark controller input.
            if (Input.GetKey(code))
            {
                onController = true;
                break;
            }
        }

        // Axis movement counts as pad input only when no listed key or pad button is held, and
        // readings of 0.2 or less are ignored.
        if (!onController && !onKeyboard)
        {
            if (Mathf.Abs(Input.GetAxisRaw("Horizontal")) > 0.2f || Mathf.Abs(Input.GetAxisRaw("Vertical")) > 0.2f)
                onController = true;
        }

        // Sprites change only when the device changes, not every frame. If both devices are
        // detected in one frame, the choice flips: pad wins after keyboard use, and keyboard wins
        // after pad use.
        if (onController && !lastInputWasController)
        {
            lastInputWasController = true;
            UpdateInventoryPromptSprite();
        }
        else if (onKeyboard && lastInputWasController)
        {
            lastInputWasController = false;
            UpdateInventoryPromptSprite();
        }
    }

    /// <summary>
    /// A missing pad sprite falls back to the keyboard sprite. For None, the action icon keeps its
    /// previous sprite.
    /// </summary>
    private void UpdateInventoryPromptSprite()
    {
        if (promptInventory != null)
        {
            if (lastInputWasController && controllerInventorySprite != null)
                promptInventory.sprite = controllerInventorySprite;
            else if (keyboardInventorySprite != null)
                promptInventory.sprite = keyboardInventorySprite;
        }

        if (actionIcon != null)
        {
            if (currentActionType == ActionPromptType.PickUp || 
                currentActionType == ActionPromptType.Open || 
                currentActionType == ActionPromptType.Talk)
            {
                actionIcon.sprite = lastInputWasController ? interactPadSprite : interactKeySprite;
            }
            else if (currentActionType == ActionPromptType.Break)
            {
                actionIcon.sprite = lastInputWasController ? breakPadSprite : breakKeySprite;
            }
        }
    }

    /// <summary>
    /// Infers the resting scale from the current one: above 0.8 on x it counts as 1, otherwise as
    /// 0.5. The prompt shrinks to 90% for 0.1 seconds, for example from 1 to 0.9 or from 0.5 to
    /// 0.45, then returns to the resting value.
    /// </summary>
    private IEnumerator AnimatePromptScale(Image prompt)
    {
        if (prompt == null) yield break;

        var rt = prompt.rectTransform;
        float defaultScale = 0.5f; 
        
        if (rt.localScale.x > 0.8f) defaultScale = 1f; 

        float smallScale = defaultScale * 0.9f; 

        rt.localScale = Vector3.one * smallScale;
        yield return new WaitForSeconds(0.1f);
        rt.localScale = Vector3.one * defaultScale;
    }
    
    /// <summary>
    /// Sets both counts to the initial values and saves them. Because the keys then exist, later
    /// LoadPotions calls read these saved values instead of taking the New Game branch. The panel
    /// texts are rewritten even while the panel is closed.
    /// </summary>
    public void ResetInventory()
    {
        _hpPotions = initialHPPotions;
        _revivePotions = initialRevivePotions;
        
        PlayerPrefs.DeleteKey("HealPotions");
        PlayerPrefs.DeleteKey("RevivePotions");
        PlayerPrefs.SetInt("HealPotions", _hpPotions);
        PlayerPrefs.SetInt("RevivePotions", _revivePotions);
        PlayerPrefs.Save();

        UpdateInventoryPanelTexts();
        Debug.Log("InventoryManager: Estado reseteado correctamente.");
    }
}
