using UnityEngine;
using UnityEngine.UI;
using TMPro; // Necesario para leer el color o usar TextMeshPro si se prefiere

using UnityEngine.SceneManagement; // Necesario para cambiar de escena

using UnityEngine.Video; // Necesario para la cinemática

/// <summary>
/// Title menu driven by keyboard, gamepad or mouse over a fixed four-button layout. It preloads the
/// exploration scene while the intro video plays.
/// </summary>
public class TitleScreenController : MonoBehaviour
{
    [Header("UI Elements")]
    [Tooltip("Orden del Array: 0:New Game, 1:Credits, 2:Exit, 3:Controls(?)")]
    [SerializeField] private Button[] menuButtons; 

    [Header("Controls Panel")]
    [SerializeField] private GameObject controlsPanel;

    [Header("Audio")]
    [SerializeField] private AudioSource backgroundMusic;

    [Header("SFX")]
    [SerializeField] private AudioSource sfxAudioSource;
    [SerializeField] private AudioClip selectSound;
    [SerializeField] private AudioClip confirmSound;

    [Header("Visual Settings")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color highlightColor = Color.yellow;
    [SerializeField] private float musicFadeDuration = 2f; // Duración del fade

    [Header("Navigation Settings")]
    [SerializeField] private float inputCooldown = 0.2f; // Tiempo entre movimientos de menú

    [Header("Game Settings")]
    [SerializeField] private string explorationSceneName = "Exploration"; // Nombre exacto de la escena

    [Header("Cinematic")]
    [SerializeField] private VideoPlayer cinematicPlayer;
    [SerializeField] private RawImage cinematicRawImage;

    private int selectedIndex = 0;
    /// <summary>
    /// Previous axis values let a held stick trigger one step only, when it crosses ±0.5.
    /// </summary>
    private float lastInputV; // Eje Vertical
    private float lastInputH; // Eje Horizontal
    private float lastInputTime;

    private bool isPlayingCinematic = false;
    private bool isControlsPanelOpen = false;

    // Async Loading (preload while video plays)
    private AsyncOperation preloadOperation;

    void Start()
    {
        // Fade-in de la música de fondo
        if (backgroundMusic != null)
        {
            // The current volume is captured before zeroing, so the Inspector volume becomes the
            // fade target.
            float targetVolume = backgroundMusic.volume;
            backgroundMusic.volume = 0f;
            if (!backgroundMusic.isPlaying) backgroundMusic.Play();
            
            StartCoroutine(FadeMusic(backgroundMusic, targetVolume, musicFadeDuration));
        }

        isPlayingCinematic = false;
        isControlsPanelOpen = false;
        lastInputTime = 0f;
        lastInputV = 0f;
        lastInputH = 0f;

        selectedIndex = 0; 
        // Brings back buttons hidden by StartNewGame.
        foreach (Button btn in menuButtons) btn.gameObject.SetActive(true);

        UpdateButtonColors();
        
        if (controlsPanel != null) controlsPanel.SetActive(false);

        // Preparar la cinemática sin reproducirla aún
        if (cinematicPlayer != null)
        {
            // Subscribed once here. The skip path calls the same handler directly.
            cinematicPlayer.loopPointReached += OnCinematicFinished;
            // Asegurarnos de que esté apagado al inicio
            cinematicPlayer.Stop();
            cinematicPlayer.gameObject.SetActive(false);
        }
        if (cinematicRawImage != null)
        {
            cinematicRawImage.gameObject.SetActive(false);
        }
    }

    void Update()
    {
        // While the panel is open, everything else is blocked, including confirm.
        if (isControlsPanelOpen)
        {
            // Cerrar con Backspace o B
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.JoystickButton1))
            {
                CloseControlsPanel();
            }
            return; // Bloquear input del menú principal
        }

        // Si el video se está reproduciendo, permitir skip con Enter o Select
        if (isPlayingCinematic)
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetButtonDown("Submit"))
            {
                // The finish handler is called directly when skipping, so skipping and natural end
                // share one path.
                cinematicPlayer.Stop();
                OnCinematicFinished(cinematicPlayer);
            }
            return; // Bloquear el resto de input mientras sale el video
        }

        // --- LÓGICA DE INPUT ---

        // 1. Movimiento de Selección (Vertical / DPad Vertical)
        if (Time.time - lastInputTime > inputCooldown)
        {
            // Stick and D-pad are summed, so the value can reach ±2. The 0.5 threshold applies to
            // the sum.
            float vertical = Input.GetAxisRaw("Vertical") + Input.GetAxisRaw("DPadVertical");
            float horizontal = Input.GetAxisRaw("Horizontal") + Input.GetAxisRaw("DPadHorizontal");
            bool upPressed = (vertical > 0.5f && lastInputV <= 0.5f) || Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow);
            bool downPressed = (vertical < -0.5f && lastInputV >= -0.5f) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow);
            bool leftPressed = (horizontal < -0.5f && lastInputH >= -0.5f) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow);
            bool rightPressed = (horizontal > 0.5f && lastInputH <= 0.5f) || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow);

            if (upPressed || downPressed || leftPressed || rightPressed)
            {
                int oldIndex = selectedIndex;
                // Layout: 0 above 1 above 2, with 3 to the right of 2. Up from 3 goes to 1.
                // Directions with no target are ignored and nothing wraps.
                switch (selectedIndex)
                {
                    case 0: // New Game
                        if (downPressed) selectedIndex = 1; // Arriba 0 -> Abajo 1 (Credits)
                        break;
                    case 1: // Credits
                        if (upPressed) selectedIndex = 0;   // Abajo 1 -> Arriba 0 (New Game)
                        if (downPressed) selectedIndex = 2; // Arriba 1 -> Abajo 2 (Exit)
                        break;
                    case 2: // Exit
                        if (upPressed) selectedIndex = 1;   // Abajo 2 -> Arriba 1 (Credits)
                        if (rightPressed) selectedIndex = 3; // Izq 2 -> Der 3 (Controls)
                        break;
                    case 3: // Controls
                        if (upPressed) selectedIndex = 1;   // Abajo 3 -> Arriba 1 (Credits)
                        if (leftPressed) selectedIndex = 2;  // Der 3 -> Izq 2 (Exit)
                        break;
                }

                if (selectedIndex != oldIndex)
                {
                    PlaySound(selectSound);
                    UpdateButtonColors();
                    lastInputTime = Time.time;
                }
            }

            lastInputV = vertical;
            lastInputH = horizontal;
        }

        // 2. Confirmar Selección (Enter / JoystickButton0)
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetButtonDown("Submit"))
        {
            PlaySound(confirmSound);
            HandleSelection();
        }
    }

    // Método para Clicks del Mouse (asignar en OnClick de los botones del Inspector)
    public void OnNewGameButton() => SelectAndExecute(0);
    public void OnCreditsButton() => SelectAndExecute(1);
    public void OnExitButton() => SelectAndExecute(2);
    public void OnControlsButton() => SelectAndExecute(3);

    /// <summary>
    /// Mouse clicks reuse the keyboard path, so the highlight and sound stay consistent.
    /// </summary>
    private void SelectAndExecute(int index)
    {
        // Actualizar el índice visual si hizo click (opcional, pero bueno para coherencia)
        selectedIndex = index;

        PlaySound(confirmSound);
        UpdateButtonColors(); // Actualizar colores por si acaso
        HandleSelection();
    }

    // --- LÓGICA DE NAVEGACIÓN ---

    void HandleSelection()
    {
        switch (selectedIndex)
        {
            case 0: // New Game
                StartNewGame();
                break;
            case 1: // Credits
                Debug.Log("Credits Logic Here");
                break;
            case 2: // Exit
                ExitGame();
                break;
            case 3: // Controls
                OpenControlsPanel();
                break;
        }
    }

    void UpdateButtonColors()
    {
        for (int i = 0; i < menuButtons.Length; i++)
        {
            if (menuButtons[i] == null) continue;

            // Obtener el componente de texto dentro del botón (soporta TMP UI o Legacy Text)
            TMP_Text txt = menuButtons[i].GetComponentInChildren<TMP_Text>();
            if (txt != null)
            {
                txt.color = (i == selectedIndex) ? highlightColor : normalColor;
            }
            else
            {
                Text legacyTxt = menuButtons[i].GetComponentInChildren<Text>();
                if (legacyTxt != null)
                {
                    legacyTxt.color = (i == selectedIndex) ? highlightColor : normalColor;
                }
            }
        }
    }

    void StartNewGame()
    {
        // Limpiar sesión previa antes de empezar (solo en partida nueva, no en retorno de combate)
        GameSession.ResetGameSession();

        // Detener la música antes de cargar la escena
        if (backgroundMusic != null)
        {
            backgroundMusic.Stop();
        }

        // Ocultar botones del menú
        foreach (Button btn in menuButtons) btn.gameObject.SetActive(false);

        // Preload Exploration scene in background while video plays
        preloadOperation = SceneManager.LoadSceneAsync(explorationSceneName);
        // With activation off, the async load stops short of switching scenes until the flag is
        // set true.
        preloadOperation.allowSceneActivation = false;

        // Lanzar la cinemática de inicio
        if (cinematicPlayer != null)
        {
            if (cinematicRawImage != null) cinematicRawImage.gameObject.SetActive(true);
            cinematicPlayer.gameObject.SetActive(true);
            cinematicPlayer.Play();
            isPlayingCinematic = true;
        }
        else
        {
            // Si no hay video asignado, cargar la escena inmediatamente como fallback
            preloadOperation.allowSceneActivation = true;
        }
    }

    private void OnCinematicFinished(VideoPlayer vp)
    {
        isPlayingCinematic = false;
        // Allow the preloaded scene to activate
        if (preloadOperation != null)
        {
            preloadOperation.allowSceneActivation = true;
        }
        else
        {
            SceneManager.LoadScene(explorationSceneName);
        }
    }

    void OpenControlsPanel()
    {
        if (controlsPanel != null)
        {
            controlsPanel.SetActive(true);
            isControlsPanelOpen = true;
        }
    }

    void CloseControlsPanel()
    {
        if (controlsPanel != null)
        {
            PlaySound(selectSound);
            controlsPanel.SetActive(false);
            isControlsPanelOpen = false;
        }
    }

    void ExitGame()
    {
        Application.Quit();
        Debug.Log("TitleScreenController: Exit Game requested.");
    }

    private void PlaySound(AudioClip clip)
    {
        if (sfxAudioSource != null && clip != null)
        {
            sfxAudioSource.PlayOneShot(clip);
        }
    }

    /// <summary>
    /// Lerps the volume over duration. The final assignment lands exactly on targetVol, and a
    /// duration of 0 or less sets it at once.
    /// </summary>
    System.Collections.IEnumerator FadeMusic(AudioSource source, float targetVol, float duration)
    {
        float startVol = source.volume;
        float timer = 0f;

        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime; // Usar unscaledDeltaTime por si se pausa el juego
            source.volume = Mathf.Lerp(startVol, targetVol, timer / duration);
            yield return null;
        }

        source.volume = targetVol;
    }
}
