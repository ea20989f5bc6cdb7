/*
 * xUnit tests that play the game through Host.Begin and Host.Run, then check scene objects, UI
 * texts, PlayerPrefs and the captured console output. Start redirects the console to this test's
 * writer, clears PlayerPrefs and resets the time scale before the level loads; loading the scene
 * clears the previous test's objects and routines. Because PlayerPrefs, the scene, the frame loop
 * and Host's snapshot are all static, the assembly attribute runs the tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the game through the example's scene builder and commands, as a user would.
public class GameTests
{
    /// <summary>
    /// xUnit creates a new test object for each test, so Count only sees lines printed during the
    /// current test.
    /// </summary>
    StringWriter output = new StringWriter();

    void Start(string enviroment = "City_Scene", int level = 0)
    {
        // Output is redirected before Begin so that the prints made while the scene is built are
        // captured too.
        Console.SetOut(output);
        PlayerPrefs.DeleteAll();
        Time.timeScale = 1;
        Host.Begin(enviroment, level);
    }

    static void Run(params string[] commands)
    {
        foreach (string command in commands)
            Host.Run(command);
    }

    /// <summary>
    /// Find skips hidden objects, so a hidden panel and a missing one both count as not shown.
    /// </summary>
    static bool Shown(string name) => GameObject.Find(name) != null;
    static string Text(string name) => GameObject.Find(name).GetComponent<Text>().text;
    static bool In(string indicator) => GameObject.Find(indicator).GetComponent<Animator>().GetBool("In");
    static float CarAngle() => CarController.instance.transform.eulerAngles.z;
    /// <summary>
    /// Trim drops a trailing "\r", so the count also works with Windows line endings.
    /// </summary>
    int Count(string line) => output.ToString().Split('\n').Count(l => l.Trim() == line);

    /// <summary>
    /// Takes off, leans forward for one second in the air, then lands. The tests expect this to
    /// turn the car a little more than one full turn: one flip, ending between 30 and 40 degrees.
    /// </summary>
    static readonly string[] Jump = { "takeoff", "OnLeanForwardPointerDown", "wait 1", "OnLeanForwardPointerUp", "land" };

    [Theory]
    [InlineData("City_Scene", 0, "CityLevels 0(Clone)")]
    [InlineData("Airport_Scene", 3, "OceanLevels 3(Clone)")]
    [InlineData("Seaport_Scene", 5, "DesertLevels 5(Clone)")]
    public void LevelStartSpawnsTheLevelOfItsEnvironment(string enviroment, int level, string car)
    {
        Start(enviroment, level);
        Assert.True(Shown(car) && Shown("mainCamera") && Shown("levelStart"));
        Run("wait 1.5");
        Assert.False(Shown("levelStart"));
    }

    [Fact]
    public void CountdownRunsFromFourMinutes()
    {
        Start();
        Assert.Equal("4:00", Text("timeText"));
        Run("wait 1");
        Assert.Equal("3:59", Text("timeText"));
        Run("wait 60");
        Assert.Equal("2:59", Text("timeText"));
    }

    [Fact]
    public void LeanTurnsTheCarOnlyInTheAirAndLandingAddsTheAirtime()
    {
        Start();
        // Leaning on the ground must leave the angle at 0, since the car only turns while
        // airborne.
        Run("OnLeanForwardPointerDown", "wait 0.5", "OnLeanForwardPointerUp");
        Assert.Equal(0, CarAngle());
        Run("takeoff");
        Assert.True(In("airtime"));
        // The first step is skipped because the takeoff was already sent above.
        Run(Jump.Skip(1).ToArray());
        Run("wait 0.1");
        Assert.False(In("airtime"));
        Assert.Equal("1.00 s", Text("airtimeValue"));
        Assert.InRange(CarAngle(), 30, 40);
        Assert.InRange(GameController.instance.GetTotalAirtime(), 0.99f, 1.01f);
    }

    [Fact]
    public void FullTurnsEitherWayCountAsFlips()
    {
        Start();
        Run(Jump);
        Assert.Equal("X 1", Text("flipValue"));
        Assert.True(In("flip"));
        Run("wait 1.5");
        Assert.False(In("flip"));
        Run("takeoff", "OnLeanBackwardPointerDown", "wait 2", "OnLeanBackwardPointerUp", "land");
        Assert.Equal("X 2", Text("flipValue"));
        Assert.Equal(3, CarController.instance.GetTotalFlips());
    }

    [Fact]
    public void CoinsCountOnceAndEachEffectPlaysItsClip()
    {
        Start();
        // Each "coin" command creates a new Coin, so both count. The short wait lets the frame end
        // remove the destroyed coins before "finish".
        Run("coin", "coin", "wait 0.1", "finish");
        Assert.Equal("Coins       : 2", Text("coinsText"));
        Assert.Equal(2, Count("AudioSource: coinCollect"));
        Assert.False(Shown("Coin"));
        foreach (string effect in new[] { "Coin", "Crash", "Destroy", "BoxDestroy" })
            GameController.instance.PlaySoundEffect(effect);
        // The expected names are GameController's AudioClip field names, which BuildScene gives to
        // the clips.
        Assert.EndsWith("coinCollect\nAudioSource: carCrash\nAudioSource: carDestoy\nAudioSource: woodenBoxDestroy\n", output.ToString().Replace("\r", ""));
    }

    [Fact]
    public void LandingUpsideDownCrashesTheCar()
    {
        Start();
        // Half a second of lean makes the car land between 90 and 270 degrees, so the landing
        // crashes it.
        Run("takeoff", "OnLeanForwardPointerDown", "wait 0.5", "OnLeanForwardPointerUp", "land");
        Assert.Equal(1, Count("AudioSource: carCrash"));
        Assert.Equal(1, Count("AudioSource: carDestoy"));
        Assert.True(Shown("bigExplosion(Clone)") && Shown("failed"));
        // Further lean after the crash keeps turning the car in the air. The explosion copy must
        // last past 3.9 s and be gone by 4.1 s.
        Run("takeoff", "OnLeanForwardPointerDown", "wait 3.9");
        Assert.True(Shown("bigExplosion(Clone)") && Shown("levelFailed"));
        Assert.InRange(CarAngle(), 190, 200);
        Run("wait 0.2");
        Assert.False(Shown("bigExplosion(Clone)"));
    }

    [Fact]
    public void LevelCompleteScoresTheBonusAndShowsTheExactTotal()
    {
        Start();
        // Four coins, a one-second lean jump with a flip, a coasting jump of about six seconds,
        // and then the finish; the last wait lets the completion routine finish.
        Run("coin", "coin", "coin", "coin", "takeoff", "OnLeanForwardPointerDown", "wait 2", "OnLeanForwardPointerUp",
            "land", "wait 0.1", "takeoff", "wait 5.8", "land", "wait 0.1", "finish", "wait 7.4");
        Assert.Equal(1475, PlayerPrefs.GetInt("NetWorth"));
        Assert.Equal(new[] { "Coins       : 4", "Airtime     : 7sec", "Stunts      : X2", "Level Bonus : 1000", "Total Points: 1475" },
            new[] { "coinsText", "airTimeText", "stuntText", "bonusText", "totalPointsText" }.Select(Text));
        Assert.True(CarController.instance.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(1, PlayerPrefs.GetInt("NoOfGamesPlayed"));
        Assert.Equal(1, Count("ConsoliAds: interstitial 3 shown"));
        Assert.False(Shown("levelCompleteButtons"));
        Run("wait 0.2");
        Assert.True(Shown("levelCompleteButtons"));
    }

    [Fact]
    public void TimeOutFailsTheLevelAndScoresOnce()
    {
        Start();
        // 250 seconds passes the 4:00 countdown, so the level fails on time, with no level bonus.
        Run("coin", "coin", "coin", "coin", "wait 250");
        Assert.Equal(100, PlayerPrefs.GetInt("NetWorth"));
        Assert.Equal(new[] { "Coins       : 4", "Level Bonus : 0", "Total Points: 100" },
            new[] { "failCoinsText", "failBonusText", "failTotalPointsText" }.Select(Text));
        Assert.Equal(1, Count("ConsoliAds: interstitial 4 shown"));
        Assert.True(Shown("levelFailed") && Shown("levelFailButtons"));
    }

    [Fact]
    public void CompletedLevelStaysCompletePastTheTimeOut()
    {
        Start();
        // The finish comes well before the 240-second mark, so the later time-out must neither
        // fail the level nor score it again.
        Run("finish", "wait 250");
        Assert.Equal(1000, PlayerPrefs.GetInt("NetWorth"));
        Assert.False(Shown("levelFailed"));
    }

    [Fact]
    public void RateUsShowsEveryThirdGameUntilNever()
    {
        Start();
        bool[] shown = new bool[9];
        for (int game = 0; game < 9; game++)
        {
            // An empty command does nothing. "Later" is clicked on game 3 and "never" on game 6,
            // and the panel is expected only on games 2 and 5.
            Run(game == 3 ? "OnRateLaterClick" : game == 6 ? "OnRateNeverClick" : "", "finish");
            shown[game] = Shown("rateUsPanel");
            Run("OnNext", "wait 0.1");
        }
        Assert.Equal(new[] { false, false, true, false, false, true, false, false, false }, shown);
    }

    [Fact]
    public void RateNowOpensTheAddressAndStopsAsking()
    {
        Start();
        // With two games already recorded, the next finish is the third game, when the rate-us
        // panel appears.
        PlayerPrefs.SetInt("NoOfGamesPlayed", 2);
        Run("finish", "OnRateNowClick");
        Assert.Equal(1, Count("Application.OpenURL: " + ConsoliAds.Instance.RateUsURL()));
        Assert.False(Shown("rateUsPanel"));
        // Five games recorded would make the next finish a sixth game, yet the panel must stay
        // away after "rate now".
        PlayerPrefs.SetInt("NoOfGamesPlayed", 5);
        Run("OnNext", "wait 0.1", "finish");
        Assert.False(Shown("rateUsPanel"));
    }

    [Fact]
    public void RestartNextAndMainMenuLoadTheirScenes()
    {
        // Level 8 is used so that moving to the next level reaches 9, the last prefab index.
        Start("Airport_Scene", 8);
        Run("wait 2", "OnRestart");
        Assert.True(Shown("loadingPanel"));
        Run("wait 0.1");
        Assert.True(Shown("OceanLevels 8(Clone)") && !Shown("loadingPanel"));
        Assert.Equal("3:59", Text("timeText"));
        Run("OnNext", "wait 0.1", "OnNext", "wait 0.1");
        Assert.True(Shown("OceanLevels 9(Clone)"));
        Assert.Equal(9, PlayerPrefs.GetInt("OceanLevels"));
        Assert.Equal(9, PlayerPrefs.GetInt("CurrentLevel"));
        Run("OnMainMenu", "wait 0.1");
        // The main menu loads the menu scene, which BuildScene leaves empty, so the controller
        // disappears.
        Assert.False(Shown("GameController"));
    }

    [Fact]
    public void PauseStopsTheGameAndResumeRestartsIt()
    {
        Start();
        // The two paused seconds must not count down the clock, and the pause shows interstitial
        // placement 2.
        Run("wait 1", "OnPause", "wait 2");
        Assert.Equal("3:59", Text("timeText"));
        // OnPause hides EngineSound, so Find can no longer see it; the car keeps its own reference
        // to turn it back on.
        Assert.True(Shown("pausePanel") && !Shown("EngineSound"));
        Assert.Equal(1, Count("ConsoliAds: interstitial 2 shown"));
        Run("OnResume", "wait 2");
        Assert.Equal("3:57", Text("timeText"));
        Assert.True(!Shown("pausePanel") && Shown("EngineSound"));
    }

    [Fact]
    public void QuitWritesGoForLevelSelection()
    {
        Start();
        // "quit" sends OnApplicationQuit to the controller, which is expected to set
        // GoForLevelSelection.
        Run("quit");
        Assert.Equal(1, PlayerPrefs.GetInt("GoForLevelSelection"));
    }
}
