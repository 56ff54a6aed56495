using UnityEngine;

/// <summary>
/// Holds the exploration cameras and keeps exactly one of them active. RetroMovement walks relative
/// to ActiveCamera, and the index is saved before combat so PlayerPositionManager can restore it.
/// </summary>
public class CameraManager : MonoBehaviour
{
    [Header("Cameras")]
    [Tooltip("Orden de las cámaras: la 0 es la inicial")]
    [SerializeField] private Camera[] cameras;

    private int currentCameraIndex = 0;

    public int CurrentCameraIndex => currentCameraIndex;
    public Camera ActiveCamera => (cameras.Length > 0) ? cameras[currentCameraIndex] : null;

    void Start()
    {
        // La primera cámara arranca activa
        SwitchCamera(0);
    }

    /// <summary>
    /// Activates the camera at index and deactivates the rest. An index out of range is ignored.
    /// </summary>
    public void SwitchCamera(int index)
    {
        if (index < 0 || index >= cameras.Length) return;

        currentCameraIndex = index;
        for (int i = 0; i < cameras.Length; i++)
        {
            if (cameras[i] != null) cameras[i].gameObject.SetActive(i == index);
        }
    }
}
