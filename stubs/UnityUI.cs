// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMesh Pro (TMPro): widgets that keep their state and fire their events.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T>
    {
        readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T value) { foreach (UnityAction<T> call in listeners.ToArray()) call(value); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic { public Sprite sprite; public bool preserveAspect; }

    public sealed class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14, resizeTextMinSize, resizeTextMaxSize;
        public TextAnchor alignment;
        public bool supportRichText = true, resizeTextForBestFit;
        public HorizontalWrapMode horizontalOverflow;
    }

    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration; }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Navigation navigation;
        public Graphic targetGraphic;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public sealed class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public sealed class OnChangeEvent : Events.UnityEvent<string> { }
        string value = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public ContentType contentType;
        public int characterLimit;
        public Text textComponent;
        /// <summary>Setting a different text fires onValueChanged, as typing does.</summary>
        public string text
        {
            get => value;
            set { if (this.value == value) return; SetTextWithoutNotify(value); onValueChanged.Invoke(value); }
        }
        /// <summary>
        /// Text is stored exactly as given. This stub applies neither characterLimit nor
        /// contentType, whereas Unity's InputField truncates to the limit and validates characters
        /// for non-standard content types.
        /// </summary>
        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (textComponent) textComponent.text = value;
        }
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    public sealed class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform viewport, content;
        public bool horizontal, vertical, inertia;
        public MovementType movementType;
        public float scrollSensitivity;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        /// <summary>Scrolling has no momentum here, so there is nothing to stop.</summary>
        public void StopMovement() { }
    }

    /// <summary>
    /// This does nothing in this stub, while Unity's RectMask2D clips child graphics to its
    /// rectangle.
    /// </summary>
    public sealed class RectMask2D : MonoBehaviour { }
    public sealed class LayoutElement : MonoBehaviour { public bool ignoreLayout; }

    /// <summary>
    /// This only holds settings and never arranges its children, unlike Unity's GridLayoutGroup,
    /// which positions and sizes them into cells.
    /// </summary>
    public sealed class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public RectOffset padding = new RectOffset();
        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text = ""; }
}
