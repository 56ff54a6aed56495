/*
 * Puts the player back at a saved position and camera after a return from combat, using
 * PlayerPrefs values written elsewhere. The coroutine waits one frame, then, only if
 * ReturningFromCombat is 1, moves this object to the saved PlayerPosX/Y/Z and asks CameraManager
 * to switch to the saved index. Finally it deletes the flag so later loads do not restore again.
 */
using UnityEngine;
using System.Collections;

public class PlayerPositionManager : MonoBehaviour
{
    [Header("Debug")]
    [SerializeField] private bool showDebugInfo = true;
    
    void Start()
    {
        StartCoroutine(LoadPositionAndCamera());
    }
    
    IEnumerator LoadPositionAndCamera()
    {
        // Waiting one frame lets every other object's Start run before the position and camera are
        // set.
        yield return null;
        
        bool shouldRestore = PlayerPrefs.GetInt("ReturningFromCombat", 0) == 1;
        
        if (showDebugInfo)
        {
            Debug.Log($"PlayerPositionManager: ReturningFromCombat = {shouldRestore}");
        }
        
        if (shouldRestore)
        {
            // Only the X key is checked; Y and Z read as 0 if they are absent.
            if (PlayerPrefs.HasKey("PlayerPosX"))
            {
                float savedPosX = PlayerPrefs.GetFloat("PlayerPosX");
                float savedPosY = PlayerPrefs.GetFloat("PlayerPosY");
                float savedPosZ = PlayerPrefs.GetFloat("PlayerPosZ");
                
                Vector3 savedPosition = new Vector3(savedPosX, savedPosY, savedPosZ);
                transform.position = savedPosition;
                
                if (showDebugInfo)
                {
                    Debug.Log($"PlayerPositionManager: Position restored to {savedPosition}");
                }
                
                CharacterController cc = GetComponent<CharacterController>();
                if (cc != null)
                {
                    // The controller is disabled while the position is set and re-enabled a frame
                    // later, so an enabled CharacterController does not overwrite the moved
                    // transform.
                    cc.enabled = false;
                    transform.position = savedPosition;
                    yield return null;
                    cc.enabled = true;
                    
                    if (showDebugInfo)
                    {
                        Debug.Log($"PlayerPositionManager: CharacterController reset");
                    }
                }
            }
            
            if (PlayerPrefs.HasKey("ActiveCameraIndex"))
            {
                int cameraIndex = PlayerPrefs.GetInt("ActiveCameraIndex");
                CameraManager cameraManager = FindObjectOfType<CameraManager>();
                if (cameraManager != null)
                {
                    cameraManager.SwitchCamera(cameraIndex);
                    
                    if (showDebugInfo)
                    {
                        Debug.Log($"PlayerPositionManager: Camera restored to index {cameraIndex}");
                    }
                }
                else
                {
                    Debug.LogError($"PlayerPositionManager: CameraManager not found!");
                }
            }
            
            // Only the flag is removed; the saved position and camera index stay in PlayerPrefs
            // for the next combat return.
            PlayerPrefs.DeleteKey("ReturningFromCombat");
            PlayerPrefs.Save();
            
            if (showDebugInfo)
            {
                Debug.Log($"PlayerPositionManager: ReturningFromCombat flag cleared");
            }
        }
    }
}
