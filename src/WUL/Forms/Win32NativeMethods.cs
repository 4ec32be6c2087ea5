/*
 * Imports user32's FindWindow, which returns a top-level window's handle matched by class name and
 * title.
 */
using System;
using System.Runtime.InteropServices;

namespace WUL.Forms
{
    internal sealed class Win32NativeMethods
    {
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    }
}
