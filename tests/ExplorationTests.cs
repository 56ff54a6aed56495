/*
 * Exercises the exploration scene through the Play harness. Most tests start with Play.NewGame,
 * move the player by holding keys or setting input axes, and check the player's transform,
 * cameras, prompts, potion counts and keys saved in PlayerPrefs. The player walks at about 3 units
 * per second from x 0, so hold times such as D 0.9 and D 3.2 bring the player into range of the
 * flask, the chest, the boxes and Yuta in turn. Several tests depend on saved keys outliving a
 * scene load, a restart or a new Play.Begin.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ExplorationTests
{
    /// <summary>
    /// Looked up again on each use, so it stays valid after a scene reload.
    /// </summary>
    static Transform Player => Play.Obj("Player").transform;
    /// <summary>
    /// Allows 0.05 units of difference, for camera positions that are not expected to match
    /// exactly.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.05f, $"{actual} is not near {expected}");
    /// <summary>
    /// Counts both potion kinds; a new game starts with 5 + 3 = 8.
    /// </summary>
    static int Potions => InventoryManager.Instance.hpPotions + InventoryManager.Instance.revivePotions;

    [Fact]
    public void J4_WalkingIsPinnedToGroundWithFootstepsDustAndAnimator()
    {
        Play.NewGame();
        // The player starts 3 units up, and after walking y is 0.2, so movement keeps the player
        // at ground height.
        Play.Obj("Player").transform.position = new Vector3(0f, 3f, 0f);
        Play.Type("hold D 0.6");
        // 0.6 s at 3 units per second gives x 1.8.
        Assert.Equal(1.8f, Player.position.x, 1);
        Assert.Equal(0.2f, Player.position.y, 3);
        Assert.Equal(0f, Player.position.z, 3);
        Assert.True(Play.Obj("Player").GetComponent<Animator>().GetBool("isMoving"));
        Assert.True(Play.Obj("Dust").GetComponent<ParticleSystem>().isPlaying);
        Assert.StartsWith("Step", Play.Obj("Player").GetComponent<AudioSource>().LastOneShot.name);
        // A tenth of a second after the key is let go, the moving flag and the dust both stop.
        Play.Type("wait 0.1");
        Assert.False(Play.Obj("Player").GetComponent<Animator>().GetBool("isMoving"));
        Assert.False(Play.Obj("Dust").GetComponent<ParticleSystem>().isPlaying);
    }

    [Fact]
    public void AxesSnapToEightDirectionsRelativeToTheActiveCamera()
    {
        Play.NewGame();
        // Holds both axes for 0.5 s, zeroes them, runs one more frame so the move ends, and
        // returns the distance travelled.
        Vector3 Walk(float h, float v)
        {
            Vector3 from = Player.position;
            Input.SetAxis("Horizontal", h);
            Input.SetAxis("Vertical", v);
            Engine.Run(0.5f);
            Input.SetAxis("Horizontal", 0f);
            Input.SetAxis("Vertical", 0f);
            Engine.Frame();
            return Player.position - from;
        }
        // Vertical 0.3 against horizontal 1 snaps to straight right: 1.5 units in x and none in z.
        Vector3 shallow = Walk(1f, 0.3f);
        Assert.Equal(1.5f, shallow.x, 1);
        Assert.Equal(0f, shallow.z, 3);
        // At 0.6 the input snaps to the diagonal, with equal x and z.
        Vector3 diagonal = Walk(1f, 0.6f);
        Assert.Equal(diagonal.x, diagonal.z, 3);
        // Values of 0.05 on both axes are ignored and move nothing.
        Assert.Equal(Vector3.zero, Walk(0.05f, 0.05f));

        // The fixed camera is made active and turned 90 degrees about y, and Vertical is held for
        // 0.4 s before the measured walk.
        Play.Find<CameraManager>().SwitchCamera(1);
        Play.Obj("FixedCamera").transform.rotation = Quaternion.Euler(30f, 90f, 0f);
        Input.SetAxis("Vertical", 1f);
        Engine.Run(0.4f);
        Vector3 forward = Walk(0f, 1f);
        // Forward on a camera facing +x moves 1.5 in x and none in z, so direction follows the
        // active camera's heading, and its 30 degree tilt does not shorten the step.
        Assert.Equal(1.5f, forward.x, 1);
        Assert.Equal(0f, forward.z, 3);
    }

    [Fact]
    public void J5_ActiveCameraAndRailCameraFollowingThePlayerWithinTheRail()
    {
        Play.NewGame();
        CameraManager cameras = Play.Find<CameraManager>();
        Assert.Equal("RailCamera", cameras.ActiveCamera.name);
        Assert.False(Play.Obj("FixedCamera").activeSelf);
        // After 2 s walking right, to about x 6, and 2 s to settle, the rail camera sits at x 6, 4
        // up and 6 back, looking along +z.
        Play.Type("hold D 2", "wait 2");
        Near(new Vector3(6f, 4f, -6f), Play.Obj("RailCamera").transform.position);
        Assert.True(Play.Obj("RailCamera").transform.forward.z > 0.5f);
        // 4 s walking left would take the player to about x -6, but the camera stops at x -4, the
        // end of its rail.
        Play.Type("hold A 4", "wait 2");
        Near(new Vector3(-4f, 4f, -6f), Play.Obj("RailCamera").transform.position);

        cameras.SwitchCamera(1);
        Assert.Equal("FixedCamera", cameras.ActiveCamera.name);
        Assert.False(Play.Obj("RailCamera").activeSelf);
        // An index with no camera leaves the current camera active.
        cameras.SwitchCamera(5);
        Assert.Equal(1, cameras.CurrentCameraIndex);
        Assert.True(Play.Obj("FixedCamera").activeSelf);
    }

    [Fact]
    public void J6_ContextPromptPerTargetWithKeyboardOrPadIcons()
    {
        Play.NewGame();
        Assert.DoesNotContain("ActionPanel", Play.Screen());
        Play.Type("hold D 0.9");
        Assert.DoesNotContain("ActionPanel", Play.Screen());
        // After walking 0.9 s, the prompt appears only during the following 0.2 s wait, while the
        // player stands still.
        Play.Type("wait 0.2");
        Assert.Contains("PickUpText: \"Pick Up\"", Play.Screen());
        Assert.Contains("ActionIcon: [Key_E]", Play.Screen());
        // A pad button switches the icons to the pad set, and a keyboard key such as Space
        // switches them back.
        Play.Type("hold JoystickButton5 0.1");
        Assert.Contains("ActionIcon: [Pad_A]", Play.Screen());
        Assert.Contains("InventoryPrompt: [Pad_Y]", Play.Screen());
        Play.Type("hold Space 0.1");
        Assert.Contains("ActionIcon: [Key_E]", Play.Screen());

        // Each further walk stops at the next target: the chest, then the boxes, which use Q, then
        // Yuta; past Yuta no prompt is shown.
        Play.Type("hold D 1.3", "wait 0.2");
        Assert.Contains("OpenText: \"Open\"", Play.Screen());
        Play.Type("hold D 1", "wait 0.2");
        Assert.Contains("BreakText: \"Break\"", Play.Screen());
        Assert.Contains("ActionIcon: [Key_Q]", Play.Screen());
        Play.Type("hold D 1.7", "wait 0.2");
        Assert.Contains("TalkText: \"Talk\"", Play.Screen());
        Play.Type("hold D 2", "wait 0.2");
        Assert.DoesNotContain("ActionPanel", Play.Screen());
    }

    [Fact]
    public void J7_GroundItemGivesOneChestThreeWithPopupsAndSavedState()
    {
        Play.NewGame();
        // The flask gives one potion of either kind, from 8 to 9; its PickedUp_ key is saved and
        // the object is hidden.
        Play.Type("hold D 0.9", "wait 0.3", "press E", "wait 0.5");
        Assert.Equal(9, Potions);
        Assert.Matches("PotionPopup: \"\\+1 (Sakura Blessing|Fujin's Breath)\"", Play.Screen());
        Assert.Equal(1, PlayerPrefs.GetInt("PickedUp_flask_01"));
        Assert.False(Play.Obj("SakuraFlask").activeSelf);

        // The chest gives three more, from 9 to 12, saves its key and plays its Open animation.
        Play.Type("hold D 1.3", "wait 0.2", "press E", "wait 1");
        Assert.Equal(12, Potions);
        Assert.Equal(1, PlayerPrefs.GetInt("PickedUp_chest_01"));
        Assert.Equal("Open", Play.Obj("Chest").GetComponent<Animator>().state);
        Play.Type("wait 1");
        // The chest popup may split the three between the two kinds, so every +n in it is added
        // up.
        string popup = System.Array.Find(Play.Screen().Split('\n'), l => l.Contains("PotionPopup"));
        int shown = 0;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(popup, "\\+(\\d)")) shown += int.Parse(m.Groups[1].Value);
        Assert.Equal(3, shown);
        // Pressing E again at the opened chest gives nothing.
        Play.Type("press E", "wait 2");
        Assert.Equal(12, Potions);
    }

    [Fact]
    public void J8_BreakLocksThePlayerAndBreaksEveryBoxInRange()
    {
        Play.NewGame();
        // Q starts a break, and D held during it does not move the player, who stays at 9.6 (3.2 s
        // at 3 units per second).
        Play.Type("hold D 3.2", "wait 0.2", "press Q", "hold D 0.3");
        Assert.Equal(9.6f, Player.position.x, 1);
        // One press breaks both boxes in range and hides them.
        Assert.True(Play.Obj("Box1").GetComponent<DestructibleBox>().IsBroken);
        Assert.True(Play.Obj("Box2").GetComponent<DestructibleBox>().IsBroken);
        Assert.False(Play.Obj("Box1").activeSelf || Play.Obj("Box2").activeSelf);
        // Movement comes back once the break is over and takes the player past x 10.
        Play.Type("wait 0.3", "hold D 0.3");
        Assert.True(Player.position.x > 10f);
        // With both boxes broken, no break prompt is offered.
        Play.Type("hold A 0.2", "wait 0.2");
        Assert.DoesNotContain("BreakText", Play.Screen());
    }

    [Fact]
    public void J9_InventoryPanelOpensWithCountsPromptsAndSoundsAndClosesAgain()
    {
        Play.NewGame();
        AudioSource sounds = Play.Obj("InventoryManager").GetComponent<AudioSource>();
        // H opens the bag with both counts, the close prompt and the BagOpen sound, and the player
        // cannot move while it is open.
        Play.Type("press H");
        string screen = Play.Screen();
        Assert.Contains("(panel open: InventoryPanel)", screen);
        Assert.Contains("\"Sakura Blessing x5\"", screen);
        Assert.Contains("\"Fujin's Breath x3\"", screen);
        Assert.Contains("InventoryOpen: \"Close\"", screen);
        Assert.Equal("BagOpen", sounds.LastOneShot.name);
        Play.Type("hold D 0.5");
        Assert.Equal(0f, Player.position.x, 3);
        Play.Type("press H");
        Assert.DoesNotContain("InventoryPanel", Play.Screen());
        Assert.Contains("InventoryClosed: \"Bag\"", Play.Screen());
        Assert.Equal("BagClose", sounds.LastOneShot.name);
    }

    [Fact]
    public void J10_PauseFreezesTimeOpensControlsAndGoesToTitle()
    {
        Play.NewGame();
        // Escape stops time, opens the pause menu with Restart highlighted and blocks movement.
        Play.Type("press Escape");
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("(panel open: PausePanel)", Play.Screen());
        Assert.Contains("RestartLabel: \"Restart\" (yellow)", Play.Screen());
        Play.Type("hold D 0.5");
        Assert.Equal(0f, Player.position.x, 3);
        // One S moves from Restart to Controls.
        Play.Type("press S", "press Return", "wait 0.2");
        Assert.Contains("(panel open: ControlsPanel)", Play.Screen());
        Play.Type("press Backspace");
        Assert.DoesNotContain("ControlsPanel", Play.Screen());
        // Closing Controls goes back to the pause menu with time still stopped.
        Assert.Equal(0f, Time.timeScale);
        // One more S reaches Title, and going to the title sets timeScale back to 1.
        Play.Type("press S", "press Return", "wait 1.5");
        Assert.Contains("Scene: TitleScreen", Play.Screen());
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void PauseRestartReloadsTheSceneAndMenusStopAtTheirEnds()
    {
        Play.NewGame();
        // The flask is picked up first so the test can show that a restart keeps it collected.
        Play.Type("hold D 0.9", "wait 0.3", "press E", "wait 0.6");
        // A second Escape unpauses.
        Play.Type("press Escape", "press Escape");
        Assert.Equal(1f, Time.timeScale);
        // The menu does not wrap: W at the top stays on Restart, and three S presses stop on
        // Title.
        Play.Type("press Escape", "press W", "press S", "press S", "press S");
        Assert.Contains("TitleLabel: \"Title\" (yellow)", Play.Screen());
        // Three W presses go back to Restart; the reload puts the player at x 0 but keeps the
        // saved 9 potions and the collected flask.
        Play.Type("press W", "press W", "press W", "press Return", "wait 1.5");
        Assert.Contains("Scene: Exploration", Play.Screen());
        Assert.Equal(0f, Player.position.x, 3);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(9, InventoryManager.Instance.hpPotions + InventoryManager.Instance.revivePotions);
        Assert.False(Play.Obj("SakuraFlask").activeSelf);
        Play.Type("hold D 0.9", "wait 0.3");
        // The collected flask offers no prompt after the reload.
        Assert.DoesNotContain("PickUpText", Play.Screen());
    }

    [Fact]
    public void J11_YutaAmbienceStopsAtTalkAndTheVictoryMenuLeadsToTitle()
    {
        Play.NewGame();
        AudioSource voice = Play.Obj("Yuta").GetComponent<AudioSource>();
        // Yuta's clip changes from YutaHum to YutaWind within 2.1 s.
        Assert.Equal("YutaHum", voice.clip.name);
        Play.Type("wait 2.1");
        Assert.Equal("YutaWind", voice.clip.name);
        // 4.9 s more walking reaches Yuta; Talk stops his sound and particles, and 2.5 s later the
        // victory panel is open with time stopped.
        Play.Type("hold D 4.9", "wait 0.2", "press E", "wait 2.5");
        Assert.Contains("(panel open: VictoryPanel)", Play.Screen());
        Assert.Contains("RestartLabel: \"Restart\" (green)", Play.Screen());
        Assert.False(voice.isPlaying);
        Assert.False(Play.Obj("YutaParticles").GetComponent<ParticleSystem>().isPlaying);
        Assert.Equal(0f, Time.timeScale);
        // Escape does not close the victory panel.
        Play.Type("press Escape");
        Assert.Contains("(panel open: VictoryPanel)", Play.Screen());
        Play.Type("press S", "press Return", "wait 1.5");
        Assert.Contains("Scene: TitleScreen", Play.Screen());
    }

    [Fact]
    public void J12_WalkingBringsAnEncounterThatLocksThePlayerSavesAndLoadsCombat()
    {
        Play.NewGame();
        // 31 s standing still brings no encounter, so encounters come only while walking.
        Play.Type("wait 31");
        Assert.False(Play.Find<EncounterSystem>().IsEncounterActive);
        // When the encounter starts, the player's x, camera index 0 and the ReturningFromCombat
        // flag are saved.
        Play.WalkUntilEncounter();
        Vector3 at = Player.position;
        Assert.Equal(at.x, PlayerPrefs.GetFloat("PlayerPosX"));
        Assert.Equal(0, PlayerPrefs.GetInt("ActiveCameraIndex"));
        Assert.Equal(1, PlayerPrefs.GetInt("ReturningFromCombat"));
        // The player is locked and the scene stays Exploration until Combat loads about a second
        // later.
        Play.Type("hold D 0.3");
        Assert.Equal(at, Player.position);
        Assert.Contains("Scene: Exploration", Play.Screen());
        Play.Type("wait 1");
        Assert.Contains("Scene: Combat", Play.Screen());

        // An encounter during a break keeps the lock after the break ends.
        Play.NewGame();
        Play.Type("hold D 3.2", "wait 0.2", "press Q");
        Play.Find<RetroMovement>().ForceStopForEncounter();
        Play.Type("wait 1", "hold D 0.3");
        // x stays at 9.6, where Q was pressed.
        Assert.Equal(9.6f, Player.position.x, 1);
    }

    [Fact]
    public void J13_BackFromCombatRestoresPositionAndCamera()
    {
        Play.NewGame();
        // The fixed camera is chosen before the encounter so the test can check that the camera is
        // restored.
        Play.Find<CameraManager>().SwitchCamera(1);
        Play.WalkUntilEncounter();
        Vector3 at = Player.position;
        Play.Type("wait 1.5");
        // Loading Exploration after the encounter saved its state reads that state back: position
        // and camera are restored and the ReturningFromCombat key is removed.
        SceneManager.LoadScene("Exploration");
        Play.Type("wait 0.2");
        Assert.Equal(at, Player.position);
        Assert.Equal(1, Play.Find<CameraManager>().CurrentCameraIndex);
        Assert.False(Play.Obj("RailCamera").activeSelf);
        Assert.False(PlayerPrefs.HasKey("ReturningFromCombat"));
        // With the flag gone, a restart puts the player back at x 0.
        GameSession.RestartCurrentScene();
        Play.Type("wait 0.2");
        Assert.Equal(0f, Player.position.x, 3);
    }

    [Fact]
    public void J18_SavedPotionsStatsAndPickupsOutliveRunsUntilNewGame()
    {
        string file = null;
        // savedBefore writes keys before the title scene starts, and the PlayerPrefs file path is
        // kept so Exploration reads the same file.
        Play.Begin("TitleScreen", savedBefore: () =>
        {
            file = PlayerPrefs.FilePath;
            PlayerPrefs.SetInt("HealPotions", 7);
            PlayerPrefs.SetInt("RevivePotions", 1);
            PlayerPrefs.SetInt("ToriHP", 50);
            PlayerPrefs.SetInt("PickedUp_chest_01", 1);
            PlayerPrefs.Save();
        });
        // The kept path is set again before Exploration starts.
        PlayerPrefs.FilePath = file;
        Engine.Start("Exploration");
        // Saved potions carry over, and the saved chest starts open on layer 0, so it can no
        // longer be used.
        Assert.Equal(7, InventoryManager.Instance.hpPotions);
        Assert.Equal("Open", Play.Obj("Chest").GetComponent<Animator>().state);
        Assert.Equal(0, Play.Obj("Chest").layer);
        SceneManager.LoadScene("Combat");
        Play.Type("wait 3.2");
        Assert.Contains("ToriHP: \"HP 50/200\"", Play.Screen());

        // At the title, the first Return picks New Game, which resets saved data, and the second
        // skips the cinematic into Exploration.
        GameSession.ExitToTitle("TitleScreen");
        Play.Type("wait 0.2", "press Return");
        Assert.Equal(5, InventoryManager.Instance.hpPotions);
        Play.Type("press Return", "wait 0.2");
        Assert.Equal(3, InventoryManager.Instance.revivePotions);
        // After the new game the chest is closed and back on the interact layer, and Tori has full
        // HP again.
        Assert.Equal("Idle", Play.Obj("Chest").GetComponent<Animator>().state);
        Assert.Equal(Scenes.InteractLayer, Play.Obj("Chest").layer);
        SceneManager.LoadScene("Combat");
        Play.Type("wait 3.2");
        Assert.Contains("ToriHP: \"HP 200/200\"", Play.Screen());
    }

    [Fact]
    public void LoadPotionsResetsOnlyWhileNoCountIsSavedSinceNewGame()
    {
        // With NewGameStarted set, saved counts of 9 and 1 are loaded as they are.
        Play.Begin("Exploration", savedBefore: () => { PlayerPrefs.SetInt("HealPotions", 9); PlayerPrefs.SetInt("RevivePotions", 1); PlayerPrefs.SetInt("NewGameStarted", 1); });
        Assert.Equal((9, 1), (InventoryManager.Instance.hpPotions, InventoryManager.Instance.revivePotions));
        // With no count saved, the defaults 5 and 3 are used and written back to HealPotions.
        Play.Begin("Exploration", savedBefore: () => PlayerPrefs.SetInt("NewGameStarted", 1));
        Assert.Equal((5, 3), (InventoryManager.Instance.hpPotions, InventoryManager.Instance.revivePotions));
        Assert.Equal(5, PlayerPrefs.GetInt("HealPotions"));
    }

    [Fact]
    public void AddLootCapsAtMaxPotionsWhileThePopupAddsUpWhatWasAsked()
    {
        Play.Begin("Exploration");
        InventoryManager inventory = InventoryManager.Instance;
        // maxPotions is lowered to 6 through Scenes.Set.
        Scenes.Set(inventory, "maxPotions", 6);
        // 5 + 3 + 1 heal potions would make 9 but stop at 6, and revive potions go from 3 to 5;
        // the popup still shows +4 and +2, the amounts asked for, combined on one line.
        inventory.AddLoot(3, 0);
        inventory.AddLoot(1, 2);
        Engine.Frame();
        Assert.Equal((6, 5), (inventory.hpPotions, inventory.revivePotions));
        Assert.Equal(6, PlayerPrefs.GetInt("HealPotions"));
        Assert.Contains("PotionPopup: \"+4 Sakura Blessing / +2 Fujin's Breath\"", Play.Screen());
        // The popup is gone after 2.6 s, and the next loot starts a new popup showing only +1.
        Play.Type("wait 2.6");
        Assert.DoesNotContain("PotionPopup", Play.Screen());
        inventory.AddLoot(0, 1);
        Engine.Frame();
        Assert.Contains("PotionPopup: \"+1 Fujin's Breath\"", Play.Screen());
    }
}
