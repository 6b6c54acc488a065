/*
 * Tests the trial flow across restarts, each restart being a new control with the same application
 * code so it reads what the previous one stored. Day trials (DemoType 0) and use trials (DemoType
 * 1) are checked, along with refusal without any trial, a deleted counter file, Invalidate,
 * CustomData kept between controls and the fingerprint format.
 */
using System;
using System.IO;
using BrileRex;
using Xunit;

namespace Security.Tests
{
	public class TrialTests : ControlTest
	{
		[Fact]
		public void TrialByDays_StartsTodayAndCountsEachStart()
		{
			CZenreVanControl control = NewControl(0, 30);
			// On the first start the remaining days equal the whole length and the first-use date
			// is today in UTC.
			Assert.Equal(2, control.ActivateSecurity());
			Assert.Equal(2, control.GetLicenseStatus());
			Assert.Equal(30, control.GetRemainingDemo());
			Assert.Equal(DateTime.UtcNow.ToString("yyyyMMdd"), control.GetFirstUseDate());
			Assert.Equal(1, control.GetUsageCount());

			// The second control with the same code counts one more use, raising the count from 1
			// to 2.
			control = NewControl(0, 30);
			Assert.Equal(2, control.ActivateSecurity());
			Assert.Equal(2, control.GetUsageCount());
		}

		[Fact]
		public void TrialByUses_EndsWhenTheUsesAreSpent()
		{
			// With a length of two uses, the first two starts are allowed, the second leaving 0
			// remaining, and the third is refused with status 4.
			Assert.Equal(2, NewControl(1, 2).ActivateSecurity());
			CZenreVanControl control = NewControl(1, 2);
			Assert.Equal(2, control.ActivateSecurity());
			Assert.Equal(0, control.GetRemainingDemo());

			control = NewControl(1, 2);
			Assert.Equal(0, control.ActivateSecurity());
			Assert.Equal(4, control.GetLicenseStatus());
		}

		[Fact]
		public void NoTrialAndNoLicence_IsRefused()
		{
			CZenreVanControl control = NewControl();
			Assert.Equal(0, control.ActivateSecurity());
			Assert.Equal(3, control.GetLicenseStatus());
		}

		[Fact]
		public void RemovedCounterFile_IsReportedAsReset()
		{
			Assert.Equal(2, NewControl(0, 30).ActivateSecurity());
			// Only the counter file is deleted while the other stored files remain, and the next
			// start is refused with status 6.
			File.Delete(CounterFile);

			CZenreVanControl control = NewControl(0, 30);
			Assert.Equal(0, control.ActivateSecurity());
			Assert.Equal(6, control.GetLicenseStatus());
		}

		[Fact]
		public void Invalidate_RefusesTheNextStart()
		{
			CZenreVanControl control = NewControl(0, 30);
			control.ActivateSecurity();
			// Invalidate changes the status to 8 at once and is stored, so a new control is
			// refused too.
			control.Invalidate();
			Assert.Equal(8, control.GetLicenseStatus());

			Assert.Equal(0, NewControl(0, 30).ActivateSecurity());
		}

		[Fact]
		public void CustomData_IsReadBackByANewControl()
		{
			CZenreVanControl control = NewControl(0, 30);
			control.ActivateSecurity();
			control.CustomData = "the user's data";

			Assert.Equal("the user's data", NewControl(0, 30).CustomData);
		}

		[Fact]
		public void Fingerprint_UnformattedIsFormattedWithoutDashes()
		{
			CZenreVanControl control = NewControl();
			string sFormatted = control.GetFingerprint(true);
			Assert.Matches("^\\w{4}-\\w{4}-\\w{4}-\\w{4}$", sFormatted);
			// The unformatted fingerprint is the dashed one without dashes, and a second control
			// gives the same dashed value.
			Assert.Equal(sFormatted.Replace("-", ""), control.GetFingerprint(false));
			Assert.Equal(sFormatted, NewControl().GetFingerprint(true));
		}
	}
}
