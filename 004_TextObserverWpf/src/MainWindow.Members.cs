using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using TextObserver.Core;
using TextObserver.Core.Auth;
using TextObserver.Core.Cwb;
using TextObserver.Core.TreeCloud;
using TextObserver.Core.Workspaces;

namespace TextObserver.Wpf;

/// <summary>The main window's state: the services it was built with and what each job leaves behind.</summary>
public partial class MainWindow
{
    // Services and windows handed to the constructor.
    private readonly IAnalysisService _analysisService;
    private readonly IConcordanceService _concordanceService;
    private readonly ICooccurrenceService _cooccurrenceService;
    private readonly ICorpusImportService _corpusImportService;
    private readonly ITreeCloudService _treeCloudService;
    private readonly AuthState _authState;
    private readonly IFriendService _friendService;
    private readonly SessionsWindow? _sessionsWindow;
    private readonly AdminUserManagementWindow? _adminWindow;
    private readonly FriendsWindow? _friendsWindow;
    private readonly IServiceProvider _services;

    // Results of the last run of each job.
    private AnalysisResult? _lastResult;
    private VocabularyTable? _lastBuiltTable;
    private FcaImportResult? _lastFca;
    private double[]? _lastVariancePercents;
    private SpecificitesResult? _lastSpecifResult;
    private SpecificitesAnalysis? _lastSpecificitesAnalysis;
    private VocabularyDiversityResult? _lastDiversity;
    private RepeatedSegmentsResult? _lastSegments;
    private WordTrajectory? _lastTrajectory;
    private LexicalTableSetBuilder.Report? _lastIndexStudyReport;
    private string? _lastConcordanceQuery;
    private string? _lastTextCorpusDirectory;
    private AnalysisResult? _preEditResult;
    private AnalysisResult? _peerResult;
    private AnalysisResult? _cloudPopulatedFor;
    private VocabularyTable? _lexicalTableShown;

    // Corpus, partition, workspace and CWB state.
    private Workspace? _activeWorkspace;
    private string? _partitionAttribute;
    private string? _partitionSourcePath;
    /// <summary>
    /// Typed as object, so code that reads these must test the runtime type before using them.
    /// </summary>
    private object? _partitionInterrupted;
    private object? _ucizDataset;
    private object? _uci2Dataset;
    private CwbInstallation? _cwbInstall;
    private CwbCorpusManager? _cwbMgr;
    private CwbCorpus? _cwbCorpus;
    private System.ComponentModel.ICollectionView? _cwbPartValuesView;
    /// <summary>
    /// Job in progress. Assigning a new source does not cancel the old one, so cancel the old
    /// source before replacing it.
    /// </summary>
    private CancellationTokenSource? _currentRun;
    private CancellationTokenSource? _treeTaggerCts;
    private AnnotationStore? _annotationStore;
    private string? _annotationScopeId;
    private ICogitoClient? _cogito;
    private Updates.UpdateService? _updates;
    private WordActionWindow? _wordActionWindow;

    // Re-entrancy guards.
    private bool _suspendPartitionEvents;
    private bool _suspendConcordancePartEvents;
    private bool _suspendDrillVariableEvents;
    private bool _suspendViewModeEvents;
    private bool _suppressRecentSelection;
    private bool _suppressAxisSliderEvents;
    private bool _syncingSpecifMode;
    private bool _applyingRemoteConcordance;
    private bool _applyingRemoteMarquage;
    private bool _applyingRemoteWordFilter;
    private bool _terminalReady;
    private bool _dotPulsing;

    // 3D view.
    private ViewMode _viewMode;
    private bool _is2DMode;
    private bool _isBarMode;
    private bool _barCameraInitialized;
    private bool _barDraggingLeft;
    private bool _barDraggingRight;
    private Point _barDragStart;
    private Point _scatterRightClickStart;
    private bool _keepCameraOnNextRender;
    private bool _cloudSuspendRender;
    private double _cloudAngleX;
    private double _cloudAngleY;
    private double _cloudAngleZ;
    private int _documentSerial;
    private RenderedPoint? _lastClickedPoint;
    private PointsVisual3D? _markedPointsVisual;
    private ModelVisual3D? _onDemandLabels;
    private DispatcherTimer? _heartbeatTimer;
    private double _heartbeatPhase;
    private DispatcherTimer? _plotDebounceTimer;
    private DispatcherTimer? _loadingSpinnerTimer;
    private int _loadingSpinnerFrame;

    // Axis contribution preview.
    private DispatcherTimer? _axisContribTimer;
    private int _pendingAxisIndex;
    private double _pendingAxisThreshold;
    private PointsVisual3D? _contribPoints;
    private ModelVisual3D? _contribLabelContainer;
    /// <summary>
    /// Billboard may be null, so test each row's billboard before moving or removing it.
    /// </summary>
    private List<(string Label, Point3D Pos, BillboardTextVisual3D? Billboard)>? _contribRows;
    private Dictionary<string, double[]>? _contribByLabel;
    private bool _contribFramePending;
    private double _contribFrameThreshold;
    private TextBlock? _contribFrameLabel;

    // Semantic zoom (drill-down).
    private SemanticZoomController? _semanticZoomInstance;
    private DrillLevel? _drillCurrent;
    private bool _drillBusy;
    private string? _drillRefusedPart;
    private string? _drillHintedPart;
    private Point? _drillMousePosition;
    private double _drillReferenceDistance;
    private DispatcherTimer? _drillWatchTimer;
    private PartitionDrillDown.FineCorpus? _drillFine;
    private string? _drillFineSource;

    // Dataset sequence and transitions.
    private int _animFrom;
    private int _animTo;
    private bool _animSingleStep;
    private CloudTransition? _transition;
    private List<string>? _marquageBeforeTransition;
    private Capture.ScreenshotSequenceRecorder? _sequenceRecorder;

    // Named sizes and labels.
    internal static readonly string AllVariablesLabel = Loc.Instance.KN();
    private static string PageTitle => AppTitle;
    private const string PAttributeDefault = "word";
    /// <summary>
    /// Prefix of an input path that names a registered corpus instead of a file;
    /// IndexedDocumentReader.Prefix is defined from it, so changing this value changes both.
    /// </summary>
    private const string SyntheticPrefix = "corpus:";
    private const int MaxDocumentPaneLabels = 150;
    private const int MaxScatterLabels = 300;
    private const int MaxLayerRowLabels = 60;
    private const int MaxTransitionSphereColumns = 400;
    private const double AnimHoldFraction = 0.5;
    private const double SpecificFormMinScale = 0.75;

    // Elements the code-behind uses beside those of MainWindow.Controls.
    internal TextBox OutputPathTextBox = new();
    internal ComboBox PartitionAttributeComboBox = new();
    internal Button ExportConcordanceCsvButton = new();
    internal Button ExportCorpusMetadataCsvButton = new();

    /// <summary>Input paths naming a registered (indexed) corpus rather than a file: the prefix before the corpus id.</summary>
    private static class IndexedDocumentReader
    {
        /// <summary>
        /// A path starting with this prefix is read as a corpus id, not as a file path.
        /// </summary>
        public const string Prefix = SyntheticPrefix;
    }

    /// <summary>A morphology service: part-of-speech analyses of word forms, keyed by form.</summary>
    private interface ICogitoClient
    {
        /// <summary>
        /// The call takes a whole batch of forms at once. The result is keyed by form, and the
        /// value for a form may be null, so test each value before reading it.
        /// </summary>
        Task<IDictionary<string, IDictionary<string, object?>?>> FetchAnalysesBatchAsync(IEnumerable<string> forms, string lang);
    }
}
