// Plain stand-in for the game's own classes that the plugin reads and patches. Patched methods do only the state
// change that the hooks read; what the plugin branches on (level, game state, master client) is a field the host sets.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public sealed class Level(string name)
{
    public string name = name;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunIs("level");
    public static bool RunIsTutorial() => RunIs("tutorial");
    public static bool RunIsArena() => RunIs("arena");
    public static bool RunIsRecording() => RunIs("recording");
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => info.SentByMasterClient;
    private static bool RunIs(string level) => RunManager.instance && RunManager.instance.levelCurrent?.name == level;
}

public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Main, End }

    public static GameDirector instance;
    public gameState currentState;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, deadSet, isDisabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC() => deadSet = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC() => deadSet = false;
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage) => health = Math.Max(0, health - damage);
}

public sealed class PhysGrabber : MonoBehaviour
{
    public bool isLocal;
}

public sealed class PhysGrabObject : MonoBehaviour
{
    public bool isValuable, grabbedLocal, heldByLocalPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (player.isLocal) grabbedLocal = heldByLocalPlayer = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        if (player.isLocal) grabbedLocal = heldByLocalPlayer = false;
    }
}

public sealed class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent;
}

public sealed class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isValuable;
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;

    /// <summary>Contact changes no state here; the plugin's hook reads it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, bool _loseValue, PhotonMessageInfo _info)
    {
        if (_loseValue && valuableObject)
            valuableObject.dollarValueCurrent = Math.Max(0f, valuableObject.dollarValueCurrent - valueLost);
    }
}

public sealed class EnemyRigidbody : MonoBehaviour { }

public sealed class ChatUI : MonoBehaviour
{
    public static ChatUI instance;
}

/// <summary>The game's page stack is not modelled: the host keeps no MenuManager, so these are never reached.</summary>
public sealed class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public void PageReactivatePageUnderThisPage(MenuPage page) { }
    public void PageRemove(MenuPage page) { }
}

public class MenuPage : MonoBehaviour { }

public sealed class MenuPageLobby : MonoBehaviour
{
    public GameObject leaveButton;
}

public sealed class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
}
