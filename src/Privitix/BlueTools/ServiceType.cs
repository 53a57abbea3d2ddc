/*
 * Holds the UUID data element of a service class, either built from a Guid or wrapping a native
 * element. Equality and hashing go through the Guid read back from the element.
 */
using System;
using Privitix.BlueTools.SDP;

namespace Privitix.BlueTools
{
	/// <summary>
	/// A service class id: the UUID data element that names a kind of service.
	/// </summary>
	public class ServiceType
	{
		private DataElement dataElement;

		public ServiceType(Guid guid)
		{
			dataElement = new DataElement(DataType.UniversallyUniqueIdentifier, 16);
			dataElement.GuidValue = guid;
		}

		internal ServiceType(IntPtr nativeDataElement)
		{
			dataElement = new DataElement(nativeDataElement);
		}

		public Guid GUID
		{
			get { return dataElement.GuidValue; }
		}

		internal IntPtr NativeDataElement
		{
			get { return dataElement.NativeDataElement; }
		}

		public override bool Equals(object obj)
		{
			// Two instances holding different native elements compare equal when their Guids
			// match, e.g. one built from a Guid and one wrapped from a record.
			ServiceType other = obj as ServiceType;
			return other != null && other.GUID.Equals(GUID);
		}

		public override int GetHashCode()
		{
			return GUID.GetHashCode();
		}
	}
}
