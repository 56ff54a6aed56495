using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Random encounters in the exploration scene. Time spent walking counts up to a random threshold;
/// then the player is stopped, its position and camera are saved for PlayerPositionManager and the
/// combat scene loads.
/// </summary>
public class EncounterSystem : MonoBehaviour
{
    [Header("Encounter Timing")]
    [Tooltip("Segundos mínimos caminando antes de un encuentro")]
    [SerializeField] private float minWalkTime = 12f;
    [Tooltip("Segundos máximos caminando antes de un encuentro")]
    [SerializeField] private float maxWalkTime = 30f;

    [Header("Scene")]
    [SerializeField] private string combatSceneName = "Combat";

    private RetroMovement player;
    private CameraManager cameraManager;
    private Vector3 lastPlayerPosition;
    private float walkTimer = 0f;
    private float encounterThreshold;

    public bool IsEncounterActive { get; private set; } = false;

    void Start()
    {
        player = FindObjectOfType<RetroMovement>();
        cameraManager = FindObjectOfType<CameraManager>();
        if (player != null) lastPlayerPosition = player.transform.position;
        encounterThreshold = Random.Range(minWalkTime, maxWalkTime);
    }

    /// <summary>
    /// Only frames where the player moved count, on scaled time, so a pause or a standstill adds
    /// nothing.
    /// </summary>
    void Update()
    {
        if (IsEncounterActive || player == null) return;

        Vector3 currentPosition = player.transform.position;
        if ((currentPosition - lastPlayerPosition).magnitude > 0.001f)
        {
            walkTimer += Time.deltaTime;
        }
        lastPlayerPosition = currentPosition;

        if (walkTimer >= encounterThreshold)
        {
            StartEncounter();
        }
    }

    void StartEncounter()
    {
        IsEncounterActive = true;
        player.ForceStopForEncounter();

        // Exactamente lo que PlayerPositionManager restaura al volver del combate
        Vector3 position = player.transform.position;
        PlayerPrefs.SetFloat("PlayerPosX", position.x);
        PlayerPrefs.SetFloat("PlayerPosY", position.y);
        PlayerPrefs.SetFloat("PlayerPosZ", position.z);
        if (cameraManager != null) PlayerPrefs.SetInt("ActiveCameraIndex", cameraManager.CurrentCameraIndex);
        PlayerPrefs.SetInt("ReturningFromCombat", 1);
        PlayerPrefs.Save();

        Debug.Log("EncounterSystem: Encounter started!");

        if (FadeManager.Instance != null)
        {
            FadeManager.Instance.FadeToBlack(() => SceneManager.LoadScene(combatSceneName));
        }
        else
        {
            SceneManager.LoadScene(combatSceneName);
        }
    }
}
