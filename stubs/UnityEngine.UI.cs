// Stand-in for Unity's UI (namespaces UnityEngine.Events, UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.InputSystem.UI): controls are data to read and to click, events run their listeners,
// layout groups size their content. Written from the plug-in's calls; no copy of Unity, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates Unity's UI as plain data: listeners run when a control is clicked or its value
    /// changes through its setter, and layout groups only report a preferred height from their
    /// children's sizes.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (var call in _calls.ToList()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in _calls.ToList()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public bool supportRichText = true;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Selectable : MonoBehaviour
    {
        /// <summary>
        /// Only active and enabled are checked; Unity's Selectable also has an interactable flag
        /// that blocks clicks when false.
        /// </summary>
        protected bool Clickable => isActiveAndEnabled;

        // Stand-in host call: the control the player sees labelled `label` under `root`. A button
        // or field holds its label; a toggle's label is the object right after it.
        public static T FindLabelled<T>(Transform root, string label) where T : Selectable
        {
            var text = root.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.text == label);
            if (!text) return null;
            var own = text.GetComponentInParent<T>();
            int index = text.transform.GetSiblingIndex();
            return own ? own : index > 0 ? text.transform.parent.GetChild(index - 1).GetComponent<T>() : null;
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Clickable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        private bool _isOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Clickable) isOn = !isOn;
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }

        private string _text = "";
        private bool _focused;
        public ContentType contentType;
        public Graphic placeholder;
        public Text textComponent;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        public string text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                // contentType does not filter the text here, whereas Unity's field strips
                // characters its content type rejects, such as letters in an IntegerNumber field.
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(_text);
            }
        }

        public bool isFocused => _focused && isActiveAndEnabled;

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            if (textComponent) textComponent.text = _text;
        }

        // The player clicks into the field, and leaves it.
        public void ActivateInputField() => _focused = Clickable;

        public void DeactivateInputField() => _focused = false;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        // 1 shows the top of the content, 0 its bottom.
        public float verticalNormalizedPosition = 1f;

        // The wheel moves the content by delta x sensitivity units, within its ends.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnScroll(PointerEventData data)
        {
            var view = viewport ? viewport : (RectTransform)transform;
            float range = content ? content.rect.height - view.rect.height : 0f;
            if (!vertical || range <= 0f) return;
            // Always clamps between 0 and 1, while Unity moves the content itself and lets an
            // Elastic view overshoot its ends and spring back.
            verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition + data.scrollDelta.y * scrollSensitivity / range);
        }
    }

    public class RectMask2D : MonoBehaviour { }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();

        internal abstract float PreferredHeight(List<RectTransform> children);
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlHeight;
        public bool childControlWidth;
        public bool childForceExpandHeight = true;
        public bool childForceExpandWidth = true;

        internal override float PreferredHeight(List<RectTransform> children)
        {
            float sum = children.Sum(c => c.GetComponent<LayoutElement>() is LayoutElement e && e.preferredHeight >= 0f ? e.preferredHeight : c.sizeDelta.y);
            return padding.top + padding.bottom + sum + spacing * Math.Max(0, children.Count - 1);
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;

        internal override float PreferredHeight(List<RectTransform> children)
        {
            // Flexible and FixedRowCount both count as one column here; Unity fits as many columns
            // as the width allows, or holds the row count at constraintCount.
            int columns = constraint == Constraint.FixedColumnCount ? Math.Max(1, constraintCount) : 1;
            int rows = (children.Count + columns - 1) / columns;
            return padding.top + padding.bottom + rows * cellSize.y + spacing.y * Math.Max(0, rows - 1);
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight = -1f;
        public float minHeight = -1f;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public float colorMultiplier;
    }
}

namespace UnityEngine.EventSystems
{
    using UnityEngine.UI;

    public class BaseInputModule : MonoBehaviour { }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        private void Awake() => current = this;

        // Stand-in host call: the mouse wheel turns `ticks` notches over `target`; the nearest
        // scroll view above it takes the event.
        public void Scroll(GameObject target, float ticks)
        {
            var module = currentInputModule as InputSystem.UI.InputSystemUIInputModule;
            var data = new PointerEventData(this) { scrollDelta = new Vector2(0f, ticks * (module ? module.scrollDeltaPerTick : 1f)) };
            target.GetComponentInParent<ScrollRect>()?.OnScroll(data);
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 scrollDelta { get; set; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        // What one wheel notch reports as scroll delta.
        public float scrollDeltaPerTick = 6f;
    }
}
