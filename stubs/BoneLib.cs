// Stand-in for BoneLib: the player's rig references, level load hooks, the BoneMenu page tree
// (pressed by label from the host) and toast notifications (printed to the console). The mod
// reads and builds these; the example host fills the player and fires the hooks.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player's rig. The host sets these when it builds the player.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }

    public struct LevelInfo
    {
        public string title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        // Host side: the example calls these where the game would finish or leave a scene.
        public static void FireLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void FireLevelUnloaded() => OnLevelUnloaded?.Invoke();
    }

    public static class HelperMethods
    {
        /// <summary>True when the host plays the Quest build (the example's --quest).</summary>
        public static bool IsAndroid() => Application.platform == RuntimePlatform.Android;
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        private readonly List<Page> _subPages = new();

        /// <summary>The top of the menu; mods hang their pages here.</summary>
        public static Page Root { get; } = new Page();

        public List<Element> Elements { get; } = new();

        // Colours and the element limit are taken but not kept: nothing is drawn here.
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page();
            _subPages.Add(page);
            if (createLink) Elements.Add(new PageLinkElement(name, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, startValue, increment, min, max, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(new EnumElement(name, startValue, callback));

        /// <summary>The first element with this label (any case): own elements, then sub pages depth-first; null if none.</summary>
        public Element FindElement(string label)
        {
            foreach (var element in Elements)
                if (string.Equals(element.ElementName, label, StringComparison.OrdinalIgnoreCase)) return element;
            foreach (var page in _subPages)
                if (page.FindElement(label) is Element found) return found;
            return null;
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name) => ElementName = name;

        public string ElementName { get; }

        /// <summary>A press from the host: a value sets the element, null steps it; bad values throw.</summary>
        public abstract void Press(string? value);
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Action callback) : base(name) => _callback = callback;

        public override void Press(string? value) => _callback?.Invoke();
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, bool startValue, Action<bool> callback) : base(name)
        {
            Value = startValue;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public override void Press(string? value)
        {
            Value = value == null ? !Value : bool.Parse(value.Trim());
            _callback?.Invoke(Value);
        }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, float startValue, float increment, float min, float max, Action<float> callback) : base(name)
        {
            Value = startValue;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public override void Press(string? value)
        {
            float next = value == null
                ? Value + Increment
                : float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            Value = Math.Clamp(next, MinValue, MaxValue);
            _callback?.Invoke(Value);
        }
    }

    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        private readonly Type _enumType;

        public EnumElement(string name, Enum startValue, Action<Enum> callback) : base(name)
        {
            Value = startValue;
            _enumType = startValue.GetType();
            _callback = callback;
        }

        public Enum Value { get; private set; }

        public override void Press(string? value)
        {
            Array members = Enum.GetValues(_enumType);
            if (value == null)
            {
                int index = Array.IndexOf(members, Value);
                Value = (Enum)members.GetValue((index + 1) % members.Length);
            }
            else
            {
                // Matched against the names, since Enum.Parse would also take numbers and comma lists.
                string name = Array.Find(Enum.GetNames(_enumType), n => string.Equals(n, value.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"'{value}' is not a member of {_enumType.Name}.");
                Value = (Enum)Enum.Parse(_enumType, name);
            }
            _callback?.Invoke(Value);
        }
    }

    /// <summary>Opens a sub page in the real menu; pressing it here does nothing.</summary>
    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(string name, Page page) : base(name) => LinkedPage = page;

        public Page LinkedPage { get; }

        public override void Press(string? value) { }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Success }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification) =>
            Console.WriteLine($"[toast] {notification.Title}: {notification.Message}");
    }
}
