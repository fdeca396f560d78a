/*
 * Wraps a raw window handle, fixed at construction, as an IWin32Window for Windows Forms.
 */
using System;
using System.Windows.Forms;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    public class Win32Window : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; private set; }

        public Win32Window(IntPtr aWindowHandle)
        {
            this.Handle = aWindowHandle;
        }
    }
}
