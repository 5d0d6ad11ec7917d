// Stand-in for the game engine's UI packages (UnityEngine.Events, UnityEngine.EventSystems,
// UnityEngine.UI): events with listeners, drag handler interfaces, and the widgets the scripts use.
// Setting a widget's value fires its onValueChanged only when the value changes, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Persistent listeners are the ones a scene wires (the inspector's); Instantiate copies them,
    /// pointed at the clone's own components. Listeners added at run time are not copied.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal abstract void CopyPersistentTo(UnityEventBase other, Func<object, object> remap);

        internal static T Remap<T>(T call, Func<object, object> remap) where T : Delegate
        {
            return call.Target == null ? call : (T)Delegate.CreateDelegate(typeof(T), remap(call.Target), call.Method);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> persistent = new List<UnityAction>();
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddPersistentListener(UnityAction call) { persistent.Add(call); }
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void RemoveListener(UnityAction call) { calls.RemoveAll(c => c.Equals(call)); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke() { foreach (UnityAction call in persistent.Concat(calls).ToArray()) call(); }

        internal override void CopyPersistentTo(UnityEventBase other, Func<object, object> remap)
        {
            foreach (UnityAction call in persistent) ((UnityEvent)other).persistent.Add(Remap(call, remap));
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> persistent = new List<UnityAction<T0>>();
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddPersistentListener(UnityAction<T0> call) { persistent.Add(call); }
        public void AddListener(UnityAction<T0> call) { calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { calls.RemoveAll(c => c.Equals(call)); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in persistent.Concat(calls).ToArray()) call(arg0); }

        internal override void CopyPersistentTo(UnityEventBase other, Func<object, object> remap)
        {
            foreach (UnityAction<T0> call in persistent) ((UnityEvent<T0>)other).persistent.Add(Remap(call, remap));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position;
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        public string text = string.Empty;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public bool IsActive() { return isActiveAndEnabled; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] private string value = string.Empty;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();

        /// <summary>True from Select until the next edit ends.</summary>
        public bool isFocused;

        public string text
        {
            get { return value; }
            set
            {
                string next = value ?? string.Empty;
                if (next == this.value) return;
                this.value = next;
                onValueChanged.Invoke(next);
            }
        }

        /// <summary>
        /// In Unity, isFocused is a read-only property that turns true only when the field is
        /// activated after Select, a frame later; here Select sets this public field at once.
        /// </summary>
        public void Select() { isFocused = true; }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        public List<OptionData> options = new List<OptionData>();
        [SerializeField] private int current;
        public DropdownEvent onValueChanged = new DropdownEvent();

        public int value
        {
            get { return current; }
            set
            {
                if (value == current || options.Count == 0) return;
                current = Mathf.Clamp(value, 0, options.Count - 1);
                onValueChanged.Invoke(current);
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        public float minValue = 0f;
        public float maxValue = 1f;
        public bool wholeNumbers;
        [SerializeField] private float current;
        public SliderEvent onValueChanged = new SliderEvent();

        public float value
        {
            get { return current; }
            set
            {
                float next = Mathf.Clamp(wholeNumbers ? (float)Math.Round(value) : value, minValue, maxValue);
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(current);
            }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool on;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return on; }
            set
            {
                if (value == on) return;
                on = value;
                onValueChanged.Invoke(on);
            }
        }
    }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight = -1;
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public RectOffset padding = new RectOffset();
        public float spacing;
    }
}
