/*
 * Holds a native object handle from BlueTools.dll and exposes it read-only. When the wrapper is
 * finalized it passes the handle to Object_Destroy and ignores the returned status.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsMobile.PocketOutlook;

namespace NativeObjectHandle {
    internal class NativeObjectWrapper {
        [DllImport("BlueTools.dll", EntryPoint = "Object_Destroy")]
        public extern static int Object_Destroy(IntPtr handle);

        private IntPtr handle = IntPtr.Zero;

        internal NativeObjectWrapper(IntPtr handle) { this.handle = handle; }

        ~NativeObjectWrapper() {
            Object_Destroy(handle);
        }

        internal IntPtr Handle { get { return handle; } }
    }
}
