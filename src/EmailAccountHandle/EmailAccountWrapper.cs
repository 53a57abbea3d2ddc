/*
 * Pairs a PocketOutlook EmailAccount with a native handle and tracks whether the wrapper may still
 * be used. The flag can only be raised while the account reports itself valid, and Dispose
 * releases the handle and clears the flag.
 */
using System;

using Microsoft.WindowsMobile.PocketOutlook;

namespace EmailAccountHandle {
    internal class EmailAccountWrapper : IDisposable {
        bool isValid;

        internal Microsoft.WindowsMobile.PocketOutlook.EmailAccount account;
        internal IntPtr nativeHandle;

        ~EmailAccountWrapper() {
            this.Dispose();
        }

        internal void EnsureValid() {
            // Throws NullReferenceException once the wrapper is invalid, whether Dispose cleared
            // the flag or the account became invalid.
            if(this.IsValidGet == false) {
                throw new NullReferenceException(StringDecoder.Decode("VABoAGkAcwAgAG8AYgBqAGUAYwB0ACAAaQBzACAAbgBvACAAbABvAG" +
                    "4AZwBlAHIAIAB2AGEAbABpAGQALAAgAGkAdAAgAGgAYQBzACAAYgBlAGUAbgAgAGQAZQBsAGUAdABlAGQA"));
            }
        }

        internal bool IsValidGet {
            get {
                if(!this.account.IsValid) {
                    this.isValid = false;
                }
                return this.isValid;
            }
        }

        internal bool IsValidSet {
            set {
                if(!this.account.IsValid) {
                    this.isValid = false;
                    return;
                }
                this.isValid = value;
            }
        }

        public void Dispose() {
            OutlookNative.NativeHandleHelper.ReleaseHandle(ref this.nativeHandle);
            GC.SuppressFinalize(this);
            // This runs after GC.SuppressFinalize. Because the setter checks the account, the flag
            // ends false whether or not the account is still valid.
            this.IsValidSet = false;
        }

    }
}
