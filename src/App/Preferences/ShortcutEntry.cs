/*
 * The result of a licence check: ValidateLicense fills it, and Authorize and ActivationForm read
 * it. Title holds the key, Tooltip the reason for a refusal, and IsEnabled is set only when the
 * check succeeds; the other members carry what the server returns with an accepted key.
 */
namespace App.Preferences {
	public class ShortcutEntry {
		public string Title { get; set; }
		public string Tooltip { get; set; }
		public bool IsEnabled { get; set; }
		public bool IsHidden { get; set; }
		public string Subtitle { get; set; }
		public string Path { get; set; }
		public string Icon { get; set; }
		public string Label { get; set; }
	}
}
