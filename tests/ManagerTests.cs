/*
 * Tests for InterstialManager feed it rule lines of 13 comma-separated fields through
 * LoadConditionList, then check what showInterstitial returns and what the ad network stubs log.
 * Each test class derives from FirstLaunch, whose constructor clears the manager's statics and
 * saved PlayerPrefs before every test, so no test sees another's rules, session or timers.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts as a first launch: no manager, no rules, no saved PlayerPrefs, and no server in reach.
public abstract class FirstLaunch
{
    /// <summary>
    /// Debug.Log in the stub writes to Console, so pointing Console here lets tests read every line
    /// the manager and ad stubs log.
    /// </summary>
    protected readonly StringWriter log = new StringWriter();

    protected FirstLaunch()
    {
        InterstialManager.Instance = null;
        // conditionsList is private, so it is cleared through reflection; otherwise a test would
        // start with the previous test's rules.
        typeof(InterstialManager).GetField("conditionsList", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        // Tests lower this to 0 so they can show repeatedly, and as a static that value would
        // otherwise carry into the next test.
        InterstialManager.FLOOD_PROTECTION = 30;
        // The stub PlayerPrefs keeps values in this file across launches, so deleting it drops
        // last_session_start.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt"));
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
        Console.SetOut(log);
    }

    protected static InterstialManager Start()
    {
        // The stub AddComponent invokes Awake, so each call acts like the engine starting a new
        // manager.
        return new GameObject().AddComponent<InterstialManager>();
    }
}

public class ManagerTests : FirstLaunch
{
    [Fact]
    public void StartKeepsFirstInstanceAndMeasuresTimeSinceLastSession()
    {
        var first = Start();
        Start();
        Assert.Same(first, InterstialManager.Instance);
        InterstialManager.LoadConditionList("1,Any,PostGame,,,,,60,,Y,unityads,z,N");
        // With no saved session start, this rule is refused on a first launch; the same rule shows
        // below once last_session_start lies two hours back.
        Assert.False(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));

        // Clearing Instance lets the next Start run as a new launch that reads the saved session
        // start.
        InterstialManager.Instance = null;
        PlayerPrefs.SetString("last_session_start", DateTime.Now.AddHours(-2).ToString("yyyy/MM/dd HH:mm:ss"));
        Start();
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
    }

    [Fact]
    public void BundledRulesShowWhenServerIsOutOfReach()
    {
        Start();
        InterstialManager.GetInterstitialsFromServer();
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
        Assert.Contains("admob: showing interstitial postgame", log.ToString());
    }

    [Fact]
    public void LoadSkipsCommentsAndBadLinesAndOtherPlatforms()
    {
        Start();
        InterstialManager.FLOOD_PROTECTION = 0;
        log.GetStringBuilder().Clear();
        InterstialManager.LoadConditionList("# 1,Any,PostGame,,,,,,,Y,unityads,z,N\n\n2,Any,PostGame\n3,iOS,PreGame,,,,,,,Y,unityads,z,N\n4,Any,PostGame,,,,,,,Y,unityads,z,N");
        Assert.Equal("Interstitial condition has 3 fields, expected 13", log.ToString().Trim());
        Assert.False(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PreGame));
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
    }

    [Fact]
    public void FrequencyPatternDecidesEachShow()
    {
        Start();
        InterstialManager.FLOOD_PROTECTION = 0;
        InterstialManager.LoadConditionList("1,Any,PostGame,,,,,,,NY,unityads,z,N");
        Assert.False(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
    }

    [Fact]
    public void MatchingBlockingRuleStopsLaterRules()
    {
        Start();
        // Rule 1 has no pattern or network but Y in its last field; matching it refuses PostGame
        // even though rule 2 would show.
        InterstialManager.LoadConditionList("1,Any,PostGame,,,,,,,,,,Y\n2,Any,PostGame,,,,,,,Y,unityads,z,N");
        Assert.False(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
    }

    [Fact]
    public void SecondShowWithinFloodProtectionIsRefused()
    {
        Start();
        InterstialManager.LoadConditionList("1,Any,Any,,,,,,,Y,unityads,z,N");
        Assert.False(InterstialManager.isFloodProtected());
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
        Assert.True(InterstialManager.isFloodProtected());
        // Flood protection covers every key point, not just the one just shown.
        Assert.False(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PreGame));
    }

    [Fact]
    public void RuleShowsThroughEachNetworkInTurn()
    {
        Start();
        InterstialManager.FLOOD_PROTECTION = 0;
        // Three shows are expected to go admob, unityads, admob; the unityads log names
        // interstitial_video rather than the zone given here.
        InterstialManager.LoadConditionList("1,Any,PostGame,,,,,,,Y,admob|unityads,zone|video,N");
        InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame);
        InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame);
        InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame);
        string shown = log.ToString();
        int admob = shown.IndexOf("admob: showing interstitial zone");
        int unityads = shown.IndexOf("unityads: showing video interstitial_video");
        Assert.True(admob >= 0 && unityads > admob);
        Assert.True(shown.LastIndexOf("admob: showing interstitial zone") > unityads);
    }
}
