/*
 * The mod's native plug-in for Vulkan, found beside the settings in PluginData. Ready is false where
 * it is not shipped for this system, and Sending then keeps to Unity's way.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VolumetricExplosions
{
    internal static class Native
    {
        static IntPtr handle;
        static bool tried;

        public static bool Ready
        {
            get
            {
                if (!tried)
                {
                    tried = true;
                    string path = Settings.Folder + "PluginData/" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "vsnative.dll" : "libvsnative.so");
                    if (!File.Exists(path) || !NativeLibrary.TryLoad(path, out handle)) handle = IntPtr.Zero;
                }
                return handle != IntPtr.Zero;
            }
        }

        public static IntPtr Symbol(string name)
        {
            IntPtr at;
            return Ready && NativeLibrary.TryGetExport(handle, name, out at) ? at : IntPtr.Zero;
        }

        /// Lets the plug-in go; the next Ready loads it again.
        public static void Drop()
        {
            if (handle != IntPtr.Zero) NativeLibrary.Free(handle);
            handle = IntPtr.Zero;
            tried = false;
        }
    }

    /// Keeps the settings page and settings.cfg together, once a frame.
    internal sealed class PageKeeper : UnityEngine.MonoBehaviour
    {
        void Update() { Page.Tick(); }
    }

    internal sealed class Pad
    {
        public LaunchPadFX fx;
        public UnityEngine.BoxCollider grate;
        public UnityEngine.Transform[] ends;
        public float[] wide, tall, due;
        public int[] lamp;
        public UnityEngine.Vector3 middle, up, axisA, axisB;
        public float halfA, halfB;

        /// Counts down what is due on each emitter, once a frame.
        public void Begin() { for (int i = 0; i < due.Length; i++) due[i] = UnityEngine.Mathf.Max(due[i] - UnityEngine.Time.deltaTime, 0f); }
    }
}
