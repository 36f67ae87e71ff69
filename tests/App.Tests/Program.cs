/*
 * Tests of the licence gate, run by Mono on a virtual display:
 * mono App.Tests.exe runs every test and exits with 1 when one fails. The runner starts itself
 * again as "App.Tests.exe authorize [trace]" to run the LicenseGate example's Main in its own
 * process: a timer reports and closes the dialog it shows, and "trace" reports each key that
 * reaches ValidateLicense through a Harmony prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Preferences;

internal static class Program {
	private static readonly BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

	[STAThread]
	private static int Main(string[] args) {
		if (args.Length > 0 && args[0] == "authorize") {
			return RunExample(args.Length > 1);
		}
		int failed = 0;
		foreach (MethodInfo test in typeof(Tests).GetMethods(BindingFlags.Public | BindingFlags.Static)) {
			try {
				test.Invoke(null, null);
				Console.WriteLine("PASS " + test.Name);
			}
			catch (TargetInvocationException e) {
				failed++;
				Console.WriteLine("FAIL " + test.Name + ": " + e.InnerException);
			}
		}
		Console.WriteLine(failed == 0 ? "All tests passed." : failed + " test(s) failed.");
		return failed == 0 ? 0 : 1;
	}

	private static int RunExample(bool traced) {
		if (traced) {
			new HarmonyLib.Harmony("app.tests").Patch(typeof(LicenseManager).GetMethod("ValidateLicense"), new HarmonyLib.HarmonyMethod(typeof(Program).GetMethod("ReportValidation", Hidden)));
		}
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
		timer.Tick += (sender, e) => {
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) {
				Console.WriteLine("dialog: " + form.GetType().Name + " for " + LicenseManager.MachineId);
				form.Close();
			}
		};
		timer.Start();
		Assembly.Load("LicenseGate").EntryPoint.Invoke(null, null);
		return 0;
	}

	private static void ReportValidation(string key) {
		Console.WriteLine("validate: " + key);
	}

	/// <summary>Runs this runner as the example's process with its own configuration folder.</summary>
	internal static (int Code, string Output) Authorize(string configFolder, bool traced) {
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Assembly.GetExecutingAssembly().Location + "\" authorize" + (traced ? " trace" : "")) {
			UseShellExecute = false,
			RedirectStandardOutput = true
		};
		start.EnvironmentVariables["XDG_CONFIG_HOME"] = configFolder;
		using (Process process = Process.Start(start)) {
			// Read while waiting, so that a dialog left open cannot hold the runner past the limit.
			System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
			if (!process.WaitForExit(60000)) {
				process.Kill();
				process.WaitForExit();
			}
			return (process.ExitCode, output.Result);
		}
	}

	internal static T Field<T>(object target, string name) {
		return (T)target.GetType().GetField(name, Hidden).GetValue(target);
	}

	internal static void Call(object target, string name) {
		target.GetType().GetMethod(name, Hidden).Invoke(target, new object[] { null, EventArgs.Empty });
	}

	internal static void Check(bool condition, string what) {
		if (!condition) {
			throw new Exception(what);
		}
	}
}
