/*
 * Builds a 16-character machine fingerprint from a hardware id, which is the ioreg serial number
 * or else an Ethernet adapter's MAC, plus CPU count, OS bitness and OS version digits, and then
 * reverses it. It also parses an activation code into a feature code, an expiry date and an
 * embedded fingerprint, and stores them through CLicense only when that fingerprint matches.
 * FindTheDifference compares fingerprints by their hardware segment, falling back to scanning
 * adapters. Failures inside each try are logged through CLog and returned as false or a partial
 * string rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace BrileRex
{
	internal class CSysInfo
	{

		public CSysInfo()
		{
		}

		/// <summary>
		/// Returns true only when the fingerprint embedded in sCode equals sActivationFingerprint
		/// with dashes removed. Any malformed segment throws inside the try and yields false.
		/// </summary>
		public bool CheckAndStoreActivationCode(string sCode, string sActivationFingerprint, string sApplicationCode)
		{
			bool result = false;
			try
			{
				string sFeatureCode = "";
				string strCode;
				char[] sTmp;
				string sDay;
				string sMonth;
				string sYear;
				int iYear;
				string sCodeFingerprint;
				string sFingerprint;
				CLicense CL = new CLicense();
				DateTime dtExpiryDate;
				// The part before the first 'F' must Decrypt to a number, which is the feature
				// code's length. If it decrypts to "3", the 3 characters after the 'F' become the
				// feature code.
				strCode = sCode.Substring(0, sCode.IndexOf('F'));
				Decrypt(ref strCode);
				// strCode.Length + 1 skips the length prefix and the 'F' separator.
				sFeatureCode = sCode.Substring(strCode.Length + 1, Convert.ToInt16(strCode));
				strCode = sCode.Substring(strCode.Length + 1 + Convert.ToInt16(strCode), sCode.Length - (strCode.Length + 1) - Convert.ToInt16(strCode));
				Decrypt(ref strCode);
				// Day and month are each a one-digit length followed by that many digits. "215"
				// gives day "15" and leaves the rest for month parsing.
				sDay = strCode.Substring(1, Convert.ToInt16(strCode.Substring(0, 1)));
				strCode = strCode.Substring(sDay.Length + 1, strCode.Length - 1 - sDay.Length);
				sMonth = strCode.Substring(1, Convert.ToInt16(strCode.Substring(0, 1)));
				strCode = strCode.Substring(sMonth.Length + 1, strCode.Length - 1 - sMonth.Length);
				// The last 16 characters are the fingerprint stored reversed, so they are reversed
				// back before comparison.
				sTmp = strCode.Substring(strCode.Length - 16, 16).ToCharArray();
				Array.Reverse(sTmp);
				sCodeFingerprint = new string(sTmp);
				strCode = strCode.Substring(0, strCode.Length - 16);
				// The remaining digits are the year field: the offset is subtracted and the digits
				// reversed. An impossible day, month or year makes the DateTime constructor throw
				// into the catch.
				iYear = (Convert.ToInt16(strCode) - 1234);
				sYear = iYear.ToString();
				sTmp = sYear.ToCharArray();
				Array.Reverse(sTmp);
				sYear = new string(sTmp);
				dtExpiryDate = new DateTime((Convert.ToInt16(sYear)), (Convert.ToInt16(sMonth)), (Convert.ToInt16(sDay)));
				sFingerprint = sActivationFingerprint;
				sFingerprint = sFingerprint.Replace("-", "");
				if (string.Compare(sCodeFingerprint, sFingerprint) == 0)
				{
					result = true;
				}

				if (result)
				{
					CL.StoreExpiryDate(dtExpiryDate, sApplicationCode);
					CL.StoreFeatureCode(sFeatureCode, sApplicationCode);
					// An already stored fingerprint is kept, so only the first successful
					// activation writes one.
					if (CL.GetStoredFingerprint(sApplicationCode) == "")
					{
						CL.StoreFingerprint(sCodeFingerprint, sApplicationCode);
					}
					CL.SetLicenseStateToLicensed(sApplicationCode);
				}
			}
			catch (Exception E0)
			{
				CLog.LOG_ERR(E0.Message);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Shifts each character down by 44 if in a–e, by 16 if in f–j, otherwise by 5. The output
		/// has the same length as the input.
		/// </summary>
		void Decrypt(ref string sCode)
		{
			string sNewCode = "";
			for(int i = 0; i < sCode.Length ; i++)
			{
				if ((sCode[i] >= 'a') && (sCode[i] <= 'e'))
				{
					sNewCode += (char)(sCode[i] - 44);
				}
				else if ((sCode[i] >= 'f') && (sCode[i] <= 'j'))
				{
					sNewCode += (char)(sCode[i] - 16);
				}
				else
				{
					sNewCode += (char)(sCode[i] - 5);
				}
			}
			sCode = sNewCode;
		}

		/// <summary>
		/// If the hardware id is 12 characters and the suffix 4, positions 4–15 hold the reversed
		/// hardware id, so CPU and OS changes are ignored. Both strings need at least 16
		/// characters, and this check sits outside the try.
		/// </summary>
		public bool FindTheDifference(string sCurrentFP, string sStoredFP)
		{
			if (sCurrentFP.Substring(4, 12) == sStoredFP.Substring(4, 12))
				return true;
			try
			{
				bool bResult = false;
				CSysInfo CA = new CSysInfo();
				int n = 0;
				// This call is used only to learn n, the total adapter count.
				CA.GenerateFingerprintPart(ref sCurrentFP, ref n, 0);
				for (int i = 1; i <= n; i++)
				{
					sCurrentFP = "";
					int nLen = 0;
					// With index i, GenerateFingerprintPart stops at the i-th adapter. It leaves
					// the MAC of the last Ethernet-type adapter seen so far, or the empty string
					// cleared just above.
					CA.GenerateFingerprintPart(ref sCurrentFP, ref nLen, i);
					if (sCurrentFP.Length == 12)
					{
						char[] cA = sCurrentFP.Substring(sCurrentFP.Length - 12, 12).ToCharArray();
						Array.Reverse(cA);
						sCurrentFP = new string(cA);
						if (sCurrentFP == sStoredFP.Substring(4, 12))
							bResult = true;

					}
				}
				return bResult;
			}
			catch (Exception E0)
			{
				CLog.LOG_ERR("FindTheDifference: " + E0.Message);
				return false;
			}
		}

		public string GenerateFingerprint()
		{
			// If an exception occurs, the catch logs it as fatal and this method returns whatever
			// was built so far, possibly not yet reversed.
			string sFingerprint = "";
			int n = 0;
			try
			{
				bool OK = GetSerialNumber(ref sFingerprint);

				if (OK)
				{
					// An 11-character serial is padded so the hardware id is 12 characters.
					if (sFingerprint.Length == 11)
						sFingerprint += "0"; // pad to 12 chars
				}
				else
				{
					if (!GenerateFingerprintPart(ref sFingerprint, ref n, 0))
					{
						sFingerprint = "000000000000";
					}
				}
				// Appends the CPU count, 1 or 0 for OS bitness, and the digits just before and
				// after the first '.' of the OS version string. For example, 8 CPUs on a 64-bit OS
				// with version text "X 6.2" appends "8162".
				if (sFingerprint.Length < 16)
				{
					sFingerprint += Environment.ProcessorCount.ToString();
					if (Environment.Is64BitOperatingSystem)
						sFingerprint += "1";
					else
						sFingerprint += "0";
					sFingerprint += Environment.OSVersion.VersionString.Substring(Environment.OSVersion.VersionString.IndexOf('.') - 1, 1);
					sFingerprint += Environment.OSVersion.VersionString.Substring(Environment.OSVersion.VersionString.IndexOf('.') + 1, 1);
				}
				// A two-digit CPU count makes 17 characters, so the last version digit is dropped
				// here.
				if (sFingerprint.Length > 16)
				{
					sFingerprint = sFingerprint.Substring(0, 16);
				}
				char[] tmp = sFingerprint.ToCharArray();
				Array.Reverse(tmp);
				sFingerprint = new string(tmp);
			}
			catch (Exception E0)
			{
				CLog.LOG_FATAL("Generate Fingerprint: " + E0.Message);
			}
			return sFingerprint;
		}

		bool GetSerialNumber(ref string sFingerprint)
		{
			try
			{
				using (var process = new Process())
				{
					string output;
					// If ioreg prints no match, Captures[0] throws, the catch returns false, and
					// GenerateFingerprint falls back to a MAC address.
					var regex = new Regex("\"IOPlatformSerialNumber\" = \"(\\S+)\"");
					process.StartInfo = new ProcessStartInfo("/usr/sbin/ioreg", "-c IOPlatformExpertDevice");
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.RedirectStandardOutput = true;
					process.Start();
					output = process.StandardOutput.ReadToEnd();
					var match = regex.Match(output);
					sFingerprint = match.Groups[1].Captures[0].Value;
					process.WaitForExit();
				}
				return true;
			}
			catch (Exception E0)
			{
				CLog.LOG_ERR("GetSerialNumber: " + E0.Message);
				return false;
			}
		}

		/// <summary>
		/// Counts every adapter but records the MAC only of Ethernet, GigabitEthernet and
		/// FastEthernetFx types. Index 0 stops at the first such adapter, while index k stops at
		/// the k-th adapter of any type. It returns true even when none matched, leaving
		/// sFingerprint unchanged.
		/// </summary>
		bool GenerateFingerprintPart(ref string sFingerprint, ref int nRequestedNIC, int nReqNIC = 0)
		{
			NetworkInterfaceType _type = 0;
			int cnt = 0;
			try
			{
				NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
				foreach (NetworkInterface adapter in nics)
				{
					_type = adapter.NetworkInterfaceType;
					cnt += 1;
					if (_type == NetworkInterfaceType.Ethernet || _type == NetworkInterfaceType.GigabitEthernet || _type == NetworkInterfaceType.FastEthernetFx)
					{
						sFingerprint = adapter.GetPhysicalAddress().ToString();
						if (nReqNIC == 0) // Default
							break;
					}
					if (cnt == nReqNIC)
						break;
				}
				// The adapter list is queried a second time to report its total length.
				nRequestedNIC = NetworkInterface.GetAllNetworkInterfaces().Length;
				return true;
			}
			catch (Exception E0)
			{
				CLog.LOG_ERR(E0.Message);
				return false;
			}
		}
	}
}
