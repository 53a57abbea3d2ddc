/*
 * Tests advertising local services on the stack's server and reading the services of a remote
 * device. Uuid16 puts a 16-bit id into the Bluetooth base UUID, and other test classes use it too.
 */
using System;
using System.Linq;
using Privitix.BlueTools;
using Xunit;

namespace Privitix.Tests
{
	public class ServiceTests
	{
		internal static Guid Uuid16(int uuid)
		{
			// For example, 0x1101 becomes 00001101-0000-1000-8000-00805F9B34FB.
			return new Guid(uuid, 0, 0x1000, 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
		}

		[Fact]
		public void ServerAdvertisesAndWithdrawsLocalServices()
		{
			Server server = TestStack.Network.Server;
			LocalService serial = new LocalService(new ServiceType(Uuid16(0x1101)), "Serial");
			LocalService push = new LocalService(new ServiceType(Uuid16(0x1105)), "Push");
			server.Advertise(serial);
			server.Advertise(push, 12);
			// Names are sorted before comparing, so the order in which Services returns them does
			// not matter.
			Assert.Equal(new[] { "Push", "Serial" }, server.Services.Select(s => ((LocalService)s).Name).OrderBy(n => n));
			Assert.Contains(serial, server.Services);
			// Advertising the same service twice throws AlreadyOpened, and withdrawing one that is
			// not advertised throws ServiceNotAdvertised.
			Assert.Equal(ErrorCode.AlreadyOpened, Assert.Throws<BlueToolsException>(() => server.Advertise(serial)).ErrorCode);

			server.Deadvertise(serial);
			server.Deadvertise(push);
			Assert.Empty(server.Services);
			Assert.Equal(ErrorCode.ServiceNotAdvertised, Assert.Throws<BlueToolsException>(() => server.Deadvertise(serial)).ErrorCode);
		}

		[Fact]
		public void RemoteServicesCarryTheirNameTypeRecordAndId()
		{
			TestStack.WriteNeighbourhood(true);
			RemoteDevice phone = TestStack.Network.ConnectDevice(new Address(TestStack.Phone), null);
			Service[] services = phone.Services;
			Assert.All(services, s => Assert.IsType<RemoteService>(s));
			// The phone's services come back in this order, and each ServiceID matches its
			// record's and differs from the other service's.
			Assert.Equal(new[] { "OBEX File Transfer", "OBEX Object Push" }, services.Select(s => s.Comment));
			Assert.Equal(Uuid16(0x1106), services[0].ServiceType.GUID);
			Assert.Equal(services[0].ServiceID, services[0].ServiceRecord.ServiceID);
			Assert.NotEqual(services[0].ServiceID, services[1].ServiceID);

			services[0].SecurityPolicy = SecurityPolicy.AuthenticateAndEncrypt;
			Assert.Equal(SecurityPolicy.AuthenticateAndEncrypt, services[0].SecurityPolicy);
		}
	}
}
