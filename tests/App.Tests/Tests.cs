/*
 * Holds the tests; Program's runner invokes each public static method here by reflection, so the
 * private TempFolder helper is never run as a test. Two tests start the licence gate example in a
 * child process through Authorize, each with a fresh configuration folder, and check its exit code
 * and printed lines. The rest build ActivationForm or call LicenseManager directly, reaching
 * private controls and handlers through Field and Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using App.Preferences;
using static Program;

internal static class Tests {
	private static string TempFolder() {
		// A new GUID gives each child process an empty configuration of its own, since Authorize
		// points XDG_CONFIG_HOME at this folder.
		string folder = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	public static void AuthorizeShowsTheDialogAndClosingItExitsWithOne() {
		var (code, output) = Authorize(TempFolder(), false);
		// RunExample returns 0 once Main comes back, yet the child must end with exit code 1 after
		// the timer closes the dialog.
		Check(code == 1, "exit code " + code + ": " + output);
		Check(output.Contains("dialog: ActivationForm for Text128"), "no dialog after the machine id: " + output);
		Check(!output.Contains("Licensed"), "the gate let the example through: " + output);
	}

	public static void CachedKeyIsTriedBeforeTheDialogAndATransientRefusalKeepsIt() {
		string config = TempFolder();
		// The cache sits under the folder passed as XDG_CONFIG_HOME, so the child finds it as a
		// stored key.
		string cache = Path.Combine(config, "Text30", "Text130");
		Directory.CreateDirectory(Path.GetDirectoryName(cache));
		// The padding shows two things: the trace must print the trimmed cached-key, and
		// afterwards the file must still hold these exact bytes.
		File.WriteAllText(cache, " cached-key \n");
		var (code, output) = Authorize(config, true);
		int validation = output.IndexOf("validate: cached-key");
		Check(code == 1, "exit code " + code + ": " + output);
		// IndexOf gives -1 when the line is absent, so the first clause also requires that the key
		// was validated at all, and before any dialog line.
		Check(validation >= 0 && validation < output.IndexOf("dialog: "), "the cached key was not tried before the dialog: " + output);
		Check(File.ReadAllText(cache) == " cached-key \n", "the cached key was not kept");
	}

	public static void ActivateWithAnEmptyKeyPromptsAndWithAKeyShowsTheReason() {
		using (ActivationForm form = new ActivationForm("machine")) {
			Label status = Field<Label>(form, "statusLabel");
			Button button = Field<Button>(form, "activateButton");
			List<string> shown = new List<string>();
			// Every status change is recorded with a (disabled) mark while the button is off, so
			// the joined list shows the order of texts and button states.
			status.TextChanged += (sender, e) => shown.Add(status.Text + (button.Enabled ? "" : " (disabled)"));
			Field<TextBox>(form, "keyTextBox").Text = "   ";
			Call(form, "OnActivateClick");
			Check(string.Join("|", shown) == "Text183", "empty key: " + string.Join("|", shown));
			shown.Clear();
			Field<TextBox>(form, "keyTextBox").Text = " ab-12 ";
			Call(form, "OnActivateClick");
			// A real key gives two changes, both with the button off; the next check then requires
			// the button back on and the dialog still open.
			Check(string.Join("|", shown) == "Text184 (disabled)|Text185Text164 (disabled)", "key: " + string.Join("|", shown));
			Check(button.Enabled && form.Result == null && form.DialogResult == DialogResult.None, "the dialog did not stay open for a retry");
		}
	}

	public static void CancelClosesWithCancel() {
		using (ActivationForm form = new ActivationForm("machine")) {
			Call(form, "OnCancelClick");
			Check(form.DialogResult == DialogResult.Cancel && form.Result == null, "result " + form.DialogResult);
		}
	}

	public static void ValidateLicenseRefusesAnEmptyKeyFirstAndGivesEveryRefusalItsReason() {
		ShortcutEntry empty = LicenseManager.ValidateLicense("  ", "machine");
		Check(!empty.IsEnabled && empty.Title == "" && empty.Tooltip == "Text143", "empty key: " + empty.Tooltip);
		ShortcutEntry refused = LicenseManager.ValidateLicense(" ab-12 ", "machine");
		// The title comes back trimmed and upper-cased: " ab-12 " becomes AB-12.
		Check(!refused.IsEnabled && refused.Title == "AB-12" && refused.Tooltip == "Text164", "key: " + refused.Tooltip);
	}

	public static void FetchSignedTokenBeforeAuthorizeThrows() {
		try {
			// This process never authorizes, because Authorize runs the example in child
			// processes, so the call must throw.
			LicenseManager.FetchSignedToken();
		}
		catch (Exception e) {
			Check(e.Message == "Text165", "message " + e.Message);
			return;
		}
		throw new Exception("no exception");
	}
}
