// Stand-in for the device's Pocket Outlook library and its native interop, which this machine
// doesn't have: only the members the library calls, answered from PocketOutlookStore.
using System;
using Microsoft.WindowsMobile.PocketOutlook;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	/// <summary>
	/// The id of an item of the store.
	/// </summary>
	public class ItemId
	{
		private int oid;

		public ItemId(int oid)
		{
			this.oid = oid;
		}

		public int Oid
		{
			get { return oid; }
		}
	}

	/// <summary>
	/// An e-mail account of the store; valid while the store holds its item.
	/// </summary>
	public class EmailAccount
	{
		private ItemId itemId;

		internal EmailAccount(ItemId itemId)
		{
			this.itemId = itemId;
		}

		public bool IsValid
		{
			get { return OutlookNative.PocketOutlookStore.FindItem(itemId.Oid) != null; }
		}
	}

	public class PocketOutlookException : Exception
	{
		public PocketOutlookException(string message) : base(message)
		{
		}
	}
}

namespace App.PocketOutlook
{
	/// <summary>
	/// Notifies of changes to an item; the library holds one as a field only.
	/// </summary>
	internal class ItemNotifier
	{
	}
}

namespace FolderTypes
{
	/// <summary>
	/// The kind of folder an item belongs to.
	/// </summary>
	internal enum FolderKind
	{
		Contacts,
		Calendar,
		Tasks,
		Email,
	}
}

namespace PimInterop
{
	internal static class NativeMethods
	{
		/// <summary>
		/// Reads a property of the item that the handle stands for.
		/// </summary>
		internal static string GetProperty(nint handle, uint propId)
		{
			return OutlookNative.PocketOutlookStore.GetProperty(handle, propId);
		}
	}
}

namespace PoomInterop
{
	/// <summary>
	/// The Pocket Outlook application: the store's session.
	/// </summary>
	internal class OutlookApplication
	{
		private IntPtr pointer = OutlookNative.PocketOutlookStore.Open(typeof(OutlookApplication));

		internal IntPtr Pointer
		{
			get { return pointer; }
		}

		internal static class NativeMethods
		{
			/// <summary>
			/// Opens the item with the oid: 0 and a handle in item when found, else an error.
			/// </summary>
			internal static int GetItemFromOid(IntPtr app, int oid, ref IntPtr item)
			{
				if (OutlookNative.PocketOutlookStore.Target(app) != (object)typeof(OutlookApplication) || OutlookNative.PocketOutlookStore.FindItem(oid) == null)
				{
					return unchecked((int)0x80070490);
				}
				item = OutlookNative.PocketOutlookStore.Open(oid);
				return 0;
			}
		}
	}
}

namespace OutlookNative
{
	internal static class NativeHandleHelper
	{
		private static PoomInterop.OutlookApplication application;

		internal static PoomInterop.OutlookApplication GetApplication()
		{
			lock (typeof(NativeHandleHelper))
			{
				if (application == null)
				{
					application = new PoomInterop.OutlookApplication();
				}
				return application;
			}
		}

		/// <summary>
		/// Closes the handle and sets it to zero.
		/// </summary>
		internal static void ReleaseHandle(ref IntPtr handle)
		{
			PocketOutlookStore.Close(handle);
			handle = IntPtr.Zero;
		}

		internal static class ItemMethods
		{
			/// <summary>
			/// Gives the kind of an open item and a handle of its own: 1 when found, else 0.
			/// </summary>
			internal static byte QueryItem(IntPtr item, ref FolderTypes.FolderKind kind, ref IntPtr handle)
			{
				object oid = PocketOutlookStore.Target(item);
				string[] fields = oid is int ? PocketOutlookStore.FindItem((int)oid) : null;
				if (fields == null)
				{
					return 0;
				}
				kind = (FolderTypes.FolderKind)Enum.Parse(typeof(FolderTypes.FolderKind), fields[1].Trim());
				handle = PocketOutlookStore.Open(oid);
				return 1;
			}
		}
	}
}
