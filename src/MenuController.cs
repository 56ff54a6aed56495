/*
 * Runs the in-game pause and victory menus from keyboard and gamepad input. Each frame, Update can
 * open or close the pause menu, move a highlighted index through the active button array, and
 * start a confirm coroutine on Return or gamepad button 0. Opening a menu sets Time.timeScale to
 * 0, so all menu timing uses unscaled time and realtime waits. A confirmed choice either opens the
 * controls sub-panel, which takes over input until it is closed, or fades out music and screen
 * before restarting the scene or exiting to the title scene. The victory menu is opened from
 * outside through TryOpenVictory, which needs SetNearYuta(true) to have been called first.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;
using TMPro; 
using System.Collections.Generic;

public class MenuController : MonoBehaviour
{
    [Header("Panels")]
    [SerializeField] private GameObject pausePanel;
    [SerializeField] private GameObject victoryPanel;
    /// <summary>
    /// Opened from the pause menu's second entry; while it is shown, Update handles only its close
    /// keys.
    /// </summary>
    [SerializeField] private GameObject controlsPanel; // <--- PANEL DE CONTROLES

    [Header("Menu Buttons")]
    [SerializeField] private Button[] pauseButtons;
    /// <summary>
    /// Index 0 restarts the scene and index 1 exits to title; any further button has no action.
    /// </summary>
    [SerializeField] private Button[] victoryButtons;

    [Header("Audio")]
    [SerializeField] private AudioSource backgroundMusic;
    [SerializeField] private AudioSource sfxAudioSource;
    [SerializeField] private AudioClip toggleSound;
    [SerializeField] private AudioClip selectSound;
    [SerializeField] private AudioClip confirmSound;

    [Header("Input")]
    [SerializeField] private float inputCooldown = 0.2f;
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color highlightPauseColor = Color.yellow;
    [SerializeField] private Color highlightVictoryColor = Color.green;

    // Estado
    private MenuType currentMenu = MenuType.None;
    private int selectedIndex = 0;
    /// <summary>
    /// Combined vertical axis from the previous checked frame, used to treat a stick push as one
    /// press when it crosses 0.5 instead of repeating while held.
    /// </summary>
    private float lastInputV = 0f;
    /// <summary>
    /// Kept in unscaled seconds because game time is frozen while a menu is open.
    /// </summary>
    private float lastInputTime;
    private bool isNearYuta = false;
    private bool isControlsPanelOpen = false; // <--- ESTADO DEL PANEL
    private bool isConfirming = false; // Un confirm en curso ignora los siguientes

    public enum MenuType { None, Pause, Victory }
    public MenuType CurrentMenu => currentMenu;
    /// <summary>
    /// Also true while the controls panel is shown, so callers see the game as paused there too.
    /// </summary>
    public bool IsGamePaused => currentMenu != MenuType.None || isControlsPanelOpen;

    void Start()
    {
        if (pausePanel) pausePanel.SetActive(false);
        if (victoryPanel) victoryPanel.SetActive(false);
        if (controlsPanel) controlsPanel.SetActive(false); // Empezar oculto
        lastInputTime = Time.unscaledTime;
    }

    void Update()
    {
        // While an encounter is active, all menu input is ignored, including opening pause.
        EncounterSystem encounter = FindObjectOfType<EncounterSystem>();
        if (encounter != null && encounter.IsEncounterActive) return;

        // --- LÓGICA PANEL CONTROLES ---
        if (isControlsPanelOpen)
        {
            // Cerrar con Backspace o B (Botón Este en Xbox/Nintendo)
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.JoystickButton1))
            {
                CloseControlsPanel();
            }
            return; // Bloquear resto del input (no navegar menús)
        }
        // ----------------------------

        if (currentMenu != MenuType.Victory) 
        {
             // ESC o START (Botón 7 en PC / 9 en Mac) abre pausa
             if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton7))
            {
                // Pause cannot be toggled while the victory menu is open; TogglePause itself only
                // acts from None or Pause.
                TogglePause();
            }
        }

        if (currentMenu == MenuType.None) return;

        if (Time.unscaledTime - lastInputTime > inputCooldown)
        {
            // Adds the analog Vertical axis and a DPadVertical axis. A push reading 1 after a
            // previous 0 counts as one up press; while held, lastInputV stays above 0.5 so no
            // repeat fires.
            float v = Input.GetAxisRaw("Vertical") + Input.GetAxisRaw("DPadVertical");
            bool up = (v > 0.5f && lastInputV <= 0.5f) || Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow);
            bool down = (v < -0.5f && lastInputV >= -0.5f) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow);

            Button[] currentButtons = GetCurrentButtons();

            // Selection stops at both ends without wrapping: with three pause buttons, down at
            // index 2 does nothing and plays no sound.
            if (up && selectedIndex > 0)
            {
                selectedIndex--;
                PlaySound(selectSound);
                UpdateButtonColors(currentButtons);
                lastInputTime = Time.unscaledTime;
            }
            else if (down && selectedIndex < currentButtons.Length - 1)
            {
                selectedIndex++;
                PlaySound(selectSound);
                UpdateButtonColors(currentButtons);
                lastInputTime = Time.unscaledTime;
            }
            // Updated only after the cooldown has passed, so a stick pushed and released inside
            // the cooldown window gives no edge.
            lastInputV = v;
        }

        if (Time.unscaledTime - lastInputTime > inputCooldown)
        {
            // isConfirming stops a second press from starting another coroutine while one is
            // running.
            if (!isConfirming && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0)))
            {
                StartCoroutine(ConfirmAndExecute());
            }
        }
    }

    public void SetNearYuta(bool near) { isNearYuta = near; }

    /// <summary>
    /// Does nothing if an encounter is active, a menu is already open, or the player was not marked
    /// near. With a FadeManager, the menu opens while the screen is black and then fades back in.
    /// </summary>
    public void TryOpenVictory()
    {
        EncounterSystem encounter = FindObjectOfType<EncounterSystem>();
        if (encounter != null && encounter.IsEncounterActive) return; 

        if (currentMenu == MenuType.None && isNearYuta)
        {
            if (FadeManager.Instance != null)
            {
                FadeManager.Instance.FadeToBlack(() => {
                    OpenMenu(MenuType.Victory);
                    FadeManager.Instance.FadeToClear(null);
                });
            }
            else { OpenMenu(MenuType.Victory); }
            // Starts the cooldown now; OpenMenu starts it again when the fade callback runs.
            lastInputTime = Time.unscaledTime;
        }
    }

    void TogglePause()
    {
        if (currentMenu == MenuType.Pause) CloseMenu();
        else if (currentMenu == MenuType.None) OpenMenu(MenuType.Pause);
    }

    /// <summary>
    /// Freezes game time, resets the selection to the first button and clears the stick edge state
    /// so a stick already held does not move the selection at once. Only the pause menu plays the
    /// toggle sound.
    /// </summary>
    void OpenMenu(MenuType type)
    {
        currentMenu = type;
        if (type == MenuType.Pause) PlaySound(toggleSound);

        if (type == MenuType.Pause && pausePanel) pausePanel.SetActive(true);
        if (type == MenuType.Victory && victoryPanel) victoryPanel.SetActive(true);

        Time.timeScale = 0f;
        selectedIndex = 0;
        lastInputV = 0f;
        lastInputTime = Time.unscaledTime;
        UpdateButtonColors(GetCurrentButtons());
    }

    /// <summary>
    /// Only the pause panel is hidden here; game time returns to normal speed.
    /// </summary>
    void CloseMenu()
    {
        if (currentMenu == MenuType.Pause && pausePanel) pausePanel.SetActive(false);
        Time.timeScale = 1f;
        PlaySound(toggleSound);
        currentMenu = MenuType.None;
    }

    // --- MÉTODOS PANEL CONTROLES ---
    void OpenControlsPanel()
    {
        if (controlsPanel)
        {
            controlsPanel.SetActive(true);
            isControlsPanelOpen = true;
        }
    }

    void CloseControlsPanel()
    {
        if (controlsPanel)
        {
            controlsPanel.SetActive(false);
            isControlsPanelOpen = false;
            PlaySound(toggleSound);
            // Evitar que un clic/tecla del cierre active algo del menú detrás
            lastInputTime = Time.unscaledTime; 
        }
    }
    // -------------------------------

    Button[] GetCurrentButtons()
    {
        // Any state other than Pause, including None, yields the victory buttons.
        if (currentMenu == MenuType.Pause) return pauseButtons;
        return victoryButtons; 
    }

    /// <summary>
    /// Colors the label at selectedIndex with the pause or victory highlight and all others with
    /// normalColor. It prefers a TextMeshPro label in the button's children and falls back to
    /// legacy UI Text; a button with neither is skipped.
    /// </summary>
    void UpdateButtonColors(Button[] buttons)
    {
        Color highlightColor = (currentMenu == MenuType.Pause) ? highlightPauseColor : highlightVictoryColor;

        for (int i = 0; i < buttons.Length; i++)
        {
            TMP_Text txtMesh = buttons[i].GetComponentInChildren<TMP_Text>();
            if (txtMesh)
            {
                txtMesh.color = (i == selectedIndex) ? highlightColor : normalColor;
            }
            else
            {
                Text txtLegacy = buttons[i].GetComponentInChildren<Text>();
                if (txtLegacy)
                {
                    txtLegacy.color = (i == selectedIndex) ? highlightColor : normalColor;
                }
            }
        }
    }

    /// <summary>
    /// Plays the confirm sound, waits 0.1 s of real time so the wait works while paused, then picks
    /// an action from currentMenu and selectedIndex. When an action runs, isConfirming stays true
    /// because a scene change follows.
    /// </summary>
    IEnumerator ConfirmAndExecute()
    {
        isConfirming = true;
        PlaySound(confirmSound);
        yield return new WaitForSecondsRealtime(0.1f);

        System.Action actionToExecute = null;
        // Music fades over the same time as the screen fade-out so both end together; without a
        // FadeManager it lasts 1 s.
        float fadeDuration = (FadeManager.Instance != null) ? FadeManager.Instance.fadeOutDuration : 1.0f;

        if (currentMenu == MenuType.Victory)
        {
            if (selectedIndex == 0) // Revive
                actionToExecute = () => { GameSession.RestartCurrentScene(); };
            else if (selectedIndex == 1) // Menu
                actionToExecute = () => { GameSession.ExitToTitle("TitleScreen"); };
        }
        else if (currentMenu == MenuType.Pause)
        {
            if (selectedIndex == 0) // Revive
            {
                actionToExecute = () => { GameSession.RestartCurrentScene(); };
            }
            else if (selectedIndex == 1) // CONTROLES
            {
                // No ejecutamos acción, sino que abrimos el panel
                // Aseguramos que el juego siga pausado
                Time.timeScale = 0f;
                // Cleared so that confirm works again in the pause menu once the panel is closed.
                isConfirming = false;
                OpenControlsPanel();
                // yield break para no ejecutar nada más abajo
                yield break; 
            }
            else if (selectedIndex == 2) // Menu
            {
                actionToExecute = () => { GameSession.ExitToTitle("TitleScreen"); };
            }
        }

        // With a FadeManager, time is restored and the action runs inside the fade-to-black
        // callback, so the scene changes only once the screen is black.
        if (actionToExecute != null)
        {
            StartCoroutine(FadeOutMusic(fadeDuration));
            if (FadeManager.Instance != null)
            {
                FadeManager.Instance.FadeToBlack(() => {
                    Time.timeScale = 1f;
                    actionToExecute();
                });
            }
            else
            {
                Time.timeScale = 1f;
                actionToExecute();
            }
        }
        else
        {
            // Si no hay acción, aseguramos que el tiempo no se rompa
            Time.timeScale = 1f; 
            isConfirming = false;
        }
    }

    void PlaySound(AudioClip clip)
    {
        // A missing audio source or clip just skips the sound.
        if (sfxAudioSource && clip) sfxAudioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// Lowers volume linearly from its current value to 0 using unscaled time; with duration 1 and
    /// 0.25 s elapsed, volume is 75% of the start. The last assignment sets exactly 0 after the
    /// final frame overshoots.
    /// </summary>
    IEnumerator FadeOutMusic(float duration)
    {
        if (backgroundMusic == null) yield break;
        float startVol = backgroundMusic.volume;
        float timer = 0f;
        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            backgroundMusic.volume = Mathf.Lerp(startVol, 0f, timer / duration);
            yield return null;
        }
        backgroundMusic.volume = 0f;
    }
}
