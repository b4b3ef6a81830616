/*
 * Builds a scrollable settings page inside a MenuLib popup that edits a SettingsDraft instead of
 * the live config, so nothing is written until Apply commits the draft. Initialize must run first.
 * It creates the draft, widens the page, adds the footer status label and buttons, and lays out
 * entries and credential editors in the fixed section order. It also records each provider
 * section's rows, so only the provider chosen in General is shown. Button actions pass through
 * Run, which turns exceptions into a status message. The _prompt, _applying and _closing flags
 * stop overlapping confirmations, re-entrant applies and actions after close. Update mirrors
 * credential status every frame, while Close and OnDestroy clear masked inputs and dispose the
 * draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;

namespace OmniShock.Repo.Menu;

internal sealed class OmniShockMenuPage : MonoBehaviour
{
    /// <summary>
    /// Section order sets row order, and a setting whose Section is missing here gets no row.
    /// "PiShock" and "OpenShock" also act as keys compared against the Provider value's ToString in
    /// RefreshProviderVisibility.
    /// </summary>
    private static readonly string[] Sections =
    [
        "General", "Damage", "Death", "Valuables", "PiShock", "OpenShock"
    ];

    /// <summary>
    /// Width given to every row, label and the scroller; WidenPage grows the mask, scrollbar and
    /// panel by the difference from the popup's own mask width.
    /// </summary>
    private const float ContentWidth = 520f;

    private Plugin? _plugin;
    private REPOPopupPage? _popup;
    private SettingsDraft? _draft;
    /// <summary>
    /// Replacement editors that are emptied after a successful credential save, on close and on
    /// destroy.
    /// </summary>
    private readonly List<MaskedKeyInput> _secretInputs = [];
    private readonly List<(SecretEdit Edit, REPOLabel Label)> _secretStatuses = [];
    /// <summary>
    /// Plain text fields that Apply re-reads and trims, so the draft holds the trimmed current text
    /// whatever the change callback last stored.
    /// </summary>
    private readonly List<(SettingEdit Edit, REPOInputField Input)> _textInputs = [];
    /// <summary>
    /// Keyed by section name ("PiShock" or "OpenShock"); the rows are shown or hidden together by
    /// RefreshProviderVisibility.
    /// </summary>
    private readonly Dictionary<string, List<REPOScrollViewElement>> _providerRows = [];
    private REPOLabel? _status;
    /// <summary>
    /// _closing is set once by Close and blocks Run, Confirm, Commit and Update afterwards; _prompt
    /// is true while a confirmation popup is open; _applying is true only during Commit.
    /// </summary>
    private bool _closing;
    private bool _prompt;
    private bool _applying;

    internal void Initialize(Plugin plugin, REPOPopupPage popup)
    {
        _plugin = plugin;
        _popup = popup;
        _draft = new SettingsDraft(plugin.Settings, null, plugin.PauseForSettingsSave, plugin.ResumeAfterSettingsSave);
        // The bottom padding of 100 reserves the footer strip that FooterPosition places the
        // status label and buttons in; WidenPage then replaces this padding with one that also
        // extends the right edge.
        popup.maskPadding = new Structs.Padding(0f, 0f, 0f, 100f);
        WidenPage(popup);
        popup.scrollView.scrollSpeed = 3f;
        popup.onEscapePressed = HandleEscape;

        // Added with AddElement rather than to the scroll view, so the status line stays fixed in
        // the footer while the settings scroll.
        popup.AddElement(parent =>
        {
            _status = MenuAPI.CreateREPOLabel("Draft changes. Apply updates this session.", popup.rectTransform, FooterPosition(46f));
            _status.labelTMP.fontSize = 13f;
            _status.labelTMP.richText = false;
            _status.labelTMP.textWrappingMode = TextWrappingModes.Normal;
            _status.labelTMP.overflowMode = TextOverflowModes.Overflow;
            _status.rectTransform.sizeDelta = new Vector2(ContentWidth, 48f);
            _status.labelTMP.rectTransform.sizeDelta = _status.rectTransform.sizeDelta;
        });

        foreach (string section in Sections)
        {
            // Child count before the section is built; every scroll child from this index on is
            // taken as part of this section's rows.
            int providerRowStart = popup.menuScrollBox.scroller.childCount;
            AddLabel(section.ToUpperInvariant(), 17);
            foreach (SettingEdit edit in _draft.Entries.Where(edit => edit.Section == section))
                AddSetting(edit);
            foreach (SecretEdit edit in _draft.Secrets.Where(edit => edit.Section == section))
                AddSecret(edit);

            if (section is "PiShock" or "OpenShock")
            {
                List<REPOScrollViewElement> rows = [];
                for (int i = providerRowStart; i < popup.menuScrollBox.scroller.childCount; i++)
                {
                    REPOScrollViewElement? row = popup.menuScrollBox.scroller.GetChild(i).GetComponent<REPOScrollViewElement>();
                    // Unity object truthiness: children without a REPOScrollViewElement are
                    // skipped.
                    if (row)
                        rows.Add(row);
                }
                _providerRows.Add(section, rows);
            }
        }
        // Runs once after all rows exist, so the provider sections not selected in the draft start
        // hidden.
        RefreshProviderVisibility();
        // Labels are fitted after creation so long setting names shrink between 12 and 18 points
        // instead of overflowing the row.
        foreach (REPOSlider slider in GetComponentsInChildren<REPOSlider>(true))
            FitControlLabel(slider.labelTMP);
        foreach (REPOToggle toggle in GetComponentsInChildren<REPOToggle>(true))
            FitControlLabel(toggle.labelTMP);

        popup.AddElement(parent =>
        {
            // Buttons sit 18 units above the bottom of the footer strip, spaced 170 apart.
            AddFooterButton("Apply", Apply, popup.rectTransform, FooterPosition(18f));
            AddFooterButton("Back", RequestClose, popup.rectTransform, FooterPosition(18f) + new Vector2(170f, 0f));
            AddFooterButton("Disable", DisableShocks, popup.rectTransform, FooterPosition(18f) + new Vector2(340f, 0f));
        });
    }

    private static void WidenPage(REPOPopupPage popup)
    {
        // Example: a 300-wide mask gives extra 220. The mask's right padding of -220 extends it,
        // the scrollbar moves right by 220, and the panel grows by 220. Shifting the panel by 220
        // * pivot.x (110 for a centred pivot) keeps its left edge still.
        float extra = ContentWidth - popup.maskRectTransform.rect.width;
        popup.maskPadding = new Structs.Padding(0f, 0f, -extra, 100f);
        popup.menuScrollBox.scroller.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ContentWidth);
        popup.scrollBarRectTransform.localPosition += new Vector3(extra, 0f, 0f);
        if (popup.rectTransform.Find("Panel") is RectTransform panel)
        {
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, panel.rect.width + extra);
            panel.localPosition += new Vector3(extra * panel.pivot.x, 0f, 0f);
        }
    }

    /// <summary>
    /// Enables auto-sizing between 12 and 18 points with wrapping.
    /// </summary>
    private static void FitControlLabel(TMP_Text label)
    {
        label.enableAutoSizing = true;
        label.fontSizeMin = 12f;
        label.fontSizeMax = 18f;
        label.textWrappingMode = TextWrappingModes.Normal;
    }

    private Vector2 FooterPosition(float height)
    {
        // Maps the mask's bottom-left corner from mask space through world space into popup space,
        // then moves 100 down into the padded strip and back up by height. Example: height 46 puts
        // the point 54 below the mask's bottom edge.
        RectTransform mask = _popup!.maskRectTransform;
        Vector3 bottomLeft = _popup.rectTransform.InverseTransformPoint(
            mask.TransformPoint(new Vector3(mask.rect.xMin, mask.rect.yMin, 0f)));
        return new Vector2(bottomLeft.x, bottomLeft.y - 100f + height);
    }

    private void AddFooterButton(string text, Action action, Transform parent, Vector2 position)
    {
        // Wrapping in Run turns a thrown exception into a status message and makes the button do
        // nothing once the page is closing.
        REPOButton button = MenuAPI.CreateREPOButton(text, () => Run(action), parent, position);
        button.labelTMP.fontSize = 20f;
        button.overrideButtonSize = new Vector2(85f, 24f);
    }

    private void AddLabel(string text, int size)
    {
        _popup!.AddElementToScrollView(parent =>
        {
            REPOLabel label = MenuAPI.CreateREPOLabel(text, parent, default);
            label.labelTMP.fontSize = size;
            label.labelTMP.richText = false;
            label.labelTMP.textWrappingMode = TextWrappingModes.Normal;
            label.labelTMP.overflowMode = TextOverflowModes.Overflow;
            // The height is the larger of size + 6 and the wrapped text height + 4 at the full
            // content width. Example: a 17-point header is never shorter than 23, and long
            // descriptions grow to fit their lines.
            Vector2 preferred = label.labelTMP.GetPreferredValues(text, ContentWidth, float.PositiveInfinity);
            label.rectTransform.sizeDelta = new Vector2(ContentWidth, Math.Max(size + 6, preferred.y + 4f));
            label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
            return label.rectTransform;
        });
    }

    private void AddSetting(SettingEdit edit)
    {
        string label = FriendlyName(edit.Key);
        string description = edit.Entry.Description.Description;
        _popup!.AddElementToScrollView(parent =>
        {
            // The draft value's runtime type selects the control, checked in this order: bool
            // toggle, int slider, float stepped slider, enum option slider, and otherwise a text
            // field.
            if (edit.Value is bool on)
            {
                return PadControl(MenuAPI.CreateREPOToggle(label, value => edit.Value = value, parent, default, "ON", "OFF", on).rectTransform);
            }

            if (edit.Value is int intValue)
            {
                // Int settings must carry an AcceptableValueRange<int>, because the cast throws
                // for any other acceptable-values kind.
                AcceptableValueRange<int> range = (AcceptableValueRange<int>)edit.Entry.Description.AcceptableValues;
                if (edit.Key == "DurationMilliseconds")
                {
                    // Duration uses 500 ms steps across its range with a " ms" suffix; the chosen
                    // float step is cast back to int for the draft.
                    SliderSteps durations = new(range.MinValue, range.MaxValue, 500f, intValue, " ms");
                    return PadControl(CreateSteppedSlider(label, durations, intValue, value => edit.Value = (int)value, parent).rectTransform);
                }
                // Other ints use a plain int slider over the configured range, with a "%" suffix
                // only for MaxIntensity and Intensity.
                return PadControl(MenuAPI.CreateREPOSlider(label, string.Empty,
                    (int value) => edit.Value = value, parent, default, range.MinValue, range.MaxValue, intValue,
                    string.Empty, edit.Key is "MaxIntensity" or "Intensity" ? "%" : string.Empty,
                    REPOSlider.BarBehavior.OverrideValueWithCurrentSliderValue).rectTransform);
            }

            if (edit.Value is float floatValue)
            {
                AcceptableValueRange<float> range = (AcceptableValueRange<float>)edit.Entry.Description.AcceptableValues;
                // Float settings step by 0.5; SliderSteps also keeps the current value, so a value
                // off that grid is still found by CreateSteppedSlider.
                SliderSteps values = new(range.MinValue, range.MaxValue, 0.5f, floatValue, string.Empty);
                return PadControl(CreateSteppedSlider(label, values, floatValue, value => edit.Value = value, parent).rectTransform);
            }

            // Enums become an option slider over Enum.GetNames. The chosen name is parsed back
            // into the enum, and changing General/Provider reapplies provider visibility right
            // away.
            if (edit.Entry.SettingType.IsEnum)
            {
                Type type = edit.Entry.SettingType;
                string[] names = Enum.GetNames(type);
                return PadControl(MenuAPI.CreateREPOSlider(label, string.Empty,
                    option =>
                    {
                        edit.Value = Enum.Parse(type, option);
                        if (edit.Section == "General" && edit.Key == "Provider")
                            RefreshProviderVisibility();
                    }, parent, names, edit.Value.ToString()!, default,
                    string.Empty, string.Empty, REPOSlider.BarBehavior.OverrideValueWithCurrentSliderValue).rectTransform);
            }

            // Fallback text field: a null change becomes an empty string, and the field is
            // registered in _textInputs so Apply re-reads and trims it.
            REPOInputField input = MenuAPI.CreateREPOInputField(label, value => edit.Value = value ?? string.Empty,
                parent, default, false, "", (string)edit.Value);
            input.inputStringSystem.inputTMP.richText = false;
            _textInputs.Add((edit, input));
            FitControlLabel(input.labelTMP);
            return PadControl(input.rectTransform);
        });
        // Provider names its enum; its help is for users, not an extra setting card entry.
        if (edit.Key != "Provider" && !string.IsNullOrWhiteSpace(description))
            AddLabel(description, 12);
    }

    private static REPOSlider CreateSteppedSlider(string label, SliderSteps steps, float current, Action<float> changed, Transform parent)
    {
        // IndexOf returns -1 when current is not one of the step values, and indexing Labels with
        // it throws; SliderSteps always adds current to its values, so it is found.
        string selected = steps.Labels[Array.IndexOf(steps.Values, current)];
        REPOSlider slider = MenuAPI.CreateREPOSlider(label, string.Empty,
            option => changed(steps.ValueFor(option)), parent, steps.Labels, selected, default, string.Empty, string.Empty,
            REPOSlider.BarBehavior.OverrideValueWithCurrentSliderValue);
        // The first two Buttons found are rewired to move exactly one option index, clamped to
        // 0..Values.Length-1. Example: with 5 steps at index 4, the increment button stays at 4.
        Button[] buttons = slider.GetComponentsInChildren<Button>(true);
        buttons[0].onClick.RemoveAllListeners();
        buttons[0].onClick.AddListener(() => slider.SetValue(Math.Max(0f, slider.value - 1f), true));
        buttons[1].onClick.RemoveAllListeners();
        buttons[1].onClick.AddListener(() => slider.SetValue(Math.Min(steps.Values.Length - 1, slider.value + 1f), true));
        return slider;
    }

    private static RectTransform PadControl(RectTransform control)
    {
        // MenuLib's slider and input layouts clip at the right edge of the native 300px
        // setting rows. Put each ordinary control in its own wider row, with its old bounds
        // as the hit area; controls themselves are never stretched or shifted halfway off.
        Transform parent = control.parent;
        // The row is 12 taller than max(32, control height), and the control sits 6 up, so a
        // 20-high control gets a 44-high row with 6 units of margin above and below.
        RectTransform row = new GameObject("Setting row", typeof(RectTransform)).transform as RectTransform;
        row!.SetParent(parent, false);
        row.anchorMin = row.anchorMax = row.pivot = Vector2.zero;
        row.sizeDelta = new Vector2(ContentWidth, Math.Max(32f, control.rect.height) + 12f);
        control.SetParent(row, false);
        control.localPosition = new Vector3(0f, 6f, 0f);
        return row;
    }

    /// <summary>
    /// Adds four scroll elements per credential: a heading, a live status label, a masked
    /// replacement input and a row of Paste / Keep saved / Clear saved buttons.
    /// </summary>
    private void AddSecret(SecretEdit edit)
    {
        AddLabel(FriendlyName(edit.Key) + " (private)", 15);
        _popup!.AddElementToScrollView(parent =>
        {
            // Starts with the edit's status text; Update rewrites it every frame through
            // _secretStatuses.
            REPOLabel label = MenuAPI.CreateREPOLabel(edit.Status, parent, default);
            label.labelTMP.fontSize = 13f;
            label.labelTMP.richText = false;
            label.labelTMP.textWrappingMode = TextWrappingModes.Normal;
            label.rectTransform.sizeDelta = new Vector2(ContentWidth, 48f);
            label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
            _secretStatuses.Add((edit, label));
            return label.rectTransform;
        });

        // Assigned by the input's builder and used later by the action buttons below.
        MaskedKeyInput? editor = null;
        _popup.AddElementToScrollView(parent =>
        {
            // The field's own change callback does nothing; MaskedKeyInput owns reading and
            // clearing the replacement text.
            REPOInputField input = MenuAPI.CreateREPOInputField("Replacement", _ => { }, parent, default, false, "", string.Empty);
            editor = input.gameObject.AddComponent<MaskedKeyInput>();
            editor.Initialize(input, edit, SetStatus);
            _secretInputs.Add(editor);
            FitControlLabel(input.labelTMP);
            return PadControl(input.rectTransform);
        });

        _popup.AddElementToScrollView(parent =>
        {
            // Container for the three buttons placed at x 0, 120 and 240.
            RectTransform actions = new GameObject("Credential actions", typeof(RectTransform)).transform as RectTransform;
            actions!.SetParent(parent, false);
            actions.anchorMin = actions.anchorMax = actions.pivot = Vector2.zero;
            actions.sizeDelta = new Vector2(ContentWidth, 34f);
            AddSecretButton("Paste", () => editor!.PasteReplacement(), actions, 0f);
            AddSecretButton("Keep saved", () =>
            {
                // Reset drops any staged replacement, staged clear and error, leaving the saved
                // value as it is.
                edit.Reset();
                editor!.ClearInput();
                SetStatus("Pending replacement/clear discarded. Saved value unchanged.");
            }, actions, 120f);
            AddSecretButton("Clear saved", () => Confirm("Clear credential?",
                "The saved value is removed only when you Apply. No device requests are sent.",
                () =>
                {
                    // Only stages the clear after confirmation; the stored value changes when
                    // Apply commits the draft.
                    edit.StageClear();
                    editor!.ClearInput();
                    SetStatus("Credential clearing staged. Apply to save it.");
                }), actions, 240f);
            return actions;
        });
    }

    private void AddSecretButton(string text, Action action, Transform parent, float x)
    {
        REPOButton button = MenuAPI.CreateREPOButton(text, () => Run(action), parent, new Vector2(x, 5f));
        // Auto-sizing is turned off and the size fixed at 106 by 24, so each button fits in its
        // 120-wide slot.
        button.labelTMP.enableAutoSizing = false;
        button.labelTMP.fontSize = 14f;
        Vector2 size = new(106f, 24f);
        button.overrideButtonSize = size;
        button.rectTransform.sizeDelta = size;
    }

    /// <summary>
    /// Reads General/Provider from the draft, shows the rows of the section with that name and
    /// hides the others. A value matching neither section hides both. Hidden input fields are
    /// unfocused first, then the scroll view is relaid out.
    /// </summary>
    private void RefreshProviderVisibility()
    {
        // Also reached from the Provider slider callback, so it guards against a missing draft or
        // a destroyed popup.
        if (_draft == null || !_popup)
            return;
        string selected = _draft.Get<object>("General", "Provider").ToString()!;
        foreach (string provider in _providerRows.Keys)
        {
            bool visible = provider == selected;
            foreach (REPOScrollViewElement row in _providerRows[provider])
            {
                if (!visible)
                    foreach (REPOInputField field in row.GetComponentsInChildren<REPOInputField>(true))
                        field.inputStringSystem.isFocused = false;
                row.visibility = visible;
            }
        }
        _popup.scrollView.UpdateElements();
    }

    /// <summary>
    /// Ignored while a commit runs or a prompt is open. The order is: copy trimmed text fields and
    /// staged credentials into the draft, validate, ask for hardware confirmation if needed, then
    /// commit.
    /// </summary>
    private void Apply()
    {
        if (_draft == null || _applying || _prompt)
            return;
        foreach ((SettingEdit edit, REPOInputField input) in _textInputs)
            edit.Value = (input.inputStringSystem.currentValue ?? string.Empty).Trim();
        foreach (MaskedKeyInput input in _secretInputs)
            input.CapturePending();

        // A validation error only updates the status; nothing is written and the staged input is
        // kept.
        string? error = _draft.Validate();
        if (error != null)
        {
            SetStatus(error);
            return;
        }
        if (_draft.RequiresHardwareConfirmation)
        {
            Confirm("Apply live shock settings?",
                "Future gameplay can operate your device. No test shock is sent. Hardware stop controls remain your responsibility.",
                () => Commit(true));
            return;
        }
        Commit(false);
    }

    private void Commit(bool hardwareConfirmed)
    {
        if (_draft == null || _closing)
            return;
        // Blocks a second Apply until TryApply returns, and the finally block clears it even when
        // TryApply throws.
        _applying = true;
        try
        {
            if (_draft.TryApply(hardwareConfirmed, out string? error) || _draft.CredentialsSavedOnLastApply)
            {
                // Clear staged credentials only after their atomic config save succeeded.
                // A partial settings save leaves failed replacement/clear input intact for retry.
                foreach (MaskedKeyInput input in _secretInputs)
                    input.ClearInput();
            }
            // Reports the error from TryApply, whether the apply succeeded or not.
            SetStatus(error);
        }
        finally
        {
            _applying = false;
        }
    }

    private void DisableShocks()
    {
        if (_plugin == null)
            return;
        // Skip the per-entry automatic disk writes while batching the two changes
        // into one explicit save — and RESTORE the user's configured preference
        // afterwards so a config they chose never rewrites itself.
        bool autoSave = _plugin.Config.SaveOnConfigSet;
        _plugin.Config.SaveOnConfigSet = false;
        try
        {
            // Writes the live plugin setting directly, bypassing the draft, which is why the
            // status asks to reopen the menu to see current values.
            _plugin.Settings.Enabled.Value = false;
            _plugin.ResetScope();
            try
            {
                _plugin.Config.Save();
                SetStatus("New shocks disabled. An accepted command cannot be recalled. Reopen to refresh settings.");
            }
            catch (Exception)
            {
                // The in-memory Enabled value stays false even when the disk save fails.
                SetStatus("Shocks disabled for this session, but saving failed. Repair config permissions before restarting.");
            }
        }
        finally
        {
            _plugin.Config.SaveOnConfigSet = autoSave;
        }
    }

    /// <summary>
    /// Only one prompt can be open at a time, and none opens once closing has started. All input
    /// fields are unfocused before the popup opens.
    /// </summary>
    private void Confirm(string title, string message, Action accepted)
    {
        if (_prompt || _closing)
            return;
        _prompt = true;
        foreach (REPOInputField input in GetComponentsInChildren<REPOInputField>())
            input.inputStringSystem.isFocused = false;
        // Confirm clears _prompt before running the accepted action, and Cancel just clears it. A
        // throw inside accepted still resets _prompt through Run.
        MenuAPI.OpenPopup(title, new Color(1f, 0.65f, 0.2f), message,
            () => Run(() => { _prompt = false; accepted(); }),
            () => _prompt = false);
    }

    /// <summary>
    /// Escape takes the same path as Back, including the discard confirmation.
    /// </summary>
    private bool HandleEscape()
    {
        Run(RequestClose);
        return false;
    }

    /// <summary>
    /// Ignored while a prompt is open; with unsaved draft changes it asks before closing, otherwise
    /// it closes at once.
    /// </summary>
    private void RequestClose()
    {
        if (_prompt)
            return;
        if (_draft?.HasChanges == true)
            Confirm("Discard unsaved changes?", "Unsaved settings and replacement credentials will be discarded.", Close);
        else
            Close();
    }

    /// <summary>
    /// Runs once: secret inputs are cleared and every input field disabled. The finally block still
    /// disposes the draft and closes the page if that clearing throws.
    /// </summary>
    internal void Close()
    {
        if (_closing)
            return;
        _closing = true;
        try
        {
            ClearSecrets();
            foreach (REPOInputField input in GetComponentsInChildren<REPOInputField>())
            {
                input.enabled = false;
                input.inputStringSystem.enabled = false;
            }
        }
        finally
        {
            _draft?.Dispose();
            if (_popup)
                _popup.ClosePage(false);
        }
    }

    private void ClearSecrets()
    {
        foreach (MaskedKeyInput input in _secretInputs)
        {
            // Unity truthiness skips editors that have already been destroyed.
            if (input)
                input.ClearInput();
        }
    }

    private void SetStatus(string message)
    {
        if (_status)
            _status.labelTMP.text = message;
    }

    /// <summary>
    /// Refreshes every credential status label each frame. While the draft reports a conflict, the
    /// conflict message overwrites the status line every frame.
    /// </summary>
    private void Update()
    {
        if (_closing)
            return;
        foreach ((SecretEdit edit, REPOLabel label) in _secretStatuses)
        {
            if (label)
                label.labelTMP.text = edit.Status;
        }
        if (_draft?.HasConflict == true)
            SetStatus("Config changed elsewhere. Reopen OmniShock before applying.");
    }

    /// <summary>
    /// After closing starts, actions are dropped. A failure resets _prompt, shows a fixed message
    /// without credential text, and is reported to the plugin.
    /// </summary>
    private void Run(Action action)
    {
        if (_closing)
            return;
        try
        {
            action();
        }
        catch (Exception error)
        {
            _prompt = false;
            SetStatus("Menu action failed. No credential contents are logged.");
            Plugin.ReportHookFailure("Configuration menu", error);
        }
    }

    /// <summary>
    /// Clears inputs and disposes the draft even when Close was never called, then tells
    /// OmniShockMenu this page is released.
    /// </summary>
    private void OnDestroy()
    {
        try { ClearSecrets(); }
        finally
        {
            _draft?.Dispose();
            _plugin = null;
            OmniShockMenu.Released(this);
        }
    }

    /// <summary>
    /// Keys without a mapping are shown as the raw key.
    /// </summary>
    private static string FriendlyName(string key) => key switch
    {
        "ApiKey" => "API key",
        "ApiUrl" => "API URL",
        "ShockerId" => "Shocker ID",
        "DeviceId" => "Device / share ID",
        "MaxIntensity" => "Maximum intensity",
        "DurationMilliseconds" => "Duration",
        "CooldownSeconds" => "Cooldown (seconds)",
        "IntensityPerHealthLost" => "Intensity per health lost",
        "MapValueToIntensity" => "Scale by fraction of value lost",
        "ValueLossMultiplier" => "Value loss multiplier",
        "ResponsibilityWindowSeconds" => "Release window (s)",
        "IgnoreHittingEnemies" => "Ignore enemy hits",
        "ThrownOffensiveGraceSeconds" => "Thrown grace (s)",
        "HitOffensiveGraceSeconds" => "After-hit grace (s)",
        _ => key
    };
}
