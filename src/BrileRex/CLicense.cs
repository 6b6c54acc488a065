/*
 * Keeps each application's license and trial state in a CDatabase table named Data, opened by the
 * application code, with one column per KEY_ constant and every value run through a repeating-key
 * XOR before it is written and after it is read. A bare counter is also kept in a text file in the
 * user's ApplicationData folder. CheckIfDemoLicensedOrUnlicensed is the central decision: it reads
 * the stored state code, checks the database counter against the file copy, picks trial,
 * fingerprint-verified license or a failure code, advances the counter and clock stamp when the
 * result is positive, and writes the state back. The other public members read or store single
 * values through GetRegistryKeyValue and WriteEncryptedRegistryKeyStringValue, and GetLicenseState
 * turns the stored state code into a small number for callers.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.IO;

namespace BrileRex
{
    class CLicense
    {
        /// <summary>
        /// Column names in the Data table. The storage helpers pick the alternate XOR key only for
        /// the four KEY_Info columns, so all other columns use the normal key.
        /// </summary>
        const string KEY_Fingerprint = "HHJD4091";
        const string KEY_License = "BA9923H7";
        const string KEY_Display1 = "WW952DDN";
        const string KEY_Display2 = "SD9917HH";
        const string KEY_ExpiryDate = "BBGB9877";
        const string KEY_FeatureCode = "BEBAX90S";
        const string KEY_LicenseKey = "HA76BK01";
        const string KEY_Info1 = "HG18HG19";
        const string KEY_Info2 = "AFG173I7";
        const string KEY_Info3 = "MMBD8899";
        const string KEY_Info4 = "ID173P5D";
        const string KEY_OfflineUsage = "CT771X88";
        const string KEY_CustomData = "R190TTJ1";

        /// <summary>
        /// State codes, stored as decimal text under KEY_License. GetLicenseState maps them to 1
        /// through 8, and any other text maps to 0.
        /// </summary>
        const int LIC_UNLICENSED = 3742;
        const int LIC_DEMO = 3814;
        const int LIC_INVALID = 5532;
        const int LIC_LICENSED = 2553;
        const int LIC_FAIL_CLOCK = 6142;
        const int LIC_RESET = 7901;
        const int LIC_INVALIDATED = 8802;
        const int LIC_LAST_ERR = 9822;

        /// <summary>
        /// Shared instance whose GenerateFingerprint supplies this machine's fingerprint to
        /// GetSystemFingerprint and VerifyFingerprint.
        /// </summary>
        CSysInfo cSysInfo;

        public CLicense()
        {
            cSysInfo = new CSysInfo();
        }

        public string GetSystemFingerprint()
        {
            return cSysInfo.GenerateFingerprint();
        }

        /// <summary>
        /// Returns 1 when licensed, 2 when the trial is still allowed, and 0 when use is denied.
        /// </summary>
        public short CheckIfDemoLicensedOrUnlicensed(string sKey, short iDemoLength, short iDemoType)
        {
            // Begins as licensed. On a first run with no stored state, the method then takes the
            // unlicensed path because no fingerprint is stored.
            short bLicenseValid = 1;
            int iRegKeyState = LIC_LICENSED;
            string sLicenseState = string.Empty;
            GetRegistryKeyValue(sKey, KEY_License, ref sLicenseState, false);
            // Convert.ToInt16 throws on non-numeric text, and this method has no catch of its own.
            if (sLicenseState.Trim() != string.Empty)
                iRegKeyState = Convert.ToInt16(sLicenseState);

            // Only unlicensed or licensed go on. Any other stored code returns 0 at once and is
            // not rewritten, so a failure state persists until something such as
            // SetLicenseStateToLicensed overwrites it.
            if ((iRegKeyState != LIC_UNLICENSED) && (iRegKeyState != LIC_LICENSED))
            {
                bLicenseValid = 0;
                string errMsg = "License invalid: " + iRegKeyState.ToString();
                CLog.LOG_WARN(errMsg);
            }
            else
            {
                string sFingerprint = string.Empty;
                string sRebootCountward = string.Empty;
                string sRebootCountFull = string.Empty;
                // The file copy holds just the counter, and the value name is ignored for files.
                // KEY_Display1 holds an eight-character first-use date followed by the same
                // counter, so Substring(8) takes the counter, for example "5" from the date plus
                // "5".
                bool fingerNotChanged = GetRegistryKeyValue(sKey, string.Empty, ref sRebootCountward, true);
                bool fingerChanged = GetRegistryKeyValue(sKey, KEY_Display1, ref sRebootCountFull, false);
                // A missing value counts as 0, so a first run with neither copy present passes the
                // comparison below.
                if (string.IsNullOrWhiteSpace(sRebootCountward))
                    sRebootCountward = "0";
                if (string.IsNullOrWhiteSpace(sRebootCountFull))
                    sRebootCountFull = "0";
                else
                    sRebootCountFull = sRebootCountFull.Substring(8);

                // Gives a reset state if only one copy exists or if the two counts differ.
                // UpdateNumberOfReboot keeps them equal, so a mismatch means one copy was changed
                // or removed separately.
                if ((fingerNotChanged != fingerChanged) || (Convert.ToInt16(sRebootCountward) != Convert.ToInt16(sRebootCountFull)))
                {
                    iRegKeyState = LIC_RESET;
                    string errMsg = "License invalid: " + iRegKeyState.ToString();
                    CLog.LOG_WARN(errMsg);
                    bLicenseValid = 0;
                }
                else if (GetRegistryKeyValue(sKey, KEY_Fingerprint, ref sFingerprint, false) == false)
                {
                    // 2 marks an allowed trial. The state stays unlicensed unless a limit below is
                    // reached.
                    bLicenseValid = 2;
                    iRegKeyState = LIC_UNLICENSED;
                    // A demo length of zero or less means no trial, and the else branch denies use
                    // with the demo state.
                    if (iDemoLength > 0)
                    {
                        string iCount = string.Empty;
                        // The first-use record is missing, so it is created now. This starts the
                        // trial, which stays allowed on this call.
                        if (GetRegistryKeyValue(sKey, KEY_Display1, ref iCount, false))
                        {
                            if (iDemoType == 0)
                            {
                                // Day-based trial: CheckDemoDays returns 0 or less once the
                                // allowed days have passed, and also returns 0 when the date
                                // cannot be parsed.
                                if (CheckDemoDays(iDemoLength, sKey) <= 0)
                                {
                                    iRegKeyState = LIC_INVALID;
                                    string errMsg = "License invalid: " + iRegKeyState.ToString();
                                    CLog.LOG_WARN(errMsg);
                                    bLicenseValid = 0;
                                }
                            }
                            else
                            {
                                // Usage-based trial: the stored counter is compared with the
                                // limit, so a limit of 10 is reached when the counter reads 10.
                                int iusage = Convert.ToInt16(iCount.Substring(8));
                                if (iusage >= iDemoLength)
                                {
                                    iRegKeyState = LIC_INVALID;
                                    string errMsg = "License invalid: " + iRegKeyState.ToString();
                                    CLog.LOG_WARN(errMsg);
                                    bLicenseValid = 0;
                                }
                            }
                        }
                        else
                        {
                            CreateFirstRunNoRegistry(sKey);
                        }
                    }
                    else
                    {
                        iRegKeyState = LIC_DEMO;
                        string errMsg = "License invalid: " + iRegKeyState.ToString();
                        CLog.LOG_WARN(errMsg);
                        bLicenseValid = 0;
                    }
                }
                else if (VerifyFingerprint(sKey))
                {
                    string sDataRegKeyVal = string.Empty; 
                    if (GetRegistryKeyValue(sKey, KEY_ExpiryDate, ref sDataRegKeyVal, false))
                    {
                        // Both dates are yyyyMMdd integers, which sort in date order. The license
                        // holds only while the expiry is strictly after today (UTC), so an expiry
                        // equal to today fails.
                        long sDataRegKeyValInt = Convert.ToInt64(sDataRegKeyVal);
                        string sExpiryDate = DateTime.UtcNow.ToString("yyyyMMdd");
                        
                        Int64 iExpiryDate = Convert.ToInt64(sExpiryDate);

                        if (sDataRegKeyValInt > iExpiryDate)
                        {
                            //Licensed
                            bLicenseValid = 1;
                            iRegKeyState = LIC_LICENSED;
                            string errMsg = "License valid: " + iRegKeyState.ToString();
                            CLog.LOG_MSG(errMsg);
                        }
                        else
                        {
                            //Not Licensed
                            bLicenseValid = 0;
                            iRegKeyState = LIC_FAIL_CLOCK;
                            string errMsg = "License invalid: " + iRegKeyState.ToString();
                            CLog.LOG_WARN(errMsg);
                        }
                    }
                    else
                    {
                        CLog.LOG_ERR("Could not retrieve Expiry Date");
                    }
                }
                else
                {
                    bLicenseValid = 0;
                    iRegKeyState = LIC_DEMO;
                    string errMsg = "License invalid: " + iRegKeyState.ToString();
                    CLog.LOG_WARN(errMsg);
                }
                // Runs for both licensed (1) and trial (2). The counter is advanced before the
                // clock check, so a run that fails the clock check is still counted.
                if (bLicenseValid > 0)
                {
                    UpdateNumberOfReboot(sKey);

                    if (CheckSystemClock(sKey) == false)
                    {
                        iRegKeyState = LIC_RESET;
                        bLicenseValid = 0;
                        string errMsg = "License invalid: " + iRegKeyState.ToString();
                        CLog.LOG_WARN(errMsg);
                    }
                }

                // Stores the final state, so a failure code written here stops later calls at the
                // first check.
                if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_License, iRegKeyState.ToString(), false))
                {
                    string errMsg = "Could not write to registry: " + KEY_License;
                    CLog.LOG_ERR(errMsg);
                }
            }
            return bLicenseValid;
        }

        /// <summary>
        /// Adds one to the counter after the first-use date, for example date plus "4" becomes date
        /// plus "5". The first eight characters are kept unchanged.
        /// </summary>
        private void UpdateNumberOfReboot(string sKey)
        {
            string sRebootCounter = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Display1, ref sRebootCounter, false))
            {
                string sCounter;
                long iWardCounter = Convert.ToInt32(sRebootCounter.Substring(8)) + 1;
                sCounter = sRebootCounter.Substring(0, 8) + iWardCounter.ToString();
                if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_Display1, sCounter, false))
                {
                    string errMsg = "Could not write to registry: " + KEY_Display1;
                    CLog.LOG_ERR(errMsg);
                }
                else
                {
                    // The bare count is mirrored to the file only after the database write
                    // succeeds, which keeps the two copies equal for the comparison in
                    // CheckIfDemoLicensedOrUnlicensed.
                    WriteEncryptedRegistryKeyStringValue(sKey, string.Empty, iWardCounter.ToString(), true);
                }
            }
            else
            {
                // No counter record yet, so it starts one at 0 instead of incrementing.
                CreateFirstRunNoRegistry(sKey);
            }
        }

        /// <summary>
        /// Returns false when today's UTC date is earlier than the last date stored under
        /// KEY_Display2. Otherwise it stores today as the new latest date and returns true.
        /// </summary>
        private bool CheckSystemClock(string sKey)
        {
            try
            {
                bool RESET_INFO = true;
                string sDataRegKeyVal = string.Empty;
                string sSysTimeDate;
                DateTime sysTime = DateTime.UtcNow;
                long sCurrentTimeInt = Convert.ToInt64(sysTime.ToString("yyyyMMdd"));
                if (GetRegistryKeyValue(sKey, KEY_Display2, ref sDataRegKeyVal, false))
                {
                    long sSysTimeDateInt = Convert.ToInt64(sDataRegKeyVal);
                    // Because of the strict comparison, a clock set back within the same day still
                    // passes. Once a failure is seen, the stored date is not lowered.
                    if (sCurrentTimeInt < sSysTimeDateInt)
                    {
                        CLog.LOG_WARN("Incorrect system clock");
                        RESET_INFO = false;
                    }
                    else
                    {
                        //update time
                        WriteEncryptedRegistryKeyStringValue(sKey, KEY_Display2, DateTime.UtcNow.ToString("yyyyMMdd"), false);
                    }
                }
                else
                {
                    // First call: records today. A failed write is only logged, and the method
                    // still returns true.
                    if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_Display2, DateTime.UtcNow.ToString("yyyyMMdd"), false))
                    {
                        sSysTimeDate = "Could not write to registry:" + KEY_Display2;
                        CLog.LOG_ERR(sSysTimeDate);
                    }
                }
                return RESET_INFO;
            }
            catch (Exception ex)
            {
                CLog.LOG_ERR(ex.Message);
                // Any exception, such as stored text that is not numeric, counts as a clock
                // failure. The caller then records a reset state.
                return false;
            }
        }

        /// <summary>
        /// Remaining trial days are the demo length minus the whole days since first use. For
        /// example, a length of 30 with first use 12 days ago gives 18, and a negative result means
        /// the trial is over.
        /// </summary>
        public short CheckDemoDays(short iDemoLength, string sApplicationCode)
        {
            short result = 0;
            try
            {
                string sDemoDate;
                DateTime dDemoDate, dToday;
                result = 0;
                sDemoDate = GetFirstUseDate(sApplicationCode);
                // GetFirstUseDate returns an empty string when there is no record. ParseExact then
                // throws, and the catch returns 0.
                dDemoDate = DateTime.ParseExact(sDemoDate, "yyyyMMdd", CultureInfo.InvariantCulture);
                dToday = DateTime.UtcNow.Date;

                result = (short)(iDemoLength - (dToday - dDemoDate).Days);

                return result;
            }
            catch (Exception e)
            {
                CLog.LOG_ERR("Could not calculate demo days: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns an empty string when nothing is stored, and callers test for that.
        /// </summary>
        public string GetStoredFingerprint(string sKey)
        {
            string sFingerprint = string.Empty;
            GetRegistryKeyValue(sKey, KEY_Fingerprint, ref sFingerprint, false);
            if (sFingerprint == string.Empty)
                CLog.LOG_WARN("Failed to get stored fingerprint");
            return sFingerprint;
        }

        public string GetCustomData(string sKey)
        {
            string sData = string.Empty;
            GetRegistryKeyValue(sKey, KEY_CustomData, ref sData, false);
            if (sData == string.Empty)
                CLog.LOG_WARN("Failed to get stored custom data");
            return sData;
        }

        /// <summary>
        /// The custom data is stored XOR-encoded with the normal key, like the other non-info
        /// values.
        /// </summary>
        public void SetCustomData(string sApplicationCode, string sCustomData)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_CustomData, sCustomData, false))
            {
                CLog.LOG_ERR("Failed to save custom data");
            }
        }

        /// <summary>
        /// Accepts an exact match, or else when FindTheDifference returns true for the two
        /// fingerprints. Exceptions count as no match.
        /// </summary>
        private bool VerifyFingerprint(string sKey)
        {
            try
            {
                CSysInfo c = new CSysInfo();
                string sFingerprint;
                string sSysFingerprint = cSysInfo.GenerateFingerprint();
                sFingerprint = GetStoredFingerprint(sKey);
                if (sSysFingerprint == sFingerprint)
                {
                    CLog.LOG_MSG("Fingerprints match.");
                    //Fingerprints match
                    return true;
                }
                else
                {
                    if (c.FindTheDifference(sSysFingerprint, sFingerprint))
                    {
                        CLog.LOG_MSG("Fingerprints close enough.");
                        return true;
                    }
                    else
                    {
                        CLog.LOG_WARN("Fingerprints do not match.");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                CLog.LOG_ERR(e.Message);
                return false;
            }
        }

        /// <summary>
        /// XORs each character with the key character at the same position, wrapping to the start
        /// of the key when it runs out. Applying it twice with the same bAlt gives back the
        /// original, so one routine both encodes and decodes. bAlt selects the second key, which is
        /// used only for the info columns.
        /// </summary>
        private void EncryptDecrypt(ref string sData, bool bAlt = false)
        {
            string output = string.Empty;
            string encrKey;
            if (bAlt == true)
                encrKey = "ENCRYPTION_KEY_ALT_PLACEHOLDER";
            else
                encrKey = "encryption_key_placeholder";
            // Lengths and the loop index are Int16.
            Int16 keylen = (Int16)encrKey.Length;
            Int16 datalen = (Int16)sData.Length;
            Int16 keyidx = 0;
            for (Int16 dataidx = 0; dataidx < datalen; dataidx++)
            {
                char thischar = Convert.ToChar(sData[dataidx] ^ encrKey[keyidx]);
                output += thischar;
                if (++keyidx >= keylen)
                {
                    keyidx = 0;
                }
            }
            sData = output;
        }

        /// <summary>
        /// With bFile false, it updates column sValue in Data with the encoded text. With bFile
        /// true, it overwrites sKey.txt in ApplicationData and ignores sValue. It returns false on
        /// any exception.
        /// </summary>
        private bool WriteEncryptedRegistryKeyStringValue(string sKey, string sValue, string sData, bool bFile = false)
        {
            bool res = false;
            try
            {
                if (bFile == false)
                {
                    CDatabase db = new CDatabase(sKey);
                    // The key choice must match the one in GetRegistryKeyValue, or the value will
                    // not decode.
                    if (sValue == KEY_Info1 || sValue == KEY_Info2 || sValue == KEY_Info3 || sValue == KEY_Info4)
                        EncryptDecrypt(ref sData, true); //reset value encryption
                    else
                        EncryptDecrypt(ref sData, false); //write data encryption

                    // Quotes are doubled after encoding, because the encoded text may itself
                    // contain a quote, and this keeps the SQL string literal intact.
                    sData = sData.Replace("'", "''");       // fix for single quote
                    // The UPDATE has no WHERE clause, so it sets the column in every row of Data.
                    using (db)
                        res = db.ExecuteSQL("Update Data Set " + sValue + "='" + sData + "'");
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/" + sKey + ".txt", false))
                    {
                        EncryptDecrypt(ref sData, false); //write data encryption
                        sw.Write(sData);
                        res = true;
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.LOG_ERR(ex.Message);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Returns true with decoded text when a non-blank value exists. For the database, a blank
        /// value returns false, and sData holds the raw blank text, not the passed-in value.
        /// </summary>
        private bool GetRegistryKeyValue(string sKey, string sValue, ref string sData, bool bFile = false)
        {
            bool res = false;
            try
            {
                if (bFile == false)
                {
                    using (CDatabase db = new CDatabase(sKey))
                        sData = db.GetValue("Select " + sValue + " From Data").ToString();
                    if (!String.IsNullOrWhiteSpace(sData))
                    {
                        if (sValue == KEY_Info1 || sValue == KEY_Info2 || sValue == KEY_Info3 || sValue == KEY_Info4)
                            EncryptDecrypt(ref sData, true); //reset value encryption
                        else
                            EncryptDecrypt(ref sData, false); //read data encryption
                        res = true;
                    }
                }
                else
                {
                    // The value name is ignored for the file path, because the file holds only the
                    // counter.
                    if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/" + sKey + ".txt") == true)
                    {
                        using (StreamReader streamReader = new StreamReader(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/" + sKey + ".txt"))
                        {
                            // ReadToEnd consumes everything, so the loop body runs at most once.
                            // An empty file skips it and leaves sData as passed in, but still
                            // returns true.
                            while (streamReader.Peek() >= 0)
                            {
                                sData = streamReader.ReadToEnd();
                                EncryptDecrypt(ref sData, false); //read data encryption
                            }
                        }
                        res = true;
                    }
                    else
                    {
                        sData = string.Empty;
                        res = false;
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.LOG_ERR(ex.Message);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Stored as yyyyMMdd. CheckIfDemoLicensedOrUnlicensed compares it as a number, and
        /// GetExpiryDate formats it.
        /// </summary>
        public void StoreExpiryDate(DateTime sysTime, string sApplicationCode)
        {
            string sDate = sysTime.ToString("yyyyMMdd");
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_ExpiryDate, sDate, false))
            {
                CLog.LOG_ERR("Failed to store expiry date");
            }
        }

        public void StoreFeatureCode(string sFeatureCode, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_FeatureCode, sFeatureCode, false))
            {
                CLog.LOG_ERR("Failed to store feature code");
            }
        }

        public void StoreFingerprint(string sFingerprint, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_Fingerprint, sFingerprint, false))
            {
                CLog.LOG_ERR("Failed to store fingerprint");
            }
        }

        /// <summary>
        /// Starts the trial record as today's UTC date followed by a counter of "0". The date is
        /// what GetFirstUseDate and CheckDemoDays read later.
        /// </summary>
        private void CreateFirstRunNoRegistry(string sKey)
        {
            string sDate = DateTime.UtcNow.ToString("yyyyMMdd");
            if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_Display1, sDate + "0", false))
            {
                string errMsg = "Could not save to registry: " + KEY_Display1;
                CLog.LOG_ERR(errMsg);
            }
            else
            {
                // The file counter is written only after the database write succeeds, so the two
                // copies start equal.
                WriteEncryptedRegistryKeyStringValue(sKey, string.Empty, "0", true);
            }
        }

        public string GetLicenseKey(string sApplicationCode)
        {
            string sLicenseKey = string.Empty;
            if (GetRegistryKeyValue(sApplicationCode, KEY_LicenseKey, ref sLicenseKey, false ))
            {
                return sLicenseKey;
            }
            return string.Empty;
        }

        public string GetFeatureCode(string sKey)
        {
            string sFeatureCode = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_FeatureCode, ref sFeatureCode, false))
            {
                return sFeatureCode;
            }
            return string.Empty;
        }

        /// <summary>
        /// Year 9999 counts as no expiry and gives an empty string. Otherwise yyyyMMdd becomes
        /// yyyy-MM-dd.
        /// </summary>
        public string GetExpiryDate(string sKey)
        {
            string sDate = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_ExpiryDate, ref sDate, false))
            {
                if(sDate.Substring(0,4) == "9999" || sDate.Length != 8)
                    sDate = string.Empty;
                else
                    sDate = sDate.Substring(0, 4) + "-" + sDate.Substring(4, 2) + "-" + sDate.Substring(6, 2);
                return sDate;
            }
            return string.Empty;
        }

        public void SaveLicenseKey(string sLicenseKey, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_LicenseKey, sLicenseKey, false))
            {
                CLog.LOG_ERR("Failed to save license key");
            }
        }

        /// <summary>
        /// Info values use the alternate XOR key. The matching getters decode with the same key.
        /// </summary>
        public void SaveInfo1(string sInfo1, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_Info1, sInfo1, false))
            {
                CLog.LOG_ERR("Failed to save info1");
            }
        }

        public void SaveInfo2(string sInfo2, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_Info2, sInfo2, false))
            {
                CLog.LOG_ERR("Failed to save info2");
            }
        }

        public void SaveInfo3(string sInfo3, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_Info3, sInfo3, false))
            {
                CLog.LOG_ERR("Failed to save info3");
            }
        }

        public void SaveInfo4(string sInfo4, string sApplicationCode)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_Info4, sInfo4, false))
            {
                CLog.LOG_ERR("Failed to save info4");
            }
        }

        /// <summary>
        /// Overwrites any stored failure code, so the next CheckIfDemoLicensedOrUnlicensed call
        /// gets past its state check.
        /// </summary>
        public void SetLicenseStateToLicensed(string sKey)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_License, LIC_LICENSED.ToString(), false))
            {
                CLog.LOG_ERR("Failed to save license state");
            }
        }
        /// <summary>
        /// Error codes of 200 and above return false and may record a failure state through
        /// SetLicenseWardCounter. Lower codes return true and change nothing.
        /// </summary>
        public bool CheckErrors(string sLastError, int iLastErrorCode, string sApplicationCode)
        {
            bool bLicenseValid = true;
            if (iLastErrorCode >= 200)
            {
                SetLicenseWardCounter(iLastErrorCode, sApplicationCode);
                bLicenseValid = false;
            }
            return bLicenseValid;
        }

        /// <summary>
        /// Codes 200 and 400 give the invalidated state if the stored state is licensed, and the
        /// demo state otherwise. Code 300 gives the clock-failure state. Any other code changes
        /// nothing, although CheckErrors still returns false.
        /// </summary>
        private void SetLicenseWardCounter(int nError, string sApplicationCode)
        {
            string regKeyStateVal = string.Empty;
            string regKeyCounter = string.Empty;
            GetRegistryKeyValue(sApplicationCode, KEY_License, ref regKeyStateVal, false);
            if (nError == 400 || nError == 200)
            {
                if (regKeyStateVal == LIC_LICENSED.ToString())
                {
                    regKeyCounter = LIC_INVALIDATED.ToString();
                    WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_License, regKeyCounter, false);
                }
                else
                {
                    regKeyCounter = LIC_DEMO.ToString();
                    WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_License, regKeyCounter, false);
                }
            }
            else if (nError == 300)
            {
                regKeyCounter = LIC_FAIL_CLOCK.ToString();
                WriteEncryptedRegistryKeyStringValue(sApplicationCode, KEY_License, regKeyCounter, false);
            }
        }

        /// <summary>
        /// Removes hyphens and then, when bFormatted, regroups the first 16 characters as four
        /// groups of four, for example ABCDEFGHIJKLMNOP becomes ABCD-EFGH-IJKL-MNOP. Characters
        /// after the sixteenth are dropped. Unformatted output keeps the full stripped string.
        /// </summary>
        public string FormatExternalUseFingerprint(string sFingerprint, bool bFormatted = true)
        {
            string sOutput;
            try
            {
                sOutput = sFingerprint;
                sOutput = sOutput.Replace("-", string.Empty);
                // Input shorter than 16 characters is only logged and comes back stripped but not
                // grouped.
                if (sOutput.Length < 16)
                    CLog.LOG_FATAL("Fingerprint is too short.");
                else if (bFormatted)
                    sOutput = sOutput.Substring(0, 4) + "-" + sOutput.Substring(4, 4) + "-" + sOutput.Substring(8, 4) + "-" + sOutput.Substring(12, 4);
                return sOutput;
            }
            catch (Exception ex)
            {
                CLog.LOG_ERR(ex.Message);
                // A null fingerprint throws on Replace and ends up here.
                return string.Empty;
            }
        }

        /// <summary>
        /// Mapping: licensed 1, unlicensed (trial) 2, demo 3, invalid 4, clock failure 5, reset 6,
        /// invalidated 7, last error 8, and 0 for a missing or unknown value.
        /// </summary>
        public short GetLicenseState(string sKey)
        {
            short iRet = 0;
            string regKeyStateVal = string.Empty;
            GetRegistryKeyValue(sKey, KEY_License, ref regKeyStateVal, false);
            if (regKeyStateVal == LIC_LICENSED.ToString())
            {
                iRet = 1;
            }
            else if (regKeyStateVal == LIC_UNLICENSED.ToString())
            {
                iRet = 2;
            }
            else if (regKeyStateVal == LIC_DEMO.ToString())
            {
                iRet = 3;
            }
            else if (regKeyStateVal == LIC_INVALID.ToString())
            {
                iRet = 4;
            }
            else if (regKeyStateVal == LIC_FAIL_CLOCK.ToString())
            {
                iRet = 5;
            }
            else if (regKeyStateVal == LIC_RESET.ToString())
            {
                iRet = 6;
            }
            else if (regKeyStateVal == LIC_INVALIDATED.ToString())
            {
                iRet = 7;
            }
            else if (regKeyStateVal == LIC_LAST_ERR.ToString())
            {
                iRet = 8;
            }
            else 
            {
                iRet = 0;
            }
            
            return iRet;
        }

        /// <summary>
        /// Reads the counter that follows the eight-character date, which UpdateNumberOfReboot
        /// advances on each positive check.
        /// </summary>
        public Int64 GetUsageCount(string sKey)
        {
            string demoDaysCounter = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Display1, ref demoDaysCounter, false))
            {
                return Convert.ToInt32(demoDaysCounter.Substring(8));
            }
            CLog.LOG_ERR("Failed to get Time and Usage string");
            return 0;
        }

        /// <summary>
        /// Returns the first eight characters of the trial record, the yyyyMMdd UTC date written by
        /// CreateFirstRunNoRegistry.
        /// </summary>
        public string GetFirstUseDate(string sKey)
        {
            string demoDaysCounter = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Display1, ref demoDaysCounter, false))
            {
                return demoDaysCounter.Substring(0, 8);
            }
            CLog.LOG_ERR("Failed to get first use date");
            return string.Empty;
        }

        public string GetInfo1FromRegistry(string sKey)
        {
            string sInfo = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Info1, ref sInfo, false))
                return sInfo;
            CLog.LOG_ERR("Failed to get information1");
            return string.Empty;
        }

        public string GetInfo2FromRegistry(string sKey)
        {
            string sInfo = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Info2, ref sInfo, false))
                return sInfo;
            CLog.LOG_ERR("Failed to get information2");
            return string.Empty;
        }

        public string GetInfo3FromRegistry(string sKey)
        {
            string sInfo = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Info3, ref sInfo, false))
                return sInfo;
            CLog.LOG_ERR("Failed to get information3");
            return string.Empty;
        }

        public string GetInfo4FromRegistry(string sKey)
        {
            string sInfo = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_Info4, ref sInfo, false))
                return sInfo;
            CLog.LOG_ERR("Failed to get information4");
            return string.Empty;
        }

        /// <summary>
        /// Writes the last-error state. CheckIfDemoLicensedOrUnlicensed then returns 0 until the
        /// state is overwritten.
        /// </summary>
        public void InvalidateLicense(string sKey)
        {
            string counter = LIC_LAST_ERR.ToString();
            if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_License, counter, false))
            {
                CLog.LOG_ERR("Error invalidating license");
            }
        }

        /// <summary>
        /// Read-add-write: a missing counter reads as 0, so the first increment stores 1.
        /// </summary>
        public void IncrementOfflineUsageCount(string sKey)
        {
            Int64 CountValue = GetOfflineUsageCount(sKey);
            CountValue = CountValue + 1;
            string s = CountValue.ToString();
            if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_OfflineUsage, s, false))
            {
                string errMsg = "Could not write to registry: " + KEY_OfflineUsage;
                CLog.LOG_ERR(errMsg);
            }
        }

        public void ResetOfflineUsageCount(string sKey)
        {
            if (!WriteEncryptedRegistryKeyStringValue(sKey, KEY_OfflineUsage, "0", false))
            {
                string errMsg = "Could not write to registry: " + KEY_OfflineUsage;
                CLog.LOG_ERR(errMsg);
            }
        }

        /// <summary>
        /// Returns 0 when the value is absent or blank. Non-numeric stored text throws from
        /// Convert.ToInt32.
        /// </summary>
        public Int64 GetOfflineUsageCount(string sKey)
        {
            string CounterValue = string.Empty;
            if (GetRegistryKeyValue(sKey, KEY_OfflineUsage, ref CounterValue, false))
            {
                return Convert.ToInt32(CounterValue);
            }
            return 0;
        }
    }
}
