// Stand-in for Unity's UI, EventSystems, Events and TextMesh Pro: canvases, graphics, buttons with
// their click events (persistent calls included), the event system's selection and text labels.
// Nothing is drawn. Engine.Click and Engine.AddPersistentListener are this stand-in's controls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Canvas rootCanvas
        {
            get
            {
                var top = this;
                for (var t = transform.parent; t; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c && c) top = c;
                return top;
            }
        }
    }

    public static partial class Engine
    {
        /// <summary>A click selects the button and runs its event when it is interactable, enabled and active.</summary>
        public static void Click(Button button)
        {
            if (!button || !button.interactable || !button.isActiveAndEnabled) return;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(button.gameObject);
            button.onClick.Invoke();
        }
        /// <summary>Adds a call kept with the event, as the editor does, by the target method's name.</summary>
        public static void AddPersistentListener(UnityEvent e, Object target, string method) => e.persistent.Add((target, method));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        internal readonly List<(Object target, string method)> persistent = new();
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        public void Invoke()
        {
            foreach (var (target, method) in persistent.ToArray())
                if (target) target.GetType().GetMethod(method)?.Invoke(target, null);
            foreach (var call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new(1, 1, 1);
        public bool raycastTarget = true;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
        public bool interactable = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        void OnEnable() => current = this;
        /// <summary>
        /// Only stores the object in this stub, whereas Unity's EventSystem also sends a deselect
        /// event to the previous selection and a select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, MidlineLeft, BottomLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public bool richText = true, enableAutoSizing;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
