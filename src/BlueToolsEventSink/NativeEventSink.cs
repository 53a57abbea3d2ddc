/*
 * Wraps a native event sink handle from BlueTools.dll and passes that handle to the matching
 * native export for each operation. The wrapper takes the handle at construction and destroys it
 * in its finalizer, so the handle lives until this object is collected. Events come back as raw
 * pointers wrapped in NativeEvent, or as null when the native side returns none.
 */
using System;
using System.Runtime.InteropServices;

namespace BlueToolsEventSink {
    internal class NativeEventSink {
        [DllImport("BlueTools.dll", EntryPoint = "EventSink_Destroy")]
        private extern static void EventSink_Destroy(IntPtr sink);

        [DllImport("BlueTools.dll", EntryPoint = "EventSink_Consume")]
        private extern static IntPtr EventSink_Consume(IntPtr sink);

        /// <summary>
        /// Without a MarshalAs attribute, bool return values and arguments in these imports marshal
        /// as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("BlueTools.dll", EntryPoint = "EventSink_IsEmpty")]
        private extern static bool EventSink_IsEmpty(IntPtr sink);

        [DllImport("BlueTools.dll", EntryPoint = "EventSink_SetConsumeable")]
        private extern static void EventSink_SetConsumeable(IntPtr sink, bool consumeable);

        [DllImport("BlueTools.dll", EntryPoint = "EventSink_IsConsumeable")]
        private extern static bool EventSink_IsConsumeable(IntPtr sink);

        [DllImport("BlueTools.dll", EntryPoint = "EventSink_WaitForEvent")]
        private extern static bool EventSink_WaitForEvent(IntPtr sink);

        [DllImport("BlueTools.dll", EntryPoint = "EventSink_ReleaseEvent")]
        private extern static void EventSink_ReleaseEvent(IntPtr sink);

        private IntPtr sinkHandle;

        public NativeEventSink(IntPtr nativeEventSink) {
            this.sinkHandle = nativeEventSink;
        }

        ~NativeEventSink() {
            // Runs on the finalizer thread when the wrapper is collected. The class has no
            // Dispose, so the native sink is only destroyed by garbage collection.
            NativeEventSink.EventSink_Destroy(this.sinkHandle);
        }

        public BlueToolsEvents.NativeEvent ConsumeEvent() {
            IntPtr p = NativeEventSink.EventSink_Consume(this.sinkHandle);
            // A zero pointer means no event was returned and is mapped to null, so callers must
            // check for null before using the result.
            if(p == IntPtr.Zero) {
                return null;
            }

            return new BlueToolsEvents.NativeEvent(p);
        }

        public bool WaitForEvent() {
            return NativeEventSink.EventSink_WaitForEvent(this.sinkHandle);
        }

        public void ReleaseEvent() {
            NativeEventSink.EventSink_ReleaseEvent(this.sinkHandle);
        }

        public bool IsEmpty { get { return NativeEventSink.EventSink_IsEmpty(this.sinkHandle); } }
        public bool IsConsumeable { get { return NativeEventSink.EventSink_IsConsumeable(this.sinkHandle); } set { NativeEventSink.EventSink_SetConsumeable(this.sinkHandle, value); } }
    }
}
