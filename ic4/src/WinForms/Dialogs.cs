using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ic4.WinForms
{
    [Flags]
    public enum PropertyDialogFlags
    {
        Default = 0,
    }

    /// <summary>
    /// The native library's device and property dialogs, shown modal to a WinForms window.
    /// </summary>
    public static class Dialogs
    {
        [DllImport("ic4core", EntryPoint = "ic4_gui_grabber_select_device")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GuiGrabberSelectDevice(IntPtr parent_window, IntPtr grabber);

        [DllImport("ic4core", EntryPoint = "ic4_gui_grabber_show_device_properties")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GuiGrabberShowDeviceProperties(IntPtr parent_window, IntPtr grabber, int flags, string category, string title, int initial_visibility, string initial_filter);

        /// <summary>
        /// Lets the user pick a camera and opens it in the grabber. False means the dialog was
        /// cancelled; the grabber is then left as it was.
        /// </summary>
        public static bool ShowDeviceDialog(Grabber grabber, IWin32Window parent)
        {
            if (grabber == null)
            {
                throw new ArgumentNullException(nameof(grabber));
            }
            return GuiGrabberSelectDevice(parent?.Handle ?? IntPtr.Zero, grabber.Handle);
        }

        /// <summary>
        /// Shows the properties of the grabber's open device. Category, title and filter may be
        /// null. False means the dialog was cancelled.
        /// </summary>
        public static bool ShowDevicePropertyDialog(Grabber grabber, IWin32Window parent, PropertyDialogFlags flags, string category, string title, PropertyVisibility initialVisibility, string initialFilter)
        {
            if (grabber == null)
            {
                throw new ArgumentNullException(nameof(grabber));
            }
            return GuiGrabberShowDeviceProperties(parent?.Handle ?? IntPtr.Zero, grabber.Handle, (int)flags, category, title, (int)initialVisibility, initialFilter);
        }
    }
}
