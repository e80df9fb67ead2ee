// Stand-in for the Unity engine's UI, which is not rebuilt here: the graphics, layout and
// event components that the game's scripts call. Nothing is drawn; the host (example/) reads
// the texts and clicks the buttons.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class CanvasScaler : Behaviour
    {
        public float matchWidthOrHeight { get; set; } = 1;
    }

    public class HorizontalLayoutGroup : Behaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>
    /// Holds the scene's persistent calls: the object, and the public method without arguments
    /// that a press and a click call on it. The event system sends pointer events only to an
    /// enabled trigger on an active object.
    /// </summary>
    public class EventTrigger : Behaviour, IPointerDownHandler, IPointerClickHandler
    {
        public Object Target;
        public string PointerDownMethod;
        public string PointerClickMethod;

        public void OnPointerDown(PointerEventData eventData)
        {
            Invoke(PointerDownMethod);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Invoke(PointerClickMethod);
        }

        void Invoke(string method)
        {
            if (!string.IsNullOrEmpty(method))
                Target.GetType().GetMethod(method, Type.EmptyTypes).Invoke(Target, null);
        }
    }
}
