/*
 * Checks the process-wide Manager: it is the instance GetManager returns, it carries one network,
 * and each of its settings reads back what was set. Each setting is put back to its starting value
 * so later tests see the defaults. Tests that dispose the Manager or make it fail to load run in a
 * separate AppDomain through InOwnDomain. They pass a string back through that domain's "result"
 * data slot.
 */
using System;
using Privitix.BlueTools;
using Xunit;

namespace Privitix.Tests
{
	public class ManagerTests
	{
		[Fact]
		public void ManagerIsOneInstanceAndKeepsItsSettings()
		{
			Manager manager = TestStack.Manager;
			Assert.Same(manager, Manager.GetManager());
			Assert.Single(manager.Networks);
			Assert.True(Manager.BlueToolsVersion.Major >= 1);

			Assert.Equal(SecurityPolicy.Disabled, manager.SecurityPolicy);
			manager.SecurityPolicy = SecurityPolicy.Authenticate;
			Assert.Equal(SecurityPolicy.Authenticate, manager.SecurityPolicy);
			manager.SecurityPolicy = SecurityPolicy.Disabled;

			Assert.Equal(StackID.Normal, Manager.StackID);
			Manager.StackID = StackID.Alternative;
			Assert.Equal(StackID.Alternative, Manager.StackID);
			Manager.StackID = StackID.Normal;

			manager.AutoPowerOn = true;
			Assert.True(manager.AutoPowerOn);
			manager.AutoPowerOn = false;
			Assert.False(manager.AutoPowerOn);
		}

		/// <summary>
		/// Dispose is final for the process's Manager, so these run in an AppDomain of their own.
		/// </summary>
		[Fact]
		public void AfterDisposeTheMembersThrow()
		{
			Assert.Equal("3", InOwnDomain(delegate
			{
				Manager manager = Manager.GetManager();
				manager.Dispose();
				int thrown = 0;
				// Each member that throws adds one, so "3" means all three refused to work after
				// Dispose.
				try { Network[] networks = manager.Networks; } catch (Exception) { thrown++; }
				try { manager.AutoPowerOn = true; } catch (Exception) { thrown++; }
				try { SecurityPolicy policy = manager.SecurityPolicy; } catch (Exception) { thrown++; }
				AppDomain.CurrentDomain.SetData("result", thrown.ToString());
			}));
		}

		[Fact]
		public void AStackThatFailsToLoadIsReported()
		{
			string message = InOwnDomain(delegate
			{
				string neighbourhood = Environment.GetEnvironmentVariable("BLUETOOLS_NEIGHBOURHOOD");
				// A path to a file that does not exist; the exception message is expected to name
				// it.
				Environment.SetEnvironmentVariable("BLUETOOLS_NEIGHBOURHOOD", "/nonexistent/neighbourhood.txt");
				try
				{
					Manager.GetManager();
				}
				catch (ApplicationException e)
				{
					AppDomain.CurrentDomain.SetData("result", e.Message);
				}
				finally
				{
					// Environment variables belong to the process, not to the AppDomain, so the
					// old value must be restored for the other tests.
					Environment.SetEnvironmentVariable("BLUETOOLS_NEIGHBOURHOOD", neighbourhood);
				}
			});
			Assert.Contains("/nonexistent/neighbourhood.txt", message);
		}

		static string InOwnDomain(CrossAppDomainDelegate run)
		{
			// The new domain copies the current setup, so it loads the same assemblies. It is
			// unloaded even when the callback throws, and a callback that never set the slot
			// yields null.
			AppDomain domain = AppDomain.CreateDomain("manager", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(run);
				return (string)domain.GetData("result");
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}
	}
}
