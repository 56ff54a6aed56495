using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// One spawned enemy. CombatManager adds it at run time, calls Initialize with the enemy's type,
/// deals damage through TakeDamage and yields on PerformAction for the enemy's turn.
/// </summary>
public class EnemyController : MonoBehaviour
{
    public int currentHP;

    [Header("Heavy Attack")]
    [Tooltip("Probabilidad (0.0 a 1.0) de un golpe pesado (heavyMin..heavyMax)")]
    [Range(0f, 1f)]
    [SerializeField] private float heavyAttackChance = 0.25f;

    private CombatManager.EnemyType enemyType;
    private Animator animator;

    public void Initialize(CombatManager.EnemyType type)
    {
        enemyType = type;
        currentHP = type.totalHP;
        animator = GetComponentInChildren<Animator>();
    }

    /// <summary>
    /// HP drops at once, so CombatManager's victory check right after sees it. The hit reaction
    /// follows after the attacker's particle delay.
    /// </summary>
    public void TakeDamage(int dmg, string attacker)
    {
        currentHP = Mathf.Max(currentHP - dmg, 0);

        float delay = attacker == "Kohaku" ? enemyType.kohakuParticleDelay : enemyType.toriParticleDelay;
        StartCoroutine(HitReaction(delay, currentHP == 0));
    }

    IEnumerator HitReaction(float delay, bool isDead)
    {
        yield return new WaitForSeconds(delay);
        if (animator != null) animator.SetTrigger("Hit");

        if (!isDead) yield break;

        // Muerte: partículas y sonido sincronizados con la animación de Hit
        yield return new WaitForSeconds(enemyType.hitAnimationDelay);
        if (animator != null) animator.SetTrigger("Death");
        if (enemyType.deathParticlesPrefab != null) Instantiate(enemyType.deathParticlesPrefab, transform.position, Quaternion.identity);
        if (enemyType.deathSound != null) AudioSource.PlayClipAtPoint(enemyType.deathSound, transform.position);

        yield return new WaitForSeconds(enemyType.destroyDelay);
        Destroy(gameObject);
    }

    /// <summary>
    /// One enemy turn: picks a living hero at random (callback with checkOnly), turns to it, attacks
    /// with a normal or a heavy hit, and applies the damage through the callback after
    /// attackImpactDelay. With no hero alive it ends at once.
    /// </summary>
    public IEnumerator PerformAction(Transform kohakuTransform, Transform toriTransform, System.Func<string, int, bool, bool> callback)
    {
        List<string> aliveHeroes = new List<string>();
        if (callback("Kohaku", 0, true)) aliveHeroes.Add("Kohaku");
        if (callback("Tori", 0, true)) aliveHeroes.Add("Tori");
        if (aliveHeroes.Count == 0) yield break;

        string target = aliveHeroes[Random.Range(0, aliveHeroes.Count)];
        Transform targetTransform = target == "Kohaku" ? kohakuTransform : toriTransform;
        transform.LookAt(new Vector3(targetTransform.position.x, transform.position.y, targetTransform.position.z));

        // Los máximos se incluyen (+1 porque Random.Range con int excluye el máximo)
        bool heavy = Random.value < heavyAttackChance;
        int damage = heavy ? Random.Range(enemyType.heavyMin, enemyType.heavyMax + 1)
                           : Random.Range(enemyType.attackMin, enemyType.attackMax + 1);

        if (animator != null) animator.SetTrigger("Attack");
        Debug.Log($"{name} {(heavy ? "heavy attacks" : "attacks")} {target} for {damage}");

        yield return new WaitForSeconds(enemyType.attackImpactDelay);
        callback(target, damage, false);
    }
}
