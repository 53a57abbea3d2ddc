/*
 * Runs the built Example program under mono as a separate process, with its neighbourhood file and
 * a port 100 above the tests' base, and checks what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Privitix.Tests
{
	public class ExampleTests
	{
		[Fact]
		public void ExampleListsTheNeighbourhoodAndGetsBackWhatItPut()
		{
			string here = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(here, "Example.exe") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["BLUETOOLS_NEIGHBOURHOOD"] = Path.Combine(here, "neighbourhood.txt");
			start.EnvironmentVariables["BLUETOOLS_PORT"] = (TestStack.PortBase + 100).ToString();
			using (Process example = Process.Start(start))
			{
				// Output is read to its end before waiting, so a full pipe cannot stall the child
				// while the test waits for it to exit.
				string output = example.StandardOutput.ReadToEnd();
				Assert.True(example.WaitForExit(60000));
				Assert.Contains("Found 00:1A:7D:DA:71:01 Ann's phone", output);
				Assert.Contains("  service OBEX Object Push", output);
				Assert.Contains("Got back: Hello over OBEX.", output);
			}
		}
	}
}
