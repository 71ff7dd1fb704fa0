/*
 * Starts the tray process. It sets DPI awareness and HTTP defaults, then takes a session-global
 * named mutex so a second copy only shows a notice and exits. Next it loads saved token, device
 * id, delay and server URL into AppConfig and runs TrayApplicationContext until it ends. A fatal
 * exception is shown in a message box, and the mutex is released and disposed in every case.
 */
using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AutoTalk.Service;

namespace AutoTalk
{
	internal static class DpiAwareness
	{
		private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
		private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = new IntPtr(-3);

		[DllImport("user32.dll")]
		private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

		[DllImport("shcore.dll")]
		private static extern int SetProcessDpiAwareness(int value);

		/// <summary>
		/// Tries the newest DPI mode first and falls back in turn. Each attempt returns on success,
		/// while a failure or an exception, such as a function missing from an older system DLL,
		/// moves on to the next.
		/// </summary>
		public static void Enable()
		{
			try
			{
				if (SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
					return;
			}
			catch { }

			try
			{
				if (SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE))
					return;
			}
			catch { }

			try { SetProcessDpiAwareness(2); }
			catch { }
		}
	}

	internal static class Program
	{
		private const string AppName = "AutoTalk";
		private const string SingleInstanceMutexName = @"Global\AutoTalkDaemon.SingleInstance";
		private static Mutex _singleInstanceMutex;

		[STAThread]
		private static void Main(string[] args)
		{
			DpiAwareness.Enable();

			try
			{
				// If any of these assignments throws, the ones after it are skipped and startup
				// continues.
				ServicePointManager.DefaultConnectionLimit = 32;
				ServicePointManager.UseNagleAlgorithm = false;
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			}
			catch { }

			bool createdNew = false;
			try
			{
				_singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
			}
			catch (AbandonedMutexException)
			{
				// A mutex abandoned by a process that exited without releasing it is treated as
				// this copy being the only one running.
				createdNew = true;
			}
			if (!createdNew)
			{
				MessageBox.Show("AutoTalkDaemon이 이미 실행 중입니다.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			AppConfig.Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
			AppConfig.AuthToken = FileStorage.LoadToken();
			AppConfig.DeviceId = FileStorage.LoadOrGenerateDeviceId();
			AppConfig.DelayMs = FileStorage.LoadDelay();

			// The delay is held in both AppConfig and AutoTalkConfig. SettingsForm.OnSave updates
			// both, so they stay in step.
			AutoTalkConfig.DelayMs = AppConfig.DelayMs;

			string savedUrl = FileStorage.LoadServerUrl();
			AppConfig.LoadDomainSettingsFromRemote(savedUrl);
			string normalized = AppConfig.NormalizeServerUrl(savedUrl);
			AppConfig.MainServerUrl = normalized;
			// Remote domain settings are loaded from the raw saved URL before normalization. The
			// normalized URL is written back only when it differs from the trimmed saved value,
			// ignoring case.
			if (!string.Equals((savedUrl ?? string.Empty).Trim(), normalized, StringComparison.OrdinalIgnoreCase))
				FileStorage.SaveServerUrl(normalized);

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			try
			{
				Application.Run(new TrayApplicationContext());
			}
			catch (Exception ex)
			{
				MessageBox.Show("치명적 오류:\n" + ex.Message + "\n\n" + ex.StackTrace,
					AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				try { _singleInstanceMutex?.ReleaseMutex(); }
				catch { }
				_singleInstanceMutex?.Dispose();
				_singleInstanceMutex = null;
			}
		}
	}
}
