/*
 * Builds a code-only WPF window that mirrors an UpdateService and lets the user download, install,
 * skip a version or change update settings. Render reads the service's State, Available manifest
 * and Progress, then rewrites the header, status line, primary button and release notes. It runs
 * once in the constructor and again on every Changed event until the window closes. Primary_Click
 * switches on the same state and manifest conditions as Render, so the button's label and its
 * action match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TextObserver.Core.Updates;

namespace TextObserver.Wpf.Updates;

/// <summary>
/// Progress / notes / settings window. It observes <see cref="UpdateService.Changed"/> to live-update.
/// </summary>
internal sealed class UpdateWindow : Window
{
	private readonly UpdateService _service;
	private readonly TextBlock _state;
	private readonly ProgressBar _progress;
	private readonly Button _primary;
	private readonly StackPanel _notesHost;
	/// <summary>
	/// Assigned at the end of the constructor, because the header is first built as a local.
	/// </summary>
	private readonly TextBlock _header;

	public UpdateWindow(UpdateService service)
	{
		_state = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
		// A Maximum of 1 treats Progress as a fraction; WPF coerces values outside 0–1 to the
		// nearest bound.
		_progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed };
		_notesHost = new StackPanel();
		_service = service;

		Title = L.UpdateWindowTitle;
		Width = 640;
		Height = 560;
		MinWidth = 480;
		MinHeight = 380;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		SetResourceReference(BackgroundProperty, Theme.WindowBackgroundKey);
		SetResourceReference(ForegroundProperty, Theme.TextPrimaryKey);

		var header = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(18, 16, 18, 2), TextWrapping = TextWrapping.Wrap };
		var current = new TextBlock { FontSize = 12, Margin = new Thickness(18, 0, 18, 10) };
		current.SetResourceReference(TextBlock.ForegroundProperty, Theme.TextSecondaryKey);
		current.Text = L.UpdateCurrentVersionPrefix + UpdateService.CurrentVersion;
		_state.Margin = new Thickness(18, 0, 18, 6);
		_state.SetResourceReference(TextBlock.ForegroundProperty, Theme.TextSecondaryKey);
		_progress.Margin = new Thickness(18, 0, 18, 10);

		// IsDefault makes Enter run Primary_Click, just as IsCancel makes Esc run the Close
		// button.
		_primary = new Button { Padding = new Thickness(16, 6, 16, 6), MinWidth = 180, IsDefault = true, BorderThickness = new Thickness(0), Foreground = Brushes.White };
		_primary.SetResourceReference(BackgroundProperty, Theme.AccentKey);
		_primary.Click += Primary_Click;

		var cancel = new Button { Content = L.UpdateClose, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
		cancel.Click += (_, _) => Close();
		var skip = new Button { Content = L.UpdateSkipThisVersion, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };
		// The skip is recorded only when a manifest is known; the window closes in either case.
		skip.Click += (_, _) =>
		{
			var manifest = _service.Available;
			if (manifest is not null) _service.Skip(manifest.Latest);
			Close();
		};

		var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(18, 6, 18, 14) };
		buttons.Children.Add(_primary);
		buttons.Children.Add(skip);
		buttons.Children.Add(cancel);

		// Settings section (below notes, scrollable).
		var settings = _service.Settings;
		var autoCheck = Check(L.UpdateAutoCheck, settings.AutoCheck, L.UpdateAutoCheckTip);
		var autoDownload = Check(L.UpdateAutoDownload, settings.AutoDownload, L.UpdateAutoDownloadTip);
		// Writes both checkbox values into the shared settings object, then hands it to the
		// service, so each toggle saves both flags together.
		void Persist()
		{
			settings.AutoCheck = autoCheck.IsChecked == true;
			settings.AutoDownload = autoDownload.IsChecked == true;
			_service.UpdateSettingsFrom(settings);
		}
		// The handlers are attached after Check has set IsChecked, so building the window does not
		// save the settings.
		autoCheck.Checked += (_, _) => Persist();
		autoCheck.Unchecked += (_, _) => Persist();
		autoDownload.Checked += (_, _) => Persist();
		autoDownload.Unchecked += (_, _) => Persist();

		var checkNow = new Button { Content = L.UpdateCheckNow, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
		checkNow.Click += async (_, _) =>
		{
			// Disabling the button prevents overlapping checks; the finally block re-enables it
			// even if the check throws.
			checkNow.IsEnabled = false;
			checkNow.Content = L.UpdateChecking;
			try
			{
				var outcome = await _service.CheckNowAsync();
				// A null outcome leaves the earlier status text in place.
				if (outcome is not null) _state.Text = outcome;
				Render();
			}
			finally { checkNow.IsEnabled = true; checkNow.Content = L.UpdateCheckNow; }
		};

		var lastChecked = new TextBlock
		{
			Text = settings.LastCheckUtc is { } lastCheckUtc ? L.UpdateLastChecked(lastCheckUtc.ToLocalTime().ToString("g")) : L.UpdateNeverChecked,
			FontSize = 11,
			Margin = new Thickness(0, 8, 0, 0)
		};
		lastChecked.SetResourceReference(TextBlock.ForegroundProperty, Theme.TextSecondaryKey);

		var settingsPanel = new StackPanel { Margin = new Thickness(18, 10, 18, 4) };
		var settingsHeader = new TextBlock { Text = L.UpdateSettingsHeader, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 0, 0, 6) };
		settingsPanel.Children.Add(settingsHeader);
		settingsPanel.Children.Add(autoCheck);
		settingsPanel.Children.Add(autoDownload);
		settingsPanel.Children.Add(checkNow);
		settingsPanel.Children.Add(lastChecked);

		_notesHost.Margin = new Thickness(18, 4, 18, 4);

		// Release notes sit above the settings in one scroll area, so long notes push the settings
		// down instead of clipping them.
		var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Children = { _notesHost, settingsPanel } } };

		var dock = new DockPanel();
		DockPanel.SetDock(header, Dock.Top);
		DockPanel.SetDock(current, Dock.Top);
		DockPanel.SetDock(_state, Dock.Top);
		DockPanel.SetDock(_progress, Dock.Top);
		DockPanel.SetDock(buttons, Dock.Bottom);
		dock.Children.Add(header);
		dock.Children.Add(current);
		dock.Children.Add(_state);
		dock.Children.Add(_progress);
		dock.Children.Add(buttons);
		// Added last, the scroll viewer fills the space left between the top rows and the bottom
		// button row.
		dock.Children.Add(scroll);
		Content = dock;
		_header = header;

		// The first Render fills the controls before any event arrives. Unsubscribing on Closed
		// stops the service from rendering into a closed window.
		Render();
		_service.Changed += OnServiceChanged;
		Closed += (_, _) => _service.Changed -= OnServiceChanged;
	}

	private void OnServiceChanged(object? sender, EventArgs e) => Render();

	private static CheckBox Check(string text, bool value, string tip) =>
		new() { Content = text, IsChecked = value, Margin = new Thickness(0, 2, 0, 2), ToolTip = tip };

	/// <summary>
	/// Rebuilds every state-dependent control from the service's current values, so it can run any
	/// number of times.
	/// </summary>
	private void Render()
	{
		var manifest = _service.Available;
		_progress.Visibility = _service.State == UpdateState.Downloading ? Visibility.Visible : Visibility.Collapsed;
		_progress.Value = _service.Progress;

		switch (_service.State)
		{
			case UpdateState.Available when manifest is not null:
				_header.Text = L.UpdateAvailableHeader(manifest.Latest);
				// The size is shown in whole MiB through integer division, for example 5,500,000
				// bytes / 1024 = 5371, then / 1024 = 5.
				_state.Text = $"{manifest.Artifact.SizeBytes / 1024 / 1024}{L.UpdateThenInstallHint}";
				_primary.Content = L.UpdateDownload;
				_primary.IsEnabled = true;
				break;
			case UpdateState.Downloading when manifest is not null:
				_header.Text = L.UpdateDownloadingHeader(manifest.Latest);
				_state.Text = L.UpdateDownloadProgress(_service.Progress, manifest.Artifact.SizeBytes / 1024 / 1024) + L.UpdateDownloadStayHint;
				_primary.Content = L.UpdateDownloading;
				_primary.IsEnabled = false;
				break;
			case UpdateState.Ready when manifest is not null:
				_header.Text = L.UpdateReadyHeader(manifest.Latest);
				_state.Text = L.UpdateReadyHint;
				_primary.Content = L.UpdateInstallRestart;
				_primary.IsEnabled = true;
				break;
			// The Checking case leaves _state untouched, so the last status line stays visible.
			case UpdateState.Checking:
				_header.Text = L.UpdateCheckingHeader;
				_primary.Content = L.UpdateCheckingButton;
				_primary.IsEnabled = false;
				break;
			// This also catches Available, Downloading and Ready when no manifest is present, so
			// those cases show the up-to-date view.
			default:
				_header.Text = L.UpdateUpToDate;
				_primary.Content = L.Close;
				_primary.IsEnabled = true;
				break;
		}

		RenderNotes(manifest);
	}

	private void RenderNotes(UpdateManifest? manifest)
	{
		_notesHost.Children.Clear();
		// Notes follow the current UI language; a null manifest yields null notes, which leaves
		// the host empty after the Clear.
		var notes = manifest?.NotesFor(LanguageService.Current.Code);
		if (string.IsNullOrWhiteSpace(notes)) return;

		var header = new TextBlock { Text = L.ReleaseNotesHeader, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 6, 0, 6) };
		header.SetResourceReference(TextBlock.ForegroundProperty, Theme.AccentKey);
		_notesHost.Children.Add(header);
		// Trim also strips the '\r' left over from CRLF line endings.
		foreach (var line in notes.Split('\n', StringSplitOptions.RemoveEmptyEntries))
			_notesHost.Children.Add(new TextBlock { Text = line.Trim(), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
	}

	private async void Primary_Click(object sender, RoutedEventArgs e)
	{
		var manifest = _service.Available;
		switch (_service.State)
		{
			case UpdateState.Available when manifest is not null:
				// The download task is not awaited; progress reaches the window through Changed
				// events, and Render at once shows the Downloading state.
				_ = _service.DownloadAsync(manifest);
				Render();
				break;
			// Ready without a staged installer drops to the default case and only closes the
			// window.
			case UpdateState.Ready when manifest is not null && _service.StagedInstaller is { } installer:
				// Report the install before the process exits.
				await _service.ReportAsync(UpdateInstallEvent.Succeeded, manifest.Latest);
				// On failure, Render runs first so that the error text it would otherwise
				// overwrite stays on screen.
				if (UpdateInstaller.Launch(installer, manifest)) Application.Current.Shutdown();
				else { Render(); _state.Text = L.UpdateInstallFailed; }
				break;
			// Matches the Close label that Render sets in its default case.
			default:
				Close();
				break;
		}
	}
}
