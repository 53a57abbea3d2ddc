using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Privitix.BlueTools;

namespace Privitix.Tests
{
	/// <summary>
	/// The one Manager of the test process, over the native stand-in: its neighbourhood file,
	/// its port setting, and a WinForms Parent whose message loop runs on a thread of its own.
	/// </summary>
	static class TestStack
	{
		internal const string Phone = "00:11:22:33:44:01";
		internal const string Laptop = "00:11:22:33:44:02";
		internal const string Gps = "00:11:22:33:44:03";
		internal static readonly string Neighbourhood = Path.Combine(Path.GetTempPath(), "privitix-neighbourhood-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".txt");
		internal static readonly int PortBase = 20000 + System.Diagnostics.Process.GetCurrentProcess().Id % 12000;
		internal static readonly Manager Manager;
		internal static readonly Form Parent;

		static TestStack()
		{
			WriteNeighbourhood(true);
			Environment.SetEnvironmentVariable("BLUETOOLS_NEIGHBOURHOOD", Neighbourhood);
			Environment.SetEnvironmentVariable("BLUETOOLS_PORT", PortBase.ToString());
			ManualResetEvent ready = new ManualResetEvent(false);
			Form parent = null;
			Thread ui = new Thread(delegate ()
			{
				parent = new Form();
				IntPtr handle = parent.Handle;
				ready.Set();
				Application.Run();
			});
			ui.IsBackground = true;
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			ready.WaitOne();
			Parent = parent;
			Manager = Manager.GetManager();
			Manager.Parent = Parent;
		}

		internal static Network Network
		{
			get { return Manager.Networks[0]; }
		}

		/// <summary>
		/// Writes the neighbourhood: a phone with two OBEX services, a laptop, and, when asked, a GPS receiver.
		/// </summary>
		internal static void WriteNeighbourhood(bool withGps)
		{
			File.WriteAllText(Neighbourhood,
				"# address class gps name\n" +
				"device " + Phone + " 0x20C - Phone One\n" +
				"service 0x1106 4 OBEX File Transfer\n" +
				"service 0x1105 5 OBEX Object Push\n" +
				"device " + Laptop + " 0x104 - Laptop\n" +
				"service 0x1101 1 Serial Port\n" +
				(withGps ? "device " + Gps + " 0x1F00 gps GPS Mouse\nservice 0x1101 1 NMEA\n" : ""));
		}

		/// <summary>
		/// Waits up to ten seconds for the condition.
		/// </summary>
		internal static bool WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!condition())
			{
				if (DateTime.Now > end)
				{
					return false;
				}
				Thread.Sleep(20);
			}
			return true;
		}
	}
}
