/*
 * Modal dialog that asks for a license key and checks it through LicenseManager.ValidateLicense on
 * the UI thread. Result is set and DialogResult becomes OK only for an enabled entry; a failed
 * check shows the reason and lets the user try again, while Cancel closes with Cancel. Authorize
 * reads Result after ShowDialog returns and exits the process unless both hold.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Preferences
{
	internal sealed class ActivationForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Passed unchanged to every validation request made from this dialog.
		/// </summary>
		private readonly string machineId;

		private readonly System.Windows.Forms.TextBox keyTextBox;

		private readonly System.Windows.Forms.Label statusLabel;

		private readonly System.Windows.Forms.Button activateButton;

		/// <summary>
		/// Stays null until a check succeeds.
		/// </summary>
		private ShortcutEntry result;

		public ShortcutEntry Result
		{
			get
			{
				return this.result;
			}
			private set
			{
				this.result = value;
			}
		}

		public ActivationForm(string machineId)
		{
			this.machineId = machineId;
			base.Text = Strings.StringTable.Text176();
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.TopMost = true;
			base.ClientSize = new System.Drawing.Size(420, 210);
			this.BackColor = System.Drawing.Color.FromArgb(11, 15, 23);
			this.ForeColor = System.Drawing.Color.FromArgb(243, 244, 246);
			this.Font = new System.Drawing.Font(Strings.StringTable.Text177(), 9.5f);
			System.Windows.Forms.Label titleLabel = new System.Windows.Forms.Label
			{
				Text = Strings.StringTable.Text178(),
				Font = new System.Drawing.Font(Strings.StringTable.Text177(), 12f, System.Drawing.FontStyle.Bold),
				ForeColor = System.Drawing.Color.FromArgb(247, 147, 26),
				Location = new System.Drawing.Point(22, 18),
				AutoSize = true
			};
			System.Windows.Forms.Label hintLabel = new System.Windows.Forms.Label
			{
				Text = Strings.StringTable.Text179(),
				ForeColor = System.Drawing.Color.FromArgb(156, 163, 175),
				Location = new System.Drawing.Point(22, 48),
				AutoSize = true
			};
			// Upper-case input mirrors the upper-casing in ValidateLicense, so the text shown is
			// the text sent.
			this.keyTextBox = new System.Windows.Forms.TextBox
			{
				Location = new System.Drawing.Point(22, 74),
				Size = new System.Drawing.Size(376, 28),
				BackColor = System.Drawing.Color.FromArgb(21, 29, 46),
				ForeColor = System.Drawing.Color.White,
				BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
				CharacterCasing = System.Windows.Forms.CharacterCasing.Upper,
				Font = new System.Drawing.Font(Strings.StringTable.Text180(), 10.5f)
			};
			this.statusLabel = new System.Windows.Forms.Label
			{
				Text = Strings.StringTable.Text122(),
				ForeColor = System.Drawing.Color.FromArgb(239, 68, 68),
				Location = new System.Drawing.Point(22, 110),
				Size = new System.Drawing.Size(376, 24)
			};
			this.activateButton = new System.Windows.Forms.Button
			{
				Text = Strings.StringTable.Text181(),
				Location = new System.Drawing.Point(178, 150),
				Size = new System.Drawing.Size(124, 34),
				BackColor = System.Drawing.Color.FromArgb(247, 147, 26),
				ForeColor = System.Drawing.Color.FromArgb(11, 15, 23),
				FlatStyle = System.Windows.Forms.FlatStyle.Flat,
				Font = new System.Drawing.Font(Strings.StringTable.Text177(), 9.5f, System.Drawing.FontStyle.Bold),
				Cursor = System.Windows.Forms.Cursors.Hand
			};
			this.activateButton.FlatAppearance.BorderSize = 0;
			this.activateButton.Click += this.OnActivateClick;
			System.Windows.Forms.Button cancelButton = new System.Windows.Forms.Button
			{
				Text = Strings.StringTable.Text182(),
				Location = new System.Drawing.Point(312, 150),
				Size = new System.Drawing.Size(86, 34),
				BackColor = System.Drawing.Color.FromArgb(31, 41, 55),
				ForeColor = System.Drawing.Color.White,
				FlatStyle = System.Windows.Forms.FlatStyle.Flat,
				Cursor = System.Windows.Forms.Cursors.Hand
			};
			cancelButton.FlatAppearance.BorderSize = 0;
			cancelButton.Click += this.OnCancelClick;
			// Enter triggers activation and Escape triggers cancel.
			base.AcceptButton = this.activateButton;
			base.CancelButton = cancelButton;
			this.Controls.AddRange(new System.Windows.Forms.Control[]
			{
				titleLabel,
				hintLabel,
				this.keyTextBox,
				this.statusLabel,
				this.activateButton,
				cancelButton
			});
		}

		private void OnActivateClick(object sender, System.EventArgs e)
		{
			// Normalizes the key the same way ValidateLicense does; an empty key shows a prompt
			// and sends no request.
			string key = this.keyTextBox.Text.Trim().ToUpperInvariant();
			if (string.IsNullOrEmpty(key)) {
				this.statusLabel.Text = Strings.StringTable.Text183();
				return;
			}
			// Disabled during the blocking call so a second click or Enter cannot start another
			// request.
			this.activateButton.Enabled = false;
			this.statusLabel.ForeColor = System.Drawing.Color.FromArgb(56, 189, 248);
			this.statusLabel.Text = Strings.StringTable.Text184();
			// Lets the status text paint before ValidateLicense blocks the UI thread for up to 12
			// seconds.
			System.Windows.Forms.Application.DoEvents();
			ShortcutEntry entry = LicenseManager.ValidateLicense(key, this.machineId);
			if (entry.IsEnabled) {
				// Result is set before Close so Authorize can read it after ShowDialog returns.
				this.Result = entry;
				base.DialogResult = System.Windows.Forms.DialogResult.OK;
				base.Close();
				return;
			}
			// Restores the error colour and re-enables the button so the user can correct the key
			// and retry.
			this.statusLabel.ForeColor = System.Drawing.Color.FromArgb(239, 68, 68);
			this.statusLabel.Text = Strings.StringTable.Text185() + (entry.Tooltip ?? Strings.StringTable.Text186());
			this.activateButton.Enabled = true;
		}

		/// <summary>
		/// Authorize treats this, like closing the window, as a refusal and exits with code 1.
		/// </summary>
		private void OnCancelClick(object sender, System.EventArgs e)
		{
			base.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			base.Close();
		}
	}
}
