/*
 * Collects a license key and up to four information fields, sends them as a query to the server's
 * Activate.aspx, and hands the first line of the reply to CSysInfo.CheckAndStoreActivationCode.
 * The caller must set the server, fingerprint and application code before OK is clicked, because
 * the request is built from them. Each button hides the form and records 1 for OK, 2 for Offline
 * or 0 for Cancel. The last server error is kept for GetLastError.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BrileRex
{
	internal class OnlineActivation : Form
	{
		public OnlineActivation()
		{
			InitializeComponent();
		}

		public void SetServerAddress(string sServer)
		{
			sServer_ = sServer;
		}

		public void SetFingerprint(string sFingerprint)
		{
			CLicense CL = new CLicense();
			// This formatted value is sent as FP= and later compared, with dashes removed, against
			// the fingerprint embedded in the activation code.
			strFingerprint_ = CL.FormatExternalUseFingerprint(sFingerprint, true);
		}

		public void SetApplicationCode(string sApplicationCode)
		{
			strApplicationCode_ = sApplicationCode;
		}

		public void SetOnlineActivationMessage(string sMessage)
		{
			OnlineActivationMessage.Text = sMessage;
		}

		public void SetLicenseKeyLabel(string sLicenseKeyLabel)
		{
			LicenseKeyLabel.Text = sLicenseKeyLabel;
		}

		public void SetInfo1Label(string sInfo1Label)
		{
			Information1Label.Text = sInfo1Label;
		}

		public void SetInfo2Label(string sInfo2Label)
		{
			Information2Label.Text = sInfo2Label;
		}

		public void SetInfo3Label(string sInfo3Label)
		{
			Information3Label.Text = sInfo3Label;
		}

		public void SetInfo4Label(string sInfo4Label)
		{
			Information4Label.Text = sInfo4Label;
		}

		public void SetInfo1Visible(bool bInfo1Visible)
		{
			Information1Label.Visible = bInfo1Visible;
			Info1Text.Visible = bInfo1Visible;
		}

		public void SetInfo2Visible(bool bInfo2Visible)
		{
			Information2Label.Visible = bInfo2Visible;
			Info2Text.Visible = bInfo2Visible;
		}

		public void SetInfo3Visible(bool bInfo3Visible)
		{
			Information3Label.Visible = bInfo3Visible;
			Info3Text.Visible = bInfo3Visible;
		}

		public void SetInfo4Visible(bool bInfo4Visible)
		{
			Information4Label.Visible = bInfo4Visible;
			Info4Text.Visible = bInfo4Visible;
		}

		public string GetInfo1Text()
		{
			return Info1Text_;
		}

		public string GetInfo2Text()
		{
			return Info2Text_;
		}

		public string GetInfo3Text()
		{
			return Info3Text_;
		}

		public string GetInfo4Text()
		{
			return Info4Text_;
		}

		public string GetLicenseKey()
		{
			return strLicenseKey_;
		}

		public short GetButtonClicked()
		{
			// Returns 0 for Cancel and also when no button has been clicked, since the field
			// defaults to 0.
			return nButtonClicked_;
		}

		public void GetLastError(ref string sError, ref int iErrorCode)
		{
			// The code is 0 after a reply without "Error:", or 100, 200, 300 or 400 from
			// CheckError. A failed connection or exception leaves both values as they were.
			sError = strLastError_;
			iErrorCode = nLastErrorCode_;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.OKButton = new System.Windows.Forms.Button();
			this.OfflineButton = new System.Windows.Forms.Button();
			this.CancelButton = new System.Windows.Forms.Button();
			this.Information1Label = new System.Windows.Forms.Label();
			this.Information2Label = new System.Windows.Forms.Label();
			this.Information3Label = new System.Windows.Forms.Label();
			this.Info1Text = new System.Windows.Forms.TextBox();
			this.Info2Text = new System.Windows.Forms.TextBox();
			this.Info3Text = new System.Windows.Forms.TextBox();
			this.Info4Text = new System.Windows.Forms.TextBox();
			this.Information4Label = new System.Windows.Forms.Label();
			this.LicenseKeyText = new System.Windows.Forms.TextBox();
			this.LicenseKeyLabel = new System.Windows.Forms.Label();
			this.OnlineActivationMessage = new System.Windows.Forms.Label();
			this.SuspendLayout();
			this.OKButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.OKButton.Location = new System.Drawing.Point(38, 255);
			this.OKButton.Name = "OKButton";
			this.OKButton.Size = new System.Drawing.Size(75, 23);
			this.OKButton.TabIndex = 5;
			this.OKButton.Text = "OK";
			this.OKButton.UseVisualStyleBackColor = true;
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			this.OfflineButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.OfflineButton.Location = new System.Drawing.Point(169, 255);
			this.OfflineButton.Name = "OfflineButton";
			this.OfflineButton.Size = new System.Drawing.Size(75, 23);
			this.OfflineButton.TabIndex = 6;
			this.OfflineButton.Text = "Offline";
			this.OfflineButton.UseVisualStyleBackColor = true;
			this.OfflineButton.Click += new System.EventHandler(this.OfflineButton_Click);
			this.CancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.CancelButton.Location = new System.Drawing.Point(299, 255);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(75, 23);
			this.CancelButton.TabIndex = 7;
			this.CancelButton.Text = "Cancel";
			this.CancelButton.UseVisualStyleBackColor = true;
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			this.Information1Label.AutoSize = true;
			this.Information1Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Information1Label.Location = new System.Drawing.Point(35, 123);
			this.Information1Label.Name = "Information1Label";
			this.Information1Label.Size = new System.Drawing.Size(83, 16);
			this.Information1Label.TabIndex = 5;
			this.Information1Label.Text = "Information 1";
			this.Information2Label.AutoSize = true;
			this.Information2Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Information2Label.Location = new System.Drawing.Point(35, 155);
			this.Information2Label.Name = "Information2Label";
			this.Information2Label.Size = new System.Drawing.Size(83, 16);
			this.Information2Label.TabIndex = 6;
			this.Information2Label.Text = "Information 2";
			this.Information3Label.AutoSize = true;
			this.Information3Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Information3Label.Location = new System.Drawing.Point(35, 187);
			this.Information3Label.Name = "Information3Label";
			this.Information3Label.Size = new System.Drawing.Size(83, 16);
			this.Information3Label.TabIndex = 7;
			this.Information3Label.Text = "Information 3";
			this.Info1Text.Location = new System.Drawing.Point(169, 123);
			this.Info1Text.Name = "Info1Text";
			this.Info1Text.Size = new System.Drawing.Size(205, 20);
			this.Info1Text.TabIndex = 1;
			this.Info2Text.Location = new System.Drawing.Point(169, 155);
			this.Info2Text.Name = "Info2Text";
			this.Info2Text.Size = new System.Drawing.Size(205, 20);
			this.Info2Text.TabIndex = 2;
			this.Info3Text.Location = new System.Drawing.Point(169, 187);
			this.Info3Text.Name = "Info3Text";
			this.Info3Text.Size = new System.Drawing.Size(205, 20);
			this.Info3Text.TabIndex = 3;
			this.Info4Text.Location = new System.Drawing.Point(169, 219);
			this.Info4Text.Name = "Info4Text";
			this.Info4Text.Size = new System.Drawing.Size(205, 20);
			this.Info4Text.TabIndex = 4;
			this.Information4Label.AutoSize = true;
			this.Information4Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Information4Label.Location = new System.Drawing.Point(35, 219);
			this.Information4Label.Name = "Information4Label";
			this.Information4Label.Size = new System.Drawing.Size(83, 16);
			this.Information4Label.TabIndex = 13;
			this.Information4Label.Text = "Information 4";
			this.LicenseKeyText.Location = new System.Drawing.Point(169, 91);
			this.LicenseKeyText.Name = "LicenseKeyText";
			this.LicenseKeyText.Size = new System.Drawing.Size(205, 20);
			this.LicenseKeyText.TabIndex = 0;
			this.LicenseKeyLabel.AutoSize = true;
			this.LicenseKeyLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.LicenseKeyLabel.Location = new System.Drawing.Point(35, 91);
			this.LicenseKeyLabel.Name = "LicenseKeyLabel";
			this.LicenseKeyLabel.Size = new System.Drawing.Size(81, 16);
			this.LicenseKeyLabel.TabIndex = 15;
			this.LicenseKeyLabel.Text = "License Key";
			this.OnlineActivationMessage.AutoSize = true;
			this.OnlineActivationMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.OnlineActivationMessage.Location = new System.Drawing.Point(12, 9);
			this.OnlineActivationMessage.Name = "OnlineActivationMessage";
			this.OnlineActivationMessage.Size = new System.Drawing.Size(82, 16);
			this.OnlineActivationMessage.TabIndex = 17;
			this.OnlineActivationMessage.Text = "Custom Text";
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(413, 290);
			this.ControlBox = false;
			this.Controls.Add(this.OnlineActivationMessage);
			this.Controls.Add(this.LicenseKeyText);
			this.Controls.Add(this.LicenseKeyLabel);
			this.Controls.Add(this.Info4Text);
			this.Controls.Add(this.Information4Label);
			this.Controls.Add(this.Info3Text);
			this.Controls.Add(this.Info2Text);
			this.Controls.Add(this.Info1Text);
			this.Controls.Add(this.Information3Label);
			this.Controls.Add(this.Information2Label);
			this.Controls.Add(this.Information1Label);
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.OfflineButton);
			this.Controls.Add(this.OKButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OnlineActivation";
			this.ShowIcon = false;
			this.Text = "Online Activation";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// The server round trip runs synchronously on the click. Only a key the server accepts is
		/// kept, but button 1 is recorded either way, so callers check GetLicenseKey for emptiness.
		/// </summary>
		private void OKButton_Click(object obj, EventArgs e)
		{
			bool bValidLicense = false;
			string sLicense = "";
			sLicense = LicenseKeyText.Text;
			Info1Text_ = Info1Text.Text;
			Info2Text_ = Info2Text.Text;
			Info3Text_ = Info3Text.Text;
			Info4Text_ = Info4Text.Text;
			bValidLicense = ValidateLicense(Info1Text_, Info2Text_, Info3Text_, Info4Text_, sLicense);
			if (bValidLicense)
			{
				strLicenseKey_ = sLicense;
			}
			else
			{
				strLicenseKey_ = "";
			}
			nButtonClicked_ = 1;
			this.Hide();
		}

		/// <summary>
		/// The CK=1 request carries no information fields or machine details, unlike
		/// ValidateLicense.
		/// </summary>
		public bool VerifyLicense(string sLicenseKey)
		{
			bool result = false;
			string sRequest = "";
			sRequest = "Activate.aspx?FP=";
			sRequest += strFingerprint_;
			sRequest += "&CK=1";
			sRequest += "&AC=";
			sRequest += strApplicationCode_;
			sRequest += "&LK=";
			sRequest += sLicenseKey;

			result = CheckLicenseOnline(sRequest, true);

			if (! result)
				CLog.LOG_MSG("Failed to verify license");

			return result;
		}

		private bool CheckLicenseOnline(string sURLQuery, bool bDontShowDialogs = true)
		{
			CSysInfo CA = new CSysInfo();
			bool result = false;
			try
			{
				string sRequest = "";
				if (sServer_.IndexOf("http") == -1)
				{
					sRequest = "http://";
				}
				sRequest = sRequest + sServer_ + "/" + sURLQuery;
				System.Net.HttpWebRequest HttpReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(sRequest);
				// GetResponse throws for most error statuses, which ends in the catch. A non-OK
				// status that doesn't throw is only logged, and the method returns false.
				System.Net.HttpWebResponse HttpResp = (System.Net.HttpWebResponse)HttpReq.GetResponse();
				if (HttpResp.StatusCode == System.Net.HttpStatusCode.OK)
				{
					System.IO.Stream M0A = HttpResp.GetResponseStream();
					System.Text.Encoding C0 = System.Text.Encoding.GetEncoding("utf-8");
					System.IO.StreamReader L0A = new System.IO.StreamReader(M0A, C0);
					string A0 = L0A.ReadToEnd();

					// Only the text before the first carriage return is parsed.
					int nEnd = A0.IndexOf("\r");
					if (nEnd != -1)
						A0 = A0.Substring(0, nEnd); // Ignore everything after a carriage return
					// Any reply lacking "Error:" is treated as an activation code, and its parse
					// and fingerprint match decide the result.
					if (A0.IndexOf("Error:") == -1)
					{
						result = CA.CheckAndStoreActivationCode(A0, strFingerprint_, strApplicationCode_);
						nLastErrorCode_ = 0;
						strLastError_ = "";
					}
					else
					{
						// CheckError replaces A0 with a user-facing message before it is stored.
						nLastErrorCode_ = CheckError(ref A0);
						strLastError_ = A0;
						if (!bDontShowDialogs)
							MessageBox.Show(A0);
						result = false;
					}
					HttpResp.Close();
				}
				else
				{
					CLog.LOG_ERR("Failed to connect to website");
				}
			}
			catch (Exception E0)
			{
				CLog.LOG_ERR("CheckLicenseOnline: " + E0.Message);
				result = false;
			}
			return result;
		}

		public int CheckError(ref string sError)
		{
			// Keywords are tested in order: "exist" gives 400, "expired" 300, and "revoked",
			// "valid" or "used" 200. Anything else returns 100 and keeps the text. Because
			// "invalid" contains "valid" it maps to 200, and a text containing both "expired" and
			// "valid" maps to 300.
			int result = 100;
			if (sError.IndexOf("exist") != -1)
			{
				result = 400;
				sError = "No such user or user has been deleted";
			}
			else if (sError.IndexOf("expired") != -1)
			{
				result = 300;
				sError = "License has expired";
			}

			else if (sError.IndexOf("revoked") != -1 || sError.IndexOf("valid") != -1 || sError.IndexOf("used") != -1)
			{
				result = 200;
				sError = "Not a valid license or it has been revoked";
			}
			else
				result = 100;

			return result;
		}

		/// <summary>
		/// The CK=0 request adds the four information fields, the machine name and the user name to
		/// the fingerprint, application code and key.
		/// </summary>
		public bool ValidateLicense(string sInfo1, string sInfo2, string sInfo3, string sInfo4, string sLicenseKey)
		{
			bool result = false;

			string sRequest = "";
			sRequest = "Activate.aspx?FP=";
			sRequest += strFingerprint_;
			sRequest += "&CK=0";
			sRequest += "&I1=";
			sRequest += sInfo1;
			sRequest += "&I2=";
			sRequest += sInfo2;
			sRequest += "&I3=";
			sRequest += sInfo3;
			sRequest += "&I4=";
			sRequest += sInfo4;
			sRequest += "&AC=";
			sRequest += strApplicationCode_;
			sRequest += "&LK=";
			sRequest += sLicenseKey;
			sRequest += "&MN=";
			sRequest += Environment.MachineName;
			sRequest += "&US=";
			sRequest += Environment.UserName;

			// Dialogs are suppressed here, so the caller sees server errors only through
			// GetLastError.
			result = CheckLicenseOnline(sRequest, true);
			return result;
		}

		private void OfflineButton_Click(object obj, EventArgs e)
		{
			nButtonClicked_ = 2;
			this.Hide();
		}

		private void CancelButton_Click(object obj, EventArgs e)
		{
			nButtonClicked_ = 0;
			this.Hide();
		}
		#region Windows Form Variables

		private string Info1Text_;
		private string Info2Text_;
		private string Info3Text_;
		private string Info4Text_;
		private string strLicenseKey_;
		private string strFingerprint_;
		private string strApplicationCode_;
		private string sServer_;
		private int nLastErrorCode_;
		private string strLastError_;
		private short nButtonClicked_;
		private IContainer components;
		private Button OKButton;
		private Button OfflineButton;
		private Button CancelButton;
		private Label Information1Label;
		private Label Information2Label;
		private Label Information3Label;
		private TextBox Info1Text;
		private TextBox Info2Text;
		private TextBox Info3Text;
		private TextBox Info4Text;
		private Label Information4Label;
		private TextBox LicenseKeyText;
		private Label LicenseKeyLabel;
		private Label OnlineActivationMessage;
		#endregion
	} // End OnlineActivation
}
