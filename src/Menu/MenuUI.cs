/*
 * Adds an OmniShock button to the main, lobby and escape menus and keeps credential text typed
 * into the settings page from ever being drawn. MaskedKeyInput redirects a field's text target to
 * a hidden clone, forwards every edit to a SecretEdit, and repaints the visible label as either a
 * mask or a prompt. Three Harmony prefixes act only inside an OmniShockMenuPage. They swallow
 * Ctrl+C and Ctrl+X, route Ctrl+V to the masked paste, force focus while no chat UI exists, and
 * skip field updates when no mouse is present. OmniShockMenu allows one open page at a time and
 * dismantles a half-built page if opening throws.
 */
using System;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace OmniShock.Repo.Menu;

internal sealed class MaskedKeyInput : MonoBehaviour
{
    private REPOInputStringSystem? _input;
    private TMP_Text? _visible;
    private TMP_Text? _inactiveEditor;
    private SecretEdit? _edit;
    private Action<string>? _report;

    /// <summary>
    /// Order matters here. The clone is made from the visible text before inputTMP is redirected,
    /// so typing lands in an inactive object while _visible stays as the label. Rich text is off on
    /// both, so characters in a key are never parsed as tags.
    /// </summary>
    internal void Initialize(REPOInputField field, SecretEdit edit, Action<string> report)
    {
        _edit = edit;
        _report = report;
        _input = field.inputStringSystem;
        _visible = _input.inputTMP;
        _visible.richText = false;
        _inactiveEditor = Instantiate(_visible, _visible.transform.parent);
        _inactiveEditor.gameObject.name = "OmniShock credential editor - never rendered";
        _inactiveEditor.gameObject.SetActive(false);
        _inactiveEditor.richText = false;
        _inactiveEditor.text = string.Empty;
        _input.inputTMP = _inactiveEditor;
        _input.placeholder = string.Empty;
        _input.SetValue(string.Empty, false);
        // From here on, every change reported by the input system goes through OnEdited.
        _input.onValueChanged = OnEdited;
        RefreshVisible();
    }

    /// <summary>
    /// A rejected value empties the field and reports the edit's error. The label is repainted
    /// either way.
    /// </summary>
    private void OnEdited(string value)
    {
        if (_edit is null || !_input) return;
        if (!_edit.StageReplacement(value))
        {
            _input!.SetValue(string.Empty, false);
            _report?.Invoke(_edit.Error);
        }
        RefreshVisible();
    }

    /// <summary>
    /// Pushes text still sitting in the field into the edit. An empty field is forwarded only once
    /// a replacement is already staged.
    /// </summary>
    internal void CapturePending()
    {
        if (_edit is null || !_input) return;
        string value = _input!.currentValue ?? string.Empty;
        if (value.Length > 0 || _edit.HasReplacement) OnEdited(value);
    }

    /// <summary>
    /// Reads the system clipboard directly. An accepted value is kept trimmed in the hidden field,
    /// and a rejected one clears the field and reports the error.
    /// </summary>
    internal void PasteReplacement()
    {
        if (_edit is null || !_input) return;
        string value = GUIUtility.systemCopyBuffer ?? string.Empty;
        if (_edit.StageReplacement(value)) _input!.SetValue(value.Trim(), false);
        else
        {
            _input!.SetValue(string.Empty, false);
            _report?.Invoke(_edit.Error);
        }
        RefreshVisible();
    }

    /// <summary>
    /// Drops focus and empties both the input and the hidden editor.
    /// </summary>
    internal void ClearInput()
    {
        if (_input)
        {
            _input.isFocused = false;
            _input.SetValue(string.Empty, false);
        }
        if (_inactiveEditor) _inactiveEditor!.text = string.Empty;
        RefreshVisible();
    }

    /// <summary>
    /// Repaints every frame so the mask and the focus colour follow changes made elsewhere.
    /// </summary>
    private void LateUpdate()
    {
        RefreshVisible();
    }

    private void RefreshVisible()
    {
        if (_visible && _edit is not null)
        {
            // Only the mask or a prompt is ever written here, never the staged value.
            _visible.text = _edit.HasReplacement ? SecretEdit.Mask : "Type or paste replacement";
            _visible.color = _input && _input.isFocused ? new Color(1f, .65f, .2f) : Color.white;
        }
    }

    /// <summary>
    /// Clears the text, detaches the callback and resets the edit, so nothing staged outlives the
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        ClearInput();
        if (_input) _input.onValueChanged = null;
        _edit?.Reset();
        _report = null;
    }
}

[HarmonyPatch(typeof(REPOInputStringSystem), "Update")]
internal static class MenuInputPrivacyPatch
{
    /// <summary>
    /// Returning true runs the original Update. Fields outside an OmniShock page are untouched. On
    /// the page, a missing keyboard or mouse skips the update entirely, and a null value is
    /// replaced with an empty string.
    /// </summary>
    private static bool Prefix(REPOInputStringSystem __instance)
    {
        try
        {
            if (!__instance.GetComponentInParent<OmniShockMenuPage>()) return true;
            var keyboard = Keyboard.current;
            if (keyboard == null || Mouse.current == null) return false;
            if (__instance.currentValue == null) __instance.SetValue(string.Empty, false);
            var masked = __instance.GetComponent<MaskedKeyInput>();
            if (!masked || !__instance.isFocused || !keyboard.ctrlKey.isPressed) return true;
            // Copy and cut on a focused masked field are swallowed for that frame.
            if (keyboard.cKey.wasPressedThisFrame || keyboard.xKey.wasPressedThisFrame) return false;
            if (keyboard.vKey.wasPressedThisFrame)
            {
                masked.PasteReplacement();
                return false;
            }
            return true;
        }
        catch (Exception ex) { Plugin.ReportHookFailure("Menu input privacy", ex); return false; }
    }
}

[HarmonyPatch(typeof(REPOInputStringSystem), "set_isFocused")]
internal static class MenuInputFocusPatch
{
    /// <summary>
    /// The triple-underscore parameter is Harmony's access to the instance's private focus field.
    /// Focus requests on our page are applied directly while no chat UI exists, and every other
    /// case, including unfocusing, runs the original setter.
    /// </summary>
    private static bool Prefix(REPOInputStringSystem __instance, bool value, ref bool ____isFocused)
    {
        try
        {
            if (value && !ChatUI.instance && __instance.GetComponentInParent<OmniShockMenuPage>())
            {
                ____isFocused = true;
                REPOInputStringSystem.hasAnyFocus = true;
                return false;
            }
            return true;
        }
        catch (Exception ex) { Plugin.ReportHookFailure("Menu input focus", ex); return false; }
    }
}

[HarmonyPatch(typeof(REPOInputField), "Update")]
internal static class MenuInputDevicePatch
{
    private static bool Prefix(REPOInputField __instance)
    {
        try
        {
            // On our page, the field updates only while a mouse is present.
            return !__instance!.GetComponentInParent<OmniShockMenuPage>() || Mouse.current != null;
        }
        catch (Exception ex) { Plugin.ReportHookFailure("Menu pointer input", ex); return false; }
    }
}

internal static class OmniShockMenu
{
    /// <summary>
    /// Guards Register so repeated calls do not add the builders twice.
    /// </summary>
    private static bool _registered;
    private static OmniShockMenuPage? _page;

    internal static void Register()
    {
        if (_registered) return;
        MenuAPI.AddElementToMainMenu(BuildMain);
        MenuAPI.AddElementToLobbyMenu(BuildLobby);
        MenuAPI.AddElementToEscapeMenu(BuildEscape);
        _registered = true;
    }

    private static void BuildMain(Transform parent)
    {
        AddButton(parent, new Vector2(500f, 290f));
    }

    private static void BuildLobby(Transform parent)
    {
        var lobby = parent.GetComponentInParent<MenuPageLobby>();
        if (!lobby || !lobby.leaveButton) return;
        // Places the lobby button 280 units right of the leave button, converted into the parent's
        // local space.
        Vector3 leave = parent.InverseTransformPoint(lobby.leaveButton.transform.position);
        AddButton(parent, new Vector2(leave.x + 280f, leave.y));
    }

    private static void BuildEscape(Transform parent)
    {
        AddButton(parent, new Vector2(126f, 105f));
    }

    private static void AddButton(Transform parent, Vector2 position)
    {
        try
        {
            // The true argument includes inactive children, so a rebuilt menu never gets a second
            // button.
            if (!parent || parent.GetComponentInChildren<OmniShockMenuButton>(true)) return;
            var created = MenuAPI.CreateREPOButton("OmniShock", Open, parent, position);
            created.gameObject.AddComponent<OmniShockMenuButton>();
            created.labelTMP.fontSize = 24f;
            created.overrideButtonSize = new Vector2(100f, 26f);
        }
        catch (Exception ex) { Plugin.ReportHookFailure("Menu entry", ex); }
    }

    /// <summary>
    /// Needs the plugin instance, and does nothing while a page is already open.
    /// </summary>
    private static void Open()
    {
        REPOPopupPage? page = null;
        try
        {
            var plugin = Plugin.Instance;
            if (plugin is null || _page) return;
            page = MenuAPI.CreateREPOPopupPage("OMNISHOCK", REPOPopupPage.PresetSide.Left, false, true, 6f);
            _page = page.gameObject.AddComponent<OmniShockMenuPage>();
            _page.Initialize(plugin, page);
            page.OpenPage(false);
        }
        catch (Exception ex)
        {
            // The page underneath is reactivated and this page removed from the manager before
            // destroying it, so the menu stack does not keep a destroyed page. The finally block
            // resets _page and reports the error even if cleanup throws.
            try
            {
                Close();
                if (page)
                {
                    if (MenuManager.instance)
                    {
                        MenuManager.instance.PageReactivatePageUnderThisPage(page!.menuPage);
                        MenuManager.instance.PageRemove(page.menuPage);
                    }
                    UnityEngine.Object.Destroy(page!.gameObject);
                }
            }
            catch (Exception cleanup) { Plugin.ReportHookFailure("Settings cleanup", cleanup); }
            finally { _page = null; Plugin.ReportHookFailure("Open settings", ex); }
        }
    }

    internal static void Close()
    {
        try { if (_page) _page!.Close(); }
        catch (Exception ex) { Plugin.ReportHookFailure("Close settings", ex); }
    }

    /// <summary>
    /// Clears the reference only for the page that is current, so a late release from an older page
    /// is ignored.
    /// </summary>
    internal static void Released(OmniShockMenuPage page)
    {
        if (ReferenceEquals(_page, page)) _page = null;
    }
}

/// <summary>
/// Marker component that AddButton uses to detect an existing button.
/// </summary>
internal sealed class OmniShockMenuButton : MonoBehaviour
{
}
