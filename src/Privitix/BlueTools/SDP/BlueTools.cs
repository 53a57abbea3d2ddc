/*
 * Wraps native SDP objects (data elements, service records, servers and services) in managed
 * classes that hold a raw pointer and forward each get or set to a native export. Most native
 * calls are followed by BlueToolsNative.ThrowIfError on the same handle, so native failures
 * surface as exceptions right after the call. DataElement is the core conversion point: its Value
 * property maps between native typed elements and boxed .NET values and recurses through sequences
 * and alternatives, and ServiceRecord and ServiceClassIDList are built on top of it. Each wrapper
 * that has a finalizer destroys its native handle when it is collected.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using BlueToolsInterop;

namespace Privitix.BlueTools.SDP
{
    /// <summary>
    /// Managed view of one native SDP data element; the element's type and byte size are queried
    /// from native code on each access rather than cached.
    /// </summary>
    public class DataElement
    {
        /// <summary>
        /// Owned native handle; the finalizer passes it to DataElement_Destroy, so it must not be
        /// shared with another wrapper that also finalizes it.
        /// </summary>
        private IntPtr nativeDataElement;

        [DllImport("BlueTools.dll")] private static extern IntPtr DataElement_Create(int dataType, int length);
        [DllImport("BlueTools.dll")] private static extern IntPtr DataElement_CreateEmpty( );
        [DllImport("BlueTools.dll")] private static extern void DataElement_Destroy(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern int DataElement_GetSize(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern int DataElement_GetType(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern bool DataElement_GetBooleanValue(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern bool DataElement_SetBooleanValue(IntPtr dataElement, bool value);
        [DllImport("BlueTools.dll")] private static extern int DataElement_GetInt8(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetInt8(IntPtr dataElement, int value);
        [DllImport("BlueTools.dll")] private static extern int DataElement_GetInt16(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetInt16(IntPtr dataElement, int value);
        [DllImport("BlueTools.dll")] private static extern int DataElement_GetInt32(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetInt32(IntPtr dataElement, int value);
        [DllImport("BlueTools.dll")] private static extern long DataElement_GetInt64(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetInt64(IntPtr dataElement, long value);
        [DllImport("BlueTools.dll")] private static extern byte DataElement_GetUInt8(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetUInt8(IntPtr dataElement, byte value);
        [DllImport("BlueTools.dll")] private static extern uint DataElement_GetUInt16(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetUInt16(IntPtr dataElement, uint value);
        [DllImport("BlueTools.dll")] private static extern uint DataElement_GetUInt32(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetUInt32(IntPtr dataElement, uint value);
        [DllImport("BlueTools.dll")] private static extern ulong DataElement_GetUInt64(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetUInt64(IntPtr dataElement, ulong value);
        [DllImport("BlueTools.dll")] private static extern void DataElement_GetGUID(IntPtr dataElement, [In, Out] byte[] bytes);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetGUID(IntPtr dataElement, byte[] bytes);
        [DllImport("BlueTools.dll")] private static extern IntPtr DataElement_GetStringValue(IntPtr dataElement);
        [DllImport("BlueTools.dll", CharSet=CharSet.Unicode)] private static extern void DataElement_SetStringValue(IntPtr dataElement, string value);
        [DllImport("BlueTools.dll")] private static extern IntPtr DataElement_GetSequenceValue(IntPtr dataElement);
        /// <summary>
        /// The second argument is the native list handle taken from
        /// DataElementList.NativeDataElementSequence, not a count, despite its parameter name.
        /// </summary>
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetSequenceValue(IntPtr dataElement, IntPtr size);
        [DllImport("BlueTools.dll")] private static extern IntPtr DataElement_GetAlternativeValue(IntPtr dataElement);
        [DllImport("BlueTools.dll")] private static extern void DataElement_SetAlternativeValue(IntPtr dataElement, IntPtr size);
        [DllImport("BlueTools.dll")] private static extern IntPtr DataElement_GetURLValue(IntPtr dataElement);
        [DllImport("BlueTools.dll", CharSet=CharSet.Unicode)] private static extern void DataElement_SetURLValue(IntPtr dataElement, string value);

        /// <summary>
        /// Wraps an existing native pointer as given, without creating a new element; this
        /// wrapper's finalizer will later destroy that pointer.
        /// </summary>
        internal DataElement(IntPtr nativeDataElement)
        {
            this.nativeDataElement = nativeDataElement;
        }

        /// <summary>
        /// Creates a native element of the given type and length; the enum is passed to native code
        /// as its integer value.
        /// </summary>
        internal DataElement(DataType dataType, int length)
        {
            this.nativeDataElement = DataElement_Create((int) dataType, length);
        }

        /// <summary>
        /// Creates an untyped native element; the sequence and alternative setters fill one of
        /// these through Value, which gives it its type.
        /// </summary>
        internal DataElement()
        {
            this.nativeDataElement = DataElement_CreateEmpty();
        }

        internal IntPtr NativeDataElement
        {
            get
            {
                return nativeDataElement;
            }
        }

        /// <summary>
        /// Releases the native element when the wrapper is collected; there is no Dispose, so
        /// release timing depends on the garbage collector.
        /// </summary>
        ~DataElement()
        {
            DataElement_Destroy(nativeDataElement);
        }

        public DataType DataType
        {
            get
            {
                int dataType = DataElement_GetType(nativeDataElement);
                return (DataType) dataType;
            }
        }
      
        /// <summary>
        /// Converts between the native element and a boxed .NET value; reading dispatches on
        /// DataType and, for integers, on Size, while writing dispatches on the runtime type of the
        /// assigned value.
        /// </summary>
        public object Value
        {
            get
            {
                // For integer types the byte size picks the accessor: an UnsignedInteger of Size 4
                // returns a boxed uint from UInt32Value, and a SignedInteger of Size 2 returns a
                // boxed int from Int16Value, because every signed accessor returns int or long.
                // Sizes other than 1, 2, 4 or 8 throw ApplicationException.
                switch (this.DataType)
                {
                    case DataType.Boolean:
                        return this.BooleanValue;
                    case DataType.DataElementAlternative:
                        return this.AlternativeValue;
                    // Sequences and alternatives come back as object[] whose items are themselves
                    // converted through Value, so nested sequences become nested arrays.
                    case DataType.DataElementSequence:
                        return this.SequenceValue;
                    case DataType.Null:
                        return null;
                    case DataType.SignedInteger:
                        switch (this.Size)
                        {
                            case 1: return this.Int8Value;
                            case 2: return this.Int16Value;
                            case 4: return this.Int32Value;
                            case 8: return this.Int64Value;
                            default: throw new ApplicationException();
                        }
                    case DataType.String:
                        return this.StringValue;
                    case DataType.UniversallyUniqueIdentifier:
                        return this.GuidValue;
                    case DataType.UnsignedInteger:
                        switch (this.Size)
                        {
                            case 1: return this.UInt8Value;
                            case 2: return this.UInt16Value;
                            case 4: return this.UInt32Value;
                            case 8: return this.UInt64Value;
                            default: throw new ApplicationException();
                        }
                    case DataType.UniversalResourceLocator:
                        return this.URLValue;
                }
                // Reached only when the native type code matches none of the cases above.
                throw new ApplicationException("Internal error - Unknown DataType");
            }
            // Accepts bool, object[], short, int, long, byte, ushort, uint, ulong, string and
            // Guid; any other non-null type throws SdpException before native code is called. A
            // null value skips all typed setters and only runs the error check.
            set
            {
                if (value != null)
                {          
                    if (value is bool)
                    {
                        this.BooleanValue = (bool)value;
                    }
                    else if (value is object[])
                    {
                        // An object[] becomes a native sequence; the alternative form is never
                        // chosen by this setter, only by assigning AlternativeValue directly.
                        this.SequenceValue = (object[])value;
                    }
                    else if (value is Int16)
                    {
                        // Each case assigns through the typed property, which already runs its own
                        // error check; the check after the if-chain then runs once more.
                        this.Int16Value = (Int16)value;
                    }
                    else if (value is Int32)
                    {
                        this.Int32Value = (Int32)value;
                    }
                    else if (value is Int64)
                    {
                        this.Int64Value = (Int64)value;
                    }
                    else if (value is byte)
                    {
                        this.UInt8Value = (byte)value;
                    }
                    else if (value is UInt16)
                    {
                        this.UInt16Value = (UInt16)value;
                    }
                    else if (value is UInt32)
                    {
                        this.UInt32Value = (UInt32)value;
                    }
                    else if (value is UInt64)
                    {
                        this.UInt64Value = (UInt64)value;
                    }
                    else if (value is string)
                    {
                        this.StringValue = (string)value;
                    }
                    else if (value is Guid)
                    {
                        this.GuidValue = (Guid)value;
                    }
                    else
                    {
                        throw new SdpException(ErrorCode.InvalidSdpType, "Unknown .Net Type: " + value.GetType().Name + StringDecoder.Decode("JwAgAHQAbwAgAFMARABQACAAdAB5AHAAZQA="));
                    }
                }

                // Runs for every branch, including a null value, so an error left on the handle by
                // an earlier call is also reported here.
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        /// <summary>
        /// Byte length of the element's payload as native code reports it; Value uses it to choose
        /// the integer width.
        /// </summary>
        public int Size
        {
            get
            {
                return DataElement_GetSize(nativeDataElement);
            }
        }

        /// <summary>
        /// The typed accessors below share one pattern: call the native getter or setter, then
        /// raise any error recorded on the handle, so a type or size mismatch becomes an exception
        /// instead of a silent value.
        /// </summary>
        public bool BooleanValue
        {
            get
            {
                bool ret = DataElement_GetBooleanValue(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetBooleanValue(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public int Int8Value
        {
            get
            {
                int ret = DataElement_GetInt8(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetInt8(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public int Int16Value
        {
            get
            {
                int ret = DataElement_GetInt16(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetInt16(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public int Int32Value
        {
            get
            {
                int ret = DataElement_GetInt32(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetInt32(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public long Int64Value
        {
            get
            {
                long ret = DataElement_GetInt64(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetInt64(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        /// <summary>
        /// Exposed as uint although the native value is one byte, so reads always fall in 0 to 255.
        /// </summary>
        public uint UInt8Value
        {
            get
            {
                uint ret = DataElement_GetUInt8(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                // The cast keeps only the low 8 bits: assigning 300 stores 44 (300 minus 256).
                DataElement_SetUInt8(nativeDataElement, (byte)value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public uint UInt16Value
        {
            get
            {
                uint ret = DataElement_GetUInt16(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetUInt16(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public uint UInt32Value
        {
            get
            {
                uint ret = DataElement_GetUInt32(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetUInt32(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        public ulong UInt64Value
        {
            get
            {
                ulong ret = DataElement_GetUInt64(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetUInt64(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        /// <summary>
        /// The getter fills a 16-byte buffer natively and builds the Guid with the byte[]
        /// constructor; the setter sends Guid.ToByteArray, which uses the same byte layout, so a
        /// value written here reads back unchanged.
        /// </summary>
        public Guid GuidValue
        {
            get
            {
                byte[] bytes = new byte[16];
                // Pins the buffer so native code writes into a fixed address; the handle is freed
                // before the Guid is built, because only the copied bytes are used afterwards.
                GCHandle gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                DataElement_GetGUID(nativeDataElement, bytes);
                gcHandle.Free();
                return new Guid(bytes);
            }
            set
            {
                DataElement_SetGUID(nativeDataElement, value.ToByteArray());
            }
        }

        /// <summary>
        /// The native getter returns an allocated string pointer; ReadAndFreeString copies it into
        /// a managed string and releases it before the error check runs.
        /// </summary>
        public string StringValue
        {
            get
            {
                IntPtr nativeString = DataElement_GetStringValue(nativeDataElement);
                string ret = BlueToolsNative.ReadAndFreeString(nativeString);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetStringValue(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }

        /// <summary>
        /// Reading converts the native list item by item through Value; writing builds a fresh
        /// native list and hands it to the element, replacing any previous contents.
        /// </summary>
        public object[] SequenceValue
        {
            get
            {
                IntPtr seqNative = DataElement_GetSequenceValue(nativeDataElement);
                // The error check runs before the pointer is wrapped, so a failed read throws
                // instead of iterating an invalid list.
                BlueToolsNative.ThrowIfError(nativeDataElement);
                DataElementList seq = new DataElementList(seqNative);
                object[] ret = new object[seq.Length];
                for(int i = 0; i < seq.Length; ++i)
                {
                    // Each item gets a temporary wrapper just to convert it; that wrapper owns
                    // seq[i] for the purposes of its finalizer.
                    ret[i] = new DataElement(seq[i]).Value;
                }
                return ret;
            }
            set
            {
                DataElementList seq = new DataElementList();
                for(int i = 0; i < value.Length; ++i)
                {
                    // Each item starts as an untyped element and takes its type from the .NET type
                    // of value[i]; an object[] item recurses and becomes a nested sequence.
                    DataElement de = new DataElement();
                    de.Value = value[i];
                    // Only the native handle goes into the list; the managed wrapper de is not
                    // kept anywhere.
                    seq.Add(de.NativeDataElement);
                }
                DataElement_SetSequenceValue(nativeDataElement, seq.NativeDataElementSequence);
            }
        }

        /// <summary>
        /// Same conversion as SequenceValue, but through the native alternative calls, so the
        /// element is stored as a choice list rather than a sequence.
        /// </summary>
        public object[] AlternativeValue
        {
            get
            {
                IntPtr seqNative = DataElement_GetAlternativeValue(nativeDataElement);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                DataElementList seq = new DataElementList(seqNative);
                object[] ret = new object[seq.Length];
                for(int i = 0; i < seq.Length; ++i)
                {
                    ret[i] = new DataElement(seq[i]).Value;
                }
                return ret;
            }
            set
            {
                DataElementList seq = new DataElementList();
                for(int i = 0; i < value.Length; ++i)
                {
                    DataElement de = new DataElement();
                    de.Value = value[i];
                    seq.Add(de.NativeDataElement);
                }
                DataElement_SetAlternativeValue(nativeDataElement, seq.NativeDataElementSequence);
            } 
        }

        /// <summary>
        /// Handled like StringValue, with the native URL getter and setter; the setter marshals the
        /// text as Unicode.
        /// </summary>
        public string URLValue
        {
            get
            {
                IntPtr nativeString = DataElement_GetURLValue(nativeDataElement);
                string ret = BlueToolsNative.ReadAndFreeString(nativeString);
                BlueToolsNative.ThrowIfError(nativeDataElement);
                return ret;
            }
            set
            {
                DataElement_SetURLValue(nativeDataElement, value);
                BlueToolsNative.ThrowIfError(nativeDataElement);
            }
        }
    }

    /// <summary>
    /// Immutable triple of language code, character encoding and attribute base offset; all three
    /// are fixed at construction.
    /// </summary>
    public class LanguageBase
    {
        private string languageCode;
        private string characterEncoding;
        private int attributeBase;

        public LanguageBase(string languageCode, string characterEncoding, int attributeBase)
        {
            this.languageCode = languageCode;
            this.characterEncoding = characterEncoding;
            this.attributeBase = attributeBase;
        }

        public string LanguageCode
        {
            get
            {
                return languageCode;
            }
        }

        public string CharacterEncoding
        {
            get
            {
                return characterEncoding;
            }
        }

        public int AttributeBase
        {
            get
            {
                return attributeBase;
            }
        }

        /// <summary>
        /// Returns a new instance on every call, with null code and encoding and an attribute base
        /// of 0x100; a list lookup by a null code finds this entry.
        /// </summary>
        public static LanguageBase Neutral
        {
            get
            {
                return new LanguageBase(null, null, 0x100);
            }
        }
    }

    /// <summary>
    /// Keeps at most one LanguageBase per language code, as long as entries are added through the
    /// string indexer.
    /// </summary>
    public class LanguageBaseAttributeIDList
    {
        private ArrayList list = new ArrayList();

        public LanguageBaseAttributeIDList()
        {
        }

        /// <summary>
        /// Copies the entries into a new array in insertion order, so changing the returned array
        /// leaves the list untouched.
        /// </summary>
        public LanguageBase[] LanguageBases
        {
            get
            {
                LanguageBase[] ret = new LanguageBase[list.Count];
                for(int i = 0; i < list.Count; ++i)
                {
                    ret[i] = (LanguageBase)list[i];
                }
                return ret;
            }
        }

        /// <summary>
        /// Lookup compares codes with string equality and returns the first match, or null when
        /// none matches; a null key matches an entry whose code is null, such as Neutral.
        /// </summary>
        public LanguageBase this[string languageCode]
        {
            get
            {
                foreach(LanguageBase lb in list)
                {
                    if(lb.LanguageCode == languageCode)
                    {
                        return lb;
                    }
                }
                return null;
            }
            // Replaces an entry with the same code by removing it and appending the new one, so
            // the replaced entry moves to the end. A null value throws when its LanguageCode is
            // read.
            set
            {
                LanguageBase lb = this[value.LanguageCode];
                if(lb != null)
                {
                    list.Remove(lb);
                }
                list.Add(value);
            }
        }
    }

    /// <summary>
    /// Raised by this namespace, for example when Value is given a .NET type that has no SDP
    /// mapping; it carries the ErrorCode given to the base class.
    /// </summary>
    public class SdpException : BlueToolsException
    {
        public SdpException(ErrorCode errorCode, string message) : base(errorCode, message)
        {
        }
    }

    /// <summary>
    /// Presents a native list of service class data elements as ServiceType items; every member
    /// reads and writes serviceTypes directly rather than the storage inherited from
    /// CollectionBase.
    /// </summary>
    public class ServiceClassIDList : System.Collections.CollectionBase
    {
        private DataElementList serviceTypes;

        internal ServiceClassIDList(DataElementList serviceTypes)
        {
            this.serviceTypes = serviceTypes;
        }

        public int Length
        {
            get
            {
                return this.serviceTypes.Length;
            }
        }

        /// <summary>
        /// Removes only the first entry equal to serviceType and does nothing when none matches.
        /// Equality is ServiceType.Equals on a wrapper rebuilt from the stored GUID.
        /// </summary>
        public void Remove(ServiceType serviceType)
        {
            lock(this)
            {
                for(int i = 0; i < Length; ++i)
                {
                    if(this[i].Equals(serviceType))
                    {
                        this.serviceTypes.Remove(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Skips adding when an entry with the same GUID already exists; the scan stops at the
        /// first match, so adding the same GUID twice leaves one entry.
        /// </summary>
        public void Add(ServiceType serviceType)
        {
            lock(this)
            {
                bool dupe = false;
                for(int i = 0; i < this.serviceTypes.Length && !dupe; ++i)
                {
                    ServiceType st = new ServiceType(this.serviceTypes[i]);
                    dupe = serviceType.GUID.Equals(st.GUID);
                }
                if(!dupe)
                {
                // Stores the native handle of the caller's ServiceType, so the list refers to that
                // object's element rather than a copy.
                this.serviceTypes.Add(serviceType.NativeDataElement);
                }
            }
        }

        public void Add(Guid guid)
        {
            Add(new ServiceType(guid));
        }

        /// <summary>
        /// Expands a 16-bit short UUID into the Bluetooth Base UUID by placing it in the first
        /// field: 0x1101 becomes 00001101-0000-1000-8000-00805F9B34FB.
        /// </summary>
        public void Add(ushort uuid16)
        {
            // The trailing bytes, given partly in decimal (95 is 0x5F), spell 80 00 00 80 5F 9B 34
            // FB, the fixed tail of the Base UUID.
            Add(new Guid(uuid16, 0, 0x1000, (byte)0x80, (byte)0, (byte)0, (byte)0x80, (byte)95, (byte)0x9b, (byte)0x34, (byte)0xfb));
        }

        /// <summary>
        /// Same expansion for a 32-bit UUID, which fills the whole first field: 0x12345678 becomes
        /// 12345678-0000-1000-8000-00805F9B34FB.
        /// </summary>
        public void Add(uint uuid32)
        {
            Add(new Guid(uuid32, 0, 0x1000, (byte)0x80, (byte)0, (byte)0, (byte)0x80, (byte)95, (byte)0x9b, (byte)0x34, (byte)0xfb));
        }

        /// <summary>
        /// Builds a new ServiceType from the stored element's GUID on each access, so repeated
        /// reads of one index return distinct but equal objects.
        /// </summary>
        public ServiceType this[int index]
        {
            get
            {
                return new ServiceType(new DataElement(this.serviceTypes[index]).GuidValue);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new ServiceClassIDEnumerator(this);
        }

        /// <summary>
        /// Walks the list by index and rereads Length at every step, so it follows changes made to
        /// the list while enumerating.
        /// </summary>
        private class ServiceClassIDEnumerator : IEnumerator
        {
            private ServiceClassIDList list;
            private int pos;

            public ServiceClassIDEnumerator(ServiceClassIDList list)
            {
                this.list = list;
                // Starts before the first item, as IEnumerator requires; Current returns null
                // until MoveNext has succeeded once.
                this.pos = -1;
            }

            public void Reset()
            {
                this.pos = -1;
            }

            public object Current
            {
                get
                {
                    if(this.pos >= 0 && this.pos < this.list.Length)
                    {
                        return this.list[this.pos];
                    }
                    return null;
                }
            }

            /// <summary>
            /// Advances only while another index exists; on an empty list Length - 1 is -1, so the
            /// first call returns false.
            /// </summary>
            public bool MoveNext()
            {
                if(this.pos >= (this.list.Length - 1))
                {
                    return false;
                }
                this.pos++;
                return true;
            }
        }
    }

    /// <summary>
    /// Wraps a native SDP service record; the fixed-ID properties read attribute IDs 0 to 3 through
    /// FindAttribute and fall back to a default when the attribute is missing.
    /// </summary>
    public class ServiceRecord
    {
        private IntPtr nativeServiceRecord;
        [DllImport("BlueTools.dll")] private static extern int ServiceRecord_GetData(IntPtr serviceRecord, IntPtr buffer, int buflen);
        [DllImport("BlueTools.dll")] private static extern void ServiceRecord_Destroy(IntPtr serviceRecord);
        [DllImport("BlueTools.dll")] internal static extern IntPtr ServiceRecord_GetAttributes(IntPtr serviceRecord);
        [DllImport("BlueTools.dll")] private static extern IntPtr ServiceRecord_GetAttribute(IntPtr serviceRecord, int attr);
        [DllImport("BlueTools.dll")] private static extern void ServiceRecord_AddAttribute(IntPtr serviceRecord, IntPtr attribute);
        [DllImport("BlueTools.dll")] private static extern void ServiceRecord_RemoveAttribute(IntPtr serviceRecord, IntPtr attribute);

        internal ServiceRecord(IntPtr nativeServiceRecord)
        {
            this.nativeServiceRecord = nativeServiceRecord;
        }

        ~ServiceRecord()
        {
            ServiceRecord_Destroy(nativeServiceRecord);
        }

        internal IntPtr GetNativeHandle()
        {
            return nativeServiceRecord;
        }

        /// <summary>
        /// Reads attribute 0 and returns uint.MaxValue when it is absent. The cast unboxes, so it
        /// only succeeds when the attribute holds a 4-byte unsigned integer; other types throw
        /// InvalidCastException.
        /// </summary>
        public uint ServiceRecordHandle
        {
            get
            {
                object ret = this[0];
                if(ret == null)
                {
                    return uint.MaxValue;
                }
                return (uint)ret;
            }
        }

        /// <summary>
        /// Reads attribute 1 as a sequence and casts every item to Guid, so each item must be a
        /// UUID element; an absent attribute gives an empty array rather than null.
        /// </summary>
        public ServiceType[] ServiceClassIDList
        {
        get
        {
                Attribute attr = this.FindAttribute(1);
                if(attr == null)
                {
                    return new ServiceType[0];
                }
                object[] ret = attr.DataElement.SequenceValue;
                ServiceType[] types = new ServiceType[ret.Length];
                for(int i = 0; i < ret.Length; ++i)
                {
                    types[i] = new ServiceType((Guid)ret[i]);
                }
                return types;
        }
    }

        /// <summary>
        /// Reads attribute 2 as an unsigned 32-bit value and returns 0 when the record has no such
        /// attribute.
        /// </summary>
        public uint ServiceRecordState
        {
            get
            {
                Attribute attr = this.FindAttribute(2);
                if(attr == null)
                {
                    return 0;
                }
                else
                {
                    return attr.DataElement.UInt32Value;
                }
            }
        }

        /// <summary>
        /// Reads attribute 3 as a UUID and returns Guid.Empty when the attribute is missing.
        /// </summary>
        public Guid ServiceID
        {
            get
            {
                Attribute attr = this.FindAttribute(3);
                if(attr == null)
                {
                    return Guid.Empty;
                }
        return attr.DataElement.GuidValue;
            }
        }

        /// <summary>
        /// Always false; no native state is consulted.
        /// </summary>
        public bool Locked
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a new AttributeList over this record on every access.
        /// </summary>
        public AttributeList Attributes
        {
            get
            {
                return new AttributeList(this);
            }
        }

        /// <summary>
        /// Asks native code for one attribute by ID; a zero pointer means the record has none,
        /// which becomes null instead of a wrapper around an invalid handle.
        /// </summary>
        internal Attribute FindAttribute(int attributeID)
        {
            IntPtr attr = ServiceRecord_GetAttribute(nativeServiceRecord, attributeID);
            if(attr == IntPtr.Zero)
            {
                return null;
            }
            return new Attribute(attr);
        }

        /// <summary>
        /// Returns the attribute's converted value, or null when the ID is absent, so a null result
        /// can also mean the attribute is missing.
        /// </summary>
        public object this[int attributeID]
        {
            get
            {
                Attribute attr = this.FindAttribute(attributeID);
                if(attr == null)
                {
                    return null;
                }
                return attr.Value;
            }
        }

        /// <summary>
        /// Adds an attribute by its native handle and throws if native code records an error on the
        /// record.
        /// </summary>
        internal void InsertAttribute(Attribute attr)
        {
            ServiceRecord_AddAttribute(nativeServiceRecord, attr.GetNativeHandle());
            BlueToolsNative.ThrowIfError(nativeServiceRecord);
        }

        /// <summary>
        /// Removes the given attribute by its native handle, with the same error check on the
        /// record handle.
        /// </summary>
        internal void DeleteAttribute(Attribute attr)
        {
            ServiceRecord_RemoveAttribute(nativeServiceRecord, attr.GetNativeHandle());
            BlueToolsNative.ThrowIfError(nativeServiceRecord);
        }
    }
}

namespace Privitix.BlueTools
{
    /// <summary>
    /// Local device that can publish services; its pointer is kept both by the Device base and in
    /// nativeServer for the advertise calls.
    /// </summary>
    public class Server : Device
    {
        [DllImport("BlueTools.dll")] private static extern void Server_Destroy(IntPtr server);
        [DllImport("BlueTools.dll")] private static extern void Server_Advertise(IntPtr server, IntPtr service);
        [DllImport("BlueTools.dll")] private static extern void Server_Advertise2(IntPtr server, IntPtr service, int SCN);
        [DllImport("BlueTools.dll")] private static extern void Server_Deadvertise(IntPtr server, IntPtr service);

        private IntPtr nativeServer;

        /// <summary>
        /// Checks the handle for a native error before storing it, so a Server is never left
        /// holding a handle that failed.
        /// </summary>
        internal Server(IntPtr nativeServer) : base(nativeServer)
        {
            BlueToolsNative.ThrowIfError(nativeServer);
            this.nativeServer = nativeServer;
        }

        public override Service[] Services
        {
            get
            {
                return base.Services;
            }
        }
  
        /// <summary>
        /// Publishes the service through native code with no explicit channel; any error is raised
        /// right after the call.
        /// </summary>
        public void Advertise(Service service)
        {
            Server_Advertise(nativeServer, service.GetNativeHandle());
            BlueToolsNative.ThrowIfError(nativeServer);
        }
 
        /// <summary>
        /// Same as Advertise but passes an explicit channel number to native code.
        /// </summary>
        public void Advertise(Service service, int SCN)
        {
            Server_Advertise2(nativeServer, service.GetNativeHandle(), SCN);
            BlueToolsNative.ThrowIfError(nativeServer);
        }
 
        /// <summary>
        /// Withdraws an advertised service and checks the server handle for errors afterwards.
        /// </summary>
        public void Deadvertise(Service service)
        {
            Server_Deadvertise(nativeServer, service.GetNativeHandle());
            BlueToolsNative.ThrowIfError(nativeServer);
        }
  }

    /// <summary>
    /// Managed wrapper over a native service handle; instances are built by FromNativeHandle, which
    /// picks the concrete subclass.
    /// </summary>
    public abstract class Service : Entity
    {
        [DllImport("BlueTools.dll")] private static extern void Service_Destroy(IntPtr service);
        [DllImport("BlueTools.dll")] private static extern string Service_GetComment(IntPtr service);
        [DllImport("BlueTools.dll")] private static extern IntPtr Service_GetServiceClassID(IntPtr service);
        [DllImport("BlueTools.dll")] private static extern IntPtr Service_GetServiceRecord(IntPtr service);
        [DllImport("BlueTools.dll")] private static extern void Service_GetServiceID(IntPtr service, [In, Out] byte[] bytes);
        [DllImport("BlueTools.dll")] private static extern int Service_GetSecurityPolicy(IntPtr service);
        [DllImport("BlueTools.dll")] private static extern void Service_SetSecurityPolicy(IntPtr service, int securitypolicy);

        private IntPtr nativeService;

        internal Service(IntPtr nativeService) : base(nativeService)
        {
            this.nativeService = nativeService;
        }

        /// <summary>
        /// Asks native code whether the handle belongs to a remote entity and wraps it as
        /// RemoteService if so, otherwise as LocalService.
        /// </summary>
        internal static Service FromNativeHandle(IntPtr ptr)
        {
            if(Entity.Entity_IsRemote(ptr))
            {
                return new RemoteService(ptr);
            }
            else
            {
                return new LocalService(ptr);
            }
        }

        /// <summary>
        /// The native string return is marshaled directly by the interop layer, without
        /// ReadAndFreeString and without an error check.
        /// </summary>
        public string Comment
        {
            get
            {
                return Service_GetComment(nativeService);
            }
        }

        /// <summary>
        /// Checks for errors first, then returns null when native code reports no service class,
        /// instead of wrapping a zero pointer.
        /// </summary>
        public ServiceType ServiceType
        {
            get
            {
                IntPtr native = Service_GetServiceClassID(nativeService);
                BlueToolsNative.ThrowIfError(nativeService);
                if(native == IntPtr.Zero)
                {
                    return null;
                }
                return new ServiceType(native);
            }
        }

        /// <summary>
        /// Creates a new record wrapper on every access; each wrapper's finalizer destroys the
        /// pointer it was given.
        /// </summary>
        public Privitix.BlueTools.SDP.ServiceRecord ServiceRecord
        {
            get
            {
                return new Privitix.BlueTools.SDP.ServiceRecord(Service_GetServiceRecord(nativeService));
            }
        }

        /// <summary>
        /// Fills a pinned 16-byte buffer natively and builds a Guid from it; the error check runs
        /// before the handle is freed, so if it throws, the pin stays held.
        /// </summary>
        public virtual Guid ServiceID
        {
            get
            {
                byte[] bytes = new byte[16];
                GCHandle gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                Service_GetServiceID(nativeService, bytes);
                BlueToolsNative.ThrowIfError(nativeService);
                gcHandle.Free();
                return new Guid(bytes);
            }
            // Assigning always throws ApplicationException; the ID can only be read.
            set
            {
                throw new ApplicationException();
            }
        }

        /// <summary>
        /// Passes the policy to and from native code as its integer enum value, with no error check
        /// in either direction.
        /// </summary>
        public SecurityPolicy SecurityPolicy
        {
            get
            {
                return (SecurityPolicy)Service_GetSecurityPolicy(nativeService);
            }
            set
            {
                Service_SetSecurityPolicy(nativeService, (int)value);
            }
        }
   }
}
