/*
 * Gives a host application one object to configure and then call to decide whether it may run,
 * passing storage to a CLicense and user interaction to an OnlineActivation and an
 * OfflineActivation dialog. ApplicationCode should be set before ActivateSecurity, because every
 * stored value is looked up by sAppID. ActivateSecurity trims the code, starts logging, copies the
 * dialog settings into both dialogs, and runs the local license check. It then tries a license key
 * or activation code the caller supplied, re-verifies online when a key is stored and the result
 * is 1, and finally shows a dialog if the result is still 0 and default dialogs are on.
 * sLicenseKey, sFingerprint, the sInfoNShared fields and the last-error pair carry data between
 * these steps.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace BrileRex
{
    public class CZenreVanControl
    {
        /// <summary>
        /// Unless ApplicationCode is set, each instance gets a new random code, and so a separate
        /// stored state.
        /// </summary>
        string sAppID;
        CLicense cLicense;
        /// <summary>
        /// Starts at 0, which means no trial. An unactivated machine then gets the demo state and
        /// result 0.
        /// </summary>
        short iDemoLength;
        short iDemoType; //0 = Standard Demo 1 = Usage Based Demo
        bool bDefaultDialogs;
        string sServerAddress;

        string sOfflineUnlockMessage;
        string sOnlineActivationMessage;
        string sLicenseKeyLabel;
        bool bInfo1Visible;
        string sInfo1Label;
        bool bInfo2Visible;
        string sInfo2Label;
        bool bInfo3Visible;
        string sInfo3Label;
        bool bInfo4Visible;
        string sInfo4Label;
        string sIdentifier;

        /// <summary>
        /// Values supplied by the caller. ActivateSecurity passes them to ValidateLicense when
        /// default dialogs are off, and the Information getters fall back to them.
        /// </summary>
        string Info1Value;
        string Info2Value;
        string Info3Value;
        string Info4Value;
        string sLicenseKey;
        string sActivationCode;
        string sFingerprint;

        /// <summary>
        /// Filled from the online dialog by DoOnlineActivation, and saved only after activation
        /// succeeds.
        /// </summary>
        string sInfo1Shared;
        string sInfo2Shared;
        string sInfo3Shared;
        string sInfo4Shared;
        /// <summary>
        /// Filled by the dialog's GetLastError and passed to CLicense.CheckErrors, where codes of
        /// 200 and above record a failure state.
        /// </summary>
        string sLastError;
        int iLastErrorCode;

        OnlineActivation onlineActivation;
        OfflineActivation offlineActivation;

        public CZenreVanControl()
        {
            GenerateRandomAppCode();
            iDemoType = 0;
            bDefaultDialogs = true;
            sServerAddress = "security.activation-host.example";
            sOfflineUnlockMessage = "Contact your software vendor for an activation code\r\nYour vendor will need the above fingerprint.\r\nEnter the activation code below.";
            sOnlineActivationMessage = "Enter the activation code you were given by your vendor below.";
            sLicenseKeyLabel = "License Key:";
            bInfo1Visible = true;
            sInfo1Label = "Email Address";
            bInfo2Visible = true;
            sInfo2Label = "Phone Number";
            bInfo3Visible = false;
            sInfo3Label = string.Empty;
            bInfo4Visible = false;
            sInfo4Label = string.Empty;
            sIdentifier = "Fingerprint";
            onlineActivation = new OnlineActivation();
            offlineActivation = new OfflineActivation();
            cLicense = new CLicense();
        }

        public short DemoType
        {
            get { return iDemoType; }
            set { iDemoType = value; }
        }

        public bool DefaultDialogs
        {
            get { return bDefaultDialogs; }
            set { bDefaultDialogs = value; }
        }

        public short DemoLength
        {
            get { return iDemoLength; }
            set { iDemoLength = value; }
        }

        public string InternetUnlockAddress
        {
            get { return sServerAddress; }
            set { sServerAddress = value; }
        }

        public string OfflineUnlockMessage
        {
            get { return sOfflineUnlockMessage; }
            set { sOfflineUnlockMessage = value; }
        }

        public string OnlineActivationMessage
        {
            get { return sOnlineActivationMessage; }
            set { sOnlineActivationMessage = value; }
        }

        public string LicenseKeyLabel
        {
            get { return sLicenseKeyLabel; }
            set { sLicenseKeyLabel = value; }
        }

        public string Information1Label
        {
            get { return sInfo1Label; }
            set { sInfo1Label = value; }
        }

        public string Information2Label
        {
            get { return sInfo2Label; }
            set { sInfo2Label = value; }
        }
        
        public string Information3Label
        {
            get { return sInfo3Label; }
            set { sInfo3Label = value; }
        }

        public string Information4Label
        {
            get { return sInfo4Label; }
            set { sInfo4Label = value; }
        }

        public bool Information1Visible
        {
            get { return bInfo1Visible; }
            set { bInfo1Visible = value; }
        }

        public bool Information2Visible
        {
            get { return bInfo2Visible; }
            set { bInfo2Visible = value; }
        }

        public bool Information3Visible
        {
            get { return bInfo3Visible; }
            set { bInfo3Visible = value; }
        }

        public bool Information4Visible
        {
            get { return bInfo4Visible; }
            set { bInfo4Visible = value; }
        }

        public string Identifier
        {
            get { return sIdentifier; }
            set { sIdentifier = value; }
        }

        /// <summary>
        /// A stored value takes priority over the one set here. The setter only keeps the value in
        /// memory and does not store it.
        /// </summary>
        public string Information1Value
        {
            get 
            {
                string value = cLicense.GetInfo1FromRegistry(sAppID);
                if (string.IsNullOrWhiteSpace(value))
                    value = Info1Value;
                return value;
            }
            set 
            { 
                Info1Value = value;
            }
        }

        public string Information2Value
        {
            get
            {
                string value = cLicense.GetInfo2FromRegistry(sAppID);
                if (string.IsNullOrWhiteSpace(value))
                    value = Info2Value;
                return value;
            }
            set 
            { 
                Info2Value = value;
            }
        }

        public string Information3Value
        {
            get
            {
                string value = cLicense.GetInfo3FromRegistry(sAppID);
                if (string.IsNullOrWhiteSpace(value))
                    value = Info3Value;
                return value;
            }
            set 
            { 
                Info3Value = value;
            }
        }

        public string Information4Value
        {
            get
            {
                string value = cLicense.GetInfo4FromRegistry(sAppID);
                if (string.IsNullOrWhiteSpace(value))
                    value = Info4Value;
                return value;
            }
            set 
            { 
                Info4Value = value;
            }
        }

        public string ApplicationCode
        {
            get { return sAppID; }
            set { sAppID = value; }
        }

        public void SetLicenseKey(string sLicenseKey)
        {
            this.sLicenseKey = sLicenseKey;
        }

        public void SetActivationCode(string sActivationCode)
        {
            this.sActivationCode = sActivationCode;
        }

        public string GetFeatureCode()
        {
            return cLicense.GetFeatureCode(sAppID);
        }

        public short GetLicenseStatus()
        {
            return cLicense.GetLicenseState(sAppID);
        }

        public long GetUsageCount()
        {
            return cLicense.GetUsageCount(sAppID);
        }

        public string GetExpiryDate()
        {
            return cLicense.GetExpiryDate(sAppID);
        }

        public void Invalidate()
        {
            cLicense.InvalidateLicense(sAppID);
        }
        
        public long GetUsesSinceLastOnline()
        {
            return cLicense.GetOfflineUsageCount(sAppID);
        }

        public string GetFirstUseDate()
        {
            return cLicense.GetFirstUseDate(sAppID);
        }

        public string CustomData
        {
            get
            {
                return cLicense.GetCustomData(sAppID);
            }
            set
            {
                cLicense.SetCustomData(sAppID, value);
            }
        }

        /// <summary>
        /// Eight characters, each drawn from 26 letters and 10 digits.
        /// </summary>
        private void GenerateRandomAppCode()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var random = new Random();
            sAppID = new string(Enumerable.Repeat(chars, 8)
                                  .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Must run before either dialog is shown, so that both carry the current texts, code and
        /// fingerprint.
        /// </summary>
        private void InitialiseDialogs()
        {
            try
            {
                offlineActivation.SetOfflineUnlockMessage(sOfflineUnlockMessage);
                offlineActivation.SetIdentifier(sIdentifier);
                offlineActivation.SetApplicationCode(sAppID);

                onlineActivation.SetApplicationCode(sAppID);
                onlineActivation.SetOnlineActivationMessage(sOnlineActivationMessage);
                onlineActivation.SetLicenseKeyLabel(sLicenseKeyLabel);
                onlineActivation.SetInfo1Label(sInfo1Label);
                onlineActivation.SetInfo2Label(sInfo2Label);
                onlineActivation.SetInfo3Label(sInfo3Label);
                onlineActivation.SetInfo4Label(sInfo4Label);
                onlineActivation.SetInfo1Visible(bInfo1Visible);
                onlineActivation.SetInfo2Visible(bInfo2Visible);
                onlineActivation.SetInfo3Visible(bInfo3Visible);
                onlineActivation.SetInfo4Visible(bInfo4Visible);
                onlineActivation.SetServerAddress(sServerAddress);

                // sFingerprint keeps only the stored fingerprint, which is empty before
                // activation. The dialogs then get the system fingerprint instead.
                sFingerprint = cLicense.GetStoredFingerprint(sAppID);
                if (sFingerprint.Length > 0)
                {
                    onlineActivation.SetFingerprint(sFingerprint);
                    offlineActivation.SetFingerprint(sFingerprint);
                }
                else
                {
                    string sSysfinger = cLicense.GetSystemFingerprint();
                    onlineActivation.SetFingerprint(sSysfinger);
                    offlineActivation.SetFingerprint(sSysfinger);
                }
            }
            catch (Exception ex)
            {
                CLog.LOG_ERR("Initialise Dialogs: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 1 when licensed, 2 while a trial is allowed, and 0 when denied or on any
        /// exception. A trial result of 2 skips both the online check and the dialogs.
        /// </summary>
        public short ActivateSecurity()
        {
            short res;
            try
            {
                res = 0;
                // Keeps at most 12 characters, and the trimmed code is what all later storage and
                // the log name use.
                if (sAppID.Length > 12)
                    sAppID = sAppID.Substring(0, 12);

                CLog.LOG_INIT(sAppID + ".log");
                InitialiseDialogs();
                res = cLicense.CheckIfDemoLicensedOrUnlicensed(sAppID, iDemoLength, iDemoType);

                // With default dialogs off, the caller's license key is tried first, and an
                // activation code only when no key was given.
                if (!bDefaultDialogs)
                {
                    if (!string.IsNullOrWhiteSpace(sLicenseKey))
                    {
                        if (onlineActivation.ValidateLicense(Info1Value, Info2Value, Info3Value, Info4Value, sLicenseKey))
                        {
                            cLicense.SaveLicenseKey(sLicenseKey, sAppID);
                            res = 1;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(sActivationCode))
                    {
                        CSysInfo offline = new CSysInfo();
                        if (offline.CheckAndStoreActivationCode(sActivationCode, sFingerprint, sAppID))
                            res = 1;
                    }
                }
                
                // online license check
                if (!string.IsNullOrWhiteSpace(cLicense.GetLicenseKey(sAppID)) && res == 1)
                {
                    string sKey = cLicense.GetLicenseKey(sAppID);
                    res = Convert.ToInt16(CheckLicenseStatusOnline(sKey));
                }

                if (res == 0 && bDefaultDialogs)
                {
                    // With no server address, only offline unlock is offered.
                    if (string.IsNullOrWhiteSpace(sServerAddress))
                    {
                        if (DoOfflineUnlock())
                            res = 1;
                    }
                    else
                    {
                        if (DoOnlineActivation())
                        {
                            res = 1;

                            // Saves the key and the info texts that DoOnlineActivation copied from
                            // the dialog.
                            cLicense.SaveLicenseKey(onlineActivation.GetLicenseKey(), sAppID);
                            cLicense.SaveInfo1(sInfo1Shared, sAppID);
                            cLicense.SaveInfo2(sInfo2Shared, sAppID);
                            cLicense.SaveInfo3(sInfo3Shared, sAppID);
                            cLicense.SaveInfo4(sInfo4Shared, sAppID);
                        }
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                CLog.LOG_FATAL("Activate Security: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Shows the modal offline dialog. A blank code returns false with no message, and a
        /// rejected code shows one.
        /// </summary>
        private bool DoOfflineUnlock()
        {
            bool res = false;
            offlineActivation.ShowDialog();
            if (!string.IsNullOrWhiteSpace(offlineActivation.GetActivationCode()))
            {
                CSysInfo offline = new CSysInfo();

                if (offline.CheckAndStoreActivationCode(offlineActivation.GetActivationCode(), sFingerprint, sAppID))
                {
                    res = true;
                }
                else
                {
                    MessageBox.Show("Invalid code");
                }
            }
            return res;
        }

        /// <summary>
        /// Button 1 is OK, 2 is the offline request, and anything else counts as a cancel. Only a
        /// non-blank license key counts as success on OK.
        /// </summary>
        private bool DoOnlineActivation()
        {
            bool res = false;
            onlineActivation.ShowDialog();
            switch (onlineActivation.GetButtonClicked())
            {
                case 1: //OK pressed
                    if (!string.IsNullOrWhiteSpace(onlineActivation.GetLicenseKey()))
                    {
                        sLicenseKey = onlineActivation.GetLicenseKey();
                        sInfo1Shared = onlineActivation.GetInfo1Text();
                        sInfo2Shared = onlineActivation.GetInfo2Text();
                        sInfo3Shared = onlineActivation.GetInfo3Text();
                        sInfo4Shared = onlineActivation.GetInfo4Text();
                        res = true;
                    }
                    else
                    {
                        MessageBox.Show("Failed to activate license");
                    }
                    break;
                case 2: //offline request button
                    res = DoOfflineUnlock();
                    break;
                default:
                    res = false;
                    break;
            }
            // The dialog's last error is checked on every path, so an error code of 200 or more
            // records a failure state even when the user cancelled.
            onlineActivation.GetLastError(ref sLastError, ref iLastErrorCode);
            cLicense.CheckErrors(sLastError, iLastErrorCode, sAppID);
            return res;
        }

        /// <summary>
        /// The returned value comes only from CheckErrors, so it is true whenever the error code is
        /// below 200, whatever VerifyLicense returned.
        /// </summary>
        private bool CheckLicenseStatusOnline(string sKey)
        {
            bool res;
            bool bLicenseValid = true;

            OnlineActivation locallicencecheck = onlineActivation;
            res = locallicencecheck.VerifyLicense(sKey);
            locallicencecheck.GetLastError(ref sLastError, ref iLastErrorCode);
            bLicenseValid = cLicense.CheckErrors(sLastError, iLastErrorCode, sAppID);

            // A false result with error code 0 adds one to the offline-use counter, and a true
            // result resets it to 0.
            if ((iLastErrorCode == 0) && (res == false))
                cLicense.IncrementOfflineUsageCount(sAppID);
            else if (res == true)
                cLicense.ResetOfflineUsageCount(sAppID);

            return bLicenseValid;
        }

        /// <summary>
        /// Uses the stored fingerprint when present and this machine's otherwise, and updates
        /// sFingerprint as it goes.
        /// </summary>
        public string GetFingerprint(bool bFormatted)
        {
            sFingerprint = cLicense.GetStoredFingerprint(sAppID);
            if (string.IsNullOrWhiteSpace(sFingerprint))
                sFingerprint = cLicense.GetSystemFingerprint();
            return cLicense.FormatExternalUseFingerprint(sFingerprint, bFormatted);
        }

        /// <summary>
        /// Uses the cached key if one is set, otherwise loads the stored key and caches it.
        /// </summary>
        public string GetLicenseKey()
        {
            if (string.IsNullOrWhiteSpace(sLicenseKey))
                sLicenseKey = cLicense.GetLicenseKey(sAppID);
            return sLicenseKey;
        }

        /// <summary>
        /// Gives a result only in the trial state (status 2) with a positive demo length. For
        /// example, a usage limit of 10 with 4 uses gives 6. All other cases give 0.
        /// </summary>
        public short GetRemainingDemo()
        {
            short result = 0;
            if (GetLicenseStatus() == 2)
            {
                if(iDemoLength > 0)
                {
                    if (iDemoType == 0)
                        result = cLicense.CheckDemoDays(iDemoLength, sAppID);
                    else
                    {
                        long uses = cLicense.GetUsageCount(sAppID);
                        result = (short)(iDemoLength - uses);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shows activation whatever the current state. On the online path it saves the key and
        /// info that DoOnlineActivation captured, and the offline unlock stores its own result.
        /// </summary>
        public void ForceActivation()
        {
            InitialiseDialogs();
            if (!string.IsNullOrWhiteSpace(sServerAddress))
            {
                if (DoOnlineActivation())
                {
                    cLicense.SaveLicenseKey(sLicenseKey, sAppID);
                    cLicense.SaveInfo1(sInfo1Shared, sAppID);
                    cLicense.SaveInfo2(sInfo2Shared, sAppID);
                    cLicense.SaveInfo3(sInfo3Shared, sAppID);
                    cLicense.SaveInfo4(sInfo4Shared, sAppID);
                }
            }
            else
            {
                DoOfflineUnlock();
            }
        }
    }
}
