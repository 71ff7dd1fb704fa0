/*
 * The work delay that the send runner pauses between targets. Program.Main fills it from the
 * stored delay at start, and SettingsForm.OnSave updates it together with AppConfig.DelayMs.
 */
namespace AutoTalk
{
	internal static class AutoTalkConfig
	{
		public static int DelayMs { get; set; } = 600;
	}
}
