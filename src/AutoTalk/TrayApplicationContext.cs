/*
 * The running program behind the tray icon. It installs the console log bus, builds the tray menu
 * (open the web UI, log viewer, settings, exit) with at most one window of each kind, creates the
 * progress overlay on the UI thread and shows it there whenever the send runner takes a job, then
 * starts the server connection and resumes a saved job once the first connection is up. Exit stops
 * a running job, closes the connection and removes the icon before the message loop ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AutoTalk.Processing;
using AutoTalk.Service;

namespace AutoTalk
{
	internal sealed class TrayApplicationContext : ApplicationContext
	{
		private readonly NotifyIcon _trayIcon;
		private readonly ProgressOverlayForm _overlay;
		private readonly SynchronizationContext _ui;
		private SettingsForm _settingsForm;
		private LogViewerForm _logViewerForm;

		public TrayApplicationContext()
		{
			UiLogBus.Install();
			UiLogBus.Enabled = true;
			Console.WriteLine($"[Tray] AutoTalk {AppConfig.Version} 시작 (서버: {AppConfig.MainServerUrl}, 딜레이: {AutoTalkConfig.DelayMs}ms)");

			// Creating the first control installs the Windows Forms synchronization context, so the
			// overlay is shown on this thread whichever thread starts a job.
			_overlay = new ProgressOverlayForm();
			_ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

			ContextMenuStrip menu = new ContextMenuStrip();
			menu.Items.Add("오토톡 열기", null, delegate { OpenWeb(); });
			menu.Items.Add("로그 보기", null, delegate { ShowSingle(ref _logViewerForm, () => new LogViewerForm()); });
			menu.Items.Add("설정", null, delegate { ShowSingle(ref _settingsForm, () => new SettingsForm()); });
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add("종료", null, delegate { ExitApp(); });

			_trayIcon = new NotifyIcon
			{
				Icon = SystemIcons.Application,
				Text = "AutoTalk",
				ContextMenuStrip = menu,
				Visible = true
			};

			SendJobRunner.Instance.JobStarted += OnJobStarted;
			DaemonWebSocketProcess.Instance.Connected += OnFirstConnected;
			DaemonWebSocketProcess.Instance.Start();
		}

		private void OnJobStarted()
		{
			_ui.Post(delegate { if (!_overlay.IsDisposed) _overlay.ShowOverlay(); }, null);
		}

		/// <summary>
		/// A saved job resumes once the server can take its logs, on the first connection only.
		/// </summary>
		private void OnFirstConnected()
		{
			DaemonWebSocketProcess.Instance.Connected -= OnFirstConnected;
			SendJobRunner.Instance.ResumeSaved();
		}

		private static void OpenWeb()
		{
			try
			{
				Process.Start(new ProcessStartInfo(AppConfig.WebOrigin) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				Console.WriteLine("[Tray] 웹 열기 실패: " + ex.Message);
			}
		}

		private static void ShowSingle<T>(ref T form, Func<T> create) where T : Form
		{
			if (form != null && !form.IsDisposed)
			{
				form.Activate();
				return;
			}
			form = create();
			form.Show();
		}

		private void ExitApp()
		{
			Console.WriteLine("[Tray] 종료합니다.");
			SendJobRunner.Instance.JobStarted -= OnJobStarted;
			SendJobRunner.Instance.Stop(5000);
			DaemonWebSocketProcess.Instance.Stop();
			_trayIcon.Visible = false;
			_trayIcon.Dispose();
			_overlay.Dispose();
			ExitThread();
		}
	}
}
