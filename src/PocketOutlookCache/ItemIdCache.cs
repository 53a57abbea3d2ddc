/*
 * Caches native Pocket Outlook item handles by item OID in ten direct-mapped slots, where each OID
 * can live in only one slot. GetHandle opens a handle on a miss. If the slot holds a different
 * OID, it first releases the old handle, then replaces it. SetHandle stores a handle supplied by
 * the caller under the same replacement rule. ReleaseAll frees each slot with a nonzero handle and
 * marks that slot empty.
 */
using System;

namespace PocketOutlookCache
{
	internal class ItemIdCache
	{
		internal const int SlotCount = 10;
		internal CacheSlot[] Slots;
		public ItemIdCache()
		{
			this.Slots = new CacheSlot[ItemIdCache.SlotCount];
		}
		public IntPtr GetHandle(Microsoft.WindowsMobile.PocketOutlook.ItemId itemId)
		{
			int index = GetSlotIndex(itemId);
			// An ItemId of 0 marks an empty slot, and a slot already holding this OID returns its
			// cached handle without reopening it.
			if (Slots[index].ItemId == 0)
			{
				Slots[index].Handle = OpenHandle(itemId);
				Slots[index].ItemId = itemId.Oid;
			}
			else
				if (Slots[index].ItemId != itemId.Oid)
				{
					OutlookNative.NativeHandleHelper.ReleaseHandle(ref Slots[index].Handle);
					Slots[index].Handle = OpenHandle(itemId);
					Slots[index].ItemId = itemId.Oid;
				}
			return Slots[index].Handle;
		}
		private IntPtr OpenHandle(Microsoft.WindowsMobile.PocketOutlook.ItemId itemId)
		{
			IntPtr item = new IntPtr(0);
			IntPtr handle = new IntPtr(0);
			FolderTypes.FolderKind kind = default(FolderTypes.FolderKind);
			byte result = 0;
			int hr = PoomInterop.OutlookApplication.NativeMethods.GetItemFromOid(OutlookNative.NativeHandleHelper.GetApplication().Pointer, itemId.Oid, ref item);
			// The intermediate item is queried for its kind and handle and is then released; only
			// a query result of 1 counts as success, and anything else ends in the exception
			// below.
			if ((hr == 0) && (item != IntPtr.Zero))
			{
				result = OutlookNative.NativeHandleHelper.ItemMethods.QueryItem(item, ref kind, ref handle);
				OutlookNative.NativeHandleHelper.ReleaseHandle(ref item);
			}
			if (result == 1)
			{
				return handle;
			}
			throw new Microsoft.WindowsMobile.PocketOutlook.PocketOutlookException(StringDecoder.Decode(""));
		}
		public void SetHandle(Microsoft.WindowsMobile.PocketOutlook.ItemId itemId, IntPtr handle)
		{
			int index = GetSlotIndex(itemId);
			if (Slots[index].ItemId == 0)
			{
				Slots[index].Handle = handle;
				Slots[index].ItemId = itemId.Oid;
			}
			else
				if ((Slots[index].ItemId != itemId.Oid) || (Slots[index].Handle != handle))
				{
					OutlookNative.NativeHandleHelper.ReleaseHandle(ref Slots[index].Handle);
					Slots[index].Handle = handle;
					Slots[index].ItemId = itemId.Oid;
				}
		}
		internal void ReleaseAll()
		{
			for (int i = 0; i < ItemIdCache.SlotCount; i++)
			{
				if (Slots[i].Handle != IntPtr.Zero)
				{
					OutlookNative.NativeHandleHelper.ReleaseHandle(ref Slots[i].Handle);
					Slots[i].Handle = IntPtr.Zero;
					Slots[i].ItemId = 0;
				}
			}
		}
		private int GetSlotIndex(Microsoft.WindowsMobile.PocketOutlook.ItemId itemId)
		{
			// Masking to 28 bits keeps the value non-negative, so the modulo always gives 0–9; for
			// example, OID 23 maps to slot 3.
			int hash = itemId.Oid & 0xFFFFFFF;
			return hash % ItemIdCache.SlotCount;
		}
		internal struct CacheSlot
		{
			public int ItemId;
			public IntPtr Handle;
		}
	}
}
