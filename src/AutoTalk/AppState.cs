/*
 * The shared progress of the current work. The send runner writes it from its own thread and
 * ProgressOverlayForm reads it on every tick of its timer, so each value is a plain property that
 * is only ever replaced whole.
 */
namespace AutoTalk
{
	internal enum KakaoState
	{
		Idle,
		Scanning,
		Sending
	}

	internal sealed class AppState
	{
		public static AppState Instance { get; } = new AppState();

		public KakaoState State { get; set; } = KakaoState.Idle;

		// Friend scan progress.
		public int CurrentSyncCount { get; set; }
		public string CurrentSyncName { get; set; }

		// Preparation of images and files before the first target.
		public bool IsPreparingSend { get; set; }
		public int SendPreparePercent { get; set; }
		public string SendPrepareText { get; set; }

		// Send progress over the job's targets.
		public int TotalCount { get; set; }
		public int SentCount { get; set; }
		public int FailCount { get; set; }
		public string CurrentSentName { get; set; }
		public string LastCompletedName { get; set; }
		public bool LastCompletedSuccess { get; set; }
	}
}
