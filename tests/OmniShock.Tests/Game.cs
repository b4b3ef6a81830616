using System.Net;
using System.Net.Sockets;
using MenuLib;
using MenuLib.MonoBehaviors;
using OmniShock.Core;
using OmniShock.Repo;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace OmniShock.Tests;

[CollectionDefinition("Plugin", DisableParallelization = true)]
public sealed class PluginCollection;

/// <summary>
/// The plugin started as the host example starts it, in a fresh folder whose config points at the device
/// stand-in on loopback; a level is loaded with the local player in it.
/// </summary>
internal sealed class Game : IDisposable
{
    internal const string ConfigPath = "BepInEx/config/com.github.britebex.OmniShock.cfg";
    internal const string Https = "[PiShock]\nApiUrl = https://localhost\n[OpenShock]\nApiUrl = https://localhost\n";
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// _home is the directory to return to in Dispose. _folder is a new temp folder that becomes
    /// the current directory, so ConfigPath and other relative paths land in it.
    /// </summary>
    private readonly string _home = Environment.CurrentDirectory, _folder = Directory.CreateTempSubdirectory("omnishock").FullName;
    private readonly HttpListener _server;
    private readonly GameObject _loader;
    internal readonly List<string> Requests = [];
    internal readonly Plugin Plugin;
    internal PlayerHealth Health = null!;
    internal PhysGrabber Grabber = null!;

    internal Game(string config = "")
    {
        Environment.CurrentDirectory = _folder;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Environment.CurrentDirectory);
        (_server, string url) = Serve(Requests);
        Directory.CreateDirectory("BepInEx/config");
        // Written after Serve so both ApiUrls can name the server. CooldownSeconds is 0, and any
        // extra config text is appended after these sections.
        File.WriteAllText(ConfigPath, $"[General]\nEnabled = true\nCooldownSeconds = 0\n[PiShock]\nApiUrl = {url}\n[OpenShock]\nApiUrl = {url}\n{config}");
        Store.Write(new Dictionary<string, string> { ["PiShock/ApiKey"] = "KEY", ["PiShock/ShockerId"] = "123", ["OpenShock/ApiKey"] = "KEY", ["OpenShock/DeviceId"] = "abc" }, "");
        Console.SetOut(_log);
        (Keyboard.current, Mouse.current) = (new Keyboard(), new Mouse());
        RunManager.instance = new GameObject("run").AddComponent<RunManager>();
        GameDirector.instance = new GameObject("director").AddComponent<GameDirector>();
        Scene("level");
        _loader = new GameObject("loader");
        Plugin = _loader.AddComponent<Plugin>();
    }

    internal static LocalCredentialStore Store => LocalCredentialStore.ForApplication("REPO");
    internal string Log => _log.ToString();
    internal static PhotonMessageInfo Master => new() { SentByMasterClient = true };
    internal static GameObject Page => MenuAPI.OpenPages.Last();
    internal static string[] Texts => [.. Page.transform.GetComponentsInChildren<TMP_Text>().Select(text => text.text)];

    internal static (HttpListener Server, string Url) Serve(List<string> requests)
    {
        // Binding port 0 lets the OS pick a free loopback port, which is then released and handed
        // to DeviceServer.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (DeviceServer.Start(port, "KEY", line => { lock (requests) requests.Add(line); }), $"http://127.0.0.1:{port}");
    }

    internal void Scene(string name)
    {
        // The level is set before LoadScene so handlers of activeSceneChanged see the new one.
        // Each call then makes a new local player, replacing Health and Grabber.
        RunManager.instance.levelCurrent = new Level(name);
        SceneManager.LoadScene(name);
        var player = new GameObject("player");
        var avatar = PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        Health = player.AddComponent<PlayerHealth>();
        (Health.health, Health.playerAvatar) = (100, avatar);
        Grabber = player.AddComponent<PhysGrabber>();
        Grabber.isLocal = true;
    }

    internal PhysGrabObjectImpactDetector Valuable(float value, bool grab = true)
    {
        var item = new GameObject("valuable");
        var detector = item.AddComponent<PhysGrabObjectImpactDetector>();
        (detector.isValuable, detector.physGrabObject, detector.valuableObject) = (true, item.AddComponent<PhysGrabObject>(), item.AddComponent<ValuableObject>());
        detector.physGrabObject.isValuable = true;
        detector.valuableObject.dollarValueOriginal = detector.valuableObject.dollarValueCurrent = value;
        if (grab) detector.physGrabObject.GrabStarted(Grabber);
        return detector;
    }

    /// <summary>Runs frames until the log holds the text, for five seconds at most.</summary>
    internal string Until(string text, double seconds = 5)
    {
        // Sleeps 10 ms between frames so background work has time to progress. On timeout the log
        // is returned anyway for the caller to assert on.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !Log.Contains(text) && DateTime.UtcNow < end; Thread.Sleep(10)) Engine.RunFrame();
        return Log;
    }

    internal static void Frames(double seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(10)) Engine.RunFrame();
    }

    /// <summary>Shows a menu as the game does and clicks its OmniShock button.</summary>
    internal static void OpenSettings(string menu = "main")
    {
        var page = new GameObject(menu, typeof(RectTransform));
        var leave = new GameObject("leave", typeof(RectTransform));
        leave.transform.SetParent(page.transform, false);
        page.AddComponent<MenuPageLobby>().leaveButton = leave;
        MenuAPI.ShowMenu(menu, page.transform);
        // The leave object carries no REPOButton, so this clicks the first button the menu's
        // builders added.
        page.transform.GetComponentInChildren<REPOButton>().onClick!();
    }

    internal static T Control<T>(string label) where T : REPOElement =>
        Page.transform.GetComponentsInChildren<T>().First(control => control.labelTMP.text == label);

    internal static void Click(string label) => Control<REPOButton>(label).onClick!();

    /// <summary>
    /// Ctrl and the key are down for exactly one frame and then released, so later frames don't
    /// repeat the shortcut.
    /// </summary>
    internal static void CtrlFrame(KeyControl key)
    {
        Keyboard.current!.ctrlKey.isPressed = key.wasPressedThisFrame = true;
        Engine.RunFrame();
        Keyboard.current.ctrlKey.isPressed = key.wasPressedThisFrame = false;
    }

    public void Dispose()
    {
        foreach (var page in MenuAPI.OpenPages.ToArray()) Object.Destroy(page);
        MenuAPI.OpenPages.Clear();
        Object.Destroy(_loader);
        _server.Close();
        Console.SetOut(_console);
        Environment.CurrentDirectory = _home;
        Directory.Delete(_folder, true);
    }
}
