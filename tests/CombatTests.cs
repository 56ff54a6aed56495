/*
 * Drives the combat scene through the Play harness and checks the results. Each test starts a
 * seeded fight with Play.Battle, moves time on or presses keys with Play.Type, then reads the
 * rendered text from Play.Screen and fields on CombatManager, EnemyController and
 * InventoryManager. Some tests skip the menu and call ExecuteAttack, ExecuteSkill or ExecuteDefend
 * directly. EveryHit rewrites enemy damage so hero HP can be checked to an exact number. Some
 * tests call Play.Battle a second time to start another fight with new hero HP.
 */
using UnityEngine;
using Xunit;

public class CombatTests
{
    // Seeds for Play.Battle: 1 gives one TeaPot and First Strike, 2 three enemies and First Strike,
    // 3 one Lantern and an Ambush, 5 two TeaPots and an Ambush.
    static CombatManager Combat => Play.Find<CombatManager>();

    /// <summary>
    /// Sets both the normal and the heavy range of every enemy type to one value, so each enemy hit
    /// deals exactly damage; the Combat property looks the manager up again on each use, so this
    /// touches the current battle.
    /// </summary>
    static void EveryHit(int damage)
    {
        foreach (CombatManager.EnemyType type in Combat.enemyTypes)
            type.attackMin = type.attackMax = type.heavyMin = type.heavyMax = damage;
    }

    [Fact]
    public void J14_OneToThreeEnemiesSpawnThenFirstStrikeOpensTheCommandMenu()
    {
        Play.Battle(2);
        Play.Type("wait 1.2");
        Assert.Equal(3, Play.Enemies().Length);
        // Positions are compared in the order Play.Enemies returns them, so the three enemies must
        // come back left to right, 3 units apart around x 0.
        Assert.Equal(new[] { -3f, 0f, 3f }, System.Array.ConvertAll(Play.Enemies(), e => e.transform.position.x));
        Assert.Contains("FirstStrikeText: \"First Strike!\"", Play.Screen());
        // The hero HUD is hidden during the First Strike banner and appears once the command menu
        // opens about four seconds later.
        Assert.DoesNotContain("KohakuHP", Play.Screen());
        Play.Type("wait 4");
        string screen = Play.Screen();
        Assert.Contains("CommandName: \"Attack\"", screen);
        Assert.Contains("Portrait: [kohakuPortrait]", screen);
        Assert.Contains("KohakuHP: \"HP 300/300\"", screen);
    }

    [Fact]
    public void J15_AttackSkillHelpAndItemsFromTheCommandMenu()
    {
        Play.Battle(1);
        Play.Type("wait 5.2");
        EnemyController teapot = Play.Enemies()[0];
        Play.Type("press Return");
        // After 5.2 s it is Kohaku's turn with Attack selected, so Return attacks at once; the
        // TeaPot starts at 40 HP and the range allows 8 to 12 damage.
        Assert.InRange(teapot.currentHP, 40 - 12, 40 - 8);
        Assert.Equal("Hit", teapot.GetComponent<Animator>().state);
        Play.Type("wait 3");
        Assert.Contains("Portrait: [toriPortrait]", Play.Screen());
        // One D and Return uses the second command on Tori's turn, and SP going from 15 to 13
        // shows it costs 2.
        Play.Type("press D", "press Return");
        Assert.Contains("ToriSP: \"SP 13/15\"", Play.Screen());
        // H shows the help for the current hero's selection, and the next H closes it again.
        Play.Type("wait 3.2", "press H");
        Assert.Contains("KohakuSkillHelp", Play.Screen());
        Play.Type("press H", "wait 3.3");
        Assert.Contains("Portrait: [kohakuPortrait]", Play.Screen());

        Play.Type("press H");
        Assert.Contains("(panel open: HelpPanel)", Play.Screen());
        Assert.Contains("AttackHelp", Play.Screen());
        // Return and H leave the help panel, and three D presses then move the cursor from Attack
        // to Items.
        Play.Type("press Return", "press H", "press D", "press D", "press D");
        Assert.Contains("CommandName: \"Items\"", Play.Screen());
        Play.Type("press Return");
        Assert.Contains("HealCount: \"Sakura Blessing x5\" (yellow)", Play.Screen());
        Play.Type("press S");
        Assert.Contains("ReviveCount: \"Fujin's Breath x3\" (yellow)", Play.Screen());
        Play.Type("press Backspace");
        Assert.DoesNotContain("ItemsPanel", Play.Screen());
        // Reopening Items and confirming the heal spends one of five potions; the heroes then
        // total 500 HP, their two maximums 300 and 200, so the wounded hero was healed to full.
        Play.Type("press Return", "press Return");
        Assert.Equal(4, InventoryManager.Instance.hpPotions);
        Assert.Equal(500, Combat.kohakuCurrentHP + Combat.toriCurrentHP);
    }

    [Fact]
    public void J16_EachLivingEnemyHitsALivingHeroUntilGameOverThenExit()
    {
        Play.Battle(3);
        Play.Type("wait 5.5");
        // Loss is measured against the 500 HP total, and one Lantern hit in the Ambush opening
        // must cost between 10 and 32.
        int lost = 500 - Combat.kohakuCurrentHP - Combat.toriCurrentHP;
        Assert.InRange(lost, 10, 32);
        Assert.Equal("Attack", Play.Enemies()[0].GetComponent<Animator>().state);

        // With both heroes at 1 HP, the two TeaPots in the Ambush knock both out within 8.5 s.
        Play.Battle(5, kohakuHP: 1, toriHP: 1);
        Play.Type("wait 8.5");
        Assert.Equal(0, Combat.kohakuCurrentHP + Combat.toriCurrentHP);
        Assert.Equal("Death", Combat.kohakuAnimator.state);
        // A fallen hero's name is drawn gray.
        Assert.Equal(Color.gray, Combat.kohakuNameText.color);
        Play.Type("wait 3");
        Assert.Contains("(panel open: GameOverPanel)", Play.Screen());
        Assert.Contains("RetryText: \"Retry\" (yellow)", Play.Screen());
        // Time is stopped while the game-over panel is up, yet S, Return and the 1.5 s wait still
        // lead to the title scene.
        Assert.Equal(0f, Time.timeScale);
        Play.Type("press S", "press Return", "wait 1.5");
        Assert.Contains("Scene: TitleScreen", Play.Screen());
    }

    [Fact]
    public void GameOverRetryRestartsTheBattle()
    {
        Play.Battle(5, kohakuHP: 1, toriHP: 1);
        // 11.5 s is the 8.5 s until both heroes fall plus 3 s for the panel; Return then picks
        // Retry, which is already highlighted.
        Play.Type("wait 11.5", "press Return", "wait 1.5");
        Assert.Contains("Scene: Combat", Play.Screen());
        Assert.DoesNotContain("GameOverPanel", Play.Screen());
        // Retry must set timeScale back to 1.
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void J17_VictorySavesTheStatsAndReturnsToExploration()
    {
        Play.Battle(1);
        Play.Type("wait 5.2");
        // At 1 HP the TeaPot dies to Kohaku's first attack, and Tori is set to 150 so the saved
        // value differs from the 200 maximum.
        Play.Enemies()[0].currentHP = 1;
        Combat.toriCurrentHP = 150;
        Play.Type("press Return", "wait 1");
        Assert.Contains("BattleCompleteText: \"Battle Complete!\"", Play.Screen());
        Play.Type("wait 2");
        // Assert.False on a UnityEngine.Object uses its overloaded bool conversion, which is false
        // once the enemy has been destroyed.
        Assert.False(Play.Enemies()[0]);
        Play.Type("wait 2.5");
        Assert.Contains("Scene: Exploration", Play.Screen());
        // Both heroes' HP is saved to PlayerPrefs as it stands when the battle ends.
        Assert.Equal(150, PlayerPrefs.GetInt("ToriHP"));
        Assert.Equal(300, PlayerPrefs.GetInt("KohakuHP"));
    }

    [Fact]
    public void HealGoesToTheMostWoundedLivingHeroClampedToMax()
    {
        // Three D presses select Items, the first Return opens the panel and the second uses the
        // heal; Tori lacks 50 HP and Kohaku only 10, so Tori gets the 20 HP heal and ends at 170.
        Play.Battle(1, kohakuHP: 290, toriHP: 150);
        Play.Type("wait 5.2", "press D", "press D", "press D", "press Return", "press Return");
        Assert.Equal((290, 170), (Combat.kohakuCurrentHP, Combat.toriCurrentHP));

        // Choosing by lowest current HP would pick Tori at 200, but Tori is full, so Kohaku at 295
        // is healed, capped at 300, and the popup shows only the 5 HP actually gained.
        Play.Battle(1, kohakuHP: 295, toriHP: 200);
        Play.Type("wait 5.2", "press D", "press D", "press D", "press Return", "press Return");
        Assert.Equal((300, 200), (Combat.kohakuCurrentHP, Combat.toriCurrentHP));
        Play.Type("wait 0.6");
        Assert.Contains("KohakuPopup: \"+5\"", Play.Screen());
    }

    [Fact]
    public void ItemsAreRefusedWithoutPotionsOrSomeoneToHealOrRevive()
    {
        // With both heroes at full HP, the heal row is drawn red and refused.
        Play.Battle(1, kohakuHP: 300, toriHP: 200);
        Play.Type("wait 5.2", "press D", "press D", "press D", "press Return", "press Return");
        Assert.Contains("HealCount: \"Sakura Blessing x5\" (red)", Play.Screen());
        // Revive with nobody down is refused too: the panel stays open and neither potion count
        // changes.
        Play.Type("press S", "press Return");
        Assert.Contains("ReviveCount: \"Fujin's Breath x3\" (red)", Play.Screen());
        Assert.Contains("(panel open: ItemsPanel)", Play.Screen());
        Assert.Equal((5, 3), (InventoryManager.Instance.hpPotions, InventoryManager.Instance.revivePotions));

        Play.Battle(1, kohakuHP: 100, toriHP: 0);
        // Five UsePotion calls empty the heal potions before the menu is reached, so the heal
        // leaves Kohaku at 100.
        for (int i = 0; i < 5; i++) InventoryManager.Instance.UsePotion(PickupItem.ItemType.HPPotion);
        Play.Type("wait 5.2", "press D", "press D", "press D", "press Return", "press Return");
        Assert.Equal(100, Combat.kohakuCurrentHP);
        Play.Type("wait 0.6", "press S", "press Return", "wait 1.1");
        // Revive brings Tori back with 20 HP and uses one of the three revive potions.
        Assert.Equal(20, Combat.toriCurrentHP);
        Assert.Equal(2, InventoryManager.Instance.revivePotions);
        Assert.Equal("Revive", Combat.toriAnimator.state);
    }

    [Fact]
    public void SkillNeedsItsSpAndTheBuffRoundsHalvesToEven()
    {
        Play.Battle(1);
        Play.Type("wait 5.2");
        // With 1 SP, Kohaku's skill is refused: SP stays the same, the command menu stays open and
        // the command name turns red.
        Combat.kohakuCurrentSP = 1;
        Combat.ExecuteSkill("Kohaku");
        Assert.Equal(1, Combat.kohakuCurrentSP);
        Assert.True(Combat.commandMenu.activeSelf);
        Assert.Contains("CommandName: \"Attack\" (red)", Play.Screen());

        EnemyController teapot = Play.Enemies()[0];
        // Kohaku's attack is fixed so only Tori's buff changes the damage: a 1.25 multiplier makes
        // 10 into 12.5, which rounds to the even 12, so the TeaPot goes from 40 to 28.
        Combat.kohakuAttackMinDamage = Combat.kohakuAttackMaxDamage = 10;
        Combat.ExecuteSkill("Tori");
        Assert.Equal(13, Combat.toriCurrentSP);
        Combat.ExecuteAttack("Kohaku");
        Assert.Equal(40 - 12, teapot.currentHP);
        Combat.kohakuAttackMinDamage = Combat.kohakuAttackMaxDamage = 11;
        Combat.ExecuteAttack("Kohaku");
        // The buff still holds for a second attack: 11 times 1.25 is 13.75, which rounds to 14,
        // leaving 28 - 14.
        Assert.Equal(28 - 14, teapot.currentHP);
    }

    [Fact]
    public void DefendTruncatesTheHalvedDamageAndRecoversSp()
    {
        Play.Battle(1);
        Play.Type("wait 5.2");
        EveryHit(15);
        Combat.kohakuCurrentSP = 9;
        // Defending gives back 1 SP, from 9 to 10.
        Combat.ExecuteDefend("Kohaku");
        Assert.Equal(10, Combat.kohakuCurrentSP);
        Play.Type("wait 3.1");
        Combat.ExecuteDefend("Tori");
        Play.Type("wait 3.5");
        // Halving the 15-point hit gives 7.5, which is cut to 7, so the hit taken while defending
        // costs 7 in total.
        Assert.Equal(500 - 7, Combat.kohakuCurrentHP + Combat.toriCurrentHP);
        Play.Type("wait 3", "press Return", "wait 3", "press Return", "wait 3.5");
        // Once the defend turns are over, the next enemy hit costs the full 15.
        Assert.Equal(500 - 7 - 15, Combat.kohakuCurrentHP + Combat.toriCurrentHP);
    }

    [Fact]
    public void EnemyTargetsOnlyLivingHeroesAndEndsItsTurnWhenNoneIsLeft()
    {
        Play.Battle(3);
        Play.Type("wait 0.1");
        EnemyController lantern = Play.Enemies()[0];
        var hits = new System.Collections.Generic.List<(string hero, int damage)>();
        void Turn(System.Func<string, bool> alive)
        {
            // The callback is asked with checkOnly true whether a hero can be targeted, which is
            // answered by alive, and with checkOnly false to deal damage, which is recorded in
            // hits.
            Combat.StartCoroutine(lantern.PerformAction(Combat.kohakuAnimator.transform, Combat.toriAnimator.transform,
                (hero, damage, checkOnly) => { if (!checkOnly) hits.Add((hero, damage)); return !checkOnly || alive(hero); }));
            // Each turn gets 0.3 s of engine time before the next one starts.
            Engine.Run(0.3f);
        }
        // Over six turns with only Tori alive, a target choice that ignored the check would be
        // unlikely to hit Tori every time.
        for (int i = 0; i < 6; i++) Turn(hero => hero == "Tori");
        Assert.Equal(6, hits.Count);
        Assert.All(hits, h => Assert.Equal("Tori", h.hero));
        Assert.All(hits, h => Assert.InRange(h.damage, 10, 32));
        hits.Clear();
        // With no hero alive, the enemy must end its turn without dealing any damage.
        Turn(hero => false);
        Assert.Empty(hits);
    }
}
