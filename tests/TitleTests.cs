/*
 * Checks the title menu through the Play harness: moving the highlight with keys, D-pad and mouse,
 * the Select and Confirm sounds on the SFX object, the music fade-in, New Game clearing saved data
 * before the cinematic, and the Controls, Credits and Exit items. The selected item is found as
 * the screen line drawn in yellow.
 */
using UnityEngine;
using Xunit;

public class TitleTests
{
    static AudioSource Sfx => Play.Obj("SFX").GetComponent<AudioSource>();
    /// <summary>
    /// Returns the first screen line marked yellow, which is the highlighted menu label.
    /// </summary>
    static string Highlighted() => System.Array.Find(Play.Screen().Split('\n'), l => l.Contains("(yellow)"));

    [Fact]
    public void J1_MenuMovesByKeysPadAndMouseWithHighlightSoundsAndMusicFadeIn()
    {
        Play.Begin("TitleScreen");
        AudioSource music = Play.Obj("Music").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        // The music starts almost silent and is at full volume by the end of the 1.5 s wait after
        // the click.
        Assert.True(music.volume < 0.1f);
        Play.Type("wait 0.2", "press S");
        Assert.Contains("CreditsLabel: \"Credits\" (yellow)", Play.Screen());
        Assert.Contains("NewGameLabel: \"New Game\" (white)", Play.Screen());
        Assert.Equal("Select", Sfx.LastOneShot.name);

        // Holding the D-pad axis down for 0.3 s moves one item, from Credits to Exit.
        Play.Type("axis DPadVertical -1 0.3");
        Assert.Contains("ExitLabel: \"Exit\" (yellow)", Play.Screen());

        // A click moves the highlight to the clicked item and plays Confirm.
        Play.Type("click Controls", "wait 1.5");
        Assert.Contains("ControlsLabel: \"Controls\" (yellow)", Play.Screen());
        Assert.Contains("(panel open: ControlsPanel)", Play.Screen());
        Assert.Equal("Confirm", Sfx.LastOneShot.name);
        Assert.Equal(1f, music.volume);
    }

    [Fact]
    public void J2_NewGameResetsTheSessionPlaysTheCinematicAndEnterSkipsIt()
    {
        // These keys are saved before the scene starts; New Game must clear them and set
        // NewGameStarted.
        Play.Begin("TitleScreen", savedBefore: () =>
        {
            PlayerPrefs.SetInt("PickedUp_flask_01", 1);
            PlayerPrefs.SetInt("KohakuHP", 5);
            PlayerPrefs.SetInt("HealPotions", 50);
            PlayerPrefs.SetFloat("PlayerPosX", 9f);
        });
        // The first Return starts the cinematic inside the title scene, and the second skips it.
        Play.Type("press Return");
        string screen = Play.Screen();
        Assert.Contains("Scene: TitleScreen", screen);
        Assert.Contains("Cinematic: (video playing)", screen);
        Assert.DoesNotContain("NewGameLabel", screen);
        Assert.False(PlayerPrefs.HasKey("PickedUp_flask_01") || PlayerPrefs.HasKey("KohakuHP") || PlayerPrefs.HasKey("PlayerPosX"));
        Assert.Equal(1, PlayerPrefs.GetInt("NewGameStarted"));

        Play.Type("press Return");
        Assert.Contains("Scene: Exploration", Play.Screen());
        // The saved 50 heal potions are gone, and the new game starts with 5.
        Assert.Equal(5, InventoryManager.Instance.hpPotions);
        Assert.True(Play.Obj("SakuraFlask").activeSelf);
    }

    [Fact]
    public void CinematicEndLetsTheExplorationSceneIn()
    {
        Play.Begin("TitleScreen");
        // The cinematic ends between 3.5 s and 4 s after New Game, and only then does Exploration
        // load.
        Play.Type("click NewGame", "wait 3.5");
        Assert.Contains("Scene: TitleScreen", Play.Screen());
        Play.Type("wait 0.5");
        Assert.Contains("Scene: Exploration", Play.Screen());
    }

    [Fact]
    public void J3_ControlsPanelOpensAndClosesCreditsLogsAndExitQuits()
    {
        Play.Begin("TitleScreen");
        // S, S and D move from New Game down to Credits and Exit, then right to Controls.
        Play.Type("wait 0.2", "press S", "press S", "press D", "press Return");
        Assert.Contains("(panel open: ControlsPanel)", Play.Screen());
        // Return and W change nothing while the controls panel is open.
        Play.Type("press Return", "press W");
        Assert.Contains("(panel open: ControlsPanel)", Play.Screen());
        Assert.Contains("Scene: TitleScreen", Play.Screen());
        Play.Type("press Backspace");
        Assert.DoesNotContain("ControlsPanel", Play.Screen());

        // Credits only logs a line and does not quit.
        Play.Console(() => Play.Type("click Credits"), out string printed);
        Assert.Contains("Credits Logic Here", printed);
        Assert.False(Engine.QuitRequested);
        Play.Type("click Exit");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void TitleLayoutFollowsItsColumnAndExitControlsRowWithoutWrapping()
    {
        Play.Begin("TitleScreen");
        Play.Type("wait 0.2");
        (string key, string selected)[] steps =
        {
            ("W", "NewGame"), ("D", "NewGame"), ("S", "Credits"), ("D", "Credits"), ("S", "Exit"),
            ("S", "Exit"), ("D", "Controls"), ("D", "Controls"), ("A", "Exit"), ("D", "Controls"), ("W", "Credits"),
        };
        // Each pair gives a key and the item expected after it: W and D at the top do nothing, S
        // stops at Exit, D from Exit goes to Controls and A goes back, and W from Controls goes up
        // to Credits.
        foreach (var (key, selected) in steps)
        {
            Play.Type("press " + key);
            Assert.Contains($"{selected}Label: ", Highlighted());
        }
    }
}
