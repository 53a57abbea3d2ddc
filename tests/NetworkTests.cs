/*
 * Drives the test network against a neighbourhood file that TestStack.WriteNeighbourhood writes at
 * the start of each test. One test checks that network settings read back and that Devices keeps
 * only the result of the last discovery. Another checks discovery as a whole, by device class and
 * for GPS receivers, and that discovery fails with the radio off. The last checks ConnectDevice on
 * known, unknown and malformed addresses.
 */
using System;
using System.Linq;
using Privitix.BlueTools;
using Xunit;

namespace Privitix.Tests
{
	public class NetworkTests
	{
		static string[] Addresses(Device[] devices)
		{
			// Addresses are sorted, so the expected arrays are written in the order OrderBy gives,
			// not in discovery order. A device that is not a RemoteDevice would make the cast
			// throw.
			return devices.Select(d => ((RemoteDevice)d).Address.ToString()).OrderBy(a => a).ToArray();
		}

		[Fact]
		public void NetworkKeepsItsSettingsAndCachesTheLastDiscovery()
		{
			TestStack.WriteNeighbourhood(true);
			Network network = TestStack.Network;
			Assert.False(string.IsNullOrEmpty(network.Name));
			Assert.True(network.StackVersion.Major >= 1);
			Assert.True(network.IsHardwareAvailable);

			network.RadioStatus = RadioStatus.Discoverable;
			Assert.Equal(RadioStatus.Discoverable, network.RadioStatus);
			network.RadioStatus = RadioStatus.Connectable;
			network.AutoDiscovery = true;
			Assert.True(network.AutoDiscovery);
			network.AutoDiscovery = false;
			network.AutoRefreshInterval = 30;
			Assert.Equal(30, network.AutoRefreshInterval);
			network.AutoRefreshInterval = 0;
			network.DiscoverAll = true;
			Assert.True(network.DiscoverAll);
			network.DiscoverAll = false;

			network.DiscoverDevices(DeviceClass.Computer);
			// The last discovery was for the computer class and found only the laptop, so Devices
			// holds just it.
			Assert.Equal(new[] { TestStack.Laptop }, Addresses(network.Devices));
		}

		[Fact]
		public void BlockingDiscoveryFindsTheNeighbourhoodByClassAndTheGpsReceivers()
		{
			TestStack.WriteNeighbourhood(true);
			Network network = TestStack.Network;
			Assert.Equal(new[] { TestStack.Phone, TestStack.Laptop, TestStack.Gps }, Addresses(network.DiscoverDevices()));
			RemoteDevice phone = (RemoteDevice)network.DiscoverDevices(DeviceClass.Phone).Single();
			Assert.Equal("Phone One", phone.Name);
			Assert.Equal(new[] { TestStack.Gps }, Addresses(network.FindGpsReceivers()));

			// With the radio off, discovery throws DeviceError; the finally puts the radio back
			// for later tests.
			network.RadioStatus = RadioStatus.Off;
			try
			{
				BlueToolsException e = Assert.Throws<BlueToolsException>(() => network.DiscoverDevices());
				Assert.Equal(ErrorCode.DeviceError, e.ErrorCode);
			}
			finally
			{
				network.RadioStatus = RadioStatus.Connectable;
			}
		}

		[Fact]
		public void ConnectDeviceFindsAKnownAddressOnly()
		{
			TestStack.WriteNeighbourhood(true);
			Network network = TestStack.Network;
			// A lower-case address still finds the laptop, and its ToString gives the stored form.
			RemoteDevice laptop = network.ConnectDevice(new Address(TestStack.Laptop.ToLower()), "Work laptop");
			Assert.Equal(TestStack.Laptop, laptop.Address.ToString());
			Assert.Equal("Work laptop", laptop.Name);
			Assert.Equal(laptop.Address, new Address(TestStack.Laptop));

			// A well-formed address that is not in the neighbourhood gives null rather than an
			// exception, while an address of three octets cannot be parsed and throws.
			Assert.Null(network.ConnectDevice(new Address("00:00:00:00:00:99"), null));
			BlueToolsException e = Assert.Throws<BlueToolsException>(() => network.ConnectDevice(new Address("00:11:22"), null));
			Assert.Equal(ErrorCode.AddressFormatException, e.ErrorCode);
		}
	}
}
