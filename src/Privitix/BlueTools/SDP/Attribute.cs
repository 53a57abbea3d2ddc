/*
 * Wraps SDP attributes and a record's attribute list. An Attribute holds one native attribute and
 * gives its id and a new DataElement wrapper on each read. AttributeList holds no attributes of
 * its own, only the ServiceRecord: Count, the indexer and enumeration each call ToArray, which
 * rereads the record's native list. Add and Remove change the record itself, through
 * InsertAttribute and DeleteAttribute.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using BlueToolsInterop;
using NativeObjectHandle;

namespace Privitix.BlueTools.SDP
{
    /// <summary>
    /// One attribute of a <see cref="ServiceRecord"/>: its id and its value.
    /// </summary>
    public class Attribute
    {
        [DllImport("BlueTools.dll")]
        private static extern IntPtr Attribute_Create(int attributeID, IntPtr dataElement);

        [DllImport("BlueTools.dll")]
        private static extern int Attribute_GetID(IntPtr attribute);

        [DllImport("BlueTools.dll")]
        private static extern IntPtr Attribute_GetDataElement(IntPtr attribute);

        private NativeObjectWrapper nativeAttribute;

        internal Attribute(IntPtr nativeAttribute)
        {
            this.nativeAttribute = new NativeObjectWrapper(nativeAttribute);
        }

        /// <summary>
        /// The native attribute is made from the id and the element's native handle.
        /// </summary>
        internal Attribute(int attributeID, DataElement dataElement) : this(Attribute_Create(attributeID, dataElement.NativeDataElement))
        {
        }

        internal IntPtr GetNativeHandle()
        {
            return nativeAttribute.Handle;
        }

        public int ID
        {
            get { return Attribute_GetID(GetNativeHandle()); }
        }

        public DataElement DataElement
        {
            // Each read makes a new DataElement wrapper, and Value reads through it.
            get { return new DataElement(Attribute_GetDataElement(GetNativeHandle())); }
        }

        public object Value
        {
            get { return DataElement.Value; }
        }
    }

    /// <summary>
    /// The attributes of a <see cref="ServiceRecord"/>, as the record holds them now.
    /// </summary>
    public class AttributeList : IEnumerable
    {
        [DllImport("BlueTools.dll")]
        private static extern int AttributeList_GetCount(IntPtr attributeList);

        [DllImport("BlueTools.dll")]
        private static extern IntPtr AttributeList_Get(IntPtr attributeList, int index);

        private ServiceRecord record;

        internal AttributeList(ServiceRecord record)
        {
            this.record = record;
        }

        private Attribute[] ToArray()
        {
            // The error is checked on the record, not on the list handle the call returned.
            NativeObjectWrapper list = new NativeObjectWrapper(ServiceRecord.ServiceRecord_GetAttributes(record.GetNativeHandle()));
            BlueToolsNative.ThrowIfError(record.GetNativeHandle());
            // The array holds a new Attribute wrapper for each native entry, in the list's order.
            Attribute[] attributes = new Attribute[AttributeList_GetCount(list.Handle)];
            for (int i = 0; i < attributes.Length; i++)
            {
                attributes[i] = new Attribute(AttributeList_Get(list.Handle, i));
            }
            return attributes;
        }

        public int Count
        {
            // Count rereads the whole record, so a loop over Count and the indexer makes 1 + n
            // rereads, and a record changed between calls can shift which attribute an index
            // gives.
            get { return ToArray().Length; }
        }

        public Attribute this[int index]
        {
            get { return ToArray()[index]; }
        }

        /// <summary>
        /// Adds an attribute with the given id and value (a value as <see cref="DataElement.Value"/> takes it).
        /// </summary>
        public void Add(int attributeID, object value)
        {
            DataElement dataElement = new DataElement();
            // The DataElement's type follows from the value, as the Value setter chooses it.
            dataElement.Value = value;
            record.InsertAttribute(new Attribute(attributeID, dataElement));
        }

        /// <summary>
        /// Removes the attribute with the given id; an id the record lacks is an error.
        /// </summary>
        public void Remove(int attributeID)
        {
            Attribute attribute = record.FindAttribute(attributeID);
            // FindAttribute gives null for an id the record lacks, which is turned into an
            // ArgumentException.
            if (attribute == null)
            {
                throw new ArgumentException("No attribute " + attributeID + " in the record.");
            }
            record.DeleteAttribute(attribute);
        }

        public IEnumerator GetEnumerator()
        {
            // Enumeration walks one array read at the start, so changes to the record during the
            // loop do not reach it.
            return ToArray().GetEnumerator();
        }
    }
}
