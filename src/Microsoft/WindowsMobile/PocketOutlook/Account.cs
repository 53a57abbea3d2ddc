/*
 * Wraps a native account handle, reads the account's name through a property lookup on that
 * handle, and tracks open and disposed flags. Disposal releases the handle and marks the account
 * closed.
 */
using System;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	public class Account : IDisposable
	{
		internal nint nativeAccount;

		internal App.PocketOutlook.ItemNotifier handle;

		private bool isOpen;

		private bool isDisposed;

		private ItemId itemId;

		~Account()
		{
			Dispose(false);
		}

		internal bool GetIsOpen()
		{
			return isOpen;
		}

		internal void SetIsOpen(bool value)
		{
			isOpen = value;
		}

		internal bool GetIsDisposed()
		{
			return isDisposed;
		}

		internal void SetIsDisposed(bool value)
		{
			isDisposed = value;
		}

		public string Name
		{
			get
			{
				return PimInterop.NativeMethods.GetProperty(nativeAccount, 805371935u);
			}
		}

		internal ItemId GetItemId()
		{
			return itemId;
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The first call releases the native handle and clears the open flag. Any later call
		/// throws ObjectDisposedException instead of returning. Dispose() also suppresses
		/// finalization, so the finalizer does not run this again.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!isDisposed)
			{
				isDisposed = true;
				OutlookNative.NativeHandleHelper.ReleaseHandle(ref nativeAccount);
				SetIsOpen(value: false);
				return;
			}
			throw new ObjectDisposedException(StringDecoder.Decode("QQBjAGMAbwB1AG4AdAA="), "");
		}
	}
}
