// Stand-in for the Pocket Outlook object store of the device, which this machine doesn't have.
// Its items come from a plain text file that the POCKETOUTLOOK_STORE environment variable names,
// read anew at every look-up, one item a line:
//   oid|kind|property id=value|property id=value...
// for example  7|Email|0x3001001F=Work account   (kind: a FolderTypes.FolderKind name;
// 0x3001001F is the display name). Lines starting with # are comments. Handles are numbers that
// the store hands out and takes back; the other files of this folder answer through it.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Microsoft.WindowsMobile.PocketOutlook;

namespace OutlookNative
{
	internal static class PocketOutlookStore
	{
		private static Hashtable handles = new Hashtable();
		private static int lastHandle;

		/// <summary>
		/// The item's line split at '|', or null when the store holds no item with that oid.
		/// </summary>
		internal static string[] FindItem(int oid)
		{
			string path = Environment.GetEnvironmentVariable("POCKETOUTLOOK_STORE");
			if (path == null || !File.Exists(path))
			{
				return null;
			}
			foreach (string line in File.ReadAllLines(path))
			{
				string[] fields = line.Split('|');
				int itemOid;
				if (!line.StartsWith("#") && fields.Length >= 2 && int.TryParse(fields[0].Trim(), out itemOid) && itemOid == oid)
				{
					return fields;
				}
			}
			return null;
		}

		/// <summary>
		/// Hands out a new handle to the target (the application, or an item's oid).
		/// </summary>
		internal static IntPtr Open(object target)
		{
			lock (handles)
			{
				IntPtr handle = new IntPtr(++lastHandle);
				handles[handle] = target;
				return handle;
			}
		}

		/// <summary>
		/// What the handle stands for, or null when it is not open.
		/// </summary>
		internal static object Target(IntPtr handle)
		{
			lock (handles)
			{
				return handles[handle];
			}
		}

		internal static void Close(IntPtr handle)
		{
			lock (handles)
			{
				handles.Remove(handle);
			}
		}

		/// <summary>
		/// The value of a property of the item that the handle stands for, or null when the item
		/// lacks it. A handle that is not open, or whose item is gone, is an error.
		/// </summary>
		internal static string GetProperty(IntPtr handle, uint propertyId)
		{
			object oid = Target(handle);
			string[] item = oid is int ? FindItem((int)oid) : null;
			if (item == null)
			{
				throw new PocketOutlookException("The handle names no item of the store.");
			}
			for (int i = 2; i < item.Length; i++)
			{
				int equals = item[i].IndexOf('=');
				uint id;
				if (equals > 0 && uint.TryParse(item[i].Substring(0, equals).Trim().Replace("0x", ""), NumberStyles.HexNumber, null, out id) && id == propertyId)
				{
					return item[i].Substring(equals + 1);
				}
			}
			return null;
		}
	}
}
