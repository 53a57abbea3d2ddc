using System;
using System.Runtime.InteropServices;
using NativeObjectHandle;

namespace Privitix.BlueTools
{
	/// <summary>
	/// Base of the stack's devices and services: one native object, released when this wrapper is
	/// collected. Two wrappers of the same native object are equal.
	/// </summary>
	public class Entity
	{
		[DllImport("BlueTools.dll")]
		internal static extern bool Entity_IsRemote(IntPtr entity);

		private NativeObjectWrapper nativeEntity;

		internal Entity(IntPtr nativeEntity)
		{
			this.nativeEntity = new NativeObjectWrapper(nativeEntity);
		}

		internal IntPtr GetNativeHandle()
		{
			return nativeEntity.Handle;
		}

		public override bool Equals(object obj)
		{
			Entity other = obj as Entity;
			return other != null && other.GetNativeHandle() == GetNativeHandle();
		}

		public override int GetHashCode()
		{
			return GetNativeHandle().GetHashCode();
		}
	}
}
