/*
 * Tests the Network's asynchronous device discovery against the shared TestStack. The handlers
 * from Listen record each event as text, and Record marks any event raised off the Parent's
 * thread, so the exact-sequence assertions also prove that each recorded event reached the Parent.
 * The neighbourhood file decides what discovery finds, and a blocking run first fills the known
 * devices so that a later asynchronous run can report losses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Privitix.BlueTools;
using Xunit;

namespace Privitix.Tests
{
	/// <summary>
	/// Asynchronous discovery: its events reach the handlers through the Manager's Parent.
	/// </summary>
	public class DiscoveryEventTests
	{
		/// <summary>
		/// Written from handler threads and read by the test thread, so Record and Seen take its
		/// lock.
		/// </summary>
		readonly List<string> events = new List<string>();
		Device[] found;

		Network Listen()
		{
			Network network = TestStack.Network;
			network.DeviceDiscoveryStarted += delegate { Record("started"); };
			network.DeviceDiscovered += delegate (object s, EventArgs e) { Record("found " + ((DiscoveryEventArgs)e).Device.Name); };
			network.DeviceLost += delegate (object s, EventArgs e) { Record("lost " + ((DiscoveryEventArgs)e).Device.Name); };
			network.Error += delegate (object s, EventArgs e) { Record("error " + ((ErrorEventArgs)e).ErrorCode + ": " + ((ErrorEventArgs)e).Message); };
			network.DeviceDiscoveryCompleted += delegate (object s, EventArgs e)
			{
				// Kept so that the tests can count the devices the completed discovery returned.
				found = ((DiscoveryEventArgs)e).Devices;
				Record("completed");
			};
			return network;
		}

		void Record(string e)
		{
			lock (events)
			{
				events.Add(TestStack.Parent.InvokeRequired ? "off the Parent's thread: " + e : e);
			}
		}

		bool Seen(string e)
		{
			lock (events)
			{
				return events.Contains(e);
			}
		}

		[Fact]
		public void DiscoveryReportsEachDeviceThenWhatWasLostThenCompletion()
		{
			TestStack.WriteNeighbourhood(true);
			Network network = Listen();
			// The blocking run learns the first neighbourhood; rewriting the file then makes the
			// async run report two devices found and one lost.
			network.DiscoverDevices();
			TestStack.WriteNeighbourhood(false);

			network.DiscoverDevicesAsync();
			Assert.True(TestStack.WaitFor(() => Seen("completed")));
			Assert.Equal(new[] { "started", "found Phone One", "found Laptop", "lost GPS Mouse", "completed" }, events);
			Assert.Equal(2, found.Length);
			Assert.False(network.DiscoveryPending);
			Assert.Equal(2, network.Devices.Length);

			events.Clear();
			// With a class filter only Laptop is found, and Phone One, known from the last run,
			// now counts as lost.
			network.DiscoverDevicesAsync(DeviceClass.Computer);
			Assert.True(TestStack.WaitFor(() => Seen("completed")));
			Assert.Equal(new[] { "started", "found Laptop", "lost Phone One", "completed" }, events);
		}

		[Fact]
		public void CancelEndsAPendingDiscoveryEarly()
		{
			TestStack.WriteNeighbourhood(true);
			Network network = Listen();
			network.DiscoverDevicesAsync();
			Assert.True(network.DiscoveryPending);
			network.CancelDeviceDiscovery();
			Assert.True(TestStack.WaitFor(() => Seen("completed")));
			// Cancelled early, the completion carries fewer than three devices.
			Assert.True(found.Length < 3);
			Assert.False(network.DiscoveryPending);
		}

		[Fact]
		public void DiscoveryWithTheRadioOffReportsAnError()
		{
			Network network = Listen();
			network.RadioStatus = RadioStatus.Off;
			try
			{
				// Calls meanwhile, on the Parent's thread or this one, neither see the event's error
				// nor take it away.
				TestStack.Parent.Invoke((MethodInvoker)delegate
				{
					network.DiscoverDevicesAsync();
					// Sleeping here holds the Parent's thread, so no event can be marshalled to it
					// during the wait.
					Thread.Sleep(300);
					Assert.False(network.DiscoveryPending);
				});
				Assert.True(TestStack.WaitFor(() => network.Name != null && Seen("error DeviceError: the radio is off")));
			}
			finally
			{
				// The network is shared, so the radio is put back for the other tests.
				network.RadioStatus = RadioStatus.Connectable;
			}
		}
	}
}
