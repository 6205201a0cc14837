/*
 * Applies a blur or acrylic accent to a window through SetWindowCompositionAttribute. Each method
 * fills an AccentPolicy and copies it into an unmanaged buffer. It then passes that buffer, the
 * WCA_ACCENT_POLICY attribute and the buffer size in WindowCompositionAttributeData, and frees the
 * buffer after the call. The struct fields are marshaled in declaration order, so their order must
 * stay as written.
 */
using System;
using System.Runtime.InteropServices;

namespace DORMEVEL.WinForms.Helper
{
    public static class WinAPI
    {
        // Enable Acrylic Blur
        const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
        const int ACCENT_ENABLE_BLURBEHIND = 3;
        const int ACCENT_ENABLE_GRADIENT = 1;
        const int ACCENT_DISABLED = 0;
        const int WCA_ACCENT_POLICY = 19;

        /// <summary>
        /// Four ints in sequence, so the marshaled size is 16 bytes.
        /// </summary>
        struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(
            IntPtr hwnd,
            ref WindowCompositionAttributeData data
        );

        public static void ApplyAcrylic(IntPtr handle, byte opacity = 180)
        {
            try
            {
                var accent = new AccentPolicy
                {
                    AccentState = ACCENT_ENABLE_ACRYLICBLURBEHIND,
                    AccentFlags = 2,
                    GradientColor = (opacity << 24) | 0xFFFFFF
                };

                int sizeOfData = Marshal.SizeOf(accent);

                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    SizeOfData = sizeOfData,
                    Data = Marshal.AllocHGlobal(sizeOfData)
                };

                // False because the buffer is newly allocated and holds no earlier structure to
                // clean up.
                Marshal.StructureToPtr(accent, data.Data, false);
                SetWindowCompositionAttribute(handle, ref data);
                Marshal.FreeHGlobal(data.Data);
            }
            catch { }
        }

        /// <summary>
        /// Only AccentState is set, and the other fields stay zero. Unlike ApplyAcrylic, exceptions
        /// here reach the caller.
        /// </summary>
        public static void ApplyBlur(IntPtr handle)
        {
            var accent = new AccentPolicy
            {
                AccentState = ACCENT_ENABLE_BLURBEHIND
            };

            int sizeOfData = Marshal.SizeOf(accent);

            var data = new WindowCompositionAttributeData
            {
                Attribute = WCA_ACCENT_POLICY,
                SizeOfData = sizeOfData,
                Data = Marshal.AllocHGlobal(sizeOfData)
            };

            Marshal.StructureToPtr(accent, data.Data, false);
            SetWindowCompositionAttribute(handle, ref data);
            Marshal.FreeHGlobal(data.Data);
        }
    }
}
