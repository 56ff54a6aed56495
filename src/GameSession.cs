using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Starts a new game and moves between scenes from the menus.
/// </summary>
public static class GameSession
{
    /// <summary>
    /// Clears the last game's saved state (picked-up items, hero stats, potions, saved position) and
    /// sets "NewGameStarted", which InventoryManager and CombatManager read to start from the
    /// initial values.
    /// </summary>
    public static void ResetGameSession()
    {
        // Las claves "PickedUp_" + id no se pueden enumerar, así que se borra todo el guardado
        PlayerPrefs.DeleteAll();
        PlayerPrefs.SetInt("NewGameStarted", 1);
        PlayerPrefs.Save();

        // El inventario persistente de una partida anterior vuelve a los valores iniciales
        if (InventoryManager.Instance != null) InventoryManager.Instance.ResetInventory();
    }

    public static void RestartCurrentScene()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    public static void ExitToTitle(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }
}
