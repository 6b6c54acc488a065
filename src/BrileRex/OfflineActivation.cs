/*
 * Shows the machine fingerprint and collects a typed activation code in a modal dialog. OK stores
 * the trimmed text and Cancel stores an empty string, and both only hide the form, so the caller
 * reads GetActivationCode afterwards. The Set methods fill the labels and text box and should run
 * before the form is shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BrileRex
{
	internal class OfflineActivation : Form
	{
		public OfflineActivation()
		{
			InitializeComponent();
		}

		public void SetOfflineUnlockMessage(string sMessage)
		{
			OfflineUnlockMessage.Text = sMessage;
		}

		public void SetFingerprint(string sFingerprint)
		{
			CLicense CL = new CLicense();
			// Displays the fingerprint in CLicense's external format, and strFingerprint_ keeps
			// the same formatted value.
			FingerprintText.Text = CL.FormatExternalUseFingerprint(sFingerprint, true);
			strFingerprint_ = CL.FormatExternalUseFingerprint(sFingerprint, true);
		}

		public void SetApplicationCode(string sApplicationCode)
		{
			strApplicationCode_ = sApplicationCode;
		}

		public void SetIdentifier(string sIdentifier)
		{
			FingerprintLabel.Text = sIdentifier;
		}

		public string GetActivationCode()
		{
			// Returns an empty string after Cancel and null if no button has been clicked yet.
			return strActivationCode_;
		}

		private void OKButton_Click(object obj, EventArgs e)
		{
			strActivationCode_ = ActivationCodeText.Text.Trim();
			// Hiding keeps the form and its fields alive for the caller to read.
			this.Hide();
		}

		private void CancelButton_Click(object obj, EventArgs e)
		{
			strActivationCode_ = "";
			this.Hide();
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
			this.CancelButton = new System.Windows.Forms.Button();
			this.OfflineUnlockMessage = new System.Windows.Forms.Label();
			this.FingerprintLabel = new System.Windows.Forms.Label();
			this.ActivationCodeLabel = new System.Windows.Forms.Label();
			this.FingerprintText = new System.Windows.Forms.TextBox();
			this.ActivationCodeText = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.OKButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.OKButton.Location = new System.Drawing.Point(86, 255);
			this.OKButton.Name = "OKButton";
			this.OKButton.Size = new System.Drawing.Size(75, 23);
			this.OKButton.TabIndex = 2;
			this.OKButton.Text = "OK";
			this.OKButton.UseVisualStyleBackColor = true;
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			this.CancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.CancelButton.Location = new System.Drawing.Point(251, 255);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(75, 23);
			this.CancelButton.TabIndex = 3;
			this.CancelButton.Text = "Cancel";
			this.CancelButton.UseVisualStyleBackColor = true;
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			this.OfflineUnlockMessage.AutoSize = true;
			this.OfflineUnlockMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
			this.OfflineUnlockMessage.Location = new System.Drawing.Point(27, 67);
			this.OfflineUnlockMessage.Name = "OfflineUnlockMessage";
			this.OfflineUnlockMessage.Size = new System.Drawing.Size(86, 17);
			this.OfflineUnlockMessage.TabIndex = 3;
			this.OfflineUnlockMessage.Text = "Custom Text";
			this.FingerprintLabel.AutoSize = true;
			this.FingerprintLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FingerprintLabel.Location = new System.Drawing.Point(35, 28);
			this.FingerprintLabel.Name = "FingerprintLabel";
			this.FingerprintLabel.Size = new System.Drawing.Size(113, 16);
			this.FingerprintLabel.TabIndex = 4;
			this.FingerprintLabel.Text = "Your fingerprint is:";
			this.ActivationCodeLabel.AutoSize = true;
			this.ActivationCodeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ActivationCodeLabel.Location = new System.Drawing.Point(35, 216);
			this.ActivationCodeLabel.Name = "ActivationCodeLabel";
			this.ActivationCodeLabel.Size = new System.Drawing.Size(105, 16);
			this.ActivationCodeLabel.TabIndex = 8;
			this.ActivationCodeLabel.Text = "Activation Code:";
			this.FingerprintText.Location = new System.Drawing.Point(169, 25);
			this.FingerprintText.Name = "FingerprintText";
			this.FingerprintText.Size = new System.Drawing.Size(205, 20);
			this.FingerprintText.TabIndex = 0;
			this.ActivationCodeText.Location = new System.Drawing.Point(169, 216);
			this.ActivationCodeText.Name = "ActivationCodeText";
			this.ActivationCodeText.Size = new System.Drawing.Size(205, 20);
			this.ActivationCodeText.TabIndex = 1;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(413, 290);
			this.ControlBox = false;
			this.Controls.Add(this.ActivationCodeText);
			this.Controls.Add(this.FingerprintText);
			this.Controls.Add(this.ActivationCodeLabel);
			this.Controls.Add(this.FingerprintLabel);
			this.Controls.Add(this.OfflineUnlockMessage);
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.OKButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OfflineActivation";
			this.ShowIcon = false;
			this.Text = "Offline Activation";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		#region Windows Form Variables

		private string strFingerprint_;
		private string strApplicationCode_;
		private string strActivationCode_;
		private IContainer components;
		private Button OKButton;
		private Button CancelButton;
		private Label OfflineUnlockMessage;
		private Label FingerprintLabel;
		private Label ActivationCodeLabel;
		private TextBox FingerprintText;
		private TextBox ActivationCodeText;
		#endregion
	} // End OfflineActivation
}
