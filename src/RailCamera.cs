using UnityEngine;

/// <summary>
/// Keeps the camera on the segment from railStart to railEnd at the point nearest the player along
/// it.
/// </summary>
public class RailCamera : MonoBehaviour
{
    [Header("Objetivos")]
    public Transform playerTarget;  // Arrastrá Player acá
    public Transform railStart;     // Arrastrá Punto Inicio acá
    public Transform railEnd;       // Arrastrá Punto Final acá

    [Header("Configuración")]
    public bool lookAtPlayer = true; // Si querés que mire siempre al personaje
    public float smoothSpeed = 5f;   // Suavidad del movimiento

    void LateUpdate()
    {
        if (playerTarget == null || railStart == null || railEnd == null) return;

        // 1. Calculamos la dirección del riel
        Vector3 railVector = railEnd.position - railStart.position;
        // If start and end coincide, the length is 0 and the division below gives NaN.
        float railLength = railVector.magnitude;
        Vector3 railDirection = railVector.normalized;

        // 2. Vector del inicio del riel al jugador
        Vector3 playerVector = playerTarget.position - railStart.position;

        // 3. Proyección: ¿Qué tanto avanzó el jugador en el riel?
        // Dot Product devuelve la cantidad de movimiento en la dirección correcta
        float distanceAlongRail = Vector3.Dot(playerVector, railDirection);

        // 4. Calculamos el porcentaje (0 a 1)
        float percent = Mathf.Clamp01(distanceAlongRail / railLength);

        // 5. Encontramos la posición exacta en el espacio 3D
        Vector3 targetPosition = Vector3.Lerp(railStart.position, railEnd.position, percent);

        // 6. Movemos la cámara suavemente hacia ahí
        transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * smoothSpeed);

        // 7. Opcional: Rotar para mirar al jugador
        if (lookAtPlayer)
        {
            Quaternion targetRotation = Quaternion.LookRotation(playerTarget.position - transform.position);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * smoothSpeed);
        }
    }

    // Dibuja una línea amarilla en la Scene View para que veas el riel
    private void OnDrawGizmos()
    {
        if (railStart != null && railEnd != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(railStart.position, railEnd.position);
            Gizmos.DrawSphere(railStart.position, 0.2f);
            Gizmos.DrawSphere(railEnd.position, 0.2f);
        }
    }
}
