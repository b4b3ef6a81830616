// Plain stand-in for MenuLib: each element is a GameObject with its label and callback; builders run when the host
// shows their menu, popup pages and Yes/No popups are listed in MenuAPI.OpenPages, newest last. Nothing is drawn.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib
{
    public static class MenuAPI
    {
        private static readonly Dictionary<string, List<Action<Transform>>> Builders = new() { ["main"] = [], ["lobby"] = [], ["escape"] = [] };

        /// <summary>The open popup pages and popups, newest last.</summary>
        public static readonly List<GameObject> OpenPages = [];

        public static void AddElementToMainMenu(Action<Transform> builder) => Builders["main"].Add(builder);
        public static void AddElementToLobbyMenu(Action<Transform> builder) => Builders["lobby"].Add(builder);
        public static void AddElementToEscapeMenu(Action<Transform> builder) => Builders["escape"].Add(builder);

        /// <summary>Runs the builders of the main, lobby or escape menu, as the game shows that menu's page.</summary>
        public static void ShowMenu(string menu, Transform page)
        {
            // MenuLib runs these builders itself whenever the game opens that menu. In this stub
            // nothing runs them until ShowMenu is called.
            foreach (var builder in Builders[menu].ToArray()) builder(page);
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            var button = Create<REPOButton>(text, parent, localPosition);
            button.onClick = onClick;
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition) =>
            Create<REPOLabel>(text, parent, localPosition);

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition,
            string leftButtonText, string rightButtonText, bool defaultValue)
        {
            var toggle = Create<REPOToggle>(text, parent, localPosition);
            (toggle.onToggle, toggle.leftText, toggle.rightText, toggle.state) = (onToggle, leftButtonText, rightButtonText, defaultValue);
            return toggle;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition, int min, int max, int defaultValue, string prefix, string postfix, REPOSlider.BarBehavior barBehavior)
        {
            // Description, prefix and barBehavior are dropped here, and the options overload below
            // drops them too, whereas MenuLib shows the description and prefix with the slider.
            var slider = Slider(text, parent, localPosition, min, max, defaultValue, value => onValueChanged((int)value));
            slider.postfix = postfix;
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<string> onOptionChanged, Transform parent,
            string[] options, string defaultOption, Vector2 localPosition, string prefix, string postfix, REPOSlider.BarBehavior barBehavior)
        {
            var slider = Slider(text, parent, localPosition, 0, options.Length - 1, Math.Max(0, Array.IndexOf(options, defaultOption)),
                value => onOptionChanged(options[(int)value]));
            slider.options = options;
            return slider;
        }

        public static REPOInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent,
            Vector2 localPosition, bool onlyNotifyOnSubmit, string placeholder, string defaultValue)
        {
            var field = Create<REPOInputField>(labelText, parent, localPosition);
            var input = field.gameObject.AddComponent<REPOInputStringSystem>();
            input.inputTMP = Text(field.transform, string.Empty);
            input.placeholder = placeholder;
            input.SetValue(defaultValue, false);
            input.onValueChanged = onValueChanged;
            field.inputStringSystem = input;
            return field;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage,
            bool pageDimmerVisibility, float spacing)
        {
            // presetSide, pageDimmerVisibility and spacing are ignored here, so the page is not
            // placed, dimmed or spaced as MenuLib would do. Only its child objects and the cache
            // flag are set.
            var popup = new GameObject("Page " + headerText, typeof(RectTransform)).AddComponent<REPOPopupPage>();
            popup.menuPage = popup.gameObject.AddComponent<MenuPage>();
            popup.scrollView = popup.gameObject.AddComponent<REPOScrollView>();
            popup.cached = shouldCachePage;
            CreateREPOLabel(headerText, popup.transform, default);
            popup.maskRectTransform = Child(popup.transform, "Mask", 300f, 340f);
            popup.menuScrollBox = popup.maskRectTransform.gameObject.AddComponent<MenuScrollBox>();
            popup.menuScrollBox.scroller = Child(popup.maskRectTransform, "Scroller", 300f, 340f);
            popup.scrollBarRectTransform = Child(popup.transform, "Scroll bar", 10f, 340f);
            Child(popup.transform, "Panel", 320f, 400f).pivot = new Vector2(0.5f, 0.5f);
            return popup;
        }

        /// <summary>A popup with a Yes and a No button; either closes it, then runs its action.</summary>
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked)
        {
            var popup = new GameObject("Popup " + header, typeof(RectTransform));
            CreateREPOLabel(header, popup.transform, default);
            CreateREPOLabel(content, popup.transform, default);
            void Choice(string text, Action action, float x) => CreateREPOButton(text, () =>
            {
                OpenPages.Remove(popup);
                UnityEngine.Object.Destroy(popup);
                action();
            }, popup.transform, new Vector2(x, 0f));
            Choice("Yes", onLeftClicked, 0f);
            Choice("No", onRightClicked, 100f);
            OpenPages.Add(popup);
        }

        private static REPOSlider Slider(string text, Transform parent, Vector2 localPosition, float min, float max, float value, Action<float> changed)
        {
            var slider = Create<REPOSlider>(text, parent, localPosition);
            (slider.min, slider.max, slider.value, slider.changed) = (min, max, value, changed);
            Child(slider.transform, "Decrease").gameObject.AddComponent<Button>();
            Child(slider.transform, "Increase").gameObject.AddComponent<Button>();
            return slider;
        }

        private static T Create<T>(string text, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var element = Child(parent, text).gameObject.AddComponent<T>();
            element.transform.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            element.labelTMP = Text(element.transform, text);
            return element;
        }

        private static TMP_Text Text(Transform parent, string text)
        {
            var label = Child(parent, "Text").gameObject.AddComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        private static RectTransform Child(Transform parent, string name, float width = 0f, float height = 0f)
        {
            var child = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            child.SetParent(parent, false);
            child.sizeDelta = new Vector2(width, height);
            return child;
        }
    }

    public static class Structs
    {
        public readonly struct Padding
        {
            public Padding(float left, float top, float right, float bottom) { }
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public TMP_Text labelTMP;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class REPOLabel : REPOElement { }

    public sealed class REPOButton : REPOElement
    {
        public Action onClick;
        public Vector2? overrideButtonSize;
    }

    public sealed class REPOToggle : REPOElement
    {
        public bool state;
        internal Action<bool> onToggle;
        internal string leftText = string.Empty, rightText = string.Empty;
        public string stateText => state ? leftText : rightText;

        public void SetState(bool newState, bool invokeCallback)
        {
            state = newState;
            if (invokeCallback) onToggle?.Invoke(newState);
        }
    }

    /// <summary>With string options, value is the option's index.</summary>
    public sealed class REPOSlider : REPOElement
    {
        public enum BarBehavior { OverrideValueWithCurrentSliderValue }

        public float value;
        public string[] options;
        internal float min, max;
        internal string postfix = string.Empty;
        internal Action<float> changed;
        public string valueText => options is null ? value + postfix : options[(int)value];

        public void SetValue(float newValue, bool invokeCallback)
        {
            value = Math.Max(min, Math.Min(max, newValue));
            if (invokeCallback) changed?.Invoke(value);
        }
    }

    public sealed class REPOInputField : REPOElement
    {
        public REPOInputStringSystem inputStringSystem;

        /// <summary>The pointer (clicking a field to focus it) is not modelled; the host focuses fields.</summary>
        private void Update() { }
    }

    public sealed class REPOInputStringSystem : MonoBehaviour
    {
        public static bool hasAnyFocus;
        private bool _isFocused;
        public TMP_Text inputTMP;
        public string placeholder = string.Empty;
        public string currentValue;
        public Action<string> onValueChanged;

        public bool isFocused
        {
            get => _isFocused;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => hasAnyFocus = _isFocused = value;
        }

        public void SetValue(string value, bool notify)
        {
            currentValue = value;
            inputTMP.text = value;
            if (notify) onValueChanged?.Invoke(value);
        }

        /// <summary>While focused: Ctrl+C copies the text, Ctrl+X cuts it and Ctrl+V pastes the clipboard.</summary>
        private void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (!_isFocused || keyboard is null || !keyboard.ctrlKey.isPressed) return;
            if (keyboard.cKey.wasPressedThisFrame || keyboard.xKey.wasPressedThisFrame) GUIUtility.systemCopyBuffer = currentValue ?? string.Empty;
            if (keyboard.xKey.wasPressedThisFrame) SetValue(string.Empty, true);
            if (keyboard.vKey.wasPressedThisFrame) SetValue(currentValue + GUIUtility.systemCopyBuffer, true);
        }
    }

    public sealed class REPOScrollViewElement : MonoBehaviour
    {
        public bool visibility = true;
    }

    public sealed class REPOScrollView : MonoBehaviour
    {
        public float scrollSpeed;

        /// <summary>Shows the visible elements and hides the rest; layout is not modelled.</summary>
        public void UpdateElements()
        {
            foreach (var element in GetComponent<REPOPopupPage>().menuScrollBox.scroller.GetComponentsInChildren<REPOScrollViewElement>(true))
                element.gameObject.SetActive(element.visibility);
        }
    }

    public sealed class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left }

        public RectTransform maskRectTransform, scrollBarRectTransform;
        public MenuScrollBox menuScrollBox;
        public REPOScrollView scrollView;
        public MenuPage menuPage;
        public Structs.Padding maskPadding;
        public Func<bool> onEscapePressed;
        internal bool cached;
        public RectTransform rectTransform => (RectTransform)transform;

        public void AddElement(Action<Transform> builder) => builder(transform);

        /// <summary>The built element becomes a row of the scroller.</summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> builder)
        {
            var element = builder(menuScrollBox.scroller);
            element.SetParent(menuScrollBox.scroller, false);
            element.gameObject.AddComponent<REPOScrollViewElement>();
        }

        public void OpenPage(bool openOnTop) => MenuAPI.OpenPages.Add(gameObject);

        /// <summary>A page that is not cached is destroyed.</summary>
        public void ClosePage(bool closePagesAddedOnTop)
        {
            MenuAPI.OpenPages.Remove(gameObject);
            if (cached) gameObject.SetActive(false);
            else Destroy(gameObject);
        }
    }
}
