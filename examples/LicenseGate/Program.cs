/*
 * Example host application for the licence gate: Main calls LicenseManager.Authorize and goes no
 * further than the gate lets it. Without an accepted key the activation dialog is shown, and
 * cancelling or closing it ends the process with exit code 1.
 */
using System;
using App.Preferences;

internal static class Program {
	[STAThread]
	private static void Main() {
		ShortcutEntry licence = LicenseManager.Authorize();
		Console.WriteLine("Licensed: " + licence.Title);
	}
}
