/*
 * Runs a turn-based battle between the party members Kohaku and Tori and one to three randomly
 * spawned enemies, from loading saved HP/SP to victory or game over. Start restores stats and
 * launches BeginBattle, which hands control to PlayerTurn or EnemyTurn. Each chosen action ends in
 * AdvanceTurnAfterAnimation, which opens the menu for the next living character or starts
 * EnemyTurn, and EnemyTurn loops back to PlayerTurn. Update reads keyboard or controller input
 * each frame and routes it to the command, item, help or game-over menus. Buff and defend counters
 * tick once per round at the start of PlayerTurn, and HP/SP go to PlayerPrefs at several points,
 * including victory.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Every timed step here (turn advance, effects, popups, fades) runs as a coroutine on this
/// component. The battle flow therefore depends on this object staying active from Start until the
/// scene changes.
/// </summary>
public class CombatManager : MonoBehaviour
{
    // --- Setup Enemigos ---
    [System.Serializable]
    public class EnemyType
    {
        /// <summary>
        /// Besides going to EnemyController.Initialize with the rest of this record, typeName picks
        /// a spawn rotation offset in SpawnEnemies. "TeaPot" is turned -180° and "Grave" -90° about
        /// Y; any other name keeps the spawn point's rotation unchanged.
        /// </summary>
        public string typeName;
        public GameObject prefab;
        /// <summary>
        /// These combat numbers reach the enemy only through Initialize. After spawning, this
        /// manager reads nothing from an enemy except its currentHP and name.
        /// </summary>
        public int totalHP;
        public int attackMin;
        public int attackMax;
        public int heavyMin;
        public int heavyMax;
        
        [Header("FX Config")]
        public GameObject deathParticlesPrefab;
        [Tooltip("Retraso para sincronizar el sonido o particula con la animacion de hit")]
        public float hitAnimationDelay;
        public AudioClip deathSound;
        
        [Tooltip("Tiempo que se queda el enemigo visible haciendo la animación de Hit/Muerte antes de desaparecer")]
        public float destroyDelay = 1.0f; 

        public float attackImpactDelay = 0.2f;
        public float kohakuParticleDelay = 0.2f;
        public float toriParticleDelay = 0.2f;
    }

    /// <summary>
    /// Each spawned enemy draws its type uniformly from this array, so the same type can appear
    /// more than once. The array needs at least one entry for the draw to have something to index.
    /// </summary>
    [Header("Enemy Setup")]
    [Tooltip("De 1 a 3 enemigos se spawnean al inicio")]
    public EnemyType[] enemyTypes;
    /// <summary>
    /// The i-th spawned enemy stands at spawn point i. Because the enemy count is capped by both 3
    /// and the array length, points after the third are never used.
    /// </summary>
    [Tooltip("Drag&Carga tantos puntos como quieras; usaremos los primeros N")]
    public Transform[] enemySpawnPoints;
    /// <summary>
    /// Rebuilt by SpawnEnemies at battle start. Dead enemies stay in the list, so every scan
    /// filters on a non-null entry with currentHP above 0; Unity's null check also treats destroyed
    /// objects as null.
    /// </summary>
    private List<EnemyController> enemies = new List<EnemyController>();

    // --- Turn Texts ---
    [Header("Combat Texts")]
    public GameObject ambushText;
    public GameObject firstStrikeText;
    public GameObject playerTurnText;
    public GameObject enemyTurnText;
    public GameObject battleCompleteText;
    /// <summary>
    /// While this panel is active, Update hands every frame to HandleGameOverInput and skips all
    /// battle input.
    /// </summary>
    [Header("Game Over")]
    public GameObject gameOverPanel;

    /// <summary>
    /// UpdateCommandIconScales sizes these icons, 1.25 at rest and 1.75 for the selected one.
    /// UpdateCommandIcons swaps the attack and skill sprites for the acting character.
    /// </summary>
    [Header("Command Icons")]
    public RectTransform attackIcon;
    public RectTransform skillIcon;
    public RectTransform defendIcon;
    public RectTransform itemsIcon;

    // --- Scene Names ---
    [Header("Scene Names")]
    public string explorationSceneName = "Exploration";
    /// <summary>
    /// The exploration scene is loaded by name at the end of HandleVictory. The title scene name is
    /// passed to GameSession.ExitToTitle when Exit is chosen on the game-over screen.
    /// </summary>
    public string titleScreenSceneName = "TitleScreen";

    /// <summary>
    /// On victory this wait comes after the 3 s battle-complete text. On defeat it comes between
    /// the music fade start and the fade to black.
    /// </summary>
    [Header("Victory/Defeat Transitions")]
    [Tooltip("Delay antes del fade out al ganar o perder (segundos)")]
    public float transitionDelay = 1f;

    // --- Stats ---
    [Header("Stats")]
    public int kohakuCurrentHP = 300, kohakuTotalHP = 300;
    /// <summary>
    /// Start overwrites all four current values, either with the totals on a new game or with the
    /// saved PlayerPrefs values. The inspector values for current HP/SP therefore have no effect at
    /// runtime; only the totals matter.
    /// </summary>
    public int kohakuCurrentSP = 10,  kohakuTotalSP = 10;
    public int toriCurrentHP   = 200, toriTotalHP   = 200;
    public int toriCurrentSP   = 15,  toriTotalSP   = 15;
    
    /// <summary>
    /// UpdateHUD uses this color on the HP text while HP is 0. SetCharacterUIDead applies it to the
    /// name and SP texts when a character falls.
    /// </summary>
    [Header("Dead UI Color")]
    [Tooltip("Color para toda la UI de un personaje cuando está muerto")]
    [SerializeField] private Color deadUIColor = Color.gray;
    
    // --- Kohaku Params ---
    [Header("Kohaku Combat Settings")]
    public int kohakuAttackMinDamage = 8;
    /// <summary>
    /// Damage ranges are inclusive at both ends. Callers pass max + 1 to the int overload of
    /// Random.Range, whose upper bound is exclusive, so the defaults roll 8 to 12 for Kohaku's
    /// attack and 18 to 22 for the skill.
    /// </summary>
    public int kohakuAttackMaxDamage = 12;
    public int kohakuSkillMinDamage = 18;
    public int kohakuSkillMaxDamage = 22;
    public int kohakuSkillCost = 2;
    /// <summary>
    /// This chance is rolled only while Kohaku's own buff counter is above zero. With 0.5,
    /// Random.value &lt; 0.5 adds a second, different target about half the time. The extra hit is
    /// dropped when only one enemy is alive.
    /// </summary>
    [Tooltip("Probabilidad (0.0 a 1.0) de golpear a 2 enemigos con Skill si el buff está activo")]
    [Range(0.0f, 1.0f)]
    public float kohakuSkillMultiHitChance = 0.5f; // 50% default chance y 2 victimas

    
    // --- Tori Params ---
    [Header("Tori Combat Settings")]
    public int toriAttackMinDamage = 6;
    public int toriAttackMaxDamage = 10;
    /// <summary>
    /// ExecuteSkill turns this percent into damageBuffMultiplier = 1 + percent / 100, so 25 gives
    /// 1.25. A buffed attack roll of 11 then deals RoundToInt(13.75) = 14.
    /// </summary>
    public int toriBuffDamagePercent = 25;
    /// <summary>
    /// ExecuteSkill stores duration + 1 because PlayerTurn decrements the counter at the start of
    /// each player phase. With 2, the counter reads 3 right after the cast, then 2 and 1 during the
    /// next two phases (buffed), and reaches 0 at the start of the third.
    /// </summary>
    public int toriBuffDuration = 2;
    /// <summary>
    /// A skill is refused when current SP is below its cost. No SP is spent, the command name
    /// flashes, and the menu stays open.
    /// </summary>
    public int toriSkillCost = 2;
    
    // --- Defend Params ---
    [Header("Defend Settings")]
    public int defendDamageReductionPercent = 50;
    /// <summary>
    /// The damage reduction uses integer math in ApplyDamageToKohaku/Tori, so 15 damage at 50%
    /// becomes 15 * 50 / 100 = 7. The SP recovery is clamped at total SP, and the popup shows only
    /// the gain: 9/10 SP plus 2 shows +1.
    /// </summary>
    public int defendSPRecovery = 2;
    /// <summary>
    /// With 1, the counter set during a player phase is above zero through the following EnemyTurn,
    /// so that turn's hits are reduced. The next PlayerTurn then drops it to 0 and clears the
    /// shield particles.
    /// </summary>
    public int defendDuration = 1; // Duración exacta al estilo buff: Se aplica en turno X y cura el turno X+1
    /// <summary>
    /// Both characters share this one multiplier, but each applies it only while its own buff
    /// counter is above zero. The value left over after a buff expires is never read, because those
    /// counters gate it.
    /// </summary>
    private float damageBuffMultiplier = 1f;

    // --- UI Elements ---
    [Header("UI Elements")]
    public GameObject commandMenu;
    /// <summary>
    /// The item panel turns interactivity and raycasts off here while it is open. Closing the
    /// panel, using an item or advancing the turn turns them back on.
    /// </summary>
    public CanvasGroup commandMenuCanvasGroup;
    public Image characterPortrait;
    public Sprite kohakuPortrait;
    public Sprite toriPortrait;
    public TextMeshProUGUI commandNameText;
    public GameObject itemsPanel;
    /// <summary>
    /// Item index 0 maps to healCountText and index 1 to reviveCountText, both in UpdateItemPanelUI
    /// and in FlashSingleItemText.
    /// </summary>
    public TextMeshProUGUI healCountText;
    public TextMeshProUGUI reviveCountText;
    
    [Header("Command Icon Sprites - Kohaku")]
    public Sprite kohakuAttackIconSprite;
    public Sprite kohakuSkillIconSprite;

    [Header("Command Icon Sprites - Tori")]
    public Sprite toriAttackIconSprite;
    public Sprite toriSkillIconSprite;
    
    [Header("Floating Text Elements")]
    public TextMeshProUGUI kohakuFloatingText;
    public TextMeshProUGUI toriFloatingText;
    
    [Header("Floating Text Settings")]
    public float textScaleDuration = 0.3f;
    public float textActiveDuration = 1.0f;
    public float textFadeDuration = 0.5f;
    [Tooltip("Retraso antes de mostrar el texto de Daño")]
    public float textDamageDelay = 0f;
    [Tooltip("Retraso antes de mostrar el texto de Curación (Heal/Revive)")]
    public float textHealDelay = 0.5f;
    [Tooltip("Retraso antes de mostrar el texto de SP")]
    public float textSpDelay = 0.2f;

    [Header("Flash Colors")]
    [Tooltip("Color de parpadeo del nombre de comando en error")]
    [SerializeField] private Color commandNameFlashColor = Color.red;
    [Tooltip("Color de parpadeo de texto de recuperación de HP")]
    [SerializeField] private Color recoveryFlashColor = Color.green;
    [Tooltip("Color del texto flotante de daño recibido")]
    [SerializeField] private Color damagePopupColor = new Color(1f, 0.2f, 0.2f); 
    [Tooltip("Color del texto flotante de recuperación de SP")]
    [SerializeField] private Color spRecoverColor = new Color(0.2f, 0.6f, 1f); // Color SP (Azulado)

    /// <summary>
    /// Start captures this from the text's inspector color, so FlashCommandName can put it back
    /// after the red flash.
    /// </summary>
    private Color commandNameDefaultColor;
    /// <summary>
    /// UpdateUIScales gives activeScale to the acting character's UI parent and inactiveScale to
    /// the other. During enemy turns it gives inactiveScale to both.
    /// </summary>
    private Vector3 activeScale = Vector3.one;
    private Vector3 inactiveScale = new Vector3(0.8f, 0.8f, 0.8f);
    
    // Control Panel
    [Header("Help Panel")]
    public GameObject helpPanel;
    public TextMeshProUGUI attackHelpText;
    public TextMeshProUGUI kohakuSkillHelpText;
    public TextMeshProUGUI toriSkillHelpText;
    public TextMeshProUGUI defendHelpText;
    public TextMeshProUGUI itemsHelpText;
    public TextMeshProUGUI healHelpText;
    public TextMeshProUGUI reviveHelpText;
    
    [Header("UI Colors")]
    [Tooltip("Color del texto seleccionado en el panel de ítems")]
    [SerializeField] private Color itemSelectedColor = Color.yellow;
    [Tooltip("Color del texto no seleccionado en el panel de ítems")]
    [SerializeField] private Color itemNormalColor = Color.white;
    [Tooltip("Color de parpadeo en caso de error (sin SP, sin objetos, skill inválido)")]
    [SerializeField] private Color errorFlashColor = Color.red;
    
    [Header("UI Containers (Parents)")]
    [SerializeField] private GameObject kohakuUIParent;
    [SerializeField] private GameObject toriUIParent;

    // UI Kohaku
    [Header("Kohaku UI")]
    public Animator kohakuAnimator;
    /// <summary>
    /// The animators are driven by the state names "Idle" and "DeathPosition" and by the triggers
    /// Attack, Skill, Heal, Hit, Death and Revive. These strings must match the animator
    /// controllers exactly.
    /// </summary>
    public TextMeshProUGUI kohakuNameText;
    public TextMeshProUGUI kohakuHPText;
    public TextMeshProUGUI kohakuSPText;

    // UI Tori
    [Header("Tori UI")]
    public Animator toriAnimator;
    public TextMeshProUGUI toriNameText;
    public TextMeshProUGUI toriHPText;
    public TextMeshProUGUI toriSPText;

    // --- Buff/Defend ---
    private int kohakuBuffTurns = 0;
    /// <summary>
    /// Buff and defend effects are active only while their counter is above zero.
    /// TriggerDeathAfterHit zeroes both counters for a character who falls, so a revived character
    /// returns without them.
    /// </summary>
    private int toriBuffTurns = 0;
    private int kohakuDefendTurnsRemaining = 0;
    private int toriDefendTurnsRemaining = 0;

    // --- Turno/Input ---
    private bool isPlayerTurn = false;
    private bool kohakuDefending = false;
    private bool toriDefending = false;
    /// <summary>
    /// Index into playerOrder for the character whose menu is open. UI code reads
    /// playerOrder[currentPlayerIndex], so this must stay 0 or 1 whenever that code runs; that is
    /// why the turn code resets it to 0 before the enemy turn.
    /// </summary>
    private int currentPlayerIndex = 0;
    /// <summary>
    /// Index into commands: 0 Attack, 1 Skill, 2 Defend, 3 Items. UpdateCommandNavigationPrompts
    /// treats 0 and 3 as the two ends.
    /// </summary>
    private int currentCommandIndex = 0;
    
    [Header("Items Settings")]
    private int selectedItemIndex = 0;
    /// <summary>
    /// Holds the previous vertical axis sample. An item move fires only when the axis crosses ±0.5
    /// compared with this sample, so holding the stick moves one step rather than repeating.
    /// </summary>
    private float lastItemInputV = 0f;
    /// <summary>
    /// This flag mirrors itemsPanel being shown and gates Update and HandleConfirm. Every path that
    /// hides the panel also clears it.
    /// </summary>
    private bool itemsPanelActive = false;
    /// <summary>
    /// While true, Update ignores every input except the help toggle itself.
    /// </summary>
    private bool helpPanelActive = false;
    
    [Header("Control Prompts")]
    public Image promptLeft;
    /// <summary>
    /// These images show keyboard or controller sprites depending on the last device used. Which of
    /// them are visible is decided by the navigation-prompt methods.
    /// </summary>
    public Image promptRight;
    public Image promptUp;
    public Image promptDown;
    public Image promptConfirm;
    public Image promptBack;
    public Image promptHelp;

    /// <summary>
    /// Acting order within a player phase: Kohaku first, then Tori. These names are compared as
    /// strings throughout the class, including in the Execute methods, the enemy callback and the
    /// UI helpers, so they must match exactly.
    /// </summary>
    private readonly string[] playerOrder = { "Kohaku", "Tori" };
    /// <summary>
    /// The same strings drive the switches in HandleConfirm, UpdateHelpText and
    /// UpdateCommandIconScales, and they are the text shown as the command name.
    /// </summary>
    private readonly string[] commands = { "Attack", "Skill", "Defend", "Items" };
    /// <summary>
    /// Two entries, so selectedItemIndex ranges over 0 (Heal) and 1 (Revive).
    /// </summary>
    private string[] itemOptions = { "Heal", "Revive" };
    
    /// <summary>
    /// Hiding the Back prompt and the up/down prompts is deferred by these delays through Invoke. A
    /// later CancelInvoke with the same method name drops a pending hide.
    /// </summary>
    [Header("Prompt Hide Delays")]
    public float promptBackHideDelay = 0.15f;
    public float promptVerticalHideDelay = 0.15f;

    /// <summary>
    /// Only affects which sprite set the prompts use. Input itself is read from both devices at all
    /// times.
    /// </summary>
    enum InputMethod { Keyboard, Controller }
    enum Direction { Left, Right, Up, Down }
    
    [Header("Prompt Sprites > Keyboard")]
    public Sprite keyboardLeft;
    public Sprite keyboardRight;
    public Sprite keyboardUp;
    public Sprite keyboardDown;
    public Sprite keyboardConfirm;
    public Sprite keyboardBack;
    public Sprite keyboardHelp;
    
    [Header("Prompt Sprites > Controller")]
    public Sprite controllerLeft;
    public Sprite controllerRight;
    public Sprite controllerUp;
    public Sprite controllerDown;
    public Sprite controllerConfirm;
    public Sprite controllerBack;
    public Sprite controllerHelp;
    
    [Header("Character Props (Weapons/Items)")]
    public GameObject kohakuProp;
    public GameObject toriProp1;
    public GameObject toriProp2;
    
    // Control de Inputs
    private InputMethod currentInputMethod = InputMethod.Keyboard;
    /// <summary>
    /// Minimum gap in seconds between cursor moves in the menus. Confirm and Back in the command
    /// menu are read outside this gate.
    /// </summary>
    private float inputCooldown = 0.2f;
    /// <summary>
    /// Compared with Time.time in the battle menus and with Time.unscaledTime on the game-over
    /// screen, where timeScale is 0.
    /// </summary>
    private float lastInputTime = 0f;
    
    /// <summary>
    /// Invoke and CancelInvoke call these methods by name as strings, so renaming them breaks those
    /// calls without a compile error.
    /// </summary>
    void HidePromptUp() { promptUp.gameObject.SetActive(false); }
    void HidePromptDown() { promptDown.gameObject.SetActive(false); }
    void HidePromptBack() { promptBack.gameObject.SetActive(false); }
    
    /// <summary>
    /// Start deactivates all of these except the buff systems. PlayAndHide switches one on only for
    /// the length of a single play.
    /// </summary>
    [Header("Particle Systems > Kohaku")]
    public ParticleSystem kohakuAttackParticles;
    public ParticleSystem kohakuSkillParticles;
    public ParticleSystem kohakuDefendParticles;
    public ParticleSystem kohakuHitParticles;
    public ParticleSystem kohakuHealParticles;
    public ParticleSystem kohakuReviveParticles;
    public ParticleSystem kohakuBuffParticles;
    
    /// <summary>
    /// Each delay is how long PlayAndHide waits before activating and playing its system, which
    /// lets the effect line up with the animation.
    /// </summary>
    [Header("Particle Delays > Kohaku (s)")]
    public float kohakuAttackDelay = 0f;
    public float kohakuSkillDelay = 0f;
    public float kohakuDefendDelay = 0f;
    public float kohakuHitDelay = 0f;
    public float kohakuHealDelay = 0f;
    public float kohakuReviveDelay = 0f;
    public float kohakuBuffDelay = 0f;
    
    [Header("Particle Systems > Tori")]
    public ParticleSystem toriSkillParticles;
    public ParticleSystem toriDefendParticles;
    public ParticleSystem toriHitParticles;
    public ParticleSystem toriHealParticles;
    public ParticleSystem toriReviveParticles;
    public ParticleSystem toriBuffParticles;
    
    [Header("Particle Delays > Tori (s)")]
    public float toriSkillDelay = 0f;
    public float toriDefendDelay = 0f;
    public float toriHitDelay = 0f;
    public float toriHealDelay = 0f;
    public float toriReviveDelay = 0f;
    public float toriBuffDelay = 0f;
    
    // --- Audio Settings ---
    [Header("Audio Clips > Kohaku")]
    public AudioClip kohakuAttackSound;
    public AudioClip kohakuSkillSound;
    public AudioClip kohakuDefendSound;
    public AudioClip kohakuHealSound;
    public AudioClip kohakuReviveSound;
    public AudioClip kohakuHitSound;
    public AudioClip kohakuDeathSound;
    
    [Header("Sound Delays > Kohaku (s)")]
    public float kohakuAttackSoundDelay = 0f;
    public float kohakuSkillSoundDelay = 0f;
    public float kohakuDefendSoundDelay = 0f;
    public float kohakuHealSoundDelay = 0f;
    public float kohakuReviveSoundDelay = 0f;
    public float kohakuHitSoundDelay = 0f;
    public float kohakuDeathSoundDelay = 0f;
    
    [Header("Audio Clips > Tori")]
    public AudioClip toriAttackSound;
    public AudioClip toriSkillSound;
    public AudioClip toriDefendSound;
    public AudioClip toriHealSound;
    public AudioClip toriReviveSound;
    public AudioClip toriHitSound;
    public AudioClip toriDeathSound;
    
    [Header("Sound Delays > Tori (s)")]
    public float toriAttackSoundDelay = 0f;
    public float toriSkillSoundDelay = 0f;
    public float toriDefendSoundDelay = 0f;
    public float toriHealSoundDelay = 0f;
    public float toriReviveSoundDelay = 0f;
    public float toriHitSoundDelay = 0f;
    public float toriDeathSoundDelay = 0f;

    /// <summary>
    /// These volumes go to AudioSource.PlayOneShot as its volume scale through PlaySoundWithDelay.
    /// </summary>
    [Range(0, 1)] public float kohakuAttackVolume = 1.0f;
    [Range(0, 1)] public float kohakuSkillVolume = 1.0f;
    [Range(0, 1)] public float kohakuDefendVolume = 1.0f;
    [Range(0, 1)] public float kohakuHealVolume = 1.0f;
    [Range(0, 1)] public float kohakuReviveVolume = 1.0f;
    [Range(0, 1)] public float kohakuHitVolume = 1.0f;
    [Range(0, 1)] public float kohakuDeathVolume = 1.0f;
    [Range(0, 1)] public float toriAttackVolume = 1.0f;
    [Range(0, 1)] public float toriSkillVolume = 1.0f;
    [Range(0, 1)] public float toriDefendVolume = 1.0f;
    [Range(0, 1)] public float toriHealVolume = 1.0f;
    [Range(0, 1)] public float toriReviveVolume = 1.0f;
    [Range(0, 1)] public float toriHitVolume = 1.0f;
    [Range(0, 1)] public float toriDeathVolume = 1.0f;

    [Header("Audio Clips")]
    public AudioClip selectSound;
    public AudioClip confirmSound;
    public AudioClip toggleSound;
    /// <summary>
    /// One shared source plays every one-shot clip. HandleGameOver pauses it, and the game-over
    /// confirm resumes it.
    /// </summary>
    public AudioSource audioSource;
    
    [Header("Audio (Music)")]
    [Tooltip("Arrastrar aquí el AudioSource que reproduce la Música de Combate")]
    public AudioSource backgroundMusic;
    /// <summary>
    /// Start fades the music in toward the volume set in the inspector. HandleVictory and
    /// HandleGameOver fade it to 0 over musicFadeOutDuration.
    /// </summary>
    [Tooltip("Duración del Fade In al empezar el combate")]
    public float musicFadeInDuration = 2f;
    [Tooltip("Duración del Fade Out al terminar el combate (Victoria o Derrota)")]
    public float musicFadeOutDuration = 2f;

    // Helper nativo para ocultar prompt
    public void SetPromptMode(bool isHorizontal)
    {
        // Horizontal mode serves the command menu (left/right) and vertical mode the item panel
        // (up/down). The unused pair is hidden so only one axis of arrows shows at a time.
        promptLeft.gameObject.SetActive(isHorizontal);
        promptRight.gameObject.SetActive(isHorizontal);
        promptUp.gameObject.SetActive(!isHorizontal);
        promptDown.gameObject.SetActive(!isHorizontal);
    }
    
    public void SetBackPromptVisible(bool visible) {
        promptBack.gameObject.SetActive(visible);
    }
    
    /// <summary>
    /// A missing clip or source plays nothing and raises no error. PlayOneShot lets clips overlap
    /// on the shared source.
    /// </summary>
    private void PlaySound(AudioClip clip, float volume = 1.0f)
    {
        if (clip != null && audioSource != null)
            audioSource.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Shows only the arrows the cursor can still move toward. For example, currentIndex 0 with
    /// maxIndex 2 in horizontal mode hides Left and shows Right. A maxIndex of 0 (one choice) hides
    /// all four arrows.
    /// </summary>
    public void UpdateTargetingPrompts(int currentIndex, int maxIndex, bool isHorizontal)
    {
        if (maxIndex == 0) {
            promptLeft.gameObject.SetActive(false);
            promptRight.gameObject.SetActive(false);
            promptUp.gameObject.SetActive(false);
            promptDown.gameObject.SetActive(false);
            return;
        }

        SetPromptMode(isHorizontal);

        if (isHorizontal) {
            promptLeft.gameObject.SetActive(currentIndex > 0);
            promptRight.gameObject.SetActive(currentIndex < maxIndex);
        } else {
            promptUp.gameObject.SetActive(currentIndex > 0);
            promptDown.gameObject.SetActive(currentIndex < maxIndex);
        }
    }

    private Sprite GetDirectionalSprite(Direction direction)
    {
        if (currentInputMethod == InputMethod.Keyboard)
        {
            switch (direction)
            {
                case Direction.Left: return keyboardLeft;
                case Direction.Right: return keyboardRight;
                case Direction.Up: return keyboardUp;
                case Direction.Down: return keyboardDown;
            }
        }
        else
        {
            switch (direction)
            {
                case Direction.Left: return controllerLeft;
                case Direction.Right: return controllerRight;
                case Direction.Up: return controllerUp;
                case Direction.Down: return controllerDown;
            }
        }
        return null;
    }

    // HUD
    /// <summary>
    /// Detecta qué método de entrada está usando el jugador basándose en el último input
    /// </summary>
    private InputMethod DetectInputMethod()
    {
        // Botones del gamepad (Joystick1Button0 a Joystick1Button19)
        for (int i = 0; i < 20; i++)
        {
            // Joystick button KeyCodes are consecutive, so adding i walks Joystick1Button0 through
            // Joystick1Button19. Controller checks run first, so a frame with a joystick button or
            // D-pad input reports Controller before the broader keyboard and mouse tests. The DPad
            // and Mouse axes must exist in the Input Manager.
            if (Input.GetKeyDown(KeyCode.Joystick1Button0 + i))
                return InputMethod.Controller;
        }

        // D-pad (no es boton en Windows, es un Axis)
        if (Mathf.Abs(Input.GetAxisRaw("DPadHorizontal")) > 0.1f ||
            Mathf.Abs(Input.GetAxisRaw("DPadVertical")) > 0.1f)
            return InputMethod.Controller;

        // Flechas -> Teclados
        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow) ||
            Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.D))
            return InputMethod.Keyboard;

        // Cualquier otra tecla -> Teclado
        if (Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
            Mathf.Abs(Input.GetAxisRaw("Mouse X")) > 0f || Mathf.Abs(Input.GetAxisRaw("Mouse Y")) > 0f)
            return InputMethod.Keyboard;

        // Si no hay input nuevo, mantener el último método usado
        return currentInputMethod;
    }

    // Desactivar textos de comandos en el panel de ayuda
    private void DeactivateAllHelpTexts()
    {
        // The null checks allow any of the help texts to be left unassigned.
        if (attackHelpText != null) attackHelpText.gameObject.SetActive(false);
        if (kohakuSkillHelpText != null) kohakuSkillHelpText.gameObject.SetActive(false);
        if (toriSkillHelpText != null) toriSkillHelpText.gameObject.SetActive(false);
        if (defendHelpText != null) defendHelpText.gameObject.SetActive(false);
        if (itemsHelpText != null) itemsHelpText.gameObject.SetActive(false);
        if (healHelpText != null) healHelpText.gameObject.SetActive(false);
        if (reviveHelpText != null) reviveHelpText.gameObject.SetActive(false);
    }

    // Mostrar u ocultar todos los prompts de navegación
    private void SetAllPromptsVisible(bool visible)
    {
        // Covers the six navigation prompts but not promptHelp, which the help toggle keeps
        // visible as the way to close the panel.
        promptLeft.gameObject.SetActive(visible);
        promptRight.gameObject.SetActive(visible);
        promptUp.gameObject.SetActive(visible);
        promptDown.gameObject.SetActive(visible);
        promptConfirm.gameObject.SetActive(visible);
        promptBack.gameObject.SetActive(visible);
    }

    // Toggle para el panel de ayuda
    private void ToggleHelpPanel()
    {
        // Opening the panel hides the navigation prompts and shows the help text for the current
        // selection. Closing restores the prompt set for whichever panel is open: up/down with
        // Back for items, or left/right without Back for commands, plus Confirm and Help.
        PlaySound(toggleSound);
        helpPanelActive = !helpPanelActive;
        helpPanel.SetActive(helpPanelActive);
        Debug.Log("Help panel toggled, helpPanelActive: " + helpPanelActive);
        
        if (helpPanelActive)
        {
            // Ocultar todos los prompts excepto help
            SetAllPromptsVisible(false);
            if (promptHelp != null) promptHelp.gameObject.SetActive(true);
            
            // Activar solo el texto de la command/item seleccionada
            UpdateHelpText();
        }
        else
        {
            // Desactivar todos los textos del panel
            DeactivateAllHelpTexts();
            
            // Si estamos en el panel de ítems, mostrar prompts verticales
            if (itemsPanelActive)
            {
                SetPromptMode(false);
                promptBack.gameObject.SetActive(true);
                UpdateItemNavigationPrompts();
            }
            else
            {
                SetPromptMode(true);
                promptBack.gameObject.SetActive(false);
                UpdateCommandNavigationPrompts();
            }
            promptConfirm.gameObject.SetActive(true);
            promptHelp.gameObject.SetActive(true);
        }
    }
    
    // HUD
    /// <summary>
    /// Actualiza los textos del Help Panel según el comando/ítem seleccionado actualmente
    /// </summary>
    private void UpdateHelpText()
    {
        // Desactivar todos primero
        DeactivateAllHelpTexts();
        
        // Si estamos en el panel de ítems
        if (itemsPanelActive)
        {
            // Index 0 shows the Heal help and 1 the Revive help. The early return keeps command
            // help from showing while the item panel is open.
            if (selectedItemIndex == 0 && healHelpText != null)
            {
                healHelpText.gameObject.SetActive(true);
            }
            else if (selectedItemIndex == 1 && reviveHelpText != null)
            {
                reviveHelpText.gameObject.SetActive(true);
            }
            return;
        }
        
        // Si estamos en el panel de comandos
        switch (commands[currentCommandIndex])
        {
            case "Attack":
                if (attackHelpText != null)
                    attackHelpText.gameObject.SetActive(true);
                break;
            // The skill text depends on who is acting, because Kohaku's skill deals damage while
            // Tori's grants the damage buff.
            case "Skill":
                // Mostrar el skill específico del personaje actual
                if (playerOrder[currentPlayerIndex] == "Kohaku" && kohakuSkillHelpText != null)
                    kohakuSkillHelpText.gameObject.SetActive(true);
                else if (playerOrder[currentPlayerIndex] == "Tori" && toriSkillHelpText != null)
                    toriSkillHelpText.gameObject.SetActive(true);
                break;
            case "Defend":
                if (defendHelpText != null)
                    defendHelpText.gameObject.SetActive(true);
                break;
            case "Items":
                if (itemsHelpText != null)
                    itemsHelpText.gameObject.SetActive(true);
                break;
        }
    }
    
    // Animación de pulsación de prompt
    private IEnumerator AnimatePromptScale(Image prompt)
    {
        // Gives press feedback by holding the prompt slightly smaller for 0.1 s of scaled time and
        // then restoring its rest size. The help prompt goes from 0.75 to 0.7; the others go from
        // 0.5 to 0.45.
        RectTransform rt = prompt.rectTransform;
        
        float targetScale;
        float defaultScale;
        float animTime = 0.1f;
        
        if (prompt == promptHelp)
        {
            defaultScale = 0.75f;
            targetScale = 0.7f;
        }
        else
        {
            defaultScale = 0.5f;
            targetScale = 0.45f;
        }

        rt.localScale = Vector3.one * defaultScale;
        rt.localScale = Vector3.one * targetScale;

        yield return new WaitForSeconds(animTime);

        rt.localScale = Vector3.one * defaultScale;
    }

    // Init Game
    void Start()
    {
        // Start prepares the battle in order: prompt sprites, stats, hidden effects and menus,
        // idle or death poses, then BeginBattle and the music fade-in. The default command-name
        // color is captured first so later flashes can restore it.
        if (commandNameText != null)
        {
            commandNameDefaultColor = commandNameText.color;
        }
        
        // Inicializar el método de entrada y actualizar prompts
        currentInputMethod = InputMethod.Keyboard;
        UpdatePrompts(currentInputMethod);
        
        // Cargar o resetear stats
        bool isNewGame = PlayerPrefs.GetInt("NewGameStarted", 0) == 1;
        Debug.Log($"CombatManager: isNewGame = {isNewGame}");
        // The NewGameStarted flag is consumed here: it is set back to 0 and saved. Only the first
        // battle after a new game starts at full HP/SP; later battles read the saved values.
        if (isNewGame)
        {
            PlayerPrefs.SetInt("NewGameStarted", 0);
            PlayerPrefs.Save();
            Debug.Log("CombatManager: New Game detected. Stats will be reset to max.");
        }
        
        if (isNewGame)
        {
            kohakuCurrentHP = kohakuTotalHP;
            kohakuCurrentSP = kohakuTotalSP;
            toriCurrentHP = toriTotalHP;
            toriCurrentSP = toriTotalSP;
            Debug.Log($"CombatManager: New Game stats - Kohaku: {kohakuCurrentHP}/{kohakuTotalHP} HP");
        }
        else
        {
            // If a key is missing, the total is used, so a battle with no saved stats also starts
            // at full HP/SP.
            kohakuCurrentHP = PlayerPrefs.GetInt("KohakuHP", kohakuTotalHP);
            kohakuCurrentSP = PlayerPrefs.GetInt("KohakuSP", kohakuTotalSP);
            toriCurrentHP = PlayerPrefs.GetInt("ToriHP", toriTotalHP);
            toriCurrentSP = PlayerPrefs.GetInt("ToriSP", toriTotalSP);
            Debug.Log($"CombatManager: Loaded stats - Kohaku: {kohakuCurrentHP}/{kohakuTotalHP} HP");
        }
        
        // Desactivar partículas al inicio (comienzan invisibles)
        if (kohakuAttackParticles != null) kohakuAttackParticles.gameObject.SetActive(false);
        // These effect systems start hidden, and PlayAndHide shows one only while it plays. Buff
        // particles are left in their scene state.
        if (kohakuSkillParticles != null) kohakuSkillParticles.gameObject.SetActive(false);
        if (toriSkillParticles != null) toriSkillParticles.gameObject.SetActive(false);
        // Defend,Hit,Heal,Revive tmb comienzan invisibles
        if (kohakuDefendParticles != null) kohakuDefendParticles.gameObject.SetActive(false);
        if (toriDefendParticles != null) toriDefendParticles.gameObject.SetActive(false);
        if (kohakuHitParticles != null) kohakuHitParticles.gameObject.SetActive(false);
        if (toriHitParticles != null) toriHitParticles.gameObject.SetActive(false);
        if (kohakuHealParticles != null) kohakuHealParticles.gameObject.SetActive(false);
        if (toriHealParticles != null) toriHealParticles.gameObject.SetActive(false);
        if (kohakuReviveParticles != null) kohakuReviveParticles.gameObject.SetActive(false);
        if (toriReviveParticles != null) toriReviveParticles.gameObject.SetActive(false);
        
        // The HUD and menu are prepared while commandMenu stays hidden; PlayerTurn shows the menu
        // later. UpdateCommandMenuUI needs both indexes reset to 0 first, because it reads
        // playerOrder and commands through them.
        UpdateHUD();
        HideAllTurnTexts();
        itemsPanel.SetActive(false);
        commandMenu.SetActive(false);
        promptBack.gameObject.SetActive(false);
        currentCommandIndex = 0;
        currentPlayerIndex = 0;
        UpdateCommandMenuUI();
        
        // Mostrar estado muerto en Kohaku si HP <= 0
        if (kohakuCurrentHP <= 0)
        {
            // A character saved at 0 HP enters the battle already down. The death pose starts at
            // frame 0, the UI is greyed and the props are hidden, and PlayerTurn skips that
            // character.
            kohakuAnimator.Play("DeathPosition", 0, 0f);
            SetCharacterUIDead("Kohaku");
            SetPropsActive("Kohaku", false);
        }
        else
        {
            kohakuAnimator.Play("Idle");
        }
        
        // Mostrar estado muerto en Tori si HP <= 0
        if (toriCurrentHP <= 0)
        {
            toriAnimator.Play("DeathPosition", 0, 0f);
            SetCharacterUIDead("Tori");
            SetPropsActive("Tori", false);
        }
        else
        {
            toriAnimator.Play("Idle");
        }

        StartCoroutine(BeginBattle());
        
        Debug.Log("Joysticks detected: " + Input.GetJoystickNames().Length);
        foreach(var i in Input.GetJoystickNames())
        {
            Debug.Log("Joystick: " + i);
        }

        // Iniciar Fade In de la música de batalla
        if (backgroundMusic != null)
        {
            // The inspector volume becomes the fade target: the volume is set to 0, play starts if
            // needed, and FadeMusic raises it back over musicFadeInDuration.
            float originalVolume = backgroundMusic.volume;
            backgroundMusic.volume = 0f;
            if (!backgroundMusic.isPlaying) backgroundMusic.Play();
            
            StartCoroutine(FadeMusic(backgroundMusic, originalVolume, musicFadeInDuration));
        }
    }

    // Update Input/HUD
    void Update()
    {
        // Input para game over
        if (gameOverPanel != null && gameOverPanel.activeSelf)
        {
            // While the game-over panel is shown, only Retry/Exit navigation runs and everything
            // below is skipped.
            HandleGameOverInput();
            return;
        }

        // Detección automática del método de entrada (una sola llamada por frame)
        InputMethod detectedMethod = DetectInputMethod();
        // The prompt sprites are swapped only on the frame the detected device changes.
        if (detectedMethod != currentInputMethod)
        {
            currentInputMethod = detectedMethod;
            UpdatePrompts(currentInputMethod);
        }

        // Help Panel
        if (Input.GetKeyDown(KeyCode.H) || Input.GetKeyDown(KeyCode.JoystickButton3))
        {
            // Toggling returns right away so the same frame can't also act on the menus.
            ToggleHelpPanel();
            StartCoroutine(AnimatePromptScale(promptHelp));
            return;
        }
        
        // Si el panel de ayuda está activo, bloquear todos los inputs
        if (helpPanelActive)
        {
            return;
        }
        
        // ITEMS
        if (itemsPanelActive)
        {
            // Cursor moves here are limited by inputCooldown. The vertical value adds the stick
            // and D-pad axes, so either device can move the cursor.
            if (Time.time - lastInputTime > inputCooldown)
            {
                float v = Input.GetAxisRaw("Vertical") + Input.GetAxisRaw("DPadVertical");

                // A move fires on the frame the combined axis crosses 0.5, or on a W/Up key press.
                // For example, a sample of 0.9 after 0.0 moves up once, and staying at 0.9 does
                // not repeat.
                bool up = (v > 0.5f && lastItemInputV <= 0.5f) || Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow);
                bool down = (v < -0.5f && lastItemInputV >= -0.5f) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow);

                // The cursor stops at both ends without wrapping: up at Heal and down at Revive do
                // nothing.
                if (up && selectedItemIndex > 0)
                {
                    selectedItemIndex--;
                    PlaySound(selectSound);
                    StartCoroutine(AnimatePromptScale(promptUp));
                    UpdateItemPanelUI();
                    lastInputTime = Time.time;
                }
                else if (down && selectedItemIndex < itemOptions.Length - 1)
                {
                    selectedItemIndex++;
                    PlaySound(selectSound);
                    StartCoroutine(AnimatePromptScale(promptDown));
                    UpdateItemPanelUI();
                    lastInputTime = Time.time;
                }

                // Stored whether or not a move happened, so the crossing test always compares
                // against the latest sample.
                lastItemInputV = v;
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                StartCoroutine(AnimatePromptScale(promptConfirm));
                HandleConfirm();
            }
            else if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.JoystickButton1))
            {
                StartCoroutine(AnimatePromptScale(promptBack));
                HandleBack();
            }
            // Returning here keeps item-panel input from also moving the hidden command cursor.
            return;
        }
        
        // COMMANDS
        if (Time.time - lastInputTime > inputCooldown)
        {
            // Keys use GetKeyDown, but the axis test checks the current level. Holding the stick
            // therefore repeats a move every inputCooldown (0.2 s by default).
            bool right = Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow);
            bool left = Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow);

            float h = Input.GetAxisRaw("Horizontal") + Input.GetAxisRaw("DPadHorizontal");
            bool horizRight = right || (h > 0.5f);
            bool horizLeft = left || (h < -0.5f);

            // The cursor moves only while the command menu is shown, which is during a living
            // character's turn before an action is chosen.
            if (commandMenu.activeSelf)
            {
                int prevIndex = currentCommandIndex;
                
                if (horizRight && currentCommandIndex < commands.Length - 1)
                {
                    currentCommandIndex++;
                    StartCoroutine(AnimatePromptScale(promptRight));
                }
                else if (horizLeft && currentCommandIndex > 0)
                {
                    currentCommandIndex--;
                    StartCoroutine(AnimatePromptScale(promptLeft));
                }

                // The sound, UI refresh and cooldown restart happen only when the index changed,
                // so pushing past either end does nothing.
                if (currentCommandIndex != prevIndex)
                {
                    PlaySound(selectSound);
                    UpdateCommandMenuUI();
                    lastInputTime = Time.time;
                }
            }
        }

        // Confirm and Back are read every frame outside the cooldown. HandleConfirm ignores them
        // while the command menu is hidden, for example during the 3 s turn advance.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0)) HandleConfirm();
        if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.JoystickButton1)) HandleBack();
    }

    // HUD Update
    private void UpdateHUD()
    {
        // Redraws all four counters. Only the HP text color changes here; name and SP colors are
        // set by SetCharacterUIDead and ResetCharacterUI.
        kohakuHPText.text = $"HP {kohakuCurrentHP}/{kohakuTotalHP}";
        kohakuSPText.text = $"SP {kohakuCurrentSP}/{kohakuTotalSP}";
        toriHPText.text   = $"HP {toriCurrentHP}/{toriTotalHP}";
        toriSPText.text   = $"SP {toriCurrentSP}/{toriTotalSP}";
        
        // HP a 0 -> Gris, si no -> Blanco
        kohakuHPText.color = kohakuCurrentHP <= 0 ? deadUIColor : Color.white;
        toriHPText.color = toriCurrentHP <= 0 ? deadUIColor : Color.white;
    }
    
    // Save Stats
    private void SaveStats()
    {
        // Start reads these keys back at the next battle. PlayerPrefs.Save writes them to storage
        // immediately.
        PlayerPrefs.SetInt("KohakuHP", kohakuCurrentHP);
        PlayerPrefs.SetInt("KohakuSP", kohakuCurrentSP);
        PlayerPrefs.SetInt("ToriHP", toriCurrentHP);
        PlayerPrefs.SetInt("ToriSP", toriCurrentSP);
        PlayerPrefs.Save();
    }
    
    // TURN HANDLING
    
    private IEnumerator AdvanceTurnAfterAnimation(Animator anim)
    {
        // Esperar 3 segundos para dar tiempo a las animaciones/particulas complejas
        yield return new WaitForSeconds(3.0f); 
        
        // Every action path ends here after a fixed 3 s wait. The index then moves to the next
        // living character in playerOrder, or past the end, which hands the round to the enemies.
        // Buff and defend counters are not touched here, only at the start of PlayerTurn.
        currentPlayerIndex++;
        
        Debug.Log($"=== TURN ADVANCE === currentPlayerIndex: {currentPlayerIndex}/{playerOrder.Length}");
        
        // Buscar siguiente personaje vivo
        bool nextAlive = false;
        // For example, after Kohaku acts with Tori at 0 HP, index 1 is skipped and the index
        // reaches 2, so nextAlive stays false and EnemyTurn starts.
        while (currentPlayerIndex < playerOrder.Length)
        {
            string player = playerOrder[currentPlayerIndex];
            bool isDead = (player == "Kohaku" && kohakuCurrentHP <= 0) ||
                          (player == "Tori" && toriCurrentHP <= 0);
            if (!isDead)
            {
                nextAlive = true;
                break;
            }
            Debug.Log($"{player} is dead during advance, skipping");
            currentPlayerIndex++;
        }
        
        if (nextAlive && currentPlayerIndex < playerOrder.Length)
        {
            // The canvas group is re-enabled in case the item panel left it off, then the menu
            // reopens on Attack for the next character.
            currentCommandIndex = 0;

            if (commandMenuCanvasGroup != null)
            {
                commandMenuCanvasGroup.interactable = true;
                commandMenuCanvasGroup.blocksRaycasts = true;
                commandMenuCanvasGroup.alpha = 1f;
            }

            UpdateCommandMenuUI();
            UpdateUIScales();
            commandMenu.SetActive(true);
            Debug.Log($"✓ Menu activated for: {playerOrder[currentPlayerIndex]}");
        }
        else
        {
            Debug.Log($"=== ALL PLAYERS DONE, ENEMY TURN ===");
            currentPlayerIndex = 0; // Resetear para que el índice no quede fuera de playerOrder durante el enemy turn
            StartCoroutine(EnemyTurn());
        }
    }

    // Victory Check
    private bool CheckIfAllEnemiesDead()
    {
        // A null list counts as not won. An empty list, or one where every entry is null or at 0
        // HP, counts as won.
        if (enemies == null) return false;
        foreach (var e in enemies)
        {
            if (e != null && e.currentHP > 0)
                return false;
        }
        return true;
    }

    // Attack
    public void ExecuteAttack(string attacker)
    {
        Debug.Log($">>> ExecuteAttack by {attacker}");
        
        // The animation restarts from Idle before the trigger is set, so the attack plays whatever
        // state the animator was in. The trigger is reset first to drop any stale one.
        Animator anim = attacker == "Kohaku" ? kohakuAnimator : toriAnimator;
        anim.Play("Idle", 0, 0f);
        anim.ResetTrigger("Attack");
        anim.SetTrigger("Attack");
        
        // Particle reproducirse si es Kohaku
        if (attacker == "Kohaku" && kohakuAttackParticles != null)
        {
            StartCoroutine(PlayAndHide(kohakuAttackParticles, kohakuAttackDelay));
        }
        
        // Reproducir sonido (volumen individual según attacker) con delay
        AudioClip sound = attacker == "Kohaku" ? kohakuAttackSound : toriAttackSound;
        float volume = attacker == "Kohaku" ? kohakuAttackVolume : toriAttackVolume;
        float delay = attacker == "Kohaku" ? kohakuAttackSoundDelay : toriAttackSoundDelay;
        StartCoroutine(PlaySoundWithDelay(sound, volume, delay));
        
        // The menu is hidden at once so no second command can be confirmed during the 3 s wait
        // that follows.
        commandMenu.SetActive(false);

        // With the defaults, Kohaku rolls 8 to 12 and Tori 6 to 10. The buff multiplier applies
        // only if the attacker's own counter is above zero.
        int dmg = attacker == "Kohaku" ? UnityEngine.Random.Range(kohakuAttackMinDamage, kohakuAttackMaxDamage + 1) : UnityEngine.Random.Range(toriAttackMinDamage, toriAttackMaxDamage + 1);
        float buffMultiplier = 1f;

        // Aplicar si el buff está activo (El timer ya se activó en el turno previo)
        if (attacker == "Kohaku" && kohakuBuffTurns > 0) { buffMultiplier = damageBuffMultiplier; }
        else if (attacker == "Tori" && toriBuffTurns > 0) { buffMultiplier = damageBuffMultiplier; }

        dmg = Mathf.RoundToInt(dmg * buffMultiplier);

        if (enemies != null && enemies.Count > 0)
        {
            // The target is a uniformly random living enemy. With no enemy alive, no damage is
            // dealt and the victory check below ends the battle.
            List<EnemyController> aliveTargets = enemies.FindAll(e => e != null && e.currentHP > 0);
            if (aliveTargets.Count > 0)
            {
                EnemyController targetEnemy = aliveTargets[UnityEngine.Random.Range(0, aliveTargets.Count)];
                targetEnemy.TakeDamage(dmg, attacker);
                Debug.Log($"{attacker} attacks {targetEnemy.name} for {dmg} damage! (Buff: {damageBuffMultiplier}x)");
            }
        }

        // Victory is checked right after the damage, and when it is detected HandleVictory
        // replaces the turn advance.
        if (CheckIfAllEnemiesDead())
        {
            Debug.Log($"=== VICTORY DETECTED AFTER ATTACK ===");
            StartCoroutine(HandleVictory());
        }
        else
        {
            // Retrasamos el avance ~3s para que las animaciones/cualquier impacto terminen
            StartCoroutine(AdvanceTurnAfterAnimation(anim));
        }
    }

    // Error SP
    private IEnumerator FlashCommandName()
    {
        // Turns the command name red for 0.5 s of scaled time, then restores the color captured in
        // Start.
        commandNameText.color = commandNameFlashColor;
        yield return new WaitForSeconds(0.5f);
        commandNameText.color = commandNameDefaultColor;
    }

    // Skill
    public void ExecuteSkill(string attacker)
    {
        // The cost check comes first. If SP is short, the method returns with the menu still open,
        // so the player can pick another command without losing the turn.
        int cost = attacker == "Kohaku" ? kohakuSkillCost : toriSkillCost;
        
        // Verificar SP suficiente
        bool notEnoughSP = (attacker == "Kohaku" && kohakuCurrentSP < cost) || 
                           (attacker == "Tori" && toriCurrentSP < cost);
        
        if (notEnoughSP)
        {
            StartCoroutine(FlashCommandName());
            return;
        }
        
        // Gastar SP
        if (attacker == "Kohaku") { kohakuCurrentSP -= cost; }
        else { toriCurrentSP -= cost; }
        
        // Spent SP is shown and saved immediately, before any animation or damage.
        UpdateHUD();
        SaveStats();
        commandMenu.SetActive(false);

        Animator anim = attacker == "Kohaku" ? kohakuAnimator : toriAnimator;
        
        // También setear Idle al principio para DeathPosition de muertos
        anim.Play("Idle", 0, 0f);
        
        // Activar animación según personaje
        if (attacker == "Kohaku")
        {
            // Kohaku's skill uses the Skill trigger, while Tori's buff plays the Heal trigger.
            anim.ResetTrigger("Skill");
            anim.SetTrigger("Skill");
        }
        else
        {
            anim.ResetTrigger("Heal");
            anim.SetTrigger("Heal");
        }

        // Particle reproducirse
        ParticleSystem skillParticles = attacker == "Kohaku" ? kohakuSkillParticles : toriSkillParticles;
        // Sonido (volumen individual) con delay
        AudioClip skillSound = attacker == "Kohaku" ? kohakuSkillSound : toriSkillSound;
        float skillVolume = attacker == "Kohaku" ? kohakuSkillVolume : toriSkillVolume;
        float skillSoundDelay = attacker == "Kohaku" ? kohakuSkillSoundDelay : toriSkillSoundDelay;
        // Particle delay individual
        float skillParticleDelay = attacker == "Kohaku" ? kohakuSkillDelay : toriSkillDelay;
        
        if (skillParticles != null)
        {
            StartCoroutine(PlayAndHide(skillParticles, skillParticleDelay));
        }
        StartCoroutine(PlaySoundWithDelay(skillSound, skillVolume, skillSoundDelay));

        // Realizar acciones según el personaje
        if (attacker == "Kohaku")
        {
            // KOHAKU: Ataque especial a 1 enemigo, o a 2 si el buff está activo y sale el multi-hit
            float buffMultiplier = kohakuBuffTurns > 0 ? damageBuffMultiplier : 1f;
            // Damage is rolled once and the same amount is dealt to every target. For example, a
            // roll of 20 with a 1.25 buff deals 25 to each of the two targets on a multi-hit.
            int dmg = Mathf.RoundToInt(UnityEngine.Random.Range(kohakuSkillMinDamage, kohakuSkillMaxDamage + 1) * buffMultiplier);
            
            if (enemies != null && enemies.Count > 0)
            {
                List<EnemyController> aliveTargets = enemies.FindAll(e => e != null && e.currentHP > 0);
                if (aliveTargets.Count > 0)
                {
                    int targetsToHit = 1;
                    if (kohakuBuffTurns > 0 && UnityEngine.Random.value < kohakuSkillMultiHitChance)
                    {
                        // Multi-hit a 2 objetivos distintos
                        targetsToHit = 2;
                        Debug.Log($">>> Kohaku Multi-Hit Triggered! Targeting 2 enemies.");
                    }
                    
                    // Capped at the number of living enemies, so with one enemy left a multi-hit
                    // still lands once.
                    targetsToHit = Mathf.Min(targetsToHit, aliveTargets.Count);
                    // A working copy from which each hit removes its target, so the second hit
                    // always lands on a different enemy.
                    List<EnemyController> availableTargetsList = new List<EnemyController>(aliveTargets);
                    
                    for (int i = 0; i < targetsToHit; i++)
                    {
                        int idx = UnityEngine.Random.Range(0, availableTargetsList.Count);
                        EnemyController targetEnemy = availableTargetsList[idx];
                        
                        targetEnemy.TakeDamage(dmg, attacker);
                        Debug.Log($"Kohaku Skill hit {targetEnemy.name} for {dmg} damage");
                        
                        availableTargetsList.RemoveAt(idx); // Evitar re-golpe 
                    }
                }
            }
            
            if (CheckIfAllEnemiesDead())
            {
                Debug.Log($"=== VICTORY DETECTED AFTER SKILL ===");
                StartCoroutine(HandleVictory());
                // Returns before the turn advance because HandleVictory takes over the flow.
                return;
            }
        }
        else
        {
            // TORI: Buff de daño para Kohaku y Tori
            kohakuBuffTurns = toriBuffDuration + 1;
            toriBuffTurns = toriBuffDuration + 1;
            damageBuffMultiplier = 1f + (toriBuffDamagePercent / 100f);
            
            // Activar partículas de buff en UI de cada personaje vivo con su delay
            if (kohakuBuffParticles != null && kohakuCurrentHP > 0)
            {
                StartCoroutine(ActivateBuffParticlesWithDelay(kohakuBuffParticles, kohakuBuffDelay));
            }
            if (toriBuffParticles != null && toriCurrentHP > 0)
            {
                StartCoroutine(ActivateBuffParticlesWithDelay(toriBuffParticles, toriBuffDelay));
            }
            
            Debug.Log($"Tori Buff Activated: +{toriBuffDamagePercent}% for {toriBuffDuration} turns.");
        }

        StartCoroutine(AdvanceTurnAfterAnimation(anim));
    }

    // Defend
    public void ExecuteDefend(string defender)
    {
        // Defend costs nothing and can always be chosen. It restores SP up to the total and arms
        // the defend counter, which ApplyDamageToKohaku/Tori check during the next EnemyTurn.
        Debug.Log($">>> ExecuteDefend by {defender}");
        
        // Aplicar defensa
        if (defender == "Kohaku")
        {
            int prevSP = kohakuCurrentSP;
            kohakuCurrentSP = Mathf.Clamp(kohakuCurrentSP + defendSPRecovery, 0, kohakuTotalSP);
            int recovered = kohakuCurrentSP - prevSP;
            if (recovered > 0 && kohakuFloatingText != null)
            {
                StartCoroutine(ShowFloatingText(kohakuFloatingText, "+" + recovered.ToString(), spRecoverColor, textSpDelay));
            }
            UpdateHUD();
            // The counter is set after the SP gain, and the shield particles started below stay
            // active until PlayerTurn clears them when the counter reaches 0.
            kohakuDefendTurnsRemaining = defendDuration;
        }
        else
        {
            int prevSP = toriCurrentSP;
            toriCurrentSP = Mathf.Clamp(toriCurrentSP + defendSPRecovery, 0, toriTotalSP);
            int recovered = toriCurrentSP - prevSP;
            if (recovered > 0 && toriFloatingText != null)
            {
                StartCoroutine(ShowFloatingText(toriFloatingText, "+" + recovered.ToString(), spRecoverColor, textSpDelay));
            }
            UpdateHUD();
            toriDefendTurnsRemaining = defendDuration;
        }
        Animator anim = defender == "Kohaku" ? kohakuAnimator : toriAnimator;
        ParticleSystem defendParticles = defender == "Kohaku" ? kohakuDefendParticles : toriDefendParticles;
        float defendPDelay = defender == "Kohaku" ? kohakuDefendDelay : toriDefendDelay;
        AudioClip defendSound = defender == "Kohaku" ? kohakuDefendSound : toriDefendSound;
        float defendSoundDelay = defender == "Kohaku" ? kohakuDefendSoundDelay : toriDefendSoundDelay;
        float defendSoundVolume = defender == "Kohaku" ? kohakuDefendVolume : toriDefendVolume;
        
        // Defend has no trigger of its own; the animator is only returned to Idle while the
        // particles and sound play.
        anim.Play("Idle", 0, 0f);

        if (defendParticles != null)
        {
            StartCoroutine(PlayAndHide(defendParticles, defendPDelay));
        }

        StartCoroutine(PlaySoundWithDelay(defendSound, defendSoundVolume, defendSoundDelay));

        commandMenu.SetActive(false);
        // The recovered SP is saved right away. The protection itself is not saved, because it
        // only lives in the counter.
        SaveStats();

        StartCoroutine(AdvanceTurnAfterAnimation(anim));
    }

    // Heal
    private void UseHealItem()
    {
        // All checks run before anything is consumed. Each failure only flashes the Heal line red
        // and leaves the panel open: no potions, both characters down, or no living character
        // below full HP.
        if (InventoryManager.Instance.hpPotions <= 0)
        {
            StartCoroutine(FlashSingleItemText(0, errorFlashColor));
            return;
        }
        
        // Verificar si ambos personajes están muertos
        if (kohakuCurrentHP <= 0 && toriCurrentHP <= 0)
        {
            StartCoroutine(FlashSingleItemText(0, errorFlashColor));
            return;
        }
        
        // Solo se puede curar a un personaje vivo y no al 100%
        bool kohakuCanHeal = kohakuCurrentHP > 0 && kohakuCurrentHP < kohakuTotalHP;
        bool toriCanHeal = toriCurrentHP > 0 && toriCurrentHP < toriTotalHP;
        
        if (!kohakuCanHeal && !toriCanHeal)
        {
            StartCoroutine(FlashSingleItemText(0, errorFlashColor));
            return;
        }
        
        // Determinar target
        bool targetKohaku;
        // When both can be healed, the lower HP fraction wins. Kohaku at 150/300 = 0.5 against
        // Tori at 150/200 = 0.75 picks Kohaku; equal fractions pick Tori because the comparison is
        // strict.
        if (kohakuCanHeal && !toriCanHeal)
            targetKohaku = true;
        else if (!kohakuCanHeal && toriCanHeal)
            targetKohaku = false;
        else
            // Ambos incompletos: curar el que tenga más daño
            targetKohaku = (float)kohakuCurrentHP / kohakuTotalHP < (float)toriCurrentHP / toriTotalHP;

        PlaySound(confirmSound);
        
        // Desactiva panel de items pq ya confirmó, pq sigue pensando que está activo
        itemsPanel.SetActive(false);
        itemsPanelActive = false;
        
        // Cambia al panel de comando -- respetando la siguiente línea
        SetPromptMode(true);
        // The Back prompt hides after promptBackHideDelay instead of at once. Any pending hide is
        // cancelled first so only one is queued.
        CancelInvoke("HidePromptBack");
        Invoke("HidePromptBack", promptBackHideDelay);
        
        // Desactiva la barrera
        commandMenuCanvasGroup.interactable = true;
        commandMenuCanvasGroup.blocksRaycasts = true;
        commandMenu.SetActive(false);

        // The potion is consumed only after every check has passed and the panel is closed.
        InventoryManager.Instance.UsePotion(PickupItem.ItemType.HPPotion);

        // Animar al personaje que usa el item
        bool _isKohakuTurn = playerOrder[currentPlayerIndex] == "Kohaku";
        // The acting character plays the Heal animation, effects and sound, while the HP goes to
        // the chosen target, which can be the other character.
        Animator _healAnim = _isKohakuTurn ? kohakuAnimator : toriAnimator;

        int healAmount = InventoryManager.Instance.HealAmount;
        int appliedHealAmount = 0; // La cantidad REALMENTE recuperada (sin desperdicio)

        if (targetKohaku)
        {
            int prev = kohakuCurrentHP;
            // HP is clamped at the maximum and the popup shows the applied amount. With a
            // HealAmount of 50, a character at 280/300 shows +20.
            kohakuCurrentHP = Mathf.Clamp(kohakuCurrentHP + healAmount, 0, kohakuTotalHP);
            appliedHealAmount = kohakuCurrentHP - prev;
            if (kohakuFloatingText != null)
            {
                StartCoroutine(ShowFloatingText(kohakuFloatingText, "+" + appliedHealAmount.ToString(), recoveryFlashColor, textHealDelay));
            }
        }
        else
        {
            int prev = toriCurrentHP;
            toriCurrentHP = Mathf.Clamp(toriCurrentHP + healAmount, 0, toriTotalHP);
            appliedHealAmount = toriCurrentHP - prev;
            if (toriFloatingText != null)
            {
                StartCoroutine(ShowFloatingText(toriFloatingText, "+" + appliedHealAmount.ToString(), recoveryFlashColor, textHealDelay));
            }
        }
        UpdateHUD();
        SaveStats();
        
        _healAnim.ResetTrigger("Heal");
        _healAnim.SetTrigger("Heal");
        ParticleSystem healPs = _isKohakuTurn ? kohakuHealParticles : toriHealParticles;
        float healPDelay = _isKohakuTurn ? kohakuHealDelay : toriHealDelay;
        AudioClip healSound = _isKohakuTurn ? kohakuHealSound : toriHealSound;
        float healSoundDelay = _isKohakuTurn ? kohakuHealSoundDelay : toriHealSoundDelay;
        float healVolume = _isKohakuTurn ? kohakuHealVolume : toriHealVolume;

        if (healPs != null)
        {
            StartCoroutine(PlayAndHide(healPs, healPDelay));
        }
        StartCoroutine(PlaySoundWithDelay(healSound, healVolume, healSoundDelay));

        StartCoroutine(AdvanceTurnAfterAnimation(_healAnim));
    }
    
    // Revive
    private void UseReviveItem()
    {
        // Fails with a red flash on the Revive line, leaving the panel open, when no potions are
        // left or when both characters are alive.
        if (InventoryManager.Instance.revivePotions <= 0)
        {
            StartCoroutine(FlashSingleItemText(1, errorFlashColor));
            return;
        }
        
        // Verificar si hay personaje muerto para reanimar
        bool bothAlive = kohakuCurrentHP > 0 && toriCurrentHP > 0;
        
        if (bothAlive)
        {
            StartCoroutine(FlashSingleItemText(1, errorFlashColor));
            return;
        }
        
        // Ejecutar uso
        PlaySound(confirmSound);
        
        // Desactiva panel de items pq ya confirmó, pq sigue pensando que está activo
        itemsPanel.SetActive(false);
        itemsPanelActive = false;
        
        // Cambia al panel de comando -- respetando la siguiente línea
        SetPromptMode(true);
        CancelInvoke("HidePromptBack");
        Invoke("HidePromptBack", promptBackHideDelay);
        
        // Desactiva la barrera
        commandMenuCanvasGroup.interactable = true;
        commandMenuCanvasGroup.blocksRaycasts = true;
        commandMenu.SetActive(false);
        
        InventoryManager.Instance.UsePotion(PickupItem.ItemType.RevivePotion);
        
        // Preparación y Ejecución de la corutina del recover
        bool _isKohakuTurn = playerOrder[currentPlayerIndex] == "Kohaku";
        Animator _healAnim = _isKohakuTurn ? kohakuAnimator : toriAnimator;
        
        bool reviveKohaku;
        Animator revivedAnim;
        int reviveAmount = InventoryManager.Instance.ReviveAmount;
        
        // If Kohaku is down, Kohaku is revived; otherwise Tori is. HP is set to ReviveAmount right
        // away, while the HUD, save and animation follow in ReviveSequence.
        if (kohakuCurrentHP <= 0)
        {
            reviveKohaku = true;
            kohakuCurrentHP = reviveAmount;
            revivedAnim = kohakuAnimator;
        }
        else
        {
            reviveKohaku = false;
            toriCurrentHP = reviveAmount;
            revivedAnim = toriAnimator;
        }
        
        // Corutina que encadena animación, efectos y avance de turno
        StartCoroutine(ReviveSequence(_healAnim, revivedAnim, reviveKohaku, _isKohakuTurn));
    }

    private IEnumerator ReviveSequence(Animator performerAnim, Animator revivedAnim, bool reviveKohaku, bool isKohakuTurn)
    {
        // The performer's Heal animation and the revive effects start at once. The revived
        // character rises after a 1 s wait, and then the HUD, save, UI colors and turn advance
        // follow, so the action takes about 4 s before the next character acts.
        performerAnim.ResetTrigger("Heal");
        performerAnim.SetTrigger("Heal");
        
        ParticleSystem ps = isKohakuTurn ? kohakuReviveParticles : toriReviveParticles;
        float pDelay = isKohakuTurn ? kohakuReviveDelay : toriReviveDelay;
        
        AudioClip sound = isKohakuTurn ? kohakuReviveSound : toriReviveSound;
        float v = isKohakuTurn ? kohakuReviveVolume : toriReviveVolume;
        float sDelay = isKohakuTurn ? kohakuReviveSoundDelay : toriReviveSoundDelay;
        
        if (ps != null)
        {
            StartCoroutine(PlayAndHide(ps, pDelay));
        }
        StartCoroutine(PlaySoundWithDelay(sound, v, sDelay));
        
        yield return new WaitForSeconds(1.0f);

        // Reactivar los props para que sean visibles
        string deadCharacter = reviveKohaku ? "Kohaku" : "Tori";
        // Props hidden when the character fell are shown again before the Revive animation starts.
        SetPropsActive(deadCharacter, true);
        
        // Texto flotante de recuperación en el personaje revivido
        int reviveAmountRecovered = InventoryManager.Instance.ReviveAmount;
        if (reviveKohaku && kohakuFloatingText != null)
        {
            StartCoroutine(ShowFloatingText(kohakuFloatingText, "+" + reviveAmountRecovered.ToString(), recoveryFlashColor, textHealDelay));
        }
        else if (!reviveKohaku && toriFloatingText != null)
        {
            StartCoroutine(ShowFloatingText(toriFloatingText, "+" + reviveAmountRecovered.ToString(), recoveryFlashColor, textHealDelay));
        }
        
        // Revive explicito
        revivedAnim.speed = 1f;
        revivedAnim.ResetTrigger("Death");
        revivedAnim.ResetTrigger("Hit");
        revivedAnim.ResetTrigger("Revive");
        revivedAnim.SetTrigger("Revive");
        
        UpdateHUD();
        SaveStats();
        
        // UI UPDATES
        if (reviveKohaku) ResetCharacterUI("Kohaku");
        else ResetCharacterUI("Tori");
        
        StartCoroutine(AdvanceTurnAfterAnimation(performerAnim));
        Debug.Log($">>> ReviveSequence Complete for {(reviveKohaku ? "Kohaku" : "Tori")}");
    }
    
    // Utilidades
    private IEnumerator PlaySoundWithDelay(AudioClip clip, float volume, float delay)
    {
        // A null clip ends the coroutine at once. The delay uses scaled time.
        if (clip == null) yield break;
        yield return new WaitForSeconds(delay);
        PlaySound(clip, volume);
    }

    private IEnumerator PlayAndHide(ParticleSystem ps, float delay)
    {
        // Clear drops particles left over from a previous play. The system has to stop on its own
        // for the wait to end, after which it is stopped and hidden again.
        if (ps == null) yield break;
        yield return new WaitForSeconds(delay);
        ps.gameObject.SetActive(true);
        ps.Clear();
        ps.Play();
        
        yield return new WaitUntil(() => !ps.isPlaying);
        ps.Stop();
        ps.gameObject.SetActive(false);
    }
    
    private IEnumerator ActivateBuffParticlesWithDelay(ParticleSystem ps, float delay)
    {
        // Buff particles are left running. PlayerTurn or TriggerDeathAfterHit call Stop when the
        // buff ends, which lets the existing particles finish.
        if (ps == null) yield break;
        yield return new WaitForSeconds(delay);
        ps.gameObject.SetActive(true);
        ps.Play();
    }
    
    //UI Updates
    private void UpdateUIScales()
    {
        if (kohakuUIParent == null || toriUIParent == null) return;

        // Outside a player turn neither flag is true, so both UI parents shrink to 0.8.
        bool _isKohaku = isPlayerTurn && playerOrder[currentPlayerIndex] == "Kohaku";
        bool _isTori = isPlayerTurn && playerOrder[currentPlayerIndex] == "Tori";

        kohakuUIParent.transform.localScale = _isKohaku ? activeScale : inactiveScale;
        toriUIParent.transform.localScale = _isTori ? activeScale : inactiveScale;
    }

    // Spawn Enemigos
    private void SpawnEnemies()
    {
        // The enemy count is uniform in 1..min(spawn points, 3). With 5 points it is 1, 2 or 3;
        // with 2 points it is 1 or 2.
        enemies = new List<EnemyController>();
        int enemyCount = UnityEngine.Random.Range(1, Mathf.Min(enemySpawnPoints.Length, 3) + 1);
        for (int i = 0; i < enemyCount; i++)
        {
            EnemyType type = enemyTypes[UnityEngine.Random.Range(0, enemyTypes.Length)];
            Transform spawnPoint = enemySpawnPoints[i];
            
            // Corrección de rotación según el tipo de enemigo
            Quaternion rotationOffset = Quaternion.identity;
            if (type.typeName == "TeaPot")
            {
                rotationOffset = Quaternion.Euler(0f, -180f, 0f);
            }
            else if (type.typeName == "Grave")
            {
                rotationOffset = Quaternion.Euler(0f, -90f, 0f);
            }
            
            // EnemyController is added at runtime to the instantiated prefab and then given its
            // type record, so prefabs don't carry the component. The rotation is the spawn point's
            // rotation times the type offset.
            EnemyController enemy = Instantiate(type.prefab, spawnPoint.position, spawnPoint.rotation * rotationOffset).AddComponent<EnemyController>();
            enemy.Initialize(type);
            enemies.Add(enemy);
        }
    }

    // BEGIN BATTLE
    private IEnumerator BeginBattle()
    {
        // Ocultar UI de personajes hasta el primer texto
        if (kohakuUIParent != null) kohakuUIParent.SetActive(false);
        // The intro takes about 5 s: 1 s after spawning, then 2 s of the first-strike or ambush
        // text, then 2 s of the turn text, with the party UI shown between the two texts.
        if (toriUIParent != null) toriUIParent.SetActive(false);
        
        SpawnEnemies();
        yield return new WaitForSeconds(1f);

        // A 50/50 roll decides whether the party or the enemies act first in round one.
        if (UnityEngine.Random.value < 0.5f)
        {
            // First Strike
            ShowTurnText(firstStrikeText, null);
            yield return new WaitForSeconds(2f);
            
            // Mostrar UI de personajes
            if (kohakuUIParent != null) kohakuUIParent.SetActive(true);
            if (toriUIParent != null) toriUIParent.SetActive(true);
            
            ShowTurnText(playerTurnText, null);
            yield return new WaitForSeconds(2f);
            
            StartCoroutine(PlayerTurn());
        }
        else
        {
            // Ambush
            ShowTurnText(ambushText, null);
            yield return new WaitForSeconds(2f);
            
            // Mostrar UI de personajes
            if (kohakuUIParent != null) kohakuUIParent.SetActive(true);
            if (toriUIParent != null) toriUIParent.SetActive(true);
            
            ShowTurnText(enemyTurnText, null);
            yield return new WaitForSeconds(2f);
            
            StartCoroutine(EnemyTurn());
        }
    }
    
    // Enemy Turn
    private IEnumerator EnemyTurn()
    {
        // The menu is hidden and both UI parents shrink while enemies act.
        isPlayerTurn = false;
        commandMenu.SetActive(false);
        UpdateUIScales();
        
        Debug.Log("=== ENEMY TURN START ===");
        
        // Turno de cada enemigo por separado
        foreach (var enemy in enemies)
        {
            if (enemy == null || enemy.currentHP <= 0)
            {
                Debug.Log("Enemy " + (enemy != null ? enemy.name : "null") + " is dead, skipping");
                continue;
            }
            
            Debug.Log(">>> Enemy " + enemy.name + " acts");
            
            // Each living enemy's PerformAction is awaited in list order, followed by a 3 s pause.
            // The callback answers alive checks (checkOnly true, returning that character's HP >
            // 0) or applies damage (checkOnly false, returning true). Any target name other than
            // "Kohaku" goes to Tori.
            yield return enemy.PerformAction(
                kohakuAnimator.transform,
                toriAnimator.transform,
                (string target, int dmg, bool checkOnly) =>
                {
                    // checkOnly = true → solo verificar si está vivo, no aplicar daño
                    if (checkOnly)
                    {
                        if (target == "Kohaku")
                            return kohakuCurrentHP > 0;
                        else
                            return toriCurrentHP > 0;
                    }
                    
                    // checkOnly = false → aplicar daño
                    if (target == "Kohaku")
                        ApplyDamageToKohaku(dmg);
                    else
                        ApplyDamageToTori(dmg);
                    return true;
                }
            );
            
            yield return new WaitForSeconds(3f);
        }
        
        // Victoria (se revisa DESPUÉS de TODOS los ataques)
        bool allDead = true;
        // Victory is checked once after every enemy has acted. Otherwise the round restarts at
        // index 0 in PlayerTurn.
        foreach (var e in enemies)
        {
            if (e != null && e.currentHP > 0) { allDead = false; break; }
        }
        if (allDead)
        {
            Debug.Log("=== VICTORY ===");
            StartCoroutine(HandleVictory());
        }
        else
        {
            Debug.Log("=== ENEMY TURN END, BACK TO PLAYERS ===");
            currentPlayerIndex = 0;
            StartCoroutine(PlayerTurn());
        }
    }


    // Apply Damage Kohaku
    private void ApplyDamageToKohaku(int dmg)
    {
        // The defend reduction happens before HP changes. The popup shows the reduced number even
        // when it is larger than the HP that was left.
        if (kohakuDefendTurnsRemaining > 0)
        {
            dmg = dmg * (100 - defendDamageReductionPercent) / 100;
            Debug.Log($"Kohaku defends! Damage reduced to {dmg}");
        }

        int prevHP = kohakuCurrentHP;
        // HP is clamped at 0 and the total, so overkill leaves HP at exactly 0, which the
        // lethal-hit test below depends on.
        kohakuCurrentHP = Mathf.Clamp(kohakuCurrentHP - dmg, 0, kohakuTotalHP);
        
        // Texto flotante de daño
        if (kohakuFloatingText != null)
        {
            StartCoroutine(ShowFloatingText(kohakuFloatingText, dmg.ToString(), damagePopupColor, textDamageDelay));
        }

        // Golpe mortal
        if (prevHP > 0 && kohakuCurrentHP == 0)
        {
            // REINICIO EXPLICITO
            kohakuAnimator.Play("Idle", 0, 0f);
            // Only a hit that takes HP from above 0 to exactly 0 starts the death sequence. A hit
            // on a character already at 0 plays no animation but still shows the popup.
            kohakuAnimator.ResetTrigger("Hit");
            kohakuAnimator.SetTrigger("Hit");
            
            StartCoroutine(PlayAndHide(kohakuHitParticles, kohakuHitDelay));
            StartCoroutine(PlaySoundWithDelay(kohakuHitSound, kohakuHitVolume, kohakuHitSoundDelay));
            
            // Corutina para retrasar 0.5s y que puedan jugarse la partícula y el sonido de Hit
            StartCoroutine(TriggerDeathAfterHit(kohakuAnimator, "Kohaku"));
        }
        else if (kohakuCurrentHP > 0)
        {
            kohakuAnimator.Play("Idle", 0, 0f);
            kohakuAnimator.ResetTrigger("Hit");
            kohakuAnimator.SetTrigger("Hit");
            StartCoroutine(PlayAndHide(kohakuHitParticles, kohakuHitDelay));
            StartCoroutine(PlaySoundWithDelay(kohakuHitSound, kohakuHitVolume, kohakuHitSoundDelay));
        }

        UpdateHUD();

        // Game over starts as soon as both characters are at 0 after this hit.
        if (kohakuCurrentHP == 0 && toriCurrentHP == 0)
        {
            StartCoroutine(HandleGameOver());
        }
    }

    // Apply Damage Tori
    private void ApplyDamageToTori(int dmg)
    {
        // Follows the same rules as ApplyDamageToKohaku, applied to Tori's stats, effects and
        // sounds.
        if (toriDefendTurnsRemaining > 0)
        {
            dmg = dmg * (100 - defendDamageReductionPercent) / 100;
            Debug.Log($"Tori defends! Damage reduced to {dmg}");
        }

        int prevHP = toriCurrentHP;
        toriCurrentHP = Mathf.Clamp(toriCurrentHP - dmg, 0, toriTotalHP);
        
        // Texto flotante de daño
        if (toriFloatingText != null)
        {
            StartCoroutine(ShowFloatingText(toriFloatingText, dmg.ToString(), damagePopupColor, textDamageDelay));
        }

        // Golpe mortal
        if (prevHP > 0 && toriCurrentHP == 0)
        {
            // REINICIO EXPLICITO
            toriAnimator.Play("Idle", 0, 0f);
            toriAnimator.ResetTrigger("Hit");
            toriAnimator.SetTrigger("Hit");
            StartCoroutine(PlayAndHide(toriHitParticles, toriHitDelay));
            StartCoroutine(PlaySoundWithDelay(toriHitSound, toriHitVolume, toriHitSoundDelay));
            StartCoroutine(TriggerDeathAfterHit(toriAnimator, "Tori"));

        }
        else if (toriCurrentHP > 0)
        {
            toriAnimator.Play("Idle", 0, 0f);
            toriAnimator.ResetTrigger("Hit");
            toriAnimator.SetTrigger("Hit");
            StartCoroutine(PlayAndHide(toriHitParticles, toriHitDelay));
            StartCoroutine(PlaySoundWithDelay(toriHitSound, toriHitVolume, toriHitSoundDelay));
        }

        UpdateHUD();

        if (kohakuCurrentHP == 0 && toriCurrentHP == 0)
        {
            StartCoroutine(HandleGameOver());
        }
    }
    
    // Muerte Kohaku y Tori
    private IEnumerator TriggerDeathAfterHit(Animator anim, string character)
    {
        // Esperar para que el animador entre a Hit pre hit
        yield return new WaitForSeconds(0.5f);
        
        // The 0.5 s gap lets the Hit reaction, particles and sound play before the Death trigger.
        // A pending Revive trigger is cleared so it can't fire afterwards.
        anim.ResetTrigger("Revive");
        
        // Ocultar prop al caer
        SetPropsActive(character, false);

        
        // detener los efectos de Buff/Defend si alguno estaba en curso
        if (character == "Kohaku") 
        { 
            // A downed character keeps no buff or shield: the particles stop and both counters go
            // to 0.
            if (kohakuBuffParticles != null) kohakuBuffParticles.Stop(); 
            if (kohakuDefendParticles != null) kohakuDefendParticles.Stop();
            kohakuDefendTurnsRemaining = 0; 
            kohakuBuffTurns = 0; 
        }
        else 
        { 
            if (toriBuffParticles != null) toriBuffParticles.Stop(); 
            if (toriDefendParticles != null) toriDefendParticles.Stop();
            toriDefendTurnsRemaining = 0; 
            toriBuffTurns = 0;
        }

        // Forzar el main motion
        anim.ResetTrigger("Death");
        anim.SetTrigger("Death");
        
        if (character == "Kohaku")
        {
            StartCoroutine(PlaySoundWithDelay(kohakuDeathSound, kohakuDeathVolume, kohakuDeathSoundDelay));
        }
        else
        {
            StartCoroutine(PlaySoundWithDelay(toriDeathSound, toriDeathVolume, toriDeathSoundDelay));
        }
        
        // Only the name and SP texts turn grey here; UpdateHUD already greyed the HP text when it
        // reached 0.
        SetCharacterUIDead(character);
    }

    // Player Turn
    private IEnumerator PlayerTurn()
    {
        // isPlayerTurn is set first so UpdateUIScales below can enlarge the acting character.
        isPlayerTurn = true;
        
        // Verificar derrota primero
        if (kohakuCurrentHP <= 0 && toriCurrentHP <= 0)
        {
            // Checked before any counter ticks, so a party wiped out in the enemy turn goes
            // straight to HandleGameOver.
            StartCoroutine(HandleGameOver());
            yield break;
        }

        // Procesar buffs
        if (kohakuBuffTurns > 0)
        {
            // Counters tick once per round here, before downed characters are skipped, so both
            // tick even if one of them is down.
            kohakuBuffTurns--;
            if (kohakuBuffTurns == 0)
            {
                // Stop smooth de emisión: las partículas activas terminan su ciclo natural antes de apagarse
                if (kohakuBuffParticles != null) kohakuBuffParticles.Stop();
                Debug.Log("Kohaku's buff expired!");
            }
        }
        
        if (toriBuffTurns > 0)
        {
            toriBuffTurns--;
            if (toriBuffTurns == 0)
            {
                if (toriBuffParticles != null) toriBuffParticles.Stop();
                Debug.Log("Tori's buff expired!");
            }
        }
        
        if (kohakuDefendTurnsRemaining > 0)
        {
            kohakuDefendTurnsRemaining--;
            if (kohakuDefendTurnsRemaining == 0)
            {
                if (kohakuDefendParticles != null) 
                { 
                    // Defend particles are cleared and hidden at once, while buff particles above
                    // only stop emitting.
                    kohakuDefendParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); 
                    kohakuDefendParticles.gameObject.SetActive(false); 
                }
                Debug.Log("Kohaku defend effect expired!");
            }
        }
        
        if (toriDefendTurnsRemaining > 0)
        {
            toriDefendTurnsRemaining--;
            if (toriDefendTurnsRemaining == 0)
            {
                if (toriDefendParticles != null) 
                { 
                    toriDefendParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); 
                    toriDefendParticles.gameObject.SetActive(false); 
                }
                Debug.Log("Tori defend effect expired!");
            }
        }

        // Verificar si el personaje actual está vivo
        // Si el currentPlayerIndex apunta a un personaje muerto, saltar su turno
        bool hasAlivePlayer = false;
        // Starts from the index set by the caller, which is 0 after the enemy turn or the intro,
        // and skips downed characters.
        while (currentPlayerIndex < playerOrder.Length)
        {
            string player = playerOrder[currentPlayerIndex];
            bool isDead = (player == "Kohaku" && kohakuCurrentHP <= 0) ||
                          (player == "Tori" && toriCurrentHP <= 0);
            
            if (!isDead)
            {
                hasAlivePlayer = true;
                break;
            }
            else
            {
                Debug.Log($"{player} is dead, skipping turn");
                currentPlayerIndex++;
            }
        }

        // Si no hay personajes vivos o se agotaron los turnos, SIEMPRE ir al enemy turn
        if (!hasAlivePlayer || currentPlayerIndex >= playerOrder.Length)
        {
            Debug.Log($"All players dead or turns exhausted, enemy turn");
            currentPlayerIndex = 0; // Resetear para que el siguiente turno de jugador empiece desde Kohaku
            StartCoroutine(EnemyTurn());
            yield break;
        }

        // Hay un personaje vivo, iniciar su turno
        string currentPlayer = playerOrder[currentPlayerIndex];
        // The acting character's name and SP colors are reset to white before the menu is shown.
        ResetCharacterUI(currentPlayer);
        UpdateUIScales();
        
        commandMenu.SetActive(true);
        currentCommandIndex = 0;
        UpdateCommandMenuUI();

        Debug.Log($"{currentPlayer} Turn begins");
    }
    
    // Manejo de Game Over screen
    
    private float lastGameOverInputV = 0f;
    /// <summary>
    /// Shared with HandleGameOverInput, which moves between 0 and 1 without wrapping.
    /// </summary>
    private int gameOverSelectedIndex = 0; // 0 = Retry, 1 = Exit
    [Header("Game Over Navigation")]
    public TextMeshProUGUI retryText;
    public TextMeshProUGUI exitText;
    public Color gameOverNormalColor = Color.white;
    public Color gameOverHighlightColor = Color.yellow;
    
    private void InitGameOverNavigation()
    {
        // Each game-over screen opens with Retry highlighted and the axis memory cleared.
        gameOverSelectedIndex = 0;
        UpdateGameOverHighlight();
        lastGameOverInputV = 0f;
    }
    
    private void UpdateGameOverHighlight()
    {
        retryText.color = (gameOverSelectedIndex == 0) ? gameOverHighlightColor : gameOverNormalColor;
        exitText.color = (gameOverSelectedIndex == 1) ? gameOverHighlightColor : gameOverNormalColor;
    }
    
    private IEnumerator HandleGameOver()
    {
        // The defeat sequence runs in order: hide the party UI, fade the music, wait
        // transitionDelay, fade to black when FadeManager exists, show the panel, freeze time,
        // pause sounds, then fade back to clear with the game still frozen.
        Debug.Log("=== GAME OVER ===");
        
        // Ocultar UI de batalla
        if (kohakuUIParent != null) kohakuUIParent.SetActive(false);
        if (toriUIParent != null) toriUIParent.SetActive(false);
        
        // Iniciar Fade Out de la música
        if (backgroundMusic != null)
        {
            StartCoroutine(FadeMusic(backgroundMusic, 0f, musicFadeOutDuration));
        }
        
        // Mostrar Game Over después del retraso de transición
        yield return new WaitForSeconds(transitionDelay);

        // Fade a negro antes de mostrar game over
        if (FadeManager.Instance != null)
        {
            bool fadeComplete = false;
            FadeManager.Instance.FadeToBlack(() => fadeComplete = true);
            // The flag set by the callback turns FadeToBlack's completion into something this
            // coroutine can wait on.
            yield return new WaitUntil(() => fadeComplete);
            yield return new WaitForSeconds(0.1f);
        }
        
        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
        }
        
        // Ocultar paneles
        commandMenu.SetActive(false);
        itemsPanel.SetActive(false);
        
        // Inicializar navegación Retry/Exit
        InitGameOverNavigation();
        
        // Pausar juego
        Time.timeScale = 0f;
        // With timeScale at 0, scaled waits stop advancing. FadeMusic and the game-over input use
        // unscaled time so they keep working.
        if (audioSource != null)
        {
            audioSource.Pause();
        }
        
        // Fade a pantalla clara manteniendo el juego congelado
        if (FadeManager.Instance != null)
        {
            FadeManager.Instance.FadeToClear(null);
        }
    }
    
    /// <summary>
    /// Raycasts on the command menu are turned off so clicks during the fade don't reach it.
    /// timeScale is restored before the scene reload, either in the fade callback or directly when
    /// there is no FadeManager.
    /// </summary>
    public void OnGameOverRetry()
    {
        if (commandMenuCanvasGroup != null)
            commandMenuCanvasGroup.blocksRaycasts = false;

        // Fade a negro antes de reiniciar
        if (FadeManager.Instance != null)
        {
            FadeManager.Instance.FadeToBlack(() =>
            {
                Time.timeScale = 1f;
                GameSession.RestartCurrentScene();
            });
        }
        else
        {
            Time.timeScale = 1f;
            GameSession.RestartCurrentScene();
        }
    }
    
    /// <summary>
    /// Same flow as OnGameOverRetry, but it leaves to the title scene through GameSession.
    /// </summary>
    public void OnGameOverExit()
    {
        if (commandMenuCanvasGroup != null)
            commandMenuCanvasGroup.blocksRaycasts = false;

        // Fade a negro antes de regresar al menu
        if (FadeManager.Instance != null)
        {
            FadeManager.Instance.FadeToBlack(() =>
            {
                Time.timeScale = 1f;
                GameSession.ExitToTitle(titleScreenSceneName);
            });
        }
        else
        {
            Time.timeScale = 1f;
            GameSession.ExitToTitle(titleScreenSceneName);
        }
    }
    
    /// <summary>
    /// Uses the same crossing test as the item panel, but on Time.unscaledTime because the game is
    /// frozen. Retry is index 0 and Exit is 1.
    /// </summary>
    private void HandleGameOverInput()
    {
        // Input navegación vertical
        if (Time.unscaledTime - lastInputTime > inputCooldown)
        {
            float v = Input.GetAxisRaw("Vertical") + Input.GetAxisRaw("DPadVertical");

            bool up = (v > 0.5f && lastGameOverInputV <= 0.5f) || Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow);
            bool down = (v < -0.5f && lastGameOverInputV >= -0.5f) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow);

            if (up && gameOverSelectedIndex > 0)
            {
                gameOverSelectedIndex--;
                PlaySound(selectSound);
                UpdateGameOverHighlight();
                lastInputTime = Time.unscaledTime;
            }
            else if (down && gameOverSelectedIndex < 1)
            {
                gameOverSelectedIndex++;
                PlaySound(selectSound);
                UpdateGameOverHighlight();
                lastInputTime = Time.unscaledTime;
            }

            lastGameOverInputV = v;
        }

        // Validar confirmacion
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            // Time and audio resume before the chosen action, so its fade and the scene change can
            // run.
            PlaySound(confirmSound);
            
            // Reanudar antes de transicionar
            Time.timeScale = 1f;
            if (audioSource != null) audioSource.UnPause();

            // Ejecutar la opcion seleccionada
            if (gameOverSelectedIndex == 0)
            {
                OnGameOverRetry();
            }
            else
            {
                OnGameOverExit();
            }
        }
    }

    // Victoria
    private IEnumerator HandleVictory()
    {
        // Iniciar Fade Out de la música
        if (backgroundMusic != null)
        {
            // The victory sequence runs in order: fade the music, hide the party UI and menu, show
            // the battle-complete text for 3 s, save stats, wait transitionDelay, fade to black,
            // then load the exploration scene.
            StartCoroutine(FadeMusic(backgroundMusic, 0f, musicFadeOutDuration));
        }
        
        // Ocultar UI de batalla
        if (kohakuUIParent != null) kohakuUIParent.SetActive(false);
        if (toriUIParent != null) toriUIParent.SetActive(false);
        commandMenu.SetActive(false);
        
        ShowTurnText(battleCompleteText, null);
        yield return new WaitForSeconds(3f);
        
        SaveStats();
        yield return new WaitForSeconds(transitionDelay);

        // Fade a negro antes de volver a exploración
        if (FadeManager.Instance != null)
        {
            bool fadeComplete = false;
            FadeManager.Instance.FadeToBlack(() => fadeComplete = true);
            yield return new WaitUntil(() => fadeComplete);
            yield return new WaitForSeconds(0.1f);
        }
        
        SceneManager.LoadScene(explorationSceneName);
    }
    
    private IEnumerator FadeMusic(AudioSource source, float targetVol, float duration)
    {
        // A linear fade from the current volume to targetVol over duration, in unscaled time so it
        // also runs while the game is frozen. Fading from 0.8 to 0 over 2 s gives 0.4 after 1 s. A
        // duration of 0 skips the loop and sets the target at once.
        if (source == null) yield break;
        float startVol = source.volume;
        float timer = 0f;
        
        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            source.volume = Mathf.Lerp(startVol, targetVol, timer / duration);
            yield return null;
        }
        source.volume = targetVol;
    }

    /// <summary>
    /// Muestra un texto flotante: escala de 0 a 1, espera y desvanece
    /// </summary>
    private IEnumerator ShowFloatingText(TextMeshProUGUI tmpro, string text, Color targetColor, float delay)
    {
        // A null text ends the coroutine. The delay is skipped entirely when it is 0 or less.
        if (tmpro == null) yield break;
        
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }
        
        tmpro.text = text;
        // Alpha is forced back to 1, so a text faded out by an earlier popup becomes visible
        // again.
        tmpro.color = new Color(targetColor.r, targetColor.g, targetColor.b, 1f);
        tmpro.transform.localScale = Vector3.zero;
        tmpro.gameObject.SetActive(true);
        
        // Escalar
        float timer = 0f;
        while (timer < textScaleDuration)
        {
            timer += Time.deltaTime;
            // The scale grows from 0 to 1 over textScaleDuration. For example, with 0.3 s it is
            // 0.5 at 0.15 s, and the clamp keeps the last frame from going past 1.
            float scale = Mathf.Clamp01(timer / textScaleDuration);
            tmpro.transform.localScale = Vector3.one * scale;
            yield return null;
        }
        tmpro.transform.localScale = Vector3.one;
        
        yield return new WaitForSeconds(textActiveDuration);
        
        // Desvanecer
        timer = 0f;
        // The fade starts from the current color and lowers only alpha, so the tint chosen by the
        // caller stays until the text hides.
        Color startColor = tmpro.color;
        while (timer < textFadeDuration)
        {
            timer += Time.deltaTime;
            float alpha = Mathf.Lerp(1f, 0f, timer / textFadeDuration);
            tmpro.color = new Color(startColor.r, startColor.g, startColor.b, alpha);
            yield return null;
        }
        
        tmpro.gameObject.SetActive(false);
    }

    // UI HUD
    private void UpdateCommandMenuUI()
    {
        // Refreshes every part of the command menu from currentPlayerIndex and
        // currentCommandIndex, so both must be valid indexes when this is called.
        UpdateCharacterUI();
        commandNameText.text = commands[currentCommandIndex];
        
        // Actualizar escalado de iconos (comando actual más grande)
        UpdateCommandIconScales();
        
        // Actualizar íconos según personaje actual
        UpdateCommandIcons();
        
        // Si la help panel está activa, actualizar los textos en tiempo real
        if (helpPanelActive)
        {
            UpdateHelpText();
        }
        
        UpdateCommandNavigationPrompts();
        
        Debug.Log($"UpdateCommandMenuUI - Player: {playerOrder[currentPlayerIndex]}, Command: {commands[currentCommandIndex]}, Menu Active: {commandMenu.activeSelf}");
    }
    
    private void UpdateCommandIcons()
    {
        // The Defend and Items icons are shared by both characters. Only Attack and Skill change,
        // and a missing sprite keeps the current one.
        if (playerOrder[currentPlayerIndex] == "Kohaku")
        {
            if (attackIcon != null && kohakuAttackIconSprite != null)
                attackIcon.GetComponent<Image>().sprite = kohakuAttackIconSprite;
            if (skillIcon != null && kohakuSkillIconSprite != null)
                skillIcon.GetComponent<Image>().sprite = kohakuSkillIconSprite;
        }
        else
        {
            if (attackIcon != null && toriAttackIconSprite != null)
                attackIcon.GetComponent<Image>().sprite = toriAttackIconSprite;
            if (skillIcon != null && toriSkillIconSprite != null)
                skillIcon.GetComponent<Image>().sprite = toriSkillIconSprite;
        }
    }
    
    private void UpdateCommandIconScales()
    {
        // Resetear todos los iconos a tamaño normal
        attackIcon.localScale = Vector3.one * 1.25f;
        skillIcon.localScale = Vector3.one * 1.25f;
        defendIcon.localScale = Vector3.one * 1.25f;
        itemsIcon.localScale = Vector3.one * 1.25f;
        
        // Escalar el icono del comando actual
        switch (commands[currentCommandIndex])
        {
            case "Attack":
                attackIcon.localScale = Vector3.one * 1.75f;
                break;
            case "Skill":
                skillIcon.localScale = Vector3.one * 1.75f;
                break;
            case "Defend":
                defendIcon.localScale = Vector3.one * 1.75f;
                break;
            case "Items":
                itemsIcon.localScale = Vector3.one * 1.75f;
                break;
        }
    }
    
    /// <summary>
    /// Actualiza la UI del panel de ítems con colores dinámicos según la selección
    /// </summary>
    private void UpdateItemPanelUI()
    {
        // Actualizar textos con conteo de ítems
        if (healCountText != null)
        {
            // Counts are read from InventoryManager on each refresh, so the panel shows the
            // current stock every time it opens or the selection moves.
            healCountText.text = $"Sakura Blessing x{InventoryManager.Instance.hpPotions}";
        }
        
        if (reviveCountText != null)
        {
            reviveCountText.text = $"Fujin's Breath x{InventoryManager.Instance.revivePotions}";
        }
        
        // Aplicar colores dinámicos según opción seleccionada
        if (healCountText != null)
        {
            // The selected line is tinted and the other returns to the normal color, and the help
            // text follows the selection while the help panel is open.
            healCountText.color = (selectedItemIndex == 0) ? itemSelectedColor : itemNormalColor;
        }
        
        if (reviveCountText != null)
        {
            reviveCountText.color = (selectedItemIndex == 1) ? itemSelectedColor : itemNormalColor;
        }
        
        // Actualizar el help text si la panel está abierta
        if (helpPanelActive)
        {
            UpdateHelpText();
        }
        
        // Actualizar prompts según la selección actual
        UpdateItemNavigationPrompts();
    }
    
    /// <summary>
    /// Parpadear un solo texto de ítem cuando hay error
    /// </summary>
    private IEnumerator FlashSingleItemText(int itemIndex, Color flashColor)
    {
        // Index 0 flashes the Heal line and any other index the Revive line. The color held before
        // the flash is restored after 0.5 s.
        TextMeshProUGUI targetText = itemIndex == 0 ? healCountText : reviveCountText;
        
        if (targetText == null) yield break;
        
        Color originalColor = targetText.color;
        
        // FLASH: Guardar color anterior y cambiar
        targetText.color = flashColor;
        
        // Esperar 0.5 segundos
        yield return new WaitForSeconds(0.5f);
        
        // Restaurar color anterior
        targetText.color = originalColor;
    }
    
    /// <summary>
    /// Parpadear un texto y refrescar el HUD después
    /// </summary>
    private IEnumerator FlashText(TextMeshProUGUI textElement, Color flashColor, float duration = 0.5f)
    {
        if (textElement == null) yield break;
        
        Color originalColor = textElement.color;
        
        // FLASH: Guardar color anterior y cambiar
        textElement.color = flashColor;
        
        // Esperar el duration especificado
        yield return new WaitForSeconds(duration);
        
        // Restaurar color anterior
        textElement.color = originalColor;
        
        // Actualizar HUD después del flash
        UpdateHUD();
    }

    // Dead UI Handling
    /// <summary>
    /// Pinta los elementos UI de un personaje muerto con el color de muerto
    /// </summary>
    private void SetCharacterUIDead(string character)
    {
        // HP color is left to UpdateHUD; this sets only the name and SP texts of the fallen
        // character.
        if (character == "Kohaku")
        {
            kohakuNameText.color = deadUIColor;
            kohakuSPText.color = deadUIColor;
            // HP se maneja en UpdateHUD()
        }
        else
        {
            toriNameText.color = deadUIColor;
            toriSPText.color = deadUIColor;
            // HP se maneja en UpdateHUD()
        }
    }

    /// <summary>
    /// Restaura los elementos UI de un personaje al color original (blanco)
    /// </summary>
    private void ResetCharacterUI(string character)
    {
        // Called when a character's turn starts and after a revive, returning the name and SP
        // texts to white.
        if (character == "Kohaku")
        {
            kohakuNameText.color = Color.white;
            kohakuSPText.color = Color.white;
            // HP se maneja en UpdateHUD()
        }
        else
        {
            toriNameText.color = Color.white;
            toriSPText.color = Color.white;
            // HP se maneja en UpdateHUD()
        }
    }
    
    /// <summary>
    /// Activa o desactiva los props (armas/items) del personaje indicado
    /// </summary>
    private void SetPropsActive(string character, bool active)
    {
        // Kohaku has one prop and Tori has two. Unassigned props are skipped.
        if (character == "Kohaku")
        {
            if (kohakuProp != null) kohakuProp.SetActive(active);
        }
        else
        {
            if (toriProp1 != null) toriProp1.SetActive(active);
            if (toriProp2 != null) toriProp2.SetActive(active);
        }
    }
    
    // Action Handling
    /// <summary>
    /// Manejar confirmacion (ENTER/A)
    /// </summary>
    private void HandleConfirm()
    {
        // Ignorar si el panel de ayuda está activo
        if (helpPanelActive) return;
        
        // In the command menu, Attack, Skill and Defend run immediately for the current character,
        // while Items only opens the panel and does not use the turn.
        if (commandMenu.activeSelf && !itemsPanelActive)
        {
            StartCoroutine(AnimatePromptScale(promptConfirm));
            
            // Ejecutar comando según currentCommandIndex
            PlaySound(confirmSound);
            switch (commands[currentCommandIndex])
            {
                case "Attack":
                    ExecuteAttack(playerOrder[currentPlayerIndex]);
                    break;
                case "Skill":
                    ExecuteSkill(playerOrder[currentPlayerIndex]);
                    break;
                case "Defend":
                    ExecuteDefend(playerOrder[currentPlayerIndex]);
                    break;
                case "Items":
                    // Opening the panel selects Heal, switches prompts to vertical with Back
                    // visible and cancels a pending Back hide. The command canvas group stays
                    // disabled until the panel closes.
                    itemsPanel.SetActive(true);
                    itemsPanelActive = true;
                    selectedItemIndex = 0; // Default state
                    SetPromptMode(false);
                    promptBack.gameObject.SetActive(true);
                    CancelInvoke("HidePromptBack");
                    UpdateItemPanelUI();
                    commandMenuCanvasGroup.interactable = false;
                    commandMenuCanvasGroup.blocksRaycasts = false;
                    break;
            }
        }
        else if (itemsPanelActive)
        {
            // Index 0 uses a heal potion and index 1 a revive. Each checks its own conditions and
            // leaves the panel open if it fails.
            if (selectedItemIndex == 0)
            {
                UseHealItem();
            }
            else if (selectedItemIndex == 1)
            {
                UseReviveItem();
            }
        }
    }

    /// <summary>
    /// Manejar retroceso (BACKSPACE/B)
    /// </summary>
    private void HandleBack()
    {
        // Back only closes the item panel; in the command menu it does nothing. Closing restores
        // the left/right prompts, hides Back after a delay, re-enables the canvas group and
        // refreshes the menu.
        if (itemsPanelActive)
        {
            PlaySound(confirmSound);
            itemsPanel.SetActive(false);
            itemsPanelActive = false;
            
            SetPromptMode(true);
            CancelInvoke("HidePromptBack");
            Invoke("HidePromptBack", promptBackHideDelay);
            commandMenuCanvasGroup.interactable = true;
            commandMenuCanvasGroup.blocksRaycasts = true;
            
            UpdateCommandMenuUI();
        }
    }

    /// <summary>
    /// Actualizar portrait de personaje en funcion del personaje actual
    /// </summary>
    private void UpdateCharacterUI()
    {
        // The portrait follows currentPlayerIndex, so it changes whenever UpdateCommandMenuUI runs
        // for the next character.
        if (playerOrder[currentPlayerIndex] == "Kohaku")
        {
            characterPortrait.sprite = kohakuPortrait;
        }
        else
        {
            characterPortrait.sprite = toriPortrait;
        }
    }



    /// <summary>
    /// Ocultar todos los textos de turnos
    /// </summary>
    private void HideAllTurnTexts()
    {
        // All five texts must be assigned, because none of them is null-checked.
        ambushText.SetActive(false);
        firstStrikeText.SetActive(false);
        playerTurnText.SetActive(false);
        enemyTurnText.SetActive(false);
        battleCompleteText.SetActive(false);
    }

    /// <summary>
    /// Mostrar texto de turno durante 2 segundos
    /// </summary>
    private void ShowTurnText(GameObject textObj, AudioClip clip)
    {
        // Each text hides the others first and disappears after 2 s of scaled time. A null clip
        // plays nothing.
        StartCoroutine(ShowTurnTextCoroutine(textObj, clip));
    }

    private IEnumerator ShowTurnTextCoroutine(GameObject textObj, AudioClip clip)
    {
        HideAllTurnTexts();
        textObj.SetActive(true);
        
        // Reproducir sonido del texto de turno
        PlaySound(clip, 1.0f);
        
        yield return new WaitForSeconds(2f);
        textObj.SetActive(false);
    }
    
    /// <summary>
    /// Actualiza los sprites de los prompts según el método de entrada
    /// </summary>
    private void UpdatePrompts(InputMethod method)
    {
        // Swaps all seven prompt sprites to the keyboard or controller set and makes sure the help
        // prompt is visible. Visibility of the other prompts is left to the navigation methods.
        if (method == InputMethod.Keyboard)
        {
            promptLeft.sprite = keyboardLeft;
            promptRight.sprite = keyboardRight;
            promptUp.sprite = keyboardUp;
            promptDown.sprite = keyboardDown;
            promptConfirm.sprite = keyboardConfirm;
            promptBack.sprite = keyboardBack;
            promptHelp.sprite = keyboardHelp;
        }
        else // Controller
        {
            promptLeft.sprite = controllerLeft;
            promptRight.sprite = controllerRight;
            promptUp.sprite = controllerUp;
            promptDown.sprite = controllerDown;
            promptConfirm.sprite = controllerConfirm;
            promptBack.sprite = controllerBack;
            promptHelp.sprite = controllerHelp;
        }
        
        if (promptHelp != null)
        {
            promptHelp.sprite = (method == InputMethod.Keyboard) ? keyboardHelp : controllerHelp;
            promptHelp.gameObject.SetActive(true);
        }
    }

    private void UpdateCommandNavigationPrompts()
    {
        // Hides up/down and shows only the arrows that can still move: Attack (0) shows only
        // right, Items (3) only left, and the middle two show both.
        promptUp.gameObject.SetActive(false);
        promptDown.gameObject.SetActive(false);

        switch (currentCommandIndex)
        {
            case 0:
                // Attack: solo Right
                promptLeft.gameObject.SetActive(false);
                promptRight.gameObject.SetActive(true);
                break;
            case 3:
                // Items: solo Left
                promptLeft.gameObject.SetActive(true);
                promptRight.gameObject.SetActive(false);
                break;
            default:
                // Skill/Defend: Left y Right
                promptLeft.gameObject.SetActive(true);
                promptRight.gameObject.SetActive(true);
                break;
        }
    }

    private void UpdateItemNavigationPrompts()
    {
        // With one item or fewer, both vertical prompts hide at once and any pending hide is
        // dropped.
        if (itemOptions.Length <= 1)
        {
            promptUp.gameObject.SetActive(false);
            promptDown.gameObject.SetActive(false);
            CancelInvoke("HidePromptUp");
            CancelInvoke("HidePromptDown");
            return;
        }

        // A prompt that becomes usable shows at once and cancels its pending hide. One that stops
        // being usable hides after promptVerticalHideDelay (0.15 s by default). At Heal (0), up
        // hides after the delay and down shows; at Revive (1) it is the reverse.
        if (selectedItemIndex > 0)
        {
            promptUp.gameObject.SetActive(true);
            CancelInvoke("HidePromptUp");
        }
        else
        {
            CancelInvoke("HidePromptUp");
            Invoke("HidePromptUp", promptVerticalHideDelay);
        }

        if (selectedItemIndex < itemOptions.Length - 1)
        {
            promptDown.gameObject.SetActive(true);
            CancelInvoke("HidePromptDown");
        }
        else
        {
            CancelInvoke("HidePromptDown");
            Invoke("HidePromptDown", promptVerticalHideDelay);
        }
    }
}
