/*
 * Tests account handles, the item-id handle cache and the email account wrapper over a store file
 * that each test instance writes. Each line of the file is one item: its oid, its type and one
 * property set to a value. The POCKETOUTLOOK_STORE variable points the code under test at the
 * file. Handles come from ItemIdCache.GetHandle. A released handle makes GetProperty throw
 * PocketOutlookException, which the tests use to see when a handle has been let go.
 */
using System;
using System.IO;
using EmailAccountHandle;
using Microsoft.WindowsMobile.PocketOutlook;
using PocketOutlookCache;
using Xunit;

namespace Privitix.Tests
{
	/// <summary>
	/// The Pocket Outlook pieces over the stand-in store, which a file of the test's fills.
	/// </summary>
	public class PocketOutlookTests : IDisposable
	{
		const uint DisplayName = 0x3001001F;
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own file, which
		/// Dispose deletes.
		/// </summary>
		readonly string store = Path.GetTempFileName();

		public PocketOutlookTests()
		{
			// Items 7 and 17, each with a DisplayName value.
			WriteStore("7|Email|0x3001001F=Work account", "17|Contacts|0x3001001F=Ann");
			Environment.SetEnvironmentVariable("POCKETOUTLOOK_STORE", store);
		}

		public void Dispose()
		{
			File.Delete(store);
		}

		void WriteStore(params string[] items)
		{
			File.WriteAllLines(store, items);
		}

		[Fact]
		public void AccountNameIsItsDisplayNameAndASecondDisposeThrows()
		{
			Account account = new Account();
			// The handle for oid 7 is set straight into the account's field.
			account.nativeAccount = new ItemIdCache().GetHandle(new ItemId(7));
			Assert.Equal("Work account", account.Name);

			account.Dispose();
			// Dispose zeroes the field, and a second Dispose throws instead of doing nothing.
			Assert.Equal(IntPtr.Zero, (IntPtr)account.nativeAccount);
			Assert.Throws<ObjectDisposedException>(() => account.Dispose());
		}

		[Fact]
		public void CacheKeepsOneHandleASlotAndReleasesWhatItReplaces()
		{
			ItemIdCache cache = new ItemIdCache();
			IntPtr work = cache.GetHandle(new ItemId(7));
			// A second request for the same oid returns the cached handle, not a new one.
			Assert.Equal(work, cache.GetHandle(new ItemId(7)));
			Assert.Equal("Work account", PimInterop.NativeMethods.GetProperty(work, DisplayName));

			// Oid 17 takes the same slot as 7: the handle of 7 is released.
			IntPtr ann = cache.GetHandle(new ItemId(17));
			Assert.Equal("Ann", PimInterop.NativeMethods.GetProperty(ann, DisplayName));
			Assert.Throws<PocketOutlookException>(() => PimInterop.NativeMethods.GetProperty(work, DisplayName));

			IntPtr given = new ItemIdCache().GetHandle(new ItemId(7));
			// Setting slot 7 to a handle from another cache releases ann, which held that slot.
			cache.SetHandle(new ItemId(7), given);
			Assert.Throws<PocketOutlookException>(() => PimInterop.NativeMethods.GetProperty(ann, DisplayName));
			Assert.Equal(given, cache.GetHandle(new ItemId(7)));

			cache.ReleaseAll();
			Assert.Equal(IntPtr.Zero, cache.Slots[7].Handle);
			Assert.Throws<PocketOutlookException>(() => PimInterop.NativeMethods.GetProperty(given, DisplayName));
			// After ReleaseAll, asking for oid 8 throws as well.
			Assert.Throws<PocketOutlookException>(() => cache.GetHandle(new ItemId(8)));
		}

		[Fact]
		public void WrapperTurnsInvalidForGoodOnceItsAccountIsDeleted()
		{
			EmailAccountWrapper wrapper = new EmailAccountWrapper();
			wrapper.account = new EmailAccount(new ItemId(7));
			wrapper.nativeHandle = new ItemIdCache().GetHandle(new ItemId(7));
			wrapper.IsValidSet = true;
			wrapper.EnsureValid();

			// Rewriting the store without item 7 makes IsValidGet false.
			WriteStore("17|Contacts|0x3001001F=Ann");
			Assert.False(wrapper.IsValidGet);
			wrapper.IsValidSet = true;
			// Forcing the flag back to true does not help: EnsureValid then throws
			// NullReferenceException.
			Assert.Throws<NullReferenceException>(() => wrapper.EnsureValid());

			WriteStore("7|Email|0x3001001F=Work account");
			// Putting item 7 back in the store does not restore validity.
			Assert.False(wrapper.IsValidGet);

			IntPtr handle = wrapper.nativeHandle;
			// Dispose zeroes nativeHandle and releases the handle it held.
			wrapper.Dispose();
			Assert.Equal(IntPtr.Zero, wrapper.nativeHandle);
			Assert.Throws<PocketOutlookException>(() => PimInterop.NativeMethods.GetProperty(handle, DisplayName));
		}
	}
}
