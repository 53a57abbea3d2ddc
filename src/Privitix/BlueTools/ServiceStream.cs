/*
 * Adapts a native provider handle to Stream. Read and Write call the provider synchronously and
 * then check for errors; seeking is not supported. BeginRead and BeginWrite run the same
 * synchronous call on a thread-pool worker. They keep the count or the exception in a
 * BlueToolsAsyncResult, whose event is set once the worker reports back. EndRead and EndWrite wait
 * on that event and rethrow any stored exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BlueToolsInterop;
using BlueToolsStreams;
using NativeObjectHandle;

namespace Privitix.BlueTools
{
	/// <summary>
	/// The data stream of a <see cref="Session"/>, read and written through the session's provider.
	/// Closing or collecting it leaves the connection open; <see cref="Session.Close"/> ends it.
	/// </summary>
	internal class ServiceStream : Stream
	{
		/// <summary>
		/// The [In, Out] on the buffer asks the marshaller to carry the bytes the native side
		/// writes back into the managed array.
		/// </summary>
		[DllImport("BlueTools.dll")]
		private static extern int Provider_Read(IntPtr provider, [In, Out] byte[] buffer, int offset, int count);

		[DllImport("BlueTools.dll")]
		private static extern int Provider_Write(IntPtr provider, byte[] buffer, int offset, int count);

		private NativeObjectWrapper provider;

		internal ServiceStream(IntPtr nativeProvider)
		{
			provider = new NativeObjectWrapper(nativeProvider);
		}

		public override bool CanRead { get { return true; } }

		public override bool CanWrite { get { return true; } }

		public override bool CanSeek { get { return false; } }

		/// <summary>
		/// Length and Position throw, as Stream expects when CanSeek is false.
		/// </summary>
		public override long Length { get { throw new NotSupportedException(); } }

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Blocks until data arrives; a closed connection throws <see cref="ObjectDisposedException"/>.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			// The provider's count is returned unchanged; ObexPacketReader.ReadBytes treats a
			// count of zero or less as the stream ending inside a packet.
			int read = Provider_Read(provider.Handle, buffer, offset, count);
			BlueToolsNative.ThrowIfError(provider.Handle);
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Provider_Write's int result is not read; only ThrowIfError reports a problem.
			Provider_Write(provider.Handle, buffer, offset, count);
			BlueToolsNative.ThrowIfError(provider.Handle);
		}

		public override void Flush()
		{
			// Write hands every byte to the provider before it returns, so nothing is held here.
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// The worker fills the caller's buffer, so its contents are complete only after
			// EndRead returns.
			return BeginOperation(delegate { return Read(buffer, offset, count); }, callback, state);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			return EndOperation(asyncResult);
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// Returns count only so that writes share EndOperation with reads; EndWrite discards
			// it.
			return BeginOperation(delegate { Write(buffer, offset, count); return count; }, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			EndOperation(asyncResult);
		}

		/// <summary>
		/// Runs the operation on a worker; its <see cref="CompletionHandler"/> reports back to
		/// <see cref="CompleteOperation"/>.
		/// </summary>
		private IAsyncResult BeginOperation(Func<int> operation, AsyncCallback callback, object state)
		{
			// Each operation gets its own handler and result, so overlapping operations keep
			// separate counts and errors.
			CompletionHandler handler = new CompletionHandler(this);
			handler.Result = new BlueToolsAsyncResult(callback, state);
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					handler.Result.Count = operation();
				}
				catch (Exception e)
				{
					// The exception is caught on the worker, because an unhandled one on a pool
					// thread would end the process; EndOperation rethrows it on the caller's
					// thread.
					handler.Result.Error = e;
				}
				// Count or Error is set before completion is reported, so a waiter woken by it
				// reads the final values.
				handler.OnCompleted(this, EventArgs.Empty);
			});
			return handler.Result;
		}

		private int EndOperation(IAsyncResult asyncResult)
		{
			BlueToolsAsyncResult result = (BlueToolsAsyncResult)asyncResult;
			// Waits with no limit; ObexPacketReader.Read waits on AsyncWaitHandle with its own
			// timeout before it calls EndRead.
			result.AsyncWaitHandle.WaitOne();
			if (result.Error != null)
			{
				throw result.Error;
			}
			return result.Count;
		}

		internal void CompleteOperation(CompletionHandler handler)
		{
			handler.Result.Complete();
		}
	}

	/// <summary>
	/// The pending read or write of a <see cref="ServiceStream"/>.
	/// </summary>
	internal class BlueToolsAsyncResult : IAsyncResult
	{
		internal int Count;
		internal Exception Error;
		private AsyncCallback callback;
		private object state;
		private ManualResetEvent completed = new ManualResetEvent(false);

		internal BlueToolsAsyncResult(AsyncCallback callback, object state)
		{
			this.callback = callback;
			this.state = state;
		}

		public object AsyncState { get { return state; } }

		public WaitHandle AsyncWaitHandle { get { return completed; } }

		public bool CompletedSynchronously { get { return false; } }

		/// <summary>
		/// Polls the event with a zero timeout, so it never blocks.
		/// </summary>
		public bool IsCompleted { get { return completed.WaitOne(0, false); } }

		internal void Complete()
		{
			// The event is set before the callback runs, so a callback that calls EndRead or
			// EndWrite returns at once.
			completed.Set();
			if (callback != null)
			{
				callback(this);
			}
		}
	}
}
