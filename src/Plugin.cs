/*
 * BepInEx entry point that installs the Harmony hooks, settings and menu, then turns gameplay
 * events into device requests. Request sends immediately, while QueueBreak parks valuable losses
 * in a buffer that Update drains, re-checks and converts to an intensity. Settings and credential
 * events only bump a revision counter. ApplyConfigurationChanges, called at each entry point, sees
 * the bump, clears item state and cancels in-flight sends by replacing the cancellation scope.
 * Scene changes, disabling, settings saves and destruction reset the same scope, and a gameplay
 * revision lets queued work notice a reset. Diagnostics pass through a bounded buffer drained a
 * few lines per frame.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using OmniShock.Core;
using OmniShock.Repo.Menu;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OmniShock.Repo;

[BepInPlugin(Guid, "OmniShock", "1.0.1")]
[BepInDependency("nickklmao.menulib", "2.6.2")]
[BepInIncompatibility("mxpuffin.REPOShock")]
[BepInIncompatibility("gay.lilyy.ReOpenShock")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony id, so UnpatchSelf removes only this plugin's patches.
    /// </summary>
    internal const string Guid = "com.github.britebex.OmniShock";
    private HarmonyLib.Harmony? _harmony;
    private readonly ShockController _controller = new();
    private readonly DiagnosticBuffer _messages = new();
    private readonly BreakObservationBuffer _pendingBreaks = new();
    internal ValuablePolicy Valuables { get; } = new();
    /// <summary>
    /// One cancellation source shared by every in-flight send; it is replaced on each reset.
    /// </summary>
    private CancellationTokenSource _scope = new();
    private double _nextPrune;
    private double _nextDropReport;
    /// <summary>
    /// Bumped atomically by the change handlers and compared against _appliedConfigurationRevision
    /// on the main path.
    /// </summary>
    private long _configurationRevision;
    private long _appliedConfigurationRevision;
    /// <summary>
    /// Incremented on every gameplay clear so deferred requests can detect a reset.
    /// </summary>
    private long _gameplayRevision;
    internal static Plugin? Instance { get; private set; }
    internal ModSettings Settings { get; private set; } = null!;
    private bool _ready;
    private bool _settingsSavePaused;
    private bool _destroyed;
    private readonly System.Collections.Generic.HashSet<string> _reportedHookFailures = [];

    /// <summary>
    /// Instance is published only after Settings exists. Any failure unwinds subscriptions and
    /// patches and disposes the controller, so nothing is sent. Unsubscribing a handler that was
    /// never added is harmless.
    /// </summary>
    private void Awake()
    {
        try
        {
            Settings = new ModSettings(Config);
            Instance = this;
            _harmony = new HarmonyLib.Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            SceneManager.activeSceneChanged += OnSceneChanged;
            Config.SettingChanged += OnSettingChanged;
            Settings.Credentials.Changed += OnCredentialsChanged;
            _ready = true;
            OmniShockMenu.Register();
        }
        catch (Exception ex)
        {
            _ready = false;
            Instance = null;
            SceneManager.activeSceneChanged -= OnSceneChanged;
            Config.SettingChanged -= OnSettingChanged;
            if (Settings is not null) Settings.Credentials.Changed -= OnCredentialsChanged;
            try { _harmony?.UnpatchSelf(); }
            catch (Exception cleanup) { Logger.LogError($"Hook cleanup failed ({cleanup.GetType().Name}). Restart before using OmniShock."); }
            finally { _controller.Dispose(); }
            Logger.LogError($"OmniShock hooks failed; no device requests will be sent. {ex.GetType().Name}: {ex.Message}");
            return;
        }
        Logger.LogInfo($"OmniShock loaded. Enabled={Settings.Enabled.Value}. Enabled triggers send live device requests; no remote player controls your device.");
    }

    /// <summary>
    /// True only while the plugin is running and enabled, not paused for a settings save, and in a
    /// normal level or the tutorial rather than the arena or a recording.
    /// </summary>
    private bool LevelAllowed => _ready && !_destroyed && !_settingsSavePaused && isActiveAndEnabled && Settings.Enabled.Value
        && RunManager.instance && RunManager.instance.levelCurrent != null
        && !SemiFunc.RunIsArena() && !SemiFunc.RunIsRecording()
        && (SemiFunc.RunIsLevel() || SemiFunc.RunIsTutorial());
    internal bool GameplayAllowed => LevelAllowed && GameDirector.instance
        && GameDirector.instance.currentState == GameDirector.gameState.Main;
    internal bool Alive => PlayerAvatar.instance != null && !PlayerAvatar.instance.deadSet && !PlayerAvatar.instance.isDisabled;

    /// <summary>
    /// observedRevision lets deferred callers drop work when state was reset after it was queued.
    /// An accepted death may pass during the end state. With maximum 50, intensity 80 becomes 50,
    /// and a duration of 100 ms becomes 300.
    /// </summary>
    internal void Request(string reason, int intensity, int durationMs, bool acceptedDeath = false, long? observedRevision = null)
    {
        ApplyConfigurationChanges();
        if (observedRevision is not null && observedRevision.Value != _gameplayRevision)
        {
            _messages.Write("Valuable skipped: configuration or gameplay scope changed before dispatch.");
            return;
        }
        bool deathIsAccepted = acceptedDeath && LevelAllowed && GameDirector.instance != null
            && GameDirector.instance.currentState == GameDirector.gameState.End;
        // Parsed as (not allowed and not an accepted death) or a non-positive intensity.
        if (!GameplayAllowed && !deathIsAccepted || intensity <= 0) return;
        int maximum = Math.Clamp(Settings.Maximum.Value, 1, 100);
        intensity = Math.Clamp(intensity, 1, maximum);
        durationMs = Math.Clamp(durationMs, 300, 15000);
        // The revision is read before and after capturing the connection and cooldown. If it
        // moved, or had not yet been applied, the snapshot could mix old and new values, so the
        // request is dropped.
        long snapshotRevision = Interlocked.Read(ref _configurationRevision);
        var connection = Settings.Connection();
        double cooldown = Settings.Cooldown.Value;
        if (snapshotRevision != _appliedConfigurationRevision
            || snapshotRevision != Interlocked.Read(ref _configurationRevision))
        {
            ApplyConfigurationChanges();
            _messages.Write("Request skipped: configuration changed while capturing provider settings.");
            return;
        }
        // Fire and forget; SendAndReportAsync catches its own failures.
        _ = SendAndReportAsync(connection, intensity, durationMs, maximum, cooldown, reason, _scope.Token);
    }

    private async Task SendAndReportAsync(ShockConnection connection, int intensity, int durationMs, int maximum, double cooldown, string reason, CancellationToken token)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation resume off the main thread, and only the
            // message buffer is touched after it.
            var outcome = await _controller.SendAsync(connection, intensity, durationMs, "OmniShock",
                maximum, cooldown, false, token).ConfigureAwait(false);
            _messages.Write($"{reason}: {outcome}; {connection.Provider}, intensity={intensity}%, duration={durationMs}ms.");
        }
        catch (Exception ex) { _messages.Write($"Device request failed ({ex.GetType().Name}). Check local provider configuration."); }
    }

    /// <summary>
    /// Queues a loss only while gameplay is eligible and the local player is responsible for the
    /// item. Holding the item refreshes responsibility.
    /// </summary>
    internal void QueueBreak(int id, float lost, float original, bool held)
    {
        ApplyConfigurationChanges();
        if (!GameplayAllowed || !Alive || !Settings.BreakEnabled.Value || lost <= 0f
            || !Valuables.IsResponsible(id, held, Time.realtimeSinceStartupAsDouble, Settings.ResponsibilityWindow.Value))
            return;
        if (!_pendingBreaks.TryAdd(id, lost, original, Time.realtimeSinceStartupAsDouble))
            _messages.Write("Valuable skipped: observation buffer full or invalid timestamp.");
    }

    private void Update()
    {
        try
        {
        // Logs drain before the readiness check, so messages written during shutdown or a failed
        // load still reach the log.
        for (int written = 0; written < DiagnosticBuffer.PerFrameBudget && _messages.TryRead(out string? message); written++)
            Logger.LogInfo(message);
        if (!_ready || _destroyed || Instance != this) return;
        ApplyConfigurationChanges();
        double now = Time.realtimeSinceStartupAsDouble;
        // The dropped-message warning appears at most once per second.
        if (now >= _nextDropReport)
        {
            int dropped = _messages.TakeDroppedCount();
            if (dropped > 0)
                Logger.LogWarning($"OmniShock omitted {dropped} repeated diagnostics to keep logging bounded.");
            _nextDropReport = now + 1f;
        }
        // Dispatches at most one buffer's capacity per frame.
        for (int dispatched = 0; dispatched < BreakObservationBuffer.Capacity && _pendingBreaks.TryTakeReady(now, out var observation); dispatched++)
        {
            // Captured before Request, which applies pending configuration first. A reset there
            // bumps the revision and the request is skipped.
            long revision = _gameplayRevision;
            if (observation.IsStale(now))
                _messages.Write("Valuable skipped: collision observation became stale.");
            else if (!GameplayAllowed || !Alive || !Settings.BreakEnabled.Value)
                _messages.Write("Valuable skipped: gameplay/local player/event no longer eligible.");
            else if (Settings.IgnoreEnemies.Value && Valuables.IsOffensive(observation.Id, observation.Occurred))
                _messages.Write("Valuable skipped: this item's enemy-contact grace covers the loss.");
            else
            {
                int intensity = ValuablePolicy.Intensity(observation.Lost, Settings.LossMultiplier.Value,
                    Settings.Maximum.Value, Settings.Proportional.Value, observation.Original);
                Request("Valuable value lost", intensity, Settings.BreakDurationMs.Value, observedRevision: revision);
            }
        }
        // Prunes every 5 s and keeps items 1 s longer than the larger of the responsibility and
        // thrown-grace windows, so EnemyContact can still find recently thrown items.
        if (now >= _nextPrune) { Valuables.Prune(now, Math.Max(Settings.ResponsibilityWindow.Value, Settings.ThrownGrace.Value) + 1f); _nextPrune = now + 5f; }
        }
        catch (Exception ex) { ReportHookFailure("Update", ex); }
    }

    private void OnSceneChanged(Scene previous, Scene next)
    {
        if (!_ready || _destroyed) return;
        try { OmniShockMenu.Close(); ResetScope(); }
        catch (Exception ex) { ReportHookFailure("Scene cleanup", ex); }
    }

    /// <summary>
    /// Handlers only bump the counter; the reset waits for the next ApplyConfigurationChanges.
    /// </summary>
    private void OnSettingChanged(object? sender, SettingChangedEventArgs args)
    {
        Interlocked.Increment(ref _configurationRevision);
    }

    private void OnCredentialsChanged(object? sender, EventArgs args)
    {
        Interlocked.Increment(ref _configurationRevision);
    }

    /// <summary>
    /// The single place where configuration changes take effect.
    /// </summary>
    private void ApplyConfigurationChanges()
    {
        long revision = Interlocked.Read(ref _configurationRevision);
        if (revision == _appliedConfigurationRevision) return;
        _appliedConfigurationRevision = revision;
        ResetScope();
        _messages.Write("Configuration changed: cleared item observations and cancelled previous request scope.");
    }

    internal void ClearGameplayState()
    {
        _gameplayRevision++;
        _pendingBreaks.Clear();
        Valuables.Clear();
    }

    /// <summary>
    /// The old source is cancelled and disposed before a new one is created, so later requests
    /// always get a live token.
    /// </summary>
    internal void ResetScope()
    {
        ClearGameplayState();
        CancelScope();
        _scope = new CancellationTokenSource();
    }

    /// <summary>
    /// Blocks LevelAllowed until ResumeAfterSettingsSave is called, so calls must be paired.
    /// </summary>
    internal void PauseForSettingsSave()
    {
        _settingsSavePaused = true;
        ResetScope();
    }

    internal void ResumeAfterSettingsSave()
    {
        _settingsSavePaused = false;
    }

    /// <summary>
    /// Disposes even when Cancel throws. _scope must then be replaced before reuse, as ResetScope
    /// does.
    /// </summary>
    private void CancelScope()
    {
        try { _scope.Cancel(); }
        catch (AggregateException) { _messages.Write("A request cancellation callback failed; request scope was still closed."); }
        catch (ObjectDisposedException) { _messages.Write("Request scope was already closed."); }
        finally { _scope.Dispose(); }
    }

    /// <summary>
    /// Static so hooks can call it without an instance. It does nothing when the plugin is not
    /// loaded, and HashSet.Add rejects repeat hook names.
    /// </summary>
    internal static void ReportHookFailure(string hook, Exception exception)
    {
        var plugin = Instance;
        if (plugin is not null && plugin._reportedHookFailures.Add(hook))
            plugin._messages.Write($"{hook} failed ({exception.GetType().Name}); event skipped, game method left untouched. Repeated errors for this hook are muted.");
    }

    private void OnDisable()
    {
        if (!_ready || _destroyed) return;
        try { OmniShockMenu.Close(); ResetScope(); }
        catch (Exception ex) { ReportHookFailure("Disable cleanup", ex); }
    }

    /// <summary>
    /// Runs once. The flags are set first so Update and the handlers stop, and the nested finally
    /// blocks dispose the controller and clear state even if unpatching or cancelling throws.
    /// </summary>
    private void OnDestroy()
    {
        if (_destroyed) return;
        _destroyed = true;
        _ready = false;
        OmniShockMenu.Close();
        Config.SettingChanged -= OnSettingChanged;
        if (Settings is not null) Settings.Credentials.Changed -= OnCredentialsChanged;
        SceneManager.activeSceneChanged -= OnSceneChanged;
        Instance = null;
        try { _harmony?.UnpatchSelf(); }
        catch (Exception ex) { Logger.LogError($"OmniShock hook unload failed ({ex.GetType().Name}). Restart before reloading this mod."); }
        finally { CancelScope(); try { _controller.Dispose(); } finally { ClearGameplayState(); } }
    }
}
