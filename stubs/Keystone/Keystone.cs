// Stands in for the settings-page assembly that mods find by name: a window of pages that keeps the controls
// it is given and draws nothing, and Motion, which carries things along with a vessel between physics steps.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        /// <summary>Stub only: the pages registered, in order.</summary>
        public static readonly List<Page> Pages = new List<Page>();

        public static Page Register(string name, string version, string about)
        {
            Page p = new Page { Name = name, Version = version, About = about };
            Pages.Add(p);
            return p;
        }
    }

    /// <summary>A control on a page; setting its Value from the page raises the page's Changed.</summary>
    public class Control<T>
    {
        internal Page page;
        public string Key, Label, Help, Part;
        T value;
        public T Value { get { return value; } set { this.value = value; } }

        /// <summary>Stub only: what a player's click or drag does: sets the value and tells the page.</summary>
        public void Set(T to) { value = to; page.Tell(); }
    }

    public sealed class Page
    {
        public string Name, Version, About;
        public readonly List<object> Controls = new List<object>();
        public readonly List<string> Keys = new List<string>();
        public Func<string> Status;
        public Control<bool> Switch { get; set; }
        public event Action Changed;
        string part = "simple";

        C Add<C>(C c) { Controls.Add(c); return c; }
        internal void Tell() { if (Changed != null) Changed(); }

        public Control<bool> Toggle(string key, string label, bool value, string help)
        { return Add(new Control<bool> { page = this, Key = key, Label = label, Help = help, Part = part, Value = value }); }

        public Control<float> Slider(string key, string label, float value, float least, float most, string unit, int places, string help)
        { return Add(new Control<float> { page = this, Key = key, Label = label, Help = help, Part = part, Value = Mathf.Clamp(value, least, most) }); }

        public Control<int> Choice(string key, string label, int value, string[] words, string help)
        { return Add(new Control<int> { page = this, Key = key, Label = label, Help = help, Part = part, Value = Mathf.Clamp(value, 0, words.Length - 1) }); }

        public void Heading(string text) { Controls.Add(text); }
        public void Advanced() { part = "advanced"; }
        public void Simple() { part = "simple"; }
        public void Uses(KeyCode key, bool inFlight, string what) { Keys.Add(key + ": " + what); }
    }

    /// <summary>Where a vessel is drawn this frame against where physics last put it.</summary>
    public static class Motion
    {
        static float Ahead { get { return Mathf.Max(Time.time - Time.fixedTime, 0f); } }

        public static bool Now { get { return HighLogic.LoadedSceneIsFlight; } }

        public static Vector3 AheadOf(Vessel v)
        {
            Rigidbody rb = v != null && v.rootPart != null ? v.rootPart.Rigidbody : null;
            return rb != null ? rb.velocity * Ahead : Vector3.zero;
        }

        public static Vector3 CarryWith(Vessel v, Vector3 at) { return at + AheadOf(v); }

        public static Quaternion TurnWith(Vessel v, Quaternion turn)
        {
            Rigidbody rb = v != null && v.rootPart != null ? v.rootPart.Rigidbody : null;
            return rb != null ? Quaternion.Euler(rb.angularVelocity * (Mathf.Rad2Deg * Ahead)) * turn : turn;
        }
    }
}
