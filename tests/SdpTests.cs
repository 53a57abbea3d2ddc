/*
 * Tests SDP data elements and records through the ServiceRecord of a LocalService, built fresh for
 * each test from one class id and the name "Serial". Values are added with Attributes.Add and read
 * back through the record's indexer. Element reaches the DataElement behind an attribute so a test
 * can read its type or change its value in place. Other tests cover type errors, the default
 * attributes of a new record, the class-id list kept in step with the record, and the per-language
 * base list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privitix.BlueTools;
using Privitix.BlueTools.SDP;
using Xunit;

namespace Privitix.Tests
{
	/// <summary>
	/// Data elements, records and class-id lists, through the record of a local service.
	/// </summary>
	public class SdpTests
	{
		readonly LocalService service;

		public SdpTests()
		{
			Manager manager = TestStack.Manager;
			service = new LocalService(new ServiceType(ServiceTests.Uuid16(0x1101)), "Serial");
		}

		DataElement Element(int attributeID)
		{
			// Single throws unless exactly one attribute has the ID.
			return service.ServiceRecord.Attributes.Cast<Privitix.BlueTools.SDP.Attribute>().Single(a => a.ID == attributeID).DataElement;
		}

		[Fact]
		public void EveryDataTypeReadsBackAsItsValue()
		{
			ServiceRecord record = service.ServiceRecord;
			object[] values = { true, (byte)7, (ushort)8, 9u, 10ul, (short)-11, -12, -13L, "text", ServiceTests.Uuid16(0x1200), new object[] { 14, "a", new object[] { false } } };
			for (int i = 0; i < values.Length; i++)
			{
				record.Attributes.Add(0x200 + i, values[i]);
			}
			// Small unsigned types read back as uint and short reads back as int: (byte)7 comes
			// back as 7u and (short)-11 as -11.
			Assert.Equal(new object[] { true, 7u, 8u, 9u, 10ul, -11, -12, -13L, "text", ServiceTests.Uuid16(0x1200), new object[] { 14, "a", new object[] { false } } },
				Enumerable.Range(0x200, values.Length).Select(id => record[id]).ToArray());
			// The nested object array became a DataElementSequence.
			Assert.Equal(DataType.DataElementSequence, Element(0x200 + 10).DataType);

			record.Attributes.Add(0x300, null);
			Assert.Equal(DataType.Null, Element(0x300).DataType);
			Assert.Null(record[0x300]);
			// Assigning a typed value through an element also changes its DataType: the Null
			// element becomes an 8-bit signed int, then a URL, then an alternative.
			Element(0x300).Int8Value = -5;
			Assert.Equal(-5, record[0x300]);
			Element(0x300).URLValue = "http://example.org/";
			Assert.Equal(DataType.UniversalResourceLocator, Element(0x300).DataType);
			Assert.Equal("http://example.org/", record[0x300]);
			Element(0x300).AlternativeValue = new object[] { 1u, "b" };
			Assert.Equal(DataType.DataElementAlternative, Element(0x300).DataType);
			Assert.Equal(new object[] { 1u, "b" }, record[0x300]);
		}

		[Fact]
		public void AValueOfTheWrongTypeIsAnSdpError()
		{
			service.ServiceRecord.Attributes.Add(0x200, "text");
			// Reading a text element as an int or as a sequence throws BlueToolsException, while
			// assigning an unsupported type such as DateTime throws SdpException; both carry
			// InvalidSdpType.
			Assert.Equal(ErrorCode.InvalidSdpType, Assert.Throws<BlueToolsException>(() => Element(0x200).Int32Value).ErrorCode);
			Assert.Equal(ErrorCode.InvalidSdpType, Assert.Throws<BlueToolsException>(() => Element(0x200).SequenceValue).ErrorCode);
			Assert.Equal(ErrorCode.InvalidSdpType, Assert.Throws<SdpException>(() => Element(0x200).Value = DateTime.Now).ErrorCode);
		}

		[Fact]
		public void RecordHoldsHandleClassesStateIdAndNameAndTakesNewAttributes()
		{
			ServiceRecord record = service.ServiceRecord;
			Assert.NotEqual(uint.MaxValue, record.ServiceRecordHandle);
			Assert.Equal(new[] { ServiceTests.Uuid16(0x1101) }, record.ServiceClassIDList.Select(t => t.GUID));
			Assert.Equal(service.ServiceID, record.ServiceID);
			Assert.Equal("Serial", record[LanguageBase.Neutral.AttributeBase]);
			Assert.Equal("Serial", service.Name);
			// A new record holds attributes 0 to 3 and the name at 0x100, the neutral language
			// base that the last test asserts.
			Assert.Equal(new[] { 0, 1, 2, 3, 0x100 }, record.Attributes.Cast<Privitix.BlueTools.SDP.Attribute>().Select(a => a.ID));

			uint state = record.ServiceRecordState;
			record.Attributes.Add(0x101, "A serial port");
			Assert.Equal("A serial port", record[0x101]);
			// Adding an attribute is expected to raise ServiceRecordState.
			Assert.True(record.ServiceRecordState > state);
			// Add refuses an ID that is already present, and Remove refuses one that is absent;
			// after the removal the count is back at the starting 5.
			Assert.Throws<ArgumentException>(() => record.Attributes.Add(0x101, "again"));
			record.Attributes.Remove(0x101);
			Assert.Null(record[0x101]);
			Assert.Equal(5, record.Attributes.Count);
			Assert.Throws<ArgumentException>(() => record.Attributes.Remove(0x101));
		}

		[Fact]
		public void ClassIdListTakesEachUuidFormOnceAndShowsInTheRecord()
		{
			ServiceClassIDList classes = service.ServiceClassIDList;
			// Guid, ushort and uint forms of one 16-bit id count as the same class. 0x1101 is
			// already present from the constructor and 0x1105 is added twice, so five adds leave
			// four classes: 0x1101, 0x1105, 0x1106 and 0x1112.
			classes.Add(ServiceTests.Uuid16(0x1105));
			classes.Add((ushort)0x1106);
			classes.Add(0x1112u);
			classes.Add((ushort)0x1101);
			classes.Add(0x1105u);
			Assert.Equal(4, classes.Length);
			classes.Remove(new ServiceType(ServiceTests.Uuid16(0x1106)));

			// Order follows the first add of each id, and the change shows through both the record
			// and the service.
			Guid[] expected = { ServiceTests.Uuid16(0x1101), ServiceTests.Uuid16(0x1105), ServiceTests.Uuid16(0x1112) };
			Assert.Equal(expected, Guids(classes));
			Assert.Equal(expected, service.ServiceRecord.ServiceClassIDList.Select(t => t.GUID));
			Assert.Equal(expected, Guids(service.ServiceClassIDList));
		}

		static Guid[] Guids(ServiceClassIDList classes)
		{
			List<Guid> guids = new List<Guid>();
			foreach (ServiceType type in classes)
			{
				guids.Add(type.GUID);
			}
			return guids.ToArray();
		}

		[Fact]
		public void LanguageBaseListKeepsOneBaseALanguage()
		{
			LanguageBaseAttributeIDList list = new LanguageBaseAttributeIDList();
			list["en"] = new LanguageBase("en", "utf-8", 0x100);
			list["fr"] = new LanguageBase("fr", "utf-8", 0x110);
			// Assigning a language again replaces its base and moves it after the others, so fr
			// now comes before en.
			list["en"] = new LanguageBase("en", "iso-8859-1", 0x120);
			Assert.Equal(new[] { "fr", "en" }, list.LanguageBases.Select(b => b.LanguageCode));
			Assert.Equal(0x120, list["en"].AttributeBase);
			// A language with no base reads as null.
			Assert.Null(list["de"]);
			Assert.Equal(0x100, LanguageBase.Neutral.AttributeBase);
		}
	}
}
