/*
 * Moves a player character each frame and drives its animation, dust and footstep effects, reading
 * raw axis input that CalculateMoveDirection snaps to one of eight world directions relative to
 * the active camera. After a camera cut, HandleMovement can keep the previous world direction for
 * a short delay so held input does not suddenly change heading. Update also picks the action
 * prompt from nearby targets, and starts a timed break attack on destructible boxes. That attack,
 * the interaction animation and ForceStopForEncounter share isActionLocked, which makes Update
 * return early until the coroutine that set it clears it.
 */
using UnityEngine;

public class RetroMovement : MonoBehaviour
{
    [Header("Movement")]
    public float moveSpeed = 3.0f;
    /// <summary>
    /// Height written back into transform.position after every move, so any vertical motion from
    /// the controller is discarded.
    /// </summary>
    public float groundY = 0.2f;

    [Header("Interaction")]
    [SerializeField] private MenuController menuController;
    [SerializeField] private LayerMask interactLayer;
    [SerializeField] private KeyCode victoryKey = KeyCode.E;
    /// <summary>
    /// Radius of the interaction prompt sphere; it also sets the victory check distance as
    /// interactionRange + 1.0, so 0.5 gives 1.5 units.
    /// </summary>
    [SerializeField] private float interactionRange = 0.5f;

    [Header("Actions - Break")]
    [SerializeField] private LayerMask destructibleLayer;
    [SerializeField] private KeyCode attackKey = KeyCode.Q;
    /// <summary>
    /// Radius shared by the Break prompt check and the actual attack; both spheres are centred 0.6
    /// × range ahead of the player and 0.5 up.
    /// </summary>
    [SerializeField] private float attackRange = 1.5f;

    [Header("Actions - Visuals")]
    [SerializeField] private GameObject weaponSheathed;
    [SerializeField] private GameObject weaponInHand;

    [Header("Effects - Walking")]
    [SerializeField] private ParticleSystem movementDust;
    [SerializeField] private AudioSource footstepSource;
    [SerializeField] private AudioClip[] footstepSounds;
    /// <summary>
    /// Seconds between footstep clips while moving; stepTimer starts at 0, so the very first step
    /// plays at once, but after a stop the next one waits a full interval.
    /// </summary>
    [SerializeField] private float stepInterval = 0.5f;

    [Range(0f, 1f)]
    [SerializeField] private float hitImpactVolume = 1f;
    [SerializeField] private AudioClip hitImpactSound;

    [Header("Camera Transition")]
    [SerializeField] private bool maintainDirectionOnTransition = true;
    /// <summary>
    /// Seconds the pre-cut world direction is held after a camera change while input stays pressed.
    /// </summary>
    [SerializeField] private float controlAdaptationDelay = 0.3f;

    private Animator animator;
    private CharacterController controller;
    private CameraManager cameraManager;
    private InventoryManager inventoryManager;
    private YutaInteraction yutaReference;

    // Lógica de ajuste de controles
    private bool isAdaptingControls = false;
    /// <summary>
    /// Counts down by Time.deltaTime in HandleMovement; reaching zero clears isAdaptingControls.
    /// </summary>
    private float adaptationTimer = 0f;
    /// <summary>
    /// Only overwritten by directions above 0.1 magnitude, so it survives idle frames and is what
    /// gets held during a camera transition.
    /// </summary>
    private Vector3 lastWorldMoveDirection = Vector3.zero;
    private Vector2 rawInput = Vector2.zero;
    /// <summary>
    /// -1 until Start copies the manager's index; any later difference marks a camera change.
    /// </summary>
    private int lastCameraIndex = -1;

    /// <summary>
    /// Last moving state sent to the inventory manager; it is updated only inside that branch and
    /// also decides whether a camera change starts adaptation.
    /// </summary>
    private bool wasMoving = false;
    private bool isActionLocked = false;
    /// <summary>
    /// Time left until the next footstep; it is decremented only while moving.
    /// </summary>
    private float stepTimer = 0f;

    void Start()
    {
        // Components cached once; later methods use controller and animator without null checks.
        controller = GetComponent<CharacterController>();
        animator = GetComponent<Animator>();
        cameraManager = FindObjectOfType<CameraManager>();
        inventoryManager = InventoryManager.Instance;
        yutaReference = FindObjectOfType<YutaInteraction>();

        if (footstepSource == null)
        {
            // Falls back to an AudioSource on the same object when none is assigned.
            footstepSource = GetComponent<AudioSource>();
        }

        if (cameraManager != null)
        {
            // Snapshotting the index here keeps the first HandleMovement from treating the
            // starting camera as a change.
            lastCameraIndex = cameraManager.CurrentCameraIndex;
        }

        // Estado inicial: sin arma en mano
        if (weaponSheathed) weaponSheathed.SetActive(true);
        if (weaponInHand) weaponInHand.SetActive(false);
    }

    void Update()
    {
        // 1. Si el juego está pausado o en inventario, bloqueamos TODO (incluyendo animaciones)
        if ((menuController != null && menuController.IsGamePaused) || 
            (inventoryManager != null && inventoryManager.IsInventoryOpen))
        {
            // Reset a idle para evitar bugs al cerrar el menú
            if (animator != null) animator.SetBool("isMoving", false);
            // Dust is stopped here because HandleMovement, which normally stops it, is skipped
            // while paused.
            StopDustEffect();
            return;
        }

        // 2. Si hay una acción en curso (ataque/interacción), bloqueamos todo el input
        if (isActionLocked)
        {
            // The lock is cleared only by the coroutine that set it, or never after
            // ForceStopForEncounter.
            if (animator != null) animator.SetBool("isMoving", false);
            StopDustEffect();
            return;
        }

        // --- LÓGICA EXPLORATION ---
        CheckSurroundingsForPrompts();

        // --- INPUT ---
        if (Input.GetKeyDown(attackKey) || Input.GetKeyDown(KeyCode.JoystickButton2))
        {
            // The action animation is requested even when PerformAttack then finds no box and
            // returns early.
            if (inventoryManager != null) inventoryManager.TriggerActionAnimation();
            PerformAttack();
            // Returning skips movement and interaction for this frame, so attack wins over both.
            return;
        }

        HandleMovement();

        // Interacción (Si está disponible)
        if (menuController.CurrentMenu == MenuController.MenuType.None)
        {
            // Both keyboard and joystick button 0 trigger this check.
            if (Input.GetKeyDown(victoryKey) || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                if (inventoryManager != null) inventoryManager.TriggerActionAnimation();
                // Requires both Yuta's trigger flag and a distance within interactionRange + 1;
                // the victory menu opens only when both hold.
                if (yutaReference != null && yutaReference.IsPlayerNearby && Vector3.Distance(transform.position, yutaReference.transform.position) <= (interactionRange + 1.0f))
                {
                    yutaReference.StopYutaEffects();
                    menuController.TryOpenVictory();
                }
            }
        }
    }

    /// <summary>
    /// Picks one prompt by priority: None while moving, then Talk near Yuta, then Open or PickUp,
    /// then Break, else None. It runs before HandleMovement, so it reads the isMoving value set on
    /// the previous frame.
    /// </summary>
    private void CheckSurroundingsForPrompts()
    {
        if (inventoryManager == null) return;

        // No mostrar prompts si estamos corriendo
        if (animator.GetBool("isMoving"))
        {
            inventoryManager.SetActionPrompt(InventoryManager.ActionPromptType.None);
            return;
        }

        // 1. Verificación de Yuta (Alta Prioridad)
        if (yutaReference != null && yutaReference.IsPlayerNearby)
        {
            inventoryManager.SetActionPrompt(InventoryManager.ActionPromptType.Talk);
            return;
        }

        // 2. Verificación de Interacción (Items / Cofres)
        Vector3 interactCenter = transform.position + transform.forward * (interactionRange * 0.6f);
        interactCenter.y += 0.5f;
        // Only the first collider returned is examined; if it is not an uncollected pickup, the
        // search falls through to the box check.
        Collider[] interactHits = Physics.OverlapSphere(interactCenter, interactionRange, interactLayer);
        if (interactHits.Length > 0)
        {
            PickupItem item = interactHits[0].GetComponent<PickupItem>();
            // Parent lookup lets a pickup whose collider sits on a child object still be found.
            if (item == null) item = interactHits[0].GetComponentInParent<PickupItem>();
            if (item != null && !item.IsCollected)
            {
                if (item.sourceType == PickupItem.PickupSource.Chest)
                {
                    inventoryManager.SetActionPrompt(InventoryManager.ActionPromptType.Open);
                }
                else
                {
                    inventoryManager.SetActionPrompt(InventoryManager.ActionPromptType.PickUp);
                }
                return;
            }
        }

        // 3. Verificación de Ataque (Cajas)
        Vector3 attackCenter = transform.position + transform.forward * (attackRange * 0.6f) + Vector3.up * 0.5f;
        // Same sphere as PerformAttack, so Break is shown only when an attack would hit an
        // unbroken box.
        Collider[] attackHits = Physics.OverlapSphere(attackCenter, attackRange, destructibleLayer);
        bool foundDestructible = false;
        foreach (Collider col in attackHits)
        {
            DestructibleBox box = col.GetComponent<DestructibleBox>();
            if (box == null) box = col.GetComponentInParent<DestructibleBox>();
            if (box != null && !box.IsBroken)
            {
                foundDestructible = true;
                break;
            }
        }

        if (foundDestructible)
        {
            inventoryManager.SetActionPrompt(InventoryManager.ActionPromptType.Break);
            return;
        }

        // Si no hay nada importante cerca
        inventoryManager.SetActionPrompt(InventoryManager.ActionPromptType.None);
    }

    /// <summary>
    /// Computes a camera-relative direction, optionally replaces it with the held pre-cut
    /// direction, moves at moveSpeed, pins Y and updates animation, dust, footsteps, rotation and
    /// the inventory's moving flag.
    /// </summary>
    void HandleMovement()
    {
        // Input crudo
        rawInput = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));

        // Detectar cambio de cámara y actualizar timer de adaptación
        if (isAdaptingControls)
        {
            // The timer runs before the change check, so a cut detected this frame starts a full
            // delay that is first decremented next frame.
            adaptationTimer -= Time.deltaTime;
            if (adaptationTimer <= 0f)
            {
                isAdaptingControls = false;
            }
        }

        Vector3 worldMoveDirection = CalculateMoveDirection();

        // Mantener dirección del mundo después de cambiar de cámara
        if (maintainDirectionOnTransition && cameraManager != null)
        {
            // A change is acted on only if the player was moving with a usable direction;
            // lastCameraIndex is updated either way, so each cut is handled once.
            if (cameraManager.CurrentCameraIndex != lastCameraIndex)
            {
                // Cambió la cámara
                if (wasMoving && lastWorldMoveDirection.magnitude > 0.1f)
                {
                    // Mantener la dirección del mundo anterior temporalmente
                    isAdaptingControls = true;
                    adaptationTimer = controlAdaptationDelay;
                }
                lastCameraIndex = cameraManager.CurrentCameraIndex;
            }
        }

        // Si estamos en transición, usar la dirección del mundo anterior
        if (isAdaptingControls && lastWorldMoveDirection.magnitude > 0.1f)
        {
            // Si el input es el mismo general en términos de espacio mundial, mantendremos la misma dirección
            if (rawInput.magnitude > 0.1f)
            {
                // Held only while input is pressed; releasing input ends the hold early because
                // the direction then comes from CalculateMoveDirection as zero.
                worldMoveDirection = lastWorldMoveDirection;
            }
        }

        // Guardar la dirección del mundo actual para próximas transiciones
        if (worldMoveDirection.magnitude > 0.1f)
        {
            lastWorldMoveDirection = worldMoveDirection;
        }

        // Movimiento
        Vector3 finalVelocity = worldMoveDirection * moveSpeed;

        // Moving through the CharacterController keeps collisions.
        controller.Move(finalVelocity * Time.deltaTime);

        // Fijación Y
        Vector3 currentPos = transform.position;
        // Y is fixed after Move, so collisions still resolve horizontally but height never
        // changes.
        currentPos.y = groundY;
        transform.position = currentPos;

        // Exact zero comparison works because CalculateMoveDirection returns Vector3.zero below
        // the dead zone.
        bool isMoving = worldMoveDirection != Vector3.zero;
        animator.SetBool("isMoving", isMoving);

        if (isMoving)
        {
            if (movementDust != null && !movementDust.isPlaying)
            {
                movementDust.Play();
            }

            // Facing is set directly with LookRotation each frame, so the character turns
            // instantly to the snapped direction.
            HandleFootsteps();

            // Rotación suave hacia la dirección
            transform.rotation = Quaternion.LookRotation(worldMoveDirection);
        }
        else
        {
            StopDustEffect();
            // Resetting here makes the first step after a stop wait stepInterval.
            stepTimer = stepInterval; // Resetear para el próximo arranque
        }

        // The manager is notified only on transitions, not every frame.
        if (inventoryManager != null && isMoving != wasMoving)
        {
            inventoryManager.SetPlayerMoving(isMoving);
            wasMoving = isMoving;
        }
    }

    void StopDustEffect()
    {
        if (movementDust != null && movementDust.isPlaying)
        {
            movementDust.Stop();
        }
    }

    void HandleFootsteps()
    {
        if (footstepSource == null || footstepSounds.Length == 0) return;

        stepTimer -= Time.deltaTime;

        if (stepTimer <= 0)
        {
            PlayRandomFootstep();
            stepTimer = stepInterval;
        }
    }

    void PlayRandomFootstep()
    {
        // The integer Random.Range excludes its upper bound, so every index is valid.
        int index = Random.Range(0, footstepSounds.Length);
        // Pitch varies between 0.9 and 1.1 so repeated clips sound less identical.
        footstepSource.pitch = Random.Range(0.9f, 1.1f);
        footstepSource.PlayOneShot(footstepSounds[index]);
    }

    public void PerformAttack()
    {
        if (isActionLocked) return;

        StopDustEffect();
        Vector3 attackCenter = transform.position + transform.forward * (attackRange * 0.6f);
        attackCenter.y += 0.5f;
        Collider[] hits = Physics.OverlapSphere(attackCenter, attackRange, destructibleLayer);

        // The HashSet counts a box with several colliders once, so it is not weighted twice in the
        // average.
        System.Collections.Generic.HashSet<DestructibleBox> detectedBoxes = new System.Collections.Generic.HashSet<DestructibleBox>();
        Vector3 combinedHitPos = Vector3.zero;

        foreach (Collider col in hits)
        {
            DestructibleBox box = col.GetComponent<DestructibleBox>();
            if (box == null) box = col.GetComponentInParent<DestructibleBox>();
            if (box != null && !box.IsBroken)
            {
                if (detectedBoxes.Add(box))
                {
                    combinedHitPos += box.transform.position;
                }
            }
        }

        // With no unbroken box in range, nothing locks and no animation plays.
        if (detectedBoxes.Count == 0) return;

        // The sound point is the boxes' mean position, for example boxes at (0,0,2) and (2,0,2)
        // give (1,0,2), raised to (1,0.5,2).
        Vector3 hitPos = combinedHitPos / detectedBoxes.Count;
        hitPos.y += 0.5f;
        StartCoroutine(AttackSequence(detectedBoxes, hitPos));
    }

    /// <summary>
    /// Holds the lock for 0.7 s in total: 0.3 s until the impact sound and Break calls, then 0.4 s
    /// before the weapon is sheathed again.
    /// </summary>
    private System.Collections.IEnumerator AttackSequence(System.Collections.Generic.HashSet<DestructibleBox> targets, Vector3 hitPos)
    {
        isActionLocked = true;
        animator.SetBool("isMoving", false);

        // 0. Preparar animación
        if (weaponSheathed) weaponSheathed.SetActive(false);
        if (weaponInHand) weaponInHand.SetActive(true);
        animator.SetTrigger("Break");

        // 1. Esperar a que el golpe conecte
        yield return new WaitForSeconds(0.3f);

        if (hitImpactSound)
        {
            AudioSource.PlayClipAtPoint(hitImpactSound, hitPos, hitImpactVolume);
        }

        // 2. Impacto masivo
        foreach (var box in targets) if (box != null) box.Break();

        // 3. Retardo antes de bajar el arma
        yield return new WaitForSeconds(0.4f);

        // 4. Volver a estado normal
        if (weaponSheathed) weaponSheathed.SetActive(true);
        if (weaponInHand) weaponInHand.SetActive(false);
        // Clearing the lock last keeps input blocked until the weapon visuals are restored.
        isActionLocked = false;
    }

    public void PlayInteractAnimation(float duration)
    {
        // Calls made while another action holds the lock are dropped, not queued.
        if (isActionLocked) return; 
        StartCoroutine(InteractRoutine(duration));
    }

    private System.Collections.IEnumerator InteractRoutine(float duration)
    {
        isActionLocked = true;
        animator.SetBool("isMoving", false);
        StopDustEffect();
        animator.SetTrigger("Interact");

        if (weaponInHand) weaponInHand.SetActive(false);
        if (weaponSheathed) weaponSheathed.SetActive(true);

        // Input stays blocked for exactly duration seconds; zero releases it on the next frame.
        yield return new WaitForSeconds(duration);
        isActionLocked = false;
    }

    Vector3 CalculateMoveDirection()
    {
        // Dead zone: inputs under 0.1 magnitude produce no movement.
        if (rawInput.magnitude < 0.1f) return Vector3.zero;

        // Siempre ajustar la dirección relativa a la cámara actual
        if (cameraManager != null && cameraManager.ActiveCamera != null)
        {
            Transform camT = cameraManager.ActiveCamera.transform;

            // Camera axes are flattened onto the ground plane and renormalised, so a tilted camera
            // neither slows nor tilts movement.
            Vector3 f = Vector3.ProjectOnPlane(camT.forward, Vector3.up).normalized;
            Vector3 r = Vector3.ProjectOnPlane(camT.right, Vector3.up).normalized;

            Vector3 relativeDir = (r * rawInput.x + f * rawInput.y).normalized;

            return Get8DirectionCameraRelative(relativeDir);
        }

        // Without an active camera the player cannot move.
        return Vector3.zero;
    }

    Vector3 Get8DirectionCameraRelative(Vector3 input)
    {
        if (input.magnitude < 0.1f) return Vector3.zero;

        // Angle from +X toward +Z; input (0.6,0,0.8) gives 53.13°, 53.13/45 rounds to 1, so it
        // snaps to 45° and returns (0.707,0,0.707).
        float angle = Mathf.Atan2(input.z, input.x) * Mathf.Rad2Deg;
        float snappedAngle = Mathf.Round(angle / 45.0f) * 45.0f;
        float rad = snappedAngle * Mathf.Deg2Rad;

        return new Vector3(Mathf.Cos(rad), 0, Mathf.Sin(rad)).normalized;
    }

    /// <summary>
    /// These only forward the near-Yuta state to the menu controller.
    /// </summary>
    public void OnEnterYutaZone() => menuController.SetNearYuta(true);
    public void OnExitYutaZone() => menuController.SetNearYuta(false);

    /// <summary>
    /// Draws the same attack and interaction spheres the physics queries use, for tuning ranges in
    /// the editor.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        // Gizmo de Ataque
        Gizmos.color = Color.red;
        Vector3 attackCenter = transform.position + transform.forward * (attackRange * 0.6f);
        attackCenter.y += 0.5f;
        Gizmos.DrawWireSphere(attackCenter, attackRange);

        // Gizmo de Interacción
        Gizmos.color = Color.cyan;
        Vector3 interactCenter = transform.position + transform.forward * (interactionRange * 0.6f);
        interactCenter.y += 0.5f;
        Gizmos.DrawWireSphere(interactCenter, interactionRange);
    }

    /// <summary>
    /// Sets the lock with no timer and stops a still-running AttackSequence or InteractRoutine, so
    /// neither clears it. Pending triggers are reset so Break or Interact does not fire afterwards.
    /// </summary>
    public void ForceStopForEncounter()
    {
        StopAllCoroutines();
        isActionLocked = true;
        StopDustEffect();
        if (animator != null)
        {
            animator.SetBool("isMoving", false);
            animator.ResetTrigger("Break");
            animator.ResetTrigger("Interact");
        }
    }
}
