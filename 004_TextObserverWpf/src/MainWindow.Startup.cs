/*
 * Sets up the main window and keeps the workspace and loading-overlay logic that belongs with
 * startup. The constructor stores the injected services and loads the XAML. It then subscribes to
 * picker, theme and collaboration events, fills the dimension selectors, and calls the panel,
 * semantic-zoom and navigation initialisers in a fixed order. Work that needs the loaded window,
 * such as CWB structures, shared-library events and auth state, is deferred to the Loaded handler.
 * Workspace handlers share `_activeWorkspace`: ActivateWorkspace copies manifest settings into the
 * form, and PersistWorkspaceSettings writes them back. The loading overlay combines a spinner
 * driven by a DispatcherTimer with a rolling list of recent step messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;
using TextObserver.Core.Auth;
using TextObserver.Core.Collaboration;
using TextObserver.Core.Cwb;
using TextObserver.Core.TreeCloud;
using TextObserver.Core.Workspaces;
using TextObserver.Wpf.Collaboration;
using System.Windows.Threading;
using System.Diagnostics;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Spinner characters shown one at a time by LoadingSpinnerTimer_Tick, which wraps the index
    /// modulo the string length, so the four frames repeat every four ticks.
    /// </summary>
    private const string LoadingSpinnerFrames = "|/-\\";

    private readonly List<TextBlock> _axisContribValueLabels = new();
    private int _contribFrameAxis = -1;
    /// <summary>
    /// Label sets like this one compare ordinally and ignore case, so labels that differ only in
    /// letter case count as a single entry.
    /// </summary>
    private readonly HashSet<string> _contribHiddenLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<CloudPointRow> _cloudColRows = new();
    private readonly ObservableCollection<CloudPointRow> _cloudRowRows = new();
    private List<CloudPointRow> _cloudRowRowsAll = new();
    private readonly HashSet<string> _hiddenRowLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _hiddenColLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CloudDocument> _documents = new();
    private readonly ObservableCollection<CloudLayer> _cloudLayers = new();
    private readonly ModelVisual3D _cloudLayersHost = new();
    private TimeSpan _animLastRenderingTime = TimeSpan.MinValue;
    private readonly Stopwatch _animClock = Stopwatch.StartNew();
    private readonly List<LexicalColumnChoice> _lexicalColumns = new();
    private readonly SemanticZoomController.Options _drillOptions = new()
    {
        EnterZoom = 12,
        ExitZoom = 0.55,
        EnterRadiusPixels = 65,
    };
    private DateTime _drillSettledAfter = DateTime.MinValue;
    private readonly List<DrillLevel> _drillStack = new();
    /// <summary>
    /// Uses ordinal (case-sensitive) keys, unlike the label sets above, and stores each drill-down
    /// result together with its analysis result.
    /// </summary>
    private readonly Dictionary<string, (PartitionDrillDown.Result, AnalysisResult)> _drillCache = new(StringComparer.Ordinal);
    private readonly ObservableCollection<TerminalRow> _terminalRows = new();
    private readonly WorkspaceService _workspaceService = new(null);
    private readonly ObservableCollection<WorkspaceRow> _workspaceRows = new();
    /// <summary>
    /// Corpus paths for which the user refused the workspace offer; OfferWorkspaceForCorpus
    /// consults this set so each path is offered at most once while the window lives.
    /// </summary>
    private readonly HashSet<string> _workspaceOfferDeclined = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The list fields here start as empty arrays rather than null, so code reading them before any
    /// data arrives sees zero items.
    /// </summary>
    private IReadOnlyList<CwbStructureInfo> _cwbStructures = Array.Empty<CwbStructureInfo>();
    private List<CwbPartValueRow> _cwbPartValues = new();
    private IReadOnlyList<CooccurrenceLine> _cooccurrenceAllLines = Array.Empty<CooccurrenceLine>();
    private IReadOnlyList<CooccurrenceLine> _cooccurrenceFilteredLines = Array.Empty<CooccurrenceLine>();
    private readonly LegacyWorkflowService _legacyWorkflow = new();
    private List<string> _genCoocWords = new();
    private List<Dictionary<string, int>> _genCoocMatrix = new();
    private int _barTopN = 200;
    private double _barAzimuth = 45;
    private double _barElevation = 30;
    private double _barDistance = 14;
    private double _barPanY = 0.5;
    private string _pickerOriginalFilter = "";
    private readonly List<RenderedPoint> _renderedPoints = new();
    private readonly ObservableCollection<string> _loadingSteps = new();
    /// <summary>
    /// Lookups keyed by label text and matched without regard to case, in line with the
    /// hidden-label sets.
    /// </summary>
    private readonly Dictionary<string, VocabularyRow> _vocabLookup = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BillboardTextVisual3D> _labelVisuals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Brush> _labelDefaultBrush = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _labelDefaultFontSize = new(StringComparer.OrdinalIgnoreCase);
    private Color _markColor = Color.FromRgb(232, 17, 35);
    private double _markSizeMultiplier = 1;
    private double _markPointSizeMultiplier = 1;
    private readonly HashSet<string> _animatedLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly CollaborationClient _collab = new();
    private string _peerResultLabel = "";
    private readonly List<AnalysisResult> _animDatasets = new();
    private readonly List<string> _animNames = new();
    private readonly InterpolationSequence _animSequence = new();
    private double _animLerpT = 1;
    private double _animDuration = 650;
    private List<ConcordanceGridRow> _concordanceAllRows = new();
    private double _barLastLodDistance = double.MaxValue;

    internal static string AppTitle
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null)
                return "TextObserver";
            return $"TextObserver {version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Recomputed on every access under the roaming AppData folder; Path.Combine only builds the
    /// string and neither creates folders nor checks that the file exists.
    /// </summary>
    private static string FilterFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TextObserver", "SAMPLES", "filters", "word-filter.json");

    public MainWindow(
        IAnalysisService analysisService, IConcordanceService concordanceService,
        ICooccurrenceService cooccurrenceService, ICorpusImportService corpusImportService,
        ITreeCloudService treeCloudService, AuthState authState,
        IFriendService friendService,
        SessionsWindow sessionsWindow, AdminUserManagementWindow adminWindow,
        FriendsWindow friendsWindow,
        IServiceProvider services)
    {
        _analysisService = analysisService;
        _concordanceService = concordanceService;
        _cooccurrenceService = cooccurrenceService;
        _corpusImportService = corpusImportService;
        _treeCloudService = treeCloudService;
        _authState = authState;
        _friendService = friendService;
        _sessionsWindow = sessionsWindow;
        _adminWindow = adminWindow;
        _friendsWindow = friendsWindow;
        _services = services;
        // InitializeComponent creates the named XAML elements; every control access below depends
        // on it having run first.
        InitializeComponent();
        Title = AppTitle;
        InitialiseCoocThresholdSlider();

        // The default corpus points to a file beside the executable; its existence is not checked
        // here.
        InputPathTextBox.Text = Path.Combine(AppContext.BaseDirectory, "SAMPLES", "COGEST-all.txt");
        LoadingStepsList.ItemsSource = _loadingSteps;
        CloudLayersList.ItemsSource = _cloudLayers;
        // These picker events lead to selection handling and to plain or animated recalculation.
        WordFilterPanelControl.SelectionChanged += OnPickerSelectionChanged;
        WordFilterPanelControl.RecalculateRequested += OnRecalculateRequested;
        WordFilterPanelControl.RecalculateAnimatedRequested += OnRecalculateAnimatedRequested;

        LoadRecentCorporaIntoUi();

        // MouseRightButtonDown Helix'in viewport'unda (FactorialMap3D) zaten handled=true
        // olarak tüketiliyordu ve ContextMenu hiç açılmıyordu; handledEventsToo: true ile
        // diğer araçlar tarafından yutulsa bile bu handler ateşler.
        FactorialMap3D.AddHandler(
            UIElement.MouseRightButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(FactorialMap3D_MouseRightButtonDown),
            handledEventsToo: true);

        ThemeManager.ThemeChanged += OnThemeChanged;

        // Ortak çalışma olayları — UI ve log panellerine bağlanır.
        _collab.AnalysisResultReceived += OnRemoteAnalysisResult;
        _collab.CorpusLoadedReceived += OnRemoteCorpusLoaded;
        // Join, leave and chat notifications become one-line entries in the collaboration log; the
        // second argument of join and leave is ignored.
        _collab.MemberJoined += (name, _) => AddCollabEvent($"{name} odaya katıldı.");
        _collab.MemberLeft += (name, _) => AddCollabEvent($"{name} odadan ayrıldı.");
        _collab.ChatReceived += p => AddCollabEvent($"{p.SenderName}: {p.Text}");
        _collab.StateChanged += UpdateCollabUI;
        _collab.DiagLog += msg => AddDiagLog(msg);
        _collab.StateReceived += OnRemoteStateReceived;
        _collab.HostEnded += OnCollabHostEnded;

        // Adds the strings "1" through "10" to each axis selector, so index i holds dimension i+1.
        for (int i = 1; i <= 10; i++)
        {
            XDimComboBox.Items.Add(i.ToString());
            YDimComboBox.Items.Add(i.ToString());
            ZDimComboBox.Items.Add(i.ToString());
        }

        // Indices 0, 1 and 2 select "1", "2" and "3", so the map opens with three distinct
        // dimensions on X, Y and Z.
        XDimComboBox.SelectedIndex = 0;
        YDimComboBox.SelectedIndex = 1;
        ZDimComboBox.SelectedIndex = 2;
        LanguageComboBox.SelectedIndex = 0;

        InitialiseTerminal();
        InitialiseWorkspaces();
        InitialiseCloudPanel();
        // Semantic zoom wires to FactorialMap3D's CameraChanged event.
        // Must be initialised after the viewport exists (it does — InitializeComponent
        // ran above) so CameraController.AttachTo has a target.
        InitialiseSemanticZoom();
        SyncViewModeButtons();
        // Strong clamp: stops further zoom-in/zoom-out/pan past bar-scene
        // bounds. Must run after InitialiseSemanticZoom so the original
        // zoom-out handler is already in the chain — otherwise the guard
        // would run before the user gesture and never get to block it.
        ApplyNavigationConstraints();
        ApplyViewportBackground();

        // Escape = sortie du niveau actuel de la pyramide (drill-down).
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                ExitPartition();
        };

        // The interface is switched to French at startup by this explicit call.
        ApplyLanguage("fr");
        // AppLog.Info receives the same message in two languages plus a category name.
        AppLog.Info("Uygulama hazır — analiz bekleniyor.", "Application prête — analyse en attente.", "Başlangıç");

        // Replace the entire PAttributeComboBox with a single hard-coded
        // "partie" option.
        PAttributeComboBox.ItemsSource = new[] { "partie" };
        PAttributeComboBox.SelectedItem = "partie";

        // Deferred until the window has loaded. A failing CWB refresh or sync-service lookup is
        // swallowed so the remaining steps still run.
        Loaded += async (_, _) =>
        {
            // CWB yapı dropdown'unu doldur; hata olursa yoksayılır.
            try { await RefreshCwbAsync(); }
            catch { /* opsiyonel */ }


            // Paylaşılan kütüphane olaylarına abone ol.
            try
            {
                // Resolves the sync service through the application's host; a missing host or
                // unregistered service yields null, and the subscription is skipped.
                var syncSvc = (Application.Current as App)?._host?.Services.GetService(typeof(ISyncService)) as ISyncService;
                if (syncSvc != null)
                {
                    syncSvc.SharedEventReceived += ev =>
                    {
                        // Dispatcher.Invoke runs the insertion on the window's thread, whichever
                        // thread raises the event. Inserting at index 0 keeps the newest event at
                        // the top.
                        Dispatcher.Invoke(() =>
                        {
                            var line = $"[{ev.Timestamp:HH:mm:ss}] {ev.Type} | owner={ev.OwnerUserId} | {ev.PathOrFileId} | {ev.Metadata}";
                            SharedEventsListBox.Items.Insert(0, line);
                        });
                    };
                }
            }
            catch { /* opsiyonel */ }

            // The handler is subscribed and then called once, so the current auth state appears
            // without waiting for the first change.
            _authState.Changed += UpdateAuthUI;
            UpdateAuthUI();
        };
    }

    /// <summary>
    /// Returns without prompting if the path is blank or missing, a workspace is already active, or
    /// the user refused this path before. The dialog defaults to Yes. Any other answer, including
    /// closing the box, records the path as declined. Cancelling the later folder dialog does not
    /// record it, so the offer can appear again.
    /// </summary>
    private void OfferWorkspaceForCorpus(string corpusPath)
    {
        if (string.IsNullOrWhiteSpace(corpusPath) || !File.Exists(corpusPath))
            return;
        if (_activeWorkspace != null)
            return;
        if (_workspaceOfferDeclined.Contains(corpusPath))
            return;

        bool fr = IsFrenchUi();
        string name = WorkspaceService.SuggestName(corpusPath);
        var answer = MessageBox.Show(this,
            fr ? "Créer un espace de travail « " + name + " » pour ce corpus ?"
               : "Create a workspace \"" + name + "\" for this corpus?",
            fr ? "Espace de travail" : "Workspace",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (answer != MessageBoxResult.Yes)
        {
            _workspaceOfferDeclined.Add(corpusPath);
            return;
        }
        CreateWorkspaceInteractive(corpusPath, name);
    }

    /// <summary>
    /// corpusPath may be null, as it is from WorkspaceNew_Click; in that case the copy question is
    /// skipped. The folder browser starts in the service's default root if that folder exists,
    /// otherwise in My Documents. Cancelling it returns without any change.
    /// </summary>
    private void CreateWorkspaceInteractive(string corpusPath, string suggestedName)
    {
        bool fr = IsFrenchUi();
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = fr ? "Choisir le dossier de l'espace de travail" : "Choose the workspace folder",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(WorkspaceService.DefaultRoot)
                ? WorkspaceService.DefaultRoot
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        try
        {
            bool copyCorpus = false;
            if (corpusPath != null)
            {
                // Converts the byte length to megabytes: 78,643,200 bytes gives 75.0. Anything
                // above 50 MB makes No the default button, while 10 MB leaves Yes as the default.
                double sizeMb = new FileInfo(corpusPath).Length / 1024d / 1024d;
                string question = fr
                    ? $"Le corpus fait {sizeMb:F1} Mo. " + "Copier le fichier dans l'espace de travail ?"
                    : $"The corpus is {sizeMb:F1} MB. " + "Copy the file into the workspace?";
                copyCorpus = MessageBox.Show(this, question, "Corpus",
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    sizeMb <= 50 ? MessageBoxResult.Yes : MessageBoxResult.No) == MessageBoxResult.Yes;
            }

            // The workspace is created first and then activated, and the list is refreshed. An
            // exception at any step lands in the catch, so the status line is not updated.
            var workspace = _workspaceService.Create(dialog.SelectedPath, suggestedName, corpusPath, copyCorpus);
            ActivateWorkspace(workspace);
            RefreshWorkspaces();
            SetStatus(fr ? "Espace de travail créé : " + workspace.RootPath
                         : "Workspace created: " + workspace.RootPath);
        }
        catch (Exception ex)
        {
            ShowOperationalError("Workspace", "Could not create the workspace.", ex);
        }
    }

    /// <summary>
    /// Manifest values are copied into the form only when they are above zero, so a zero or
    /// negative value leaves the current text alone. A null resolved corpus leaves the input path
    /// unchanged. Nothing is saved here, and the workspace list is not refreshed here; callers do
    /// that.
    /// </summary>
    private void ActivateWorkspace(Workspace workspace)
    {
        _activeWorkspace = workspace;
        var manifest = workspace.Manifest;
        if (manifest.MinFrequency > 0)
            MinFrequencyTextBox.Text = manifest.MinFrequency.ToString();
        if (manifest.MaxTerms > 0)
            MaxTermsTextBox.Text = manifest.MaxTerms.ToString();

        string source = workspace.ResolveSourceCorpus();
        if (source != null)
            InputPathTextBox.Text = source;

        UpdateActiveWorkspaceLabel();
        AppLog.Info("Çalışma alanı etkin: " + workspace.RootPath,
            "Espace de travail actif : " + workspace.RootPath, "Workspace");
    }

    /// <summary>
    /// Does nothing when no workspace is active. It reads the current form values through
    /// ReadMinFrequency and ReadMaxTerms and replaces LastTablePath only with a non-blank argument.
    /// It then stamps the UTC time and saves. Any failure, including one while reading the form, is
    /// logged and not rethrown.
    /// </summary>
    private void PersistWorkspaceSettings(string lastTablePath = null)
    {
        if (_activeWorkspace == null)
            return;
        try
        {
            var manifest = _activeWorkspace.Manifest;
            manifest.MinFrequency = ReadMinFrequency();
            manifest.MaxTerms = ReadMaxTerms();
            if (!string.IsNullOrWhiteSpace(lastTablePath))
                manifest.LastTablePath = lastTablePath;
            manifest.LastOpenedUtc = DateTimeOffset.UtcNow;
            _activeWorkspace.Save();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Çalışma alanı ayarları kaydedilemedi.",
                "Impossible d'enregistrer les réglages de l'espace de travail.", "Workspace");
        }
    }

    /// <summary>
    /// Passes the typed path only when that file exists; otherwise the workspace is created without
    /// a corpus under the name "workspace".
    /// </summary>
    private void WorkspaceNew_Click(object sender, RoutedEventArgs e)
    {
        string path = InputPathTextBox.Text;
        bool hasCorpus = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        CreateWorkspaceInteractive(hasCorpus ? path : null,
            hasCorpus ? WorkspaceService.SuggestName(path) : "workspace");
    }

    private void WorkspaceOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = fr ? "Ouvrir un espace de travail" : "Open a workspace",
            UseDescriptionForTitle = true,
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        // Folders that IsWorkspace rejects only get an information message and are never handed to
        // Open.
        if (!WorkspaceService.IsWorkspace(dialog.SelectedPath))
        {
            MessageBox.Show(this,
                fr ? "Ce dossier n'est pas un espace de travail." : "This folder is not a workspace.",
                fr ? "Espace de travail" : "Workspace",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenWorkspaceAt(dialog.SelectedPath);
    }

    /// <summary>
    /// This handler and the grid double-click both open the selected row's path, and they do
    /// nothing when no row is selected.
    /// </summary>
    private void WorkspaceUse_Click(object sender, RoutedEventArgs e)
    {
        if (WorkspacesGrid.SelectedItem is not WorkspaceRow row)
            return;
        OpenWorkspaceAt(row.Path);
    }

    private void WorkspacesGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (WorkspacesGrid.SelectedItem is not WorkspaceRow row)
            return;
        OpenWorkspaceAt(row.Path);
    }

    /// <summary>
    /// If Open throws, ActivateWorkspace never runs, so the previous active workspace stays in
    /// place and the error is shown to the user.
    /// </summary>
    private void OpenWorkspaceAt(string path)
    {
        try
        {
            ActivateWorkspace(_workspaceService.Open(path));
            RefreshWorkspaces();
            SetStatus(IsFrenchUi() ? "Espace de travail ouvert : " + path : "Workspace opened: " + path);
        }
        catch (Exception ex)
        {
            ShowOperationalError("Workspace", "Could not open the workspace.", ex);
        }
    }

    /// <summary>
    /// Prefers the selected grid row, then falls back to the active workspace's root. A blank or
    /// non-existent folder does nothing.
    /// </summary>
    private void WorkspaceReveal_Click(object sender, RoutedEventArgs e)
    {
        string path = WorkspacesGrid.SelectedItem is WorkspaceRow row
            ? row.Path
            : _activeWorkspace?.RootPath;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;
        try
        {
            // The path is wrapped in quotes so that a folder name with spaces reaches explorer.exe
            // as one argument; launch failures are only logged.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Çalışma alanı klasörü açılamadı.",
                "Impossible d'ouvrir le dossier de l'espace de travail.", "Workspace");
        }
    }

    /// <summary>
    /// The confirmation defaults to No. If the forgotten path matches the active workspace's root,
    /// compared without regard to case, the active workspace is cleared so later settings are not
    /// saved into it.
    /// </summary>
    private void WorkspaceForget_Click(object sender, RoutedEventArgs e)
    {
        if (WorkspacesGrid.SelectedItem is not WorkspaceRow row)
            return;

        bool fr = IsFrenchUi();
        var answer = MessageBox.Show(this,
            fr ? "Retirer « " + row.Name + " » de la liste ? Les fichiers sont conservés."
               : "Remove \"" + row.Name + "\" from the list? The files are kept.",
            fr ? "Oublier l'espace de travail" : "Forget workspace",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
            return;

        _workspaceService.Forget(row.Path);
        if (_activeWorkspace != null &&
            string.Equals(_activeWorkspace.RootPath, row.Path, StringComparison.OrdinalIgnoreCase))
        {
            _activeWorkspace = null;
        }
        RefreshWorkspaces();
    }

    /// <summary>
    /// The Corpus header is the same in both languages. The call at the end re-renders the
    /// active-workspace label in the chosen language.
    /// </summary>
    private void ApplyWorkspacesLanguage(bool fr)
    {
        WorkspacesTabItem.Header = fr ? "Espaces de travail" : "Workspaces";
        ActiveWorkspaceCaption.Text = fr ? "Espace actif :" : "Active workspace:";
        WorkspaceNewButton.Content = fr ? "Nouveau" : "New";
        WorkspaceOpenButton.Content = fr ? "Ouvrir un dossier" : "Open folder";
        WorkspaceUseButton.Content = fr ? "Utiliser" : "Use";
        WorkspaceRevealButton.Content = fr ? "Afficher le dossier" : "Show folder";
        WorkspaceForgetButton.Content = fr ? "Oublier" : "Forget";
        WsNameColumn.Header = fr ? "Nom" : "Name";
        WsCorpusColumn.Header = "Corpus";
        WsOpenedColumn.Header = fr ? "Ouvert le" : "Opened";
        WsPathColumn.Header = fr ? "Chemin" : "Path";
        WorkspacesHint.Text = fr
            ? "Double-cliquez sur un espace de travail pour l'ouvrir."
            : "Double-click a workspace to open it.";
        UpdateActiveWorkspaceLabel();
    }

    /// <summary>
    /// Each call clears the previous steps and resets the frame index. The timer is created once
    /// with an 80 ms interval. Removing the Tick handler before adding it keeps repeated calls from
    /// attaching it twice; removing a handler that is not attached has no effect. The spinner text
    /// changes only on the first tick, which shows frame 1.
    /// </summary>
    private void ShowLoadingOverlay(string title)
    {
        _loadingSteps.Clear();
        LoadingTitleText.Text = title;
        LoadingOverlay.Visibility = Visibility.Visible;
        _loadingSpinnerFrame = 0;
        _loadingSpinnerTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _loadingSpinnerTimer.Tick -= LoadingSpinnerTimer_Tick;
        _loadingSpinnerTimer.Tick += LoadingSpinnerTimer_Tick;
        _loadingSpinnerTimer.Start();
    }

    /// <summary>
    /// Advances and wraps the frame index: 0, 1, 2, 3, then back to 0 for the four-character frame
    /// string.
    /// </summary>
    private void LoadingSpinnerTimer_Tick(object sender, EventArgs e)
    {
        _loadingSpinnerFrame = (_loadingSpinnerFrame + 1) % LoadingSpinnerFrames.Length;
        LoadingSpinnerText.Text = LoadingSpinnerFrames[_loadingSpinnerFrame].ToString();
    }

    /// <summary>
    /// Each message is logged first and then shown in the list. Entries are trimmed from the front
    /// so at most five remain; a sixth push drops the oldest. It works whether or not the overlay
    /// is visible.
    /// </summary>
    private void PushLoadingStep(string message)
    {
        AppLog.Raw(message, AppLogLevel.Info, "Loading");
        _loadingSteps.Add(message);
        while (_loadingSteps.Count > 5)
            _loadingSteps.RemoveAt(0);
    }

    /// <summary>
    /// The null check covers the case where ShowLoadingOverlay never ran. The step list is kept
    /// until the next ShowLoadingOverlay clears it.
    /// </summary>
    private void HideLoadingOverlay()
    {
        _loadingSpinnerTimer?.Stop();
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }
}
