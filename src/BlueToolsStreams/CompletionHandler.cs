/*
 * Holds an async result for a ServiceStream. When its event fires, it passes itself to that
 * stream's CompleteOperation so the stream can finish the matching operation.
 */
using System;
using System.Windows.Forms;

using Privitix.BlueTools;

namespace BlueToolsStreams {
    internal class CompletionHandler {
        internal BlueToolsAsyncResult Result;
        private ServiceStream stream;

        internal CompletionHandler(ServiceStream owner) {
            stream = owner;
        }

        internal void OnCompleted(object sender, EventArgs e) {
            stream.CompleteOperation(this);
        }
    }
}
