/*
 * Wraps a native list of SDP data elements and passes each call to BlueTools.dll. After each call
 * that reads, adds or removes by index, it checks the list's handle with
 * BlueToolsNative.ThrowIfError, so a failure reported there surfaces as an exception.
 */
using System;
using System.Runtime.InteropServices;
using NativeObjectHandle;

namespace BlueToolsInterop
{
	/// <summary>
	/// A native list of SDP data elements: the items of a sequence or alternative.
	/// </summary>
	internal class DataElementList
	{
		[DllImport("BlueTools.dll")]
		private static extern IntPtr DataElementList_Create();

		[DllImport("BlueTools.dll")]
		private static extern int DataElementList_GetCount(IntPtr list);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr DataElementList_Get(IntPtr list, int index);

		[DllImport("BlueTools.dll")]
		private static extern void DataElementList_Add(IntPtr list, IntPtr dataElement);

		[DllImport("BlueTools.dll")]
		private static extern void DataElementList_Remove(IntPtr list, int index);

		private NativeObjectWrapper nativeList;

		/// <summary>
		/// Creates a native list with DataElementList_Create, then wraps it the same way as a
		/// handle passed in from elsewhere.
		/// </summary>
		internal DataElementList() : this(DataElementList_Create())
		{
		}

		internal DataElementList(IntPtr nativeList)
		{
			this.nativeList = new NativeObjectWrapper(nativeList);
		}

		/// <summary>
		/// Gives out the wrapped handle itself, with no new wrapper around it.
		/// </summary>
		internal IntPtr NativeDataElementSequence
		{
			get { return nativeList.Handle; }
		}

		/// <summary>
		/// Asks the native list each time rather than keeping a count, so the value reflects any
		/// Add or Remove at once.
		/// </summary>
		internal int Length
		{
			get { return DataElementList_GetCount(nativeList.Handle); }
		}

		/// <summary>
		/// A new reference to the element at the index, for a <see cref="Privitix.BlueTools.SDP.DataElement"/> to own.
		/// </summary>
		internal IntPtr this[int index]
		{
			get
			{
				IntPtr dataElement = DataElementList_Get(nativeList.Handle, index);
				// The error check runs before the pointer is returned, so on failure the caller
				// never gets the element.
				BlueToolsNative.ThrowIfError(nativeList.Handle);
				return dataElement;
			}
		}

		internal void Add(IntPtr dataElement)
		{
			DataElementList_Add(nativeList.Handle, dataElement);
			BlueToolsNative.ThrowIfError(nativeList.Handle);
		}

		internal void Remove(int index)
		{
			DataElementList_Remove(nativeList.Handle, index);
			BlueToolsNative.ThrowIfError(nativeList.Handle);
		}
	}
}
