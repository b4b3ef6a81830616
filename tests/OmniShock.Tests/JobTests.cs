/*
 * Drives the plugin end to end through the Game harness: each test builds a game from an INI-style
 * config, triggers in-game events such as damage, death, valuable breaks, scene changes or menu
 * clicks, then checks the plugin log, the recorded device requests, the config file and the
 * credential store. Game.Until reads the log up to a marker. Game.Requests holds one line per
 * request in the form provider, shocker, intensity, duration and agent. The settings-page tests go
 * through Game.OpenSettings, Game.Control and Game.Click. The collection attribute keeps these
 * tests from running in parallel with others in the same collection.
 */
using System.Net;
using System.Net.Sockets;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OmniShock.Tests;

/// <summary>One test a job, through the plugin as its own Awake joins it.</summary>
[Collection("Plugin")]
public sealed class JobTests
{
    [Fact]
    public void Load_MigratesSettingsReadsTheStoreAndRegistersTheMenu()
    {
        // The config sets the retired DryRun key and a legacy ApiKey. The test expects load to
        // remove both from the file and to report Enabled=False. The key itself comes from the
        // credential store, not from the config line.
        using var game = new Game("[General]\nDryRun = true\n[PiShock]\nApiKey = legacy\n");
        Assert.Contains("OmniShock loaded. Enabled=False.", game.Log);
        Assert.DoesNotContain("DryRun", File.ReadAllText(Game.ConfigPath));
        Assert.DoesNotContain("ApiKey", File.ReadAllText(Game.ConfigPath));
        Assert.Equal("KEY", game.Plugin.Settings.PiKey.Value);
        Game.OpenSettings();
        Assert.Contains("OMNISHOCK", Game.Texts);
    }

    [Fact]
    public void HealthLoss_SendsTheScaledIntensityForTheDamageDuration()
    {
        // 3 health lost × 2.5 = 7.5, which rounds up to the logged 8%. The damage duration is 500
        // ms.
        using var game = new Game("[Damage]\nIntensityPerHealthLost = 2.5\n");
        game.Health.Hurt(3);
        Assert.Contains("Local health lost: Sent; PiShock, intensity=8%, duration=500ms.", game.Until("Local health lost"));
        Assert.Equal(["PiShock shocker=123 Shock intensity=8 duration=500ms agent=OmniShock"], game.Requests);
    }

    [Fact]
    public void Death_IsSentWhenTheGameEndsWithItAndClearsQueuedBreaks()
    {
        using var game = new Game();
        game.Valuable(200).BreakRPC(50f, true, Game.Master);
        var harmony = new Harmony("tests.end");
        // The Harmony postfix runs after PlayerDeathRPC and moves the game to End, so the death
        // happens while the game is ending. The death shock must still be sent, and the break
        // queued just before must be dropped.
        harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC)),
            postfix: new HarmonyMethod(typeof(JobTests), nameof(EndGame)) { priority = Priority.First });
        // Unpatching in finally removes the global patch even if the call throws, so later
        // PlayerDeathRPC calls don't end the game.
        try { PlayerAvatar.instance.PlayerDeathRPC(); }
        finally { harmony.UnpatchAll("tests.end"); }
        Assert.Contains("Local death: Sent; PiShock, intensity=25%, duration=1000ms.", game.Until("Local death"));
        Assert.DoesNotContain("Valuable", game.Until("Valuable", 1));
    }

    private static void EndGame() => GameDirector.instance.currentState = GameDirector.gameState.End;

    [Fact]
    public void ValuableLoss_OfAReleasedItemCountsAnUnder15PercentRemainderAsAllLost()
    {
        // With a 1 s window, the item is held for 0.7 s, released, and broken 0.5 s later, so the
        // break still falls within the window after the last hold. Breaking 175 of 200 leaves 25,
        // which is 12.5% and under 15%, so the whole value counts as lost.
        using var game = new Game("[Valuables]\nResponsibilityWindowSeconds = 1\n");
        var item = game.Valuable(200);
        Game.Frames(0.7);
        item.physGrabObject.GrabEnded(game.Grabber);
        Game.Frames(0.5);
        item.BreakRPC(175f, true, Game.Master);
        Assert.Contains("Valuable value lost: Sent; PiShock, intensity=20%, duration=500ms.", game.Until("Valuable"));
    }

    [Fact]
    public void ValuableLoss_MapsTheFractionLostAndSkipsBreaksNotFromTheMasterOrOnItemsNotHeldWithinTheWindow()
    {
        // Of the three breaks, only the first counts. The second doesn't come from the master, and
        // the third hits an item never grabbed. With mapping on, 200 of 1000 lost is 20%, and 20%
        // of MaxIntensity 40 is the expected 8%.
        using var game = new Game("[General]\nMaxIntensity = 40\n[Valuables]\nMapValueToIntensity = true\n");
        game.Valuable(1000).BreakRPC(200f, true, Game.Master);
        game.Valuable(1000).BreakRPC(200f, true, new Photon.Pun.PhotonMessageInfo());
        game.Valuable(1000, grab: false).BreakRPC(200f, true, Game.Master);
        game.Until("Sent");
        Assert.Equal("[Info:OmniShock] Valuable value lost: Sent; PiShock, intensity=8%, duration=500ms.",
            Assert.Single(game.Log.Split('\n'), line => line.Contains("Valuable")).TrimEnd());
    }

    [Fact]
    public void Revive_ClearsItemsHeldBeforeADeathThatWasNotSent()
    {
        using var game = new Game();
        var item = game.Valuable(200);
        item.physGrabObject.GrabEnded(game.Grabber);
        // The death happens while the game is in End, so it is not sent. The revive must still
        // forget the item held earlier, so its later break produces no valuable line.
        GameDirector.instance.currentState = GameDirector.gameState.End;
        PlayerAvatar.instance.PlayerDeathRPC();
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        PlayerAvatar.instance.ReviveRPC();
        item.BreakRPC(50f, true, Game.Master);
        Assert.DoesNotContain("Valuable", game.Until("Valuable", 1));
    }

    [Fact]
    public void EnemyContact_GraceCoversThatItemsLoss()
    {
        using var game = new Game();
        var enemy = new GameObject("enemy");
        enemy.AddComponent<EnemyRigidbody>();
        var item = game.Valuable(200);
        // A collision with an object carrying EnemyRigidbody starts that item's grace period, so
        // the break is logged as skipped and no request goes out.
        item.OnCollisionStay(new Collision(enemy.transform));
        item.BreakRPC(50f, true, Game.Master);
        Assert.Contains("Valuable skipped: this item's enemy-contact grace covers the loss.", game.Until("Valuable"));
        Assert.Empty(game.Requests);
    }

    [Fact]
    public void Dispatch_SendsTheOpenShockRequestAndDropsOneWithinTheCooldown()
    {
        // With a 60 s cooldown, the second hit lands inside it. It is logged as Cooldown, and only
        // the first OpenShock request reaches the server.
        using var game = new Game("[General]\nProvider = OpenShock\nCooldownSeconds = 60\n");
        game.Health.Hurt(10);
        game.Until("Local health lost");
        game.Health.Hurt(10);
        Assert.Contains("Local health lost: Cooldown; OpenShock, intensity=10%, duration=500ms.", game.Until("Cooldown"));
        Assert.Equal(["OpenShock shocker=abc Shock intensity=10 duration=500ms agent=OmniShock"], game.Requests);
    }

    [Fact]
    public void Dispatch_LogsOnlyTheErrorTypeWhenTheServiceIsDown()
    {
        // Nothing listens on port 1, so the connection fails. The log line gives only the
        // exception type, never the URL or the credentials.
        using var game = new Game("[PiShock]\nApiUrl = http://127.0.0.1:1\n");
        game.Health.Hurt(10);
        Assert.Contains("Device request failed (HttpRequestException). Check local provider configuration.", game.Until("failed"));
    }

    [Theory]
    [InlineData("scene")]
    [InlineData("setting")]
    [InlineData("disable")]
    public void Scope_ChangeClearsQueuedBreaks(string change)
    {
        using var game = new Game();
        game.Valuable(200).BreakRPC(50f, true, Game.Master);
        // Each case changes the scope in a different way: a scene load, a settings edit, or
        // disabling the plugin. Re-enabling right after puts the disable case back on equal terms,
        // so any of them must discard the break queued before.
        if (change == "scene") game.Scene("level");
        if (change == "setting") game.Plugin.Settings.Maximum.Value = 30;
        if (change == "disable") game.Plugin.enabled = false;
        game.Plugin.enabled = true;
        Assert.DoesNotContain("Valuable value lost", game.Until("Valuable value lost", 1));
        Assert.Empty(game.Requests);
    }

    [Fact]
    public void Scope_SceneChangeCancelsTheRequestInFlight()
    {
        // The listener accepts connections but never answers, so the request hangs until the scene
        // change cancels it. The cancellation surfaces as TaskCanceledException.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var game = new Game($"[PiShock]\nApiUrl = http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}\n");
        game.Health.Hurt(10);
        game.Scene("level");
        Assert.Contains("Device request failed (TaskCanceledException).", game.Until("failed"));
    }

    [Fact]
    public void Diagnostics_DrainAtMost32AFrameAndReportTheOverflow()
    {
        using var game = new Game();
        var item = game.Valuable(1e6f);
        // 500 breaks of one item within a single frame overflow the observation buffer. Only 32
        // overflow diagnostics may print in that frame. The rest are counted and reported once as
        // a single "omitted" line after more frames run.
        for (int i = 0; i < 500; i++) item.BreakRPC(1f, true, Game.Master);
        Engine.RunFrame();
        Assert.Equal(32, game.Log.Split('\n').Count(line => line.Contains("observation buffer full")));
        Game.Frames(1.1);
        Assert.Contains("OmniShock omitted 116 repeated diagnostics", Assert.Single(game.Log.Split('\n'), line => line.Contains("omitted")));
    }

    [Fact]
    public void SettingsPage_OpensFromEachMenuWithOnlyTheSelectedProvidersCredentials()
    {
        using var game = new Game();
        foreach (var menu in new[] { "main", "lobby", "escape" })
        {
            // Opening twice from the same menu must still leave exactly one page open. Only
            // PiShock credential fields show while PiShock is the provider.
            Game.OpenSettings(menu);
            Game.OpenSettings(menu);
            Assert.Single(MenuAPI.OpenPages);
            Assert.Subset(Game.Texts.ToHashSet(), new HashSet<string> { "GENERAL", "DAMAGE", "DEATH", "VALUABLES", "PISHOCK", "Shocker ID (private)" });
            Assert.DoesNotContain("OPENSHOCK", Game.Texts);
            Game.Click("Back");
        }
        Game.OpenSettings();
        // Moving the Provider slider to 1 rebuilds the page for OpenShock. Its credential label
        // appears and the PISHOCK section goes away.
        Game.Control<REPOSlider>("Provider").SetValue(1f, true);
        Assert.Contains("Device / share ID (private)", Game.Texts);
        Assert.DoesNotContain("PISHOCK", Game.Texts);
    }

    [Fact]
    public void Apply_AsksToConfirmLiveSettingsThenCommits()
    {
        // Game.Https makes the URLs pass validation. Raising the maximum while live therefore
        // needs a Yes confirmation before MaxIntensity is written to the file.
        using var game = new Game(Game.Https);
        Game.OpenSettings();
        Game.Control<REPOSlider>("Maximum intensity").SetValue(30f, true);
        Game.Click("Apply");
        Assert.Contains("Apply live shock settings?", Game.Texts);
        Game.Click("Yes");
        Assert.Contains("Saved. Shocks resumed with updated settings.", Game.Texts);
        Assert.Contains("MaxIntensity = 30", File.ReadAllText(Game.ConfigPath));
    }

    [Fact]
    public void Apply_ShowsTheValidationErrorAndSavesNothing()
    {
        // Without the Https config, Apply fails on the OpenShock URL even though that provider is
        // not selected, and the file keeps its old value.
        using var game = new Game();
        Game.OpenSettings();
        Game.Control<REPOSlider>("Maximum intensity").SetValue(30f, true);
        Game.Click("Apply");
        Assert.Contains("OpenShock: API URL must use HTTPS without credentials, query, or fragment.", Game.Texts);
        Assert.DoesNotContain("MaxIntensity = 30", File.ReadAllText(Game.ConfigPath));
    }

    [Fact]
    public void Credentials_ArePastedMaskedNotCopiedAndKeptOnlyInTheStore()
    {
        using var game = new Game(Game.Https);
        Game.OpenSettings();
        GUIUtility.systemCopyBuffer = "NEWKEY";
        // Paste stages the clipboard text as a hidden replacement. Ctrl+C and Ctrl+X in the
        // focused replacement field must leave the clipboard unchanged, and only the mask is
        // shown.
        Game.Click("Paste");
        Game.Control<REPOInputField>("Replacement").inputStringSystem.isFocused = true;
        GUIUtility.systemCopyBuffer = "clipboard";
        Game.CtrlFrame(Keyboard.current!.cKey);
        Game.CtrlFrame(Keyboard.current.xKey);
        Assert.Equal("clipboard", GUIUtility.systemCopyBuffer);
        Assert.Contains("********", Game.Texts);
        Game.Click("Apply");
        Game.Click("Yes");
        // The confirmed key goes to the credential store and never into the config file.
        Assert.Equal("NEWKEY", Game.Store.Read().Values["PiShock/ApiKey"]);
        Assert.DoesNotContain("NEWKEY", File.ReadAllText(Game.ConfigPath));
        GUIUtility.systemCopyBuffer = "OTHER";
        Game.Click("Paste");
        // Keep saved throws away the pasted "OTHER". Applying with shocks disabled needs no
        // confirmation, and the stored key stays NEWKEY.
        Game.Click("Keep saved");
        Game.Control<REPOToggle>("Enabled").SetState(false, true);
        Game.Click("Apply");
        Assert.Equal("NEWKEY", Game.Store.Read().Values["PiShock/ApiKey"]);
        // Clear saved plus Yes stages an empty value, so Apply writes "" to the store rather than
        // removing the entry.
        Game.Click("Clear saved");
        Game.Click("Yes");
        Game.Click("Apply");
        Assert.Equal("", Game.Store.Read().Values["PiShock/ApiKey"]);
    }

    [Fact]
    public void BackAsksToDiscardAndDisableTurnsShocksOffAndBlocksApply()
    {
        using var game = new Game(Game.Https);
        Game.OpenSettings();
        Game.Control<REPOSlider>("Maximum intensity").SetValue(30f, true);
        Game.Click("Back");
        Assert.Contains("Discard unsaved changes?", Game.Texts);
        Game.Click("No");
        // Disable turns shocks off and saves at once, outside the draft. After one frame the open
        // page sees the change, warns, and refuses Apply. Escape then asks to discard, and Yes
        // closes every page.
        Game.Click("Disable");
        Assert.False(game.Plugin.Settings.Enabled.Value);
        Assert.Contains("Enabled = false", File.ReadAllText(Game.ConfigPath));
        Engine.RunFrame();
        Assert.Contains("Config changed elsewhere. Reopen OmniShock before applying.", Game.Texts);
        Game.Click("Apply");
        Assert.Contains("Config changed elsewhere. Close and reopen this page before applying.", Game.Texts);
        Game.Page.transform.GetComponent<REPOPopupPage>().onEscapePressed!();
        Game.Click("Yes");
        Assert.Empty(MenuAPI.OpenPages);
    }
}
