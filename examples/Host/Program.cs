// The host example: does the part of BepInEx and the game for this plugin, and no more. It puts the plugin on a
// GameObject, runs frames, and turns each line of standard input into one player action (README.md lists them).
using System.Collections.Concurrent;
using System.Globalization;
using MenuLib;
using MenuLib.MonoBehaviors;
using OmniShock.Repo;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// Builds the objects the plugin expects, then runs one loop on the main thread: a background
// thread queues input lines, and each pass hands at most one line to Act, then runs a frame, so
// frames go on while no input comes. Act picks the action by the first word; the helpers share the
// player, menu and valuables variables, so player actions need a level or tutorial scene first and
// menu actions work on the page Top picks.
Keyboard.current = new Keyboard();
Mouse.current = new Mouse();
RunManager.instance = new GameObject("Run manager").AddComponent<RunManager>();
GameDirector.instance = new GameObject("Game director").AddComponent<GameDirector>();
var enemy = new GameObject("Enemy");
enemy.AddComponent<EnemyRigidbody>();
var loader = new GameObject("BepInEx manager");
loader.AddComponent<Plugin>();
// Filled by the valuable action; grab, release, enemy and break look ids up here, and an unknown
// id throws KeyNotFoundException, which the loop reports.
var valuables = new Dictionary<string, PhysGrabObjectImpactDetector>();
GameObject? player = null, menu = null;

var lines = new BlockingCollection<string?>();
// Null is queued at end of input so the loop stops; IsBackground keeps this thread from holding
// the process open.
new Thread(() =>
{
    for (string? read; (read = Console.ReadLine()) != null;) lines.Add(read);
    lines.Add(null);
}) { IsBackground = true }.Start();
while (true)
{
    // Waits at most 16 ms for a line, so an idle host still runs a frame about every 16 ms, and at
    // most one action runs before each frame.
    if (lines.TryTake(out string? line, 16))
    {
        if (line is null || line.Trim() == "quit") break;
        // A failing action is printed with its line and the loop goes on, e.g. "hurt x" fails in
        // int.Parse.
        try { Act(line.Trim()); }
        catch (Exception ex) { Console.WriteLine($"host: cannot do '{line.Trim()}': {ex.Message}"); }
    }
    Engine.RunFrame();
}
Object.Destroy(loader);
return;

void Act(string line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The caller trims the line, so the first word starts at index 0 and rest is what follows it:
    // "set Max intensity = 50" gives rest "Max intensity = 50".
    string rest = words.Length == 0 ? string.Empty : line[words[0].Length..].Trim();
    switch (words.FirstOrDefault())
    {
        case null: break;
        case "scene": LoadScene(rest); break;
        case "state": GameDirector.instance.currentState = Enum.Parse<GameDirector.gameState>(rest, true); break;
        case "hurt": Player().GetComponent<PlayerHealth>().Hurt(int.Parse(rest)); break;
        case "die": Player().GetComponent<PlayerAvatar>().PlayerDeathRPC(); break;
        case "revive": Player().GetComponent<PlayerAvatar>().ReviveRPC(); break;
        case "valuable": AddValuable(words[1], Number(words[2])); break;
        case "grab": valuables[words[1]].physGrabObject.GrabStarted(Player().GetComponent<PhysGrabber>()); break;
        case "release": valuables[words[1]].physGrabObject.GrabEnded(Player().GetComponent<PhysGrabber>()); break;
        case "enemy": valuables[words[1]].OnCollisionStay(new Collision(enemy.transform)); break;
        // The info is marked as sent by the master client and loseValue is true, so BreakRPC takes
        // the amount off the current value, not below 0.
        case "break": valuables[words[1]].BreakRPC(Number(words[2]), true, new PhotonMessageInfo { SentByMasterClient = true }); break;
        case "wait":
            // Runs a frame per 16 ms of sleep until the seconds of real time pass; lines typed
            // meanwhile wait in the queue.
            for (double end = Time.realtimeSinceStartupAsDouble + Number(rest); Time.realtimeSinceStartupAsDouble < end; Thread.Sleep(16))
                Engine.RunFrame();
            break;
        case "menu": ShowMenu(rest); break;
        case "show": Show(Top().transform); break;
        case "click": Find<REPOButton>(Nth(rest)).onClick(); break;
        case "set":
            // The text before " = " is the label; the value part goes through Nth, so a trailing
            // number there is the index: "Volume = 5 2" sets the second Volume to 5. Without " =
            // ", equals is -1 and rest[..equals] throws.
            int equals = rest.IndexOf(" = ", StringComparison.Ordinal);
            var (value, index) = Nth(rest[(equals + 3)..]);
            // Labels and buttons are left out, so a control is found even when a heading or button
            // shows the same text.
            Set(Find<REPOElement>((rest[..equals], index), control => control is not (REPOLabel or REPOButton)), value);
            break;
        case "copy": GUIUtility.systemCopyBuffer = rest; break;
        case "focus": Find<REPOInputField>(Nth(rest)).inputStringSystem.isFocused = true; break;
        case "keys": Keys(rest); break;
        case "escape": Escape(); break;
        default: throw new ArgumentException("unknown action; see README.md");
    }
}

// Invariant culture: "0.5" parses the same under any system locale.
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Uses UnityEngine.Object's bool conversion, so a destroyed player counts as none.
Transform Player() => player ? player!.transform : throw new InvalidOperationException("no local player: scene level first");

void LoadScene(string name)
{
    // levelCurrent is set before the scene loads, since SemiFunc's level checks read its name; all
    // open MenuAPI pages and the host's menu are then destroyed.
    if (name is not ("level" or "tutorial" or "arena" or "lobby" or "menu")) throw new ArgumentException("scene level|tutorial|arena|lobby|menu");
    RunManager.instance.levelCurrent = new Level(name);
    SceneManager.LoadScene(name);
    foreach (var page in MenuAPI.OpenPages.ToArray()) Object.Destroy(page);
    MenuAPI.OpenPages.Clear();
    Object.Destroy(menu);
    // Only level and tutorial replace the local player, with 100 health and the Main state; other
    // scenes keep any player there is.
    if (name is not ("level" or "tutorial")) return;
    Object.Destroy(player);
    player = new GameObject("Local player");
    var avatar = player.AddComponent<PlayerAvatar>();
    avatar.isLocal = true;
    PlayerAvatar.instance = avatar;
    var health = player.AddComponent<PlayerHealth>();
    (health.health, health.playerAvatar) = (100, avatar);
    player.AddComponent<PhysGrabber>().isLocal = true;
    GameDirector.instance.currentState = GameDirector.gameState.Main;
}

void AddValuable(string id, float value)
{
    var item = new GameObject("Valuable " + id);
    var grab = item.AddComponent<PhysGrabObject>();
    grab.isValuable = true;
    var worth = item.AddComponent<ValuableObject>();
    worth.dollarValueOriginal = worth.dollarValueCurrent = value;
    var detector = item.AddComponent<PhysGrabObjectImpactDetector>();
    (detector.isValuable, detector.physGrabObject, detector.valuableObject) = (true, grab, worth);
    valuables[id] = detector;
}

void ShowMenu(string kind)
{
    if (kind is not ("main" or "lobby" or "escape")) throw new ArgumentException("menu main|lobby|escape");
    Object.Destroy(menu);
    menu = new GameObject(kind + " menu", typeof(RectTransform));
    if (kind == "lobby")
    {
        var leave = new GameObject("Leave", typeof(RectTransform));
        leave.transform.SetParent(menu.transform, false);
        menu.AddComponent<MenuPageLobby>().leaveButton = leave;
    }
    MenuAPI.ShowMenu(kind, menu.transform);
}

// The last open MenuAPI page that is still alive wins over the host's menu; with neither, menu
// actions throw.
GameObject Top() => MenuAPI.OpenPages.LastOrDefault(page => page) is { } page ? page
    : menu ? menu! : throw new InvalidOperationException("no menu is open: menu main|lobby|escape");

// The Nth visible element of the open page whose label is the given text.
T Find<T>((string Label, int Index) target, Func<T, bool>? filter = null) where T : REPOElement
{
    // Index is 1-based: 2 takes the second match in GetComponentsInChildren order, and 0 or a
    // too-large index gives null and the error.
    var (label, index) = target;
    return Top().transform.GetComponentsInChildren<T>()
        .Where(element => element.labelTMP.text == label && (filter?.Invoke(element) ?? true))
        .ElementAtOrDefault(index - 1) ?? throw new InvalidOperationException($"no '{label}' #{index} on this page");
}

// "TEXT [N]": the text and N, 1 when it is not given.
(string Label, int Index) Nth(string text)
{
    // Only a last word that parses as a number is split off: "Save 2" gives ("Save", 2); "Save"
    // and "Level x" keep the whole text with 1.
    int space = text.LastIndexOf(' ');
    return space > 0 && int.TryParse(text[(space + 1)..], out int index) ? (text[..space], index) : (text, 1);
}

void Set(REPOElement control, string value)
{
    switch (control)
    {
        // "ON" in any case, or exactly "true", turns it on; any other text turns it off.
        case REPOToggle toggle:
            toggle.SetState(value.Equals("ON", StringComparison.OrdinalIgnoreCase) || value == "true", true);
            break;
        // A slider with option names takes a whole name or its first word, e.g. "Low" matches "Low
        // (1)", and SetValue gets that position; no match throws with the names listed. Without
        // options the value is parsed as a number.
        case REPOSlider { options: { } options } slider:
            int option = Array.FindIndex(options, name => name == value || name.Split(' ')[0] == value);
            slider.SetValue(option >= 0 ? option : throw new ArgumentException($"options: {string.Join(", ", options)}"), true);
            break;
        case REPOSlider slider: slider.SetValue(Number(value), true); break;
        case REPOInputField field: field.inputStringSystem.SetValue(value, true); break;
    }
}

void Show(Transform node)
{
    // An inactive node hides its whole subtree; a node with a REPOElement prints one line and its
    // children are not visited, while any other node is walked through.
    if (!node.gameObject.activeSelf) return;
    string? text = node.GetComponent<REPOElement>() switch
    {
        REPOButton button => $"[{button.labelTMP.text}]",
        REPOToggle toggle => $"{toggle.labelTMP.text}: {toggle.stateText}",
        REPOSlider slider => $"{slider.labelTMP.text}: {slider.valueText}",
        REPOInputField field => $"{field.labelTMP.text}: {field.GetComponentsInChildren<TMP_Text>().First(text => text != field.labelTMP).text}"
            + (field.inputStringSystem.isFocused ? " (focused)" : string.Empty),
        REPOLabel label => label.labelTMP.text,
        _ => null
    };
    if (text != null) Console.WriteLine("  " + text);
    else for (int i = 0; i < node.childCount; i++) Show(node.GetChild(i));
}

void Keys(string keys)
{
    var keyboard = Keyboard.current;
    var key = keys switch
    {
        "ctrl+c" => keyboard.cKey,
        "ctrl+x" => keyboard.xKey,
        "ctrl+v" => keyboard.vKey,
        _ => throw new ArgumentException("keys ctrl+c|ctrl+x|ctrl+v")
    };
    // Ctrl and the key read as pressed for exactly one frame, then both are released.
    keyboard.ctrlKey.isPressed = key.wasPressedThisFrame = true;
    Engine.RunFrame();
    keyboard.ctrlKey.isPressed = key.wasPressedThisFrame = false;
}

// A popup page decides itself whether Escape closes it; a Yes/No popup answers No; a menu is left.
void Escape()
{
    var top = Top();
    if (top.transform.GetComponent<REPOPopupPage>() is { } page)
    {
        // A page with no onEscapePressed closes as if it had returned true.
        if (page.onEscapePressed?.Invoke() ?? true) page.ClosePage(false);
    }
    else if (MenuAPI.OpenPages.Contains(top)) Find<REPOButton>(("No", 1)).onClick();
    else Object.Destroy(menu);
}
