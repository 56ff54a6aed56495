using UnityEngine;

/// <summary>
/// A box that RetroMovement's attack breaks once. A broken box is hidden, so prompts and attacks no
/// longer find it.
/// </summary>
public class DestructibleBox : MonoBehaviour
{
    private bool isBroken = false;

    public bool IsBroken => isBroken;

    public void Break()
    {
        if (isBroken) return;

        isBroken = true;
        // Ocultar la caja rota
        gameObject.SetActive(false);
    }
}
