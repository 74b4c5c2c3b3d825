using System;
using System.Runtime.InteropServices;

namespace PeldeVo
{
    /// <summary>
    /// A live DWM thumbnail of a game window drawn inside the launcher's window. The thumbnail
    /// stays registered until <see cref="Dispose"/>, a failed update, or the source window closing.
    /// </summary>
    public sealed class DwmThumb : IDisposable
    {
        private const int DWM_TNP_RECTDESTINATION = 0x00000001;
        private const int DWM_TNP_OPACITY = 0x00000004;
        private const int DWM_TNP_VISIBLE = 0x00000008;
        private const int DWM_TNP_SOURCECLIENTAREAONLY = 0x00000010;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>Field for field the native DWM_THUMBNAIL_PROPERTIES.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DWM_THUMBNAIL_PROPERTIES
        {
            public int dwFlags;
            public RECT rcDestination;
            public RECT rcSource;
            public byte opacity;
            [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
            [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref DWM_THUMBNAIL_PROPERTIES props);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUnregisterThumbnail(IntPtr thumb);

        private readonly IntPtr _sourceHwnd;
        private IntPtr _thumb;

        /// <summary>
        /// Registers a thumbnail of <paramref name="sourceHwnd"/> in
        /// <paramref name="destinationHwnd"/>; check <see cref="Ok"/> for the outcome (it fails,
        /// e.g., when desktop composition is off).
        /// </summary>
        public DwmThumb(IntPtr destinationHwnd, IntPtr sourceHwnd)
        {
            _sourceHwnd = sourceHwnd;
            if (DwmRegisterThumbnail(destinationHwnd, sourceHwnd, out _thumb) != 0) _thumb = IntPtr.Zero;
        }

        /// <summary>The thumbnail is registered and its source window still exists.</summary>
        public bool Ok
        {
            get { return _thumb != IntPtr.Zero && GameWindowHelper.IsWindow(_sourceHwnd); }
        }

        /// <summary>
        /// Shows the source's client area at the given device-pixel rectangle of the destination
        /// window, or hides it. A rejected update releases the thumbnail, so <see cref="Ok"/>
        /// turns false and the owner registers a new one.
        /// </summary>
        public void Place(int left, int top, int width, int height, bool visible)
        {
            if (_thumb == IntPtr.Zero) return;
            var props = new DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = DWM_TNP_RECTDESTINATION | DWM_TNP_OPACITY | DWM_TNP_VISIBLE | DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new RECT { Left = left, Top = top, Right = left + width, Bottom = top + height },
                opacity = 255,
                fVisible = visible,
                fSourceClientAreaOnly = true
            };
            if (DwmUpdateThumbnailProperties(_thumb, ref props) != 0) Dispose();
        }

        /// <summary>Brings the game window shown by this thumbnail to the front.</summary>
        public void FocusSourceWindow()
        {
            GameWindowHelper.Focus(_sourceHwnd);
        }

        /// <summary>Unregisters the thumbnail; calling it again does nothing.</summary>
        public void Dispose()
        {
            if (_thumb == IntPtr.Zero) return;
            DwmUnregisterThumbnail(_thumb);
            _thumb = IntPtr.Zero;
        }
    }
}
