/*
 * Declares every control of the main window as a field built with a target-typed new(), then
 * attaches event handlers to those controls once the window reports that it is initialized.
 * Instance field initializers run before any constructor body, so all of these objects exist,
 * without a parent and with default property values, by the time OnInitialized subscribes to them.
 * OnInitialized first lets the base class raise Initialized and then binds each control event to a
 * handler method of this partial class. Many handlers are shared, so a menu item, a tab button and
 * sometimes a third button all trigger the same method. The fields are the state those handler
 * methods read and change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using Microsoft.Extensions.Configuration;
using TextObserver.Bridge;
using TextObserver.Wpf.Controls;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    // Header, language and theme
    internal TextBlock LanguageLabelTextBlock = new();
    /// <summary>
    /// SelectionChanged on a ComboBox also fires when SelectedIndex or SelectedItem is set from
    /// code, so preselecting a language after OnInitialized runs LanguageComboBox_SelectionChanged
    /// exactly as a user choice would.
    /// </summary>
    internal ComboBox LanguageComboBox = new();
    /// <summary>
    /// A plain Button, not a ToggleButton, so it carries no IsChecked state of its own; each press
    /// arrives at ThemeToggle_Click as an independent Click.
    /// </summary>
    internal Button ThemeToggleButton = new();

    // File menu
    internal MenuItem FileMenu = new();
    /// <summary>
    /// Bound to BrowseInput_Click, the same method as BrowseButton on the input tab, so the menu
    /// entry and the button behave identically and a change to that handler affects both.
    /// </summary>
    internal MenuItem OpenFileMenuItem = new();
    /// <summary>
    /// Bound to CreateLexicalTable_Click, which is a different method from the
    /// CreateLexicalTables_Click used by LexicalTablesButton; the two names differ only by the
    /// final s, so check which one is meant before editing either.
    /// </summary>
    internal MenuItem CreateLexTableMenuItem = new();
    /// <summary>
    /// The Txt, Xml, Alceste and TreeTagger import items each share their handler with the matching
    /// button on the input tab; the Astartex and Lexico imports exist only as menu items, and the
    /// folder import exists only as a button.
    /// </summary>
    internal MenuItem ImportTxtMenuItem = new();
    internal MenuItem ImportXmlMenuItem = new();
    internal MenuItem ImportAlcesteMenuItem = new();
    internal MenuItem ImportTreeTaggerDirMenuItem = new();
    internal MenuItem ImportAstartexMenuItem = new();
    internal MenuItem ImportLexicoMenuItem = new();
    internal MenuItem ExportProjectMenuItem = new();
    internal MenuItem ImportProjectMenuItem = new();
    /// <summary>
    /// Shares RunTreeCloud_Click with RunTreeCloudButton, and the cleaner item below shares
    /// OpenCleaner_Click with OpenCleanerButton.
    /// </summary>
    internal MenuItem TreeCloudMenuItem = new();
    internal MenuItem CleanerMenuItem = new();

    // Corpus menu
    internal MenuItem CorpusMenu = new();
    /// <summary>
    /// Each of the four corpus items has a button twin that runs the same handler:
    /// CorpusInfoButton, BuildIndexButton, RefreshCwbButton and UseCwbAsInputButton.
    /// </summary>
    internal MenuItem CorpusInfoMenuItem = new();
    internal MenuItem BuildIndexMenuItem = new();
    internal MenuItem RefreshCwbMenuItem = new();
    internal MenuItem UseCwbMenuItem = new();

    // Analysis menu
    internal MenuItem AnalysisMenu = new();
    /// <summary>
    /// The three CA items share handlers with RunDemoButton, RunMergedButton and RunCurrentButton
    /// on the analysis tab; RunCurrentInputCa_Click has a third trigger in RunCaButton on the input
    /// tab.
    /// </summary>
    internal MenuItem RunDemoCaMenuItem = new();
    internal MenuItem RunMergedDemoCaMenuItem = new();
    internal MenuItem RunCurrentCaMenuItem = new();
    /// <summary>
    /// ConcordanceGo_Click is shared with RunConcordanceButton only; ConcTabApplyButton on the
    /// concordance tab runs a separate method, ConcTabApply_Click.
    /// </summary>
    internal MenuItem RunConcordanceMenuItem = new();
    /// <summary>
    /// RunCooccurrence_Click is shared with RunCooccurrenceButton, while the co-occurrence tab's
    /// apply button uses CoocTabApply_Click instead.
    /// </summary>
    internal MenuItem RunCoocMenuItem = new();
    internal MenuItem RunSpecifMenuItem = new();
    /// <summary>
    /// RunCalibration_Click has three triggers: this item, RunCalibrationButton on the analysis tab
    /// and CalibrationTabRunButton on the calibration tab.
    /// </summary>
    internal MenuItem RunChecksMenuItem = new();
    /// <summary>
    /// Shares RunDhyper_Click with RunDhyperButton; DhyperTabRunButton on the hypergeometric tab
    /// uses DhyperTabRun_Click, so the two sets of Q, M, N and K boxes are wired to different
    /// methods.
    /// </summary>
    internal MenuItem RunDhyperMenuItem = new();

    // View menu
    internal MenuItem ViewMenu = new();
    /// <summary>
    /// Shares OpenCoocGraph_Click with CoocGraphButton on the co-occurrence tab; CoocRecGraphButton
    /// on the analysis tab is bound to a different method, CoocGraph_Click.
    /// </summary>
    internal MenuItem CoocGraphMenuItem = new();
    internal MenuItem WordDistributionMenuItem = new();
    internal MenuItem WordTopologyMenuItem = new();
    internal MenuItem SpecifWindowMenuItem = new();
    internal MenuItem CorpusTextMenuItem = new();
    internal MenuItem AnnotationsMenuItem = new();
    internal MenuItem GenCoocMenuItem = new();
    internal MenuItem CoocFilterListMenuItem = new();
    internal MenuItem FilteredWordsMenuItem = new();
    internal MenuItem PlotsDataMenuItem = new();
    /// <summary>
    /// Runs ResetView_Click, the same method as ResetViewButton on the plot toolbar.
    /// </summary>
    internal MenuItem ResetPlotViewMenuItem = new();

    // Help menu
    internal MenuItem HelpMenu = new();
    /// <summary>
    /// HelpCooc_Click is not the method behind CoocHelpButton, which toggles the inline help
    /// expander through ToggleCooccurrenceHelp_Click; HelpSpecifMenuItem, by contrast, shares
    /// HelpSpecif_Click with SpecifHelpButton.
    /// </summary>
    internal MenuItem HelpCoocMenuItem = new();
    internal MenuItem HelpSpecifMenuItem = new();
    internal MenuItem HelpGenCoocMenuItem = new();
    internal MenuItem AboutMenuItem = new();
    internal MenuItem CreditsMenuItem = new();
    /// <summary>
    /// CheckUpdateMenuItem, UpdateMenuItem and UpdateStatusButton all run UpdateStatus_Click, so
    /// that one method serves three entry points.
    /// </summary>
    internal MenuItem CheckUpdateMenuItem = new();
    internal MenuItem UpdateMenuItem = new();
    /// <summary>
    /// Ellipse is written with its full namespace because System.Windows.Shapes is not among the
    /// imports; CollabDot uses the same form.
    /// </summary>
    internal System.Windows.Shapes.Ellipse UpdateDot = new();
    internal TextBlock UpdateMenuText = new();

    // Admin menu
    internal MenuItem AdminMenuItem = new();
    /// <summary>
    /// Shares OpenAdmin_Click with OpenAdminButton on the input tab, and FriendsMenuItem shares
    /// OpenFriends_Click with OpenFriendsButton on the plot toolbar.
    /// </summary>
    internal MenuItem AdminUserManagementMenuItem = new();
    internal MenuItem SessionsMenuItem = new();
    internal MenuItem FriendsMenuItem = new();
    internal MenuItem LogoutMenuItem = new();

    // Header and status bar
    internal TextBlock HeaderTextBlock = new();
    internal TextBlock SubHeaderTextBlock = new();
    /// <summary>
    /// StatusBarItem, like ToggleButton and UniformGrid further down, comes from
    /// System.Windows.Controls.Primitives, which is why that namespace is imported.
    /// </summary>
    internal StatusBarItem UpdateStatusItem = new();
    internal Button UpdateStatusButton = new();
    internal TextBlock UpdateStatusText = new();
    /// <summary>
    /// No event is attached to the drill badge or its text anywhere in OnInitialized.
    /// </summary>
    internal Border DrillLevelBadge = new();
    internal TextBlock DrillLevelText = new();

    // Input tab
    internal TabItem InputTabItem = new();
    internal TextBlock InputFileLabelTextBlock = new();
    internal Button BrowseButton = new();
    /// <summary>
    /// TextChanged fires on every typed character and also whenever Text is assigned from code, so
    /// any code that writes a path here runs InputPath_Changed too.
    /// </summary>
    internal TextBox InputPathTextBox = new();
    internal DockPanel RecentCorporaPanel = new();
    internal TextBlock RecentCorporaLabel = new();
    /// <summary>
    /// Wired through SelectionChanged, so setting its selection from code also runs
    /// RecentCorpora_SelectionChanged.
    /// </summary>
    internal ComboBox RecentCorporaComboBox = new();
    internal DockPanel PartitionVarPanel = new();
    internal TextBlock PartitionVarLabel = new();
    /// <summary>
    /// PartitionVar_SelectionChanged runs on every selection change of this box, including changes
    /// made from code.
    /// </summary>
    internal ComboBox PartitionVarComboBox = new();
    internal DockPanel PartitionPartsPanel = new();
    internal TextBlock PartitionPartsLabel = new();
    /// <summary>
    /// Only DropDownOpened is wired, not SelectionChanged, so PartitionPartsCombo_DropDownOpened
    /// runs every time the list opens, and picking an item raises nothing handled here.
    /// </summary>
    internal ComboBox PartitionPartsCombo = new();
    internal TextBlock ImportSectionLabel = new();
    internal Button ImportTxtButton = new();
    internal Button ImportTxtFolderButton = new();
    internal Button ImportXmlButton = new();
    internal Button ImportAlcesteButton = new();
    internal Button ImportTreeTaggerDirButton = new();
    internal TextBlock ToolsSectionLabel = new();
    internal Button RunTreeCloudButton = new();
    internal Button OpenCleanerButton = new();
    internal Button CorpusInfoButton = new();
    internal Button OpenAdminButton = new();
    internal Button CancelTreeTaggerButton = new();
    /// <summary>
    /// The progress bar gets no subscription; only CancelTreeTaggerButton above it is wired.
    /// </summary>
    internal ProgressBar TreeTaggerProgressBar = new();
    internal TextBlock IndexParamsHeaderTextBlock = new();
    internal TextBlock MinFreqLabelTextBlock = new();
    /// <summary>
    /// No change handler is attached to the minimum frequency, maximum terms, attribute, sort,
    /// reverse or punctuation controls, so editing them triggers nothing by itself.
    /// </summary>
    internal TextBox MinFrequencyTextBox = new();
    internal TextBlock MaxTermsLabelTextBlock = new();
    internal TextBox MaxTermsTextBox = new();
    internal TextBlock PAttributeLabelTextBlock = new();
    internal ComboBox PAttributeComboBox = new();
    internal TextBlock SortLabelTextBlock = new();
    internal ComboBox SortModeComboBox = new();
    internal CheckBox ReverseSortCheckBox = new();
    internal CheckBox ExcludePunctuationCheckBox = new();
    internal TextBlock RowColFilterLabelTextBlock = new();
    internal TextBlock RowsSelectLabelTextBlock = new();
    internal Button WordPickerButton = new();
    /// <summary>
    /// Only WordPickerButton is wired here; typing in RowsSelectTextBox raises nothing handled in
    /// OnInitialized.
    /// </summary>
    internal TextBox RowsSelectTextBox = new();
    internal TextBlock ColsRemoveLabelTextBlock = new();
    internal TextBox ColsRemoveTextBox = new();
    /// <summary>
    /// The add and remove buttons bind to separate methods, ColsRegexAdd_Click and
    /// ColsRegexRemove_Click, and neither is attached to the regex box itself.
    /// </summary>
    internal Button ColsRegexAddBtn = new();
    internal Button ColsRegexRemoveBtn = new();
    internal TextBox ColsRegexTextBox = new();
    internal Expander RegexMarkExpander = new();
    /// <summary>
    /// The show, hide, mark, unmark and unmark-all buttons each bind to their own method, and the
    /// regex box raises no handled event.
    /// </summary>
    internal TextBox RegexMarkTextBox = new();
    internal Button RegexShowBtn = new();
    internal Button RegexHideBtn = new();
    internal WrapPanel ColorSwatchPanel = new();
    /// <summary>
    /// All sixteen swatch borders feed Swatch_Click through MouseLeftButtonUp, because Border has
    /// no Click event. The handler receives the released Border as sender, so a new swatch needs
    /// both a field here and its own subscription in OnInitialized.
    /// </summary>
    internal Border Swatch_Red = new();
    internal Border Swatch_DarkRed = new();
    internal Border Swatch_Orange = new();
    internal Border Swatch_Yellow = new();
    internal Border Swatch_Lime = new();
    internal Border Swatch_Green = new();
    internal Border Swatch_Teal = new();
    internal Border Swatch_Cyan = new();
    internal Border Swatch_Blue = new();
    internal Border Swatch_Violet = new();
    internal Border Swatch_Pink = new();
    internal Border Swatch_Magenta = new();
    internal Border Swatch_White = new();
    internal Border Swatch_Silver = new();
    internal Border Swatch_Gray = new();
    internal Border Swatch_Black = new();
    /// <summary>
    /// The preview border has no subscription; only the swatches and ColorPickerBtn react to input.
    /// </summary>
    internal Border ActiveColorPreview = new();
    internal Button ColorPickerBtn = new();
    /// <summary>
    /// Checked and Unchecked go to two separate methods. A CheckBox raises neither of them when it
    /// moves to the indeterminate state, which is a separate Indeterminate event.
    /// </summary>
    internal CheckBox HeartbeatCheckBox = new();
    /// <summary>
    /// Slider ValueChanged fires for each change while the thumb is dragged and also when Value is
    /// set from code, so the heartbeat handlers can run many times in a row.
    /// </summary>
    internal Slider HeartbeatSpeedSlider = new();
    internal TextBlock HeartbeatSpeedLabel = new();
    internal Slider HeartbeatAmplSlider = new();
    internal TextBlock HeartbeatAmplLabel = new();
    internal TextBlock MarkSizeLabel = new();
    /// <summary>
    /// MarkSizeSlider and MarkPointSizeSlider have separate ValueChanged methods; their label
    /// TextBlocks have no subscriptions.
    /// </summary>
    internal Slider MarkSizeSlider = new();
    internal TextBlock MarkPointSizeLabel = new();
    internal Slider MarkPointSizeSlider = new();
    internal Button RegexMarkBtn = new();
    internal Button RegexUnmarkBtn = new();
    internal Button RegexUnmarkAllBtn = new();
    /// <summary>
    /// The five thematic list buttons each bind to their own method, and the list name box raises
    /// no handled event.
    /// </summary>
    internal Expander ThematicListsExpander = new();
    internal TextBlock ThematicListsExpanderHeader = new();
    internal TextBlock ThematicListNameLabel = new();
    internal TextBox ThematicListTextBox = new();
    internal Button ThematicLoadButton = new();
    internal Button ThematicSaveButton = new();
    internal Button ThematicCopyButton = new();
    internal Button ThematicCopyRegexButton = new();
    internal Button ThematicClearButton = new();
    /// <summary>
    /// Nothing is subscribed on the slider panel itself, so any slider placed inside it at run time
    /// is not wired by OnInitialized.
    /// </summary>
    internal Expander AxisContribExpander = new();
    internal TextBlock AxisContribExpanderHeader = new();
    internal TextBlock AxisContribHintLabel = new();
    internal StackPanel AxisContribSlidersPanel = new();
    /// <summary>
    /// Bound to RunCurrentInputCa_Click, the same method as RunCurrentButton and
    /// RunCurrentCaMenuItem.
    /// </summary>
    internal Button RunCaButton = new();
    internal Button BuildIndexButton = new();
    /// <summary>
    /// Bound to CreateLexicalTables_Click, not the CreateLexicalTable_Click behind
    /// CreateLexTableMenuItem.
    /// </summary>
    internal Button LexicalTablesButton = new();

    // CWB tab
    internal TabItem CwbTabItem = new();
    internal TextBlock CwbImportGroupBoxHeader = new();
    internal TextBox CwbImportNameTextBox = new();
    /// <summary>
    /// Private, unlike most fields, so code elsewhere in the assembly cannot reach it; its only
    /// wiring is to BrowseCwbImportFolder_Click.
    /// </summary>
    private Button BrowseCwbImportFolderButton = new();
    internal TextBox CwbImportFolderTextBox = new();
    /// <summary>
    /// The name box, folder box and language combo of the import group have no handlers attached.
    /// </summary>
    internal ComboBox CwbImportLanguageComboBox = new();
    internal Button CwbImportButton = new();
    internal TextBlock CwbImportStatusTextBlock = new();
    internal TextBlock CwbCorpusLabelTextBlock = new();
    internal Button RefreshCwbButton = new();
    /// <summary>
    /// CwbCorpusComboBox_SelectionChanged runs on every selection change of this box, including
    /// changes made from code.
    /// </summary>
    internal ComboBox CwbCorpusComboBox = new();
    internal Button UseCwbAsInputButton = new();
    internal TextBlock LimitStructLabelTextBlock = new();
    /// <summary>
    /// LimitStructureComboBox and LimitAttributeComboBox each have their own SelectionChanged
    /// method.
    /// </summary>
    internal ComboBox LimitStructureComboBox = new();
    internal TextBlock LimitByAttrGroupBoxHeader = new();
    internal TextBlock LimitAttrLabelTextBlock = new();
    internal ComboBox LimitAttributeComboBox = new();
    internal TextBlock PartFilterLabelTextBlock = new();
    /// <summary>
    /// PartFilterTextBox_TextChanged runs once per keystroke and on every assignment to Text.
    /// </summary>
    internal TextBox PartFilterTextBox = new();
    internal TextBlock LimitValueLabelTextBlock = new();
    internal TextBlock LimitValuesHintTextBlock = new();
    /// <summary>
    /// No handler is attached to ExcludeLimitValuesCheckBox.
    /// </summary>
    internal CheckBox ExcludeLimitValuesCheckBox = new();
    /// <summary>
    /// The six part-selection buttons each bind to their own method, and PartsCountTextBlock has no
    /// subscription.
    /// </summary>
    internal Button SelectAllPartsButton = new();
    internal Button SelectAllPartsUnfilteredButton = new();
    internal Button ClearPartsSelectionButton = new();
    internal Button InvertPartsSelectionButton = new();
    internal Button CopyPartsSelectionButton = new();
    internal Button CopyVisiblePartsButton = new();
    internal TextBlock PartsCountTextBlock = new();
    /// <summary>
    /// For a bulk change such as SelectAll or UnselectAll, a ListBox raises a single
    /// SelectionChanged carrying all added and removed items, not one event per item;
    /// LimitValuesListBox_SelectionChanged therefore runs once for such a change.
    /// </summary>
    internal ListBox LimitValuesListBox = new();

    // Analysis tab
    internal TabItem AnalysisTabItem = new();
    internal TextBlock CaGroupBoxHeader = new();
    internal Button RunDemoButton = new();
    internal Button RunMergedButton = new();
    internal Button RunCurrentButton = new();
    internal TextBlock ConcordanceGroupBoxHeader = new();
    internal TextBlock ConcordanceQueryLabelTextBlock = new();
    internal TextBox ConcordanceQueryTextBox = new();
    internal TextBlock ConcordancePartLabelTextBlock = new();
    /// <summary>
    /// ConcordancePartCombo_SelectionChanged is wired here, but ConcTabPartCombo on the concordance
    /// tab has no handler.
    /// </summary>
    internal ComboBox ConcordancePartCombo = new();
    internal TextBlock LeftWindowLabelTextBlock = new();
    /// <summary>
    /// The left and right window boxes raise no handled events.
    /// </summary>
    internal TextBox LeftWindowTextBox = new();
    internal TextBlock RightWindowLabelTextBlock = new();
    internal TextBox RightWindowTextBox = new();
    internal Button RunConcordanceButton = new();
    internal TextBlock ConcordanceFrequencyLabel = new();
    internal TextBlock ConcordanceFrequencyValue = new();
    /// <summary>
    /// Shares ConcordanceSpecificity_Click with ConcSpecifMenuItem in the concordance grid's menu.
    /// </summary>
    internal Button ConcordanceSpecificityButton = new();
    internal TextBlock CooccurrenceGroupBoxHeader = new();
    internal TextBlock CoocQueryLabelTextBlock = new();
    /// <summary>
    /// The query, recursivity and minimum-frequency controls and CoocLinkWidthCheckBox raise no
    /// handled events; only RunCooccurrenceButton and CoocRecGraphButton are wired in this group.
    /// </summary>
    internal TextBox CoocQueryTextBox = new();
    internal TextBlock CoocRecursivityLabel = new();
    internal ComboBox CoocRecursivityCombo = new();
    internal TextBlock CoocRecMinFreqLabel = new();
    internal TextBox CoocRecMinFreqTextBox = new();
    internal CheckBox CoocLinkWidthCheckBox = new();
    internal Button RunCooccurrenceButton = new();
    internal Button CoocRecGraphButton = new();
    internal TextBlock SpecificitesGroupBoxHeader = new();
    internal TextBlock SpecifWordLabelTextBlock = new();
    internal TextBox SpecifWordTextBox = new();
    internal TextBlock SpecifModeLabelTextBlock = new();
    /// <summary>
    /// SpecifModeCombo has no handler attached, while SpecifTabModeCombo on the specificities tab
    /// does.
    /// </summary>
    internal ComboBox SpecifModeCombo = new();
    internal ComboBoxItem SpecifModeSimple = new();
    internal ComboBoxItem SpecifModeMultiple = new();
    internal ComboBoxItem SpecifModeMotif = new();
    internal Button RunSpecificitesButton = new();
    internal TextBlock SpecifFreqLabelTextBlock = new();
    internal TextBlock SpecifFreqValueLabel = new();
    internal TextBlock DhyperGroupBoxHeader = new();
    internal TextBlock DhyperQLabelTextBlock = new();
    /// <summary>
    /// The Q, M, N and K boxes on the analysis tab have no KeyUp handler, unlike their counterparts
    /// on the hypergeometric tab.
    /// </summary>
    internal TextBox DhyperQTextBox = new();
    internal TextBlock DhyperMLabelTextBlock = new();
    internal TextBox DhyperMTextBox = new();
    internal TextBlock DhyperNLabelTextBlock = new();
    internal TextBox DhyperNTextBox = new();
    internal TextBlock DhyperKLabelTextBlock = new();
    internal TextBox DhyperKTextBox = new();
    internal Button RunDhyperButton = new();
    internal TextBlock DhyperResultTextBlock = new();
    internal TextBlock SystemChecksGroupBoxHeader = new();
    internal Button RunCalibrationButton = new();

    // Word filter tab
    internal TabItem WordFilterTabItem = new();
    /// <summary>
    /// WordFilterPanel has no subscription in OnInitialized.
    /// </summary>
    internal WordFilterPanel WordFilterPanelControl = new();

    // Results tab
    internal TabItem ResultsTabItem = new();
    internal TextBlock ResultsPartitionLabel = new();
    /// <summary>
    /// ResultsPartitionCombo_SelectionChanged runs on every selection change of this box, including
    /// changes made from code.
    /// </summary>
    internal ComboBox ResultsPartitionCombo = new();
    internal TextBlock CloudNameLabel = new();
    internal TabControl ResultsTabControl = new();
    internal TabItem CloudColsTab = new();
    internal TextBlock ColsVisibleCountLabel = new();
    internal Button ColsHideAllButton = new();
    internal Button ColsShowAllButton = new();
    /// <summary>
    /// No events are attached to the grid or its columns; only the hide-all and show-all buttons
    /// above it are wired.
    /// </summary>
    internal DataGrid CloudColsGrid = new();
    internal DataGridCheckBoxColumn ColVisibleColumn = new();
    internal DataGridTextColumn ColNameColumn = new();
    internal DataGridTextColumn ColMassColumn = new();
    internal DataGridTextColumn ColAxis1Column = new();
    internal DataGridTextColumn ColAxis2Column = new();
    internal DataGridTextColumn ColAxis3Column = new();
    /// <summary>
    /// None of the three ThematicListPanel fields has a subscription in OnInitialized.
    /// </summary>
    internal ThematicListPanel ColsThematicList = new();
    internal TabItem CloudRowsTab = new();
    internal TextBlock RowsVisibleCountLabel = new();
    internal TextBlock RowsFilterLabel = new();
    /// <summary>
    /// Only the rows page has a text filter, and CloudRowsFilter_Changed runs once per keystroke.
    /// </summary>
    internal TextBox CloudRowsFilterBox = new();
    internal Button RowsHideAllButton = new();
    internal Button RowsShowAllButton = new();
    internal DataGrid CloudRowsGrid = new();
    internal DataGridCheckBoxColumn RowVisibleColumn = new();
    internal DataGridTextColumn RowNameColumn = new();
    internal DataGridTextColumn RowMassColumn = new();
    internal DataGridTextColumn RowAxis1Column = new();
    internal DataGridTextColumn RowAxis2Column = new();
    internal DataGridTextColumn RowAxis3Column = new();
    internal ThematicListPanel RowsThematicList = new();
    internal TabItem CloudLexicalTab = new();
    internal Button LexicalUpdateCaButton = new();
    internal Button LexicalInterpolateButton = new();
    internal Button LexicalCheckSelectedButton = new();
    internal Button LexicalUncheckSelectedButton = new();
    internal Button LexicalExportButton = new();
    internal TextBlock LexicalCountLabel = new();
    internal TextBlock LexicalColumnsLabel = new();
    internal ItemsControl LexicalColumnsList = new();
    /// <summary>
    /// The only grid here with AutoGeneratingColumn and PreviewKeyDown attached.
    /// </summary>
    internal DataGrid CloudLexicalGrid = new();
    internal TextBlock LexicalRowsRegexLabel = new();
    /// <summary>
    /// Separate add and remove methods are bound for the row regex and for the column regex; the
    /// regex boxes themselves raise no handled event.
    /// </summary>
    internal TextBox LexicalRowsRegexBox = new();
    internal Button LexicalRowsAddButton = new();
    internal Button LexicalRowsRemoveButton = new();
    internal TextBlock LexicalColsRegexLabel = new();
    internal TextBox LexicalColsRegexBox = new();
    internal Button LexicalColsAddButton = new();
    internal Button LexicalColsRemoveButton = new();
    internal TextBlock LexicalSelectionLabel = new();
    internal ThematicListPanel LexicalThematicList = new();

    // Concordance tab
    internal TabItem ConcordanceTabItem = new();
    internal StackPanel ConcTabPartitionPanel = new();
    internal TextBlock ConcTabPartitionLabel = new();
    /// <summary>
    /// ConcTabPartitionCombo and CoocTabPartitionCombo share PartitionMirror_SelectionChanged, so
    /// that handler can only tell the two boxes apart by its sender.
    /// </summary>
    internal ComboBox ConcTabPartitionCombo = new();
    internal TextBlock ConcTabPartLabel = new();
    /// <summary>
    /// ConcTabPartCombo has no handler, unlike CoocPartCombo on the co-occurrence tab.
    /// </summary>
    internal ComboBox ConcTabPartCombo = new();
    internal TextBlock ConcTabLeftLabel = new();
    internal TextBox ConcTabLeftBox = new();
    internal TextBlock ConcTabQueryLabel = new();
    /// <summary>
    /// KeyUp fires once per released key, including non-text keys such as arrows and Tab, so
    /// ConcTabQuery_KeyUp sees every key, not only those that change the text.
    /// </summary>
    internal TextBox ConcTabQueryBox = new();
    internal TextBlock ConcTabRightLabel = new();
    internal TextBox ConcTabRightBox = new();
    internal Button ConcTabApplyButton = new();
    internal TextBlock ConcordanceCountLabel = new();
    internal Button ExportConcordanceButton = new();
    /// <summary>
    /// Control.MouseDoubleClick is raised for a double click anywhere inside the grid, including
    /// headers and scroll bars, not only on rows.
    /// </summary>
    internal DataGrid ConcordanceGrid = new();
    /// <summary>
    /// Private, like CopyConcordanceKeywordMenuItem, and wired only to
    /// EditConcordanceAnnotation_Click.
    /// </summary>
    private MenuItem EditConcordanceAnnotationMenuItem = new();
    private MenuItem CopyConcordanceKeywordMenuItem = new();
    internal MenuItem ConcTreeCloudMenuItem = new();
    /// <summary>
    /// ConcSpecifMenuItem shares ConcordanceSpecificity_Click with ConcordanceSpecificityButton on
    /// the analysis tab, while the tree-cloud and co-occurrence items each have their own method.
    /// </summary>
    internal MenuItem ConcSpecifMenuItem = new();
    internal MenuItem ConcCoocMenuItem = new();
    internal DataGridTextColumn ConcordanceIndexColumn = new();
    internal DataGridTextColumn ConcordanceStartColumn = new();
    internal DataGridTextColumn ConcordanceEndColumn = new();
    internal DataGridTextColumn ConcordancePartitionColumn = new();
    internal DataGridTextColumn ConcordanceLeftColumn = new();
    internal DataGridTextColumn ConcordanceKeywordColumn = new();
    internal DataGridTextColumn ConcordanceAnnotationColumn = new();
    internal DataGridTextColumn ConcordanceRightColumn = new();

    // Co-occurrence tab
    internal TabItem CooccurrenceTabItem = new();
    internal StackPanel CoocTabPartitionPanel = new();
    internal TextBlock CoocTabPartitionLabel = new();
    internal ComboBox CoocTabPartitionCombo = new();
    internal TextBlock CoocPartLabel = new();
    /// <summary>
    /// Like PartitionPartsCombo, this box handles only DropDownOpened, so its handler runs each
    /// time the list opens and a pick raises nothing handled here.
    /// </summary>
    internal ComboBox CoocPartCombo = new();
    internal TextBlock CoocTabPoleLabel = new();
    /// <summary>
    /// CoocTabPole_KeyUp runs for every released key.
    /// </summary>
    internal TextBox CoocTabPoleBox = new();
    internal TextBlock CoocTabRecursivityLabel = new();
    /// <summary>
    /// Handled by CoocTabRecursivity_Changed; CoocRecursivityCombo on the analysis tab has no
    /// handler.
    /// </summary>
    internal ComboBox CoocTabRecursivityCombo = new();
    internal Button CoocApplyButton = new();
    internal TextBlock CoocFilterLabelTextBlock = new();
    /// <summary>
    /// The five filter boxes and CoocPlotMetricComboBox all run CooccurrenceFilters_Changed, once
    /// per keystroke in any box. Because one method group is bound to both TextChanged and
    /// SelectionChanged, delegate contravariance requires its event-argument parameter to be a
    /// shared base such as RoutedEventArgs.
    /// </summary>
    internal TextBox CoocTokenFilterTextBox = new();
    internal TextBlock CoocMinFreqLabelTextBlock = new();
    internal TextBox CoocMinFreqTextBox = new();
    internal TextBlock CoocMinCountLabelTextBlock = new();
    internal TextBox CoocMinCountTextBox = new();
    internal TextBlock CoocMinScoreLabelTextBlock = new();
    internal TextBox CoocMinScoreTextBox = new();
    internal TextBlock CoocMaxShownLabelTextBlock = new();
    internal TextBox CoocMaxShownTextBox = new();
    internal TextBlock CoocPlotMetricLabelTextBlock = new();
    internal ComboBox CoocPlotMetricComboBox = new();
    internal Button CoocCopyButton = new();
    internal Button CoocExportButton = new();
    internal Button CoocGraphButton = new();
    internal Button CoocDetachButton = new();
    internal Button CoocHelpButton = new();
    internal TextBlock CoocThresholdLabel = new();
    internal TextBlock CoocThresholdValue = new();
    /// <summary>
    /// No event of the RangeSlider is subscribed in OnInitialized.
    /// </summary>
    internal RangeSlider CoocThresholdSlider = new();
    internal Expander CoocHelpExpander = new();
    internal TextBlock CoocHelpTextBlock = new();
    internal OxyPlot.Wpf.PlotView CooccurrencePlot = new();
    /// <summary>
    /// Its double click runs CooccurrenceGrid_MouseDoubleClick, and the two private context menu
    /// items bind to CoocCopyToken_Click and CoocUseTokenAsQuery_Click.
    /// </summary>
    internal DataGrid CooccurrenceGrid = new();
    private MenuItem CoocCopyTokenMenuItem = new();
    private MenuItem CoocUseTokenAsQueryMenuItem = new();
    internal DataGridTextColumn CoocLevelColumn = new();
    internal DataGridTextColumn CoocViaColumn = new();
    internal DataGridTextColumn CoocTokenColumn = new();
    internal DataGridTextColumn CoocCountColumn = new();
    internal DataGridTextColumn CoocFrequencyColumn = new();
    internal DataGridTextColumn CoocScoreColumn = new();
    internal DataGridTextColumn CoocAvgDistColumn = new();

    // Generalized co-occurrence tab
    internal TabItem GeneralizedCoocTabItem = new();
    internal TextBlock GenCoocNbMotsLabel = new();
    /// <summary>
    /// None of the generalized co-occurrence inputs, GenCoocFilterCheck or the word-list box has a
    /// handler; only the calculate button and the two export buttons are wired.
    /// </summary>
    internal TextBox GenCoocNbMotsTextBox = new();
    internal TextBlock GenCoocGaucheLabel = new();
    internal TextBox GenCoocGaucheTextBox = new();
    internal TextBlock GenCoocDroiteLabel = new();
    internal TextBox GenCoocDroiteTextBox = new();
    internal TextBlock GenCoocFreqMinLabel = new();
    internal TextBox GenCoocFreqMinTextBox = new();
    internal CheckBox GenCoocFilterCheck = new();
    internal Button GenCoocCalculerButton = new();
    internal TextBlock GenCoocStatusLabel = new();
    internal Button GenCoocExportTabButton = new();
    internal Button GenCoocExportGdfButton = new();
    internal Expander GenCoocWordListExpander = new();
    internal TextBlock GenCoocWordListExpanderHeader = new();
    internal TextBlock GenCoocWordListHint = new();
    internal TextBox GenCoocWordListTextBox = new();
    internal DataGrid GenCoocMatrixGrid = new();

    // Specificities tab
    internal TabItem SpecificitesTabItem = new();
    internal TextBlock SpecifTabFormsLabel = new();
    /// <summary>
    /// SpecifTabForms_KeyUp runs for every released key in this box.
    /// </summary>
    internal TextBox SpecifTabFormsBox = new();
    internal TextBlock SpecifTabModeLabel = new();
    /// <summary>
    /// SpecifTabMode_Changed runs on every selection change, including changes made from code.
    /// </summary>
    internal ComboBox SpecifTabModeCombo = new();
    internal Button SpecifTabRunButton = new();
    internal TextBlock SpecifCountLabel = new();
    internal Button ExportSpecifButton = new();
    internal Button SpecifHelpButton = new();
    internal Button SpecifTreeCloudButton = new();
    internal Button SpecifCoocButton = new();
    /// <summary>
    /// The histogram view has no subscription; only its detach button is wired.
    /// </summary>
    internal OxyPlot.Wpf.PlotView SpecifHistogramPlot = new();
    internal Button SpecifHistogramDetachButton = new();
    internal DataGrid SpecificitesGrid = new();
    internal DataGridTextColumn SpecFormColumn = new();
    internal DataGridTextColumn SpecTermColumn = new();
    internal DataGridTextColumn SpecFrequencyColumn = new();
    internal DataGridTextColumn SpecScoreColumn = new();
    internal DataGridTextColumn SpecAbsScoreColumn = new();

    // Trajectory tab
    internal TabItem TrajectoryTabItem = new();
    internal TextBlock TrajectoryFormLabel = new();
    /// <summary>
    /// TrajectoryForm_KeyUp runs for every released key; TrajectoryNeighboursCombo has no handler.
    /// </summary>
    internal TextBox TrajectoryFormBox = new();
    internal TextBlock TrajectoryNeighboursLabel = new();
    internal ComboBox TrajectoryNeighboursCombo = new();
    internal Button TrajectoryRunButton = new();
    internal Button TrajectoryCsvButton = new();
    internal TextBlock TrajectorySummaryLabel = new();
    internal OxyPlot.Wpf.PlotView TrajectoryFreqPlot = new();
    internal OxyPlot.Wpf.PlotView TrajectorySpecifPlot = new();
    internal DataGrid TrajectoryGrid = new();

    // Diversity tab
    internal TabItem DiversityTabItem = new();
    internal Button DiversityRunButton = new();
    internal Button DiversityCsvButton = new();
    /// <summary>
    /// No handler is attached to DiversityWholeCheckBox.
    /// </summary>
    internal CheckBox DiversityWholeCheckBox = new();
    internal TextBlock DiversitySummaryLabel = new();
    internal Border DiversityNoteBorder = new();
    internal TextBlock DiversityNoteText = new();
    internal DataGrid DiversityGrid = new();
    internal DataGridTextColumn DivPartColumn = new();
    internal DataGridTextColumn DivTokensColumn = new();
    internal DataGridTextColumn DivTypesColumn = new();
    internal DataGridTextColumn DivHapaxColumn = new();
    internal DataGridTextColumn DivHapaxPctColumn = new();
    internal DataGridTextColumn DivYuleColumn = new();
    internal DataGridTextColumn DivTtrColumn = new();
    internal DataGridTextColumn DivGuiraudColumn = new();
    internal DataGridTextColumn DivHerdanColumn = new();

    // Repeated segments tab
    internal TabItem SegmentsTabItem = new();
    internal TextBlock SegmentsRangeLabel = new();
    /// <summary>
    /// The length, frequency, maximal-only and punctuation inputs have no handlers;
    /// SegmentsFilterBox is the only input here that is wired.
    /// </summary>
    internal TextBox SegmentsMinLengthBox = new();
    internal TextBlock SegmentsToLabel = new();
    internal TextBox SegmentsMaxLengthBox = new();
    internal TextBlock SegmentsFormsLabel = new();
    internal TextBlock SegmentsMinFreqLabel = new();
    internal TextBox SegmentsMinFreqBox = new();
    internal TextBlock SegmentsTimesLabel = new();
    internal CheckBox SegmentsMaximalOnlyCheckBox = new();
    internal CheckBox SegmentsPunctuationCheckBox = new();
    internal Button SegmentsRunButton = new();
    internal Button SegmentsCsvButton = new();
    internal TextBlock SegmentsFilterLabel = new();
    internal TextBlock SegmentsSummaryLabel = new();
    /// <summary>
    /// SegmentsFilter_Changed runs once per keystroke and on any assignment to Text.
    /// </summary>
    internal TextBox SegmentsFilterBox = new();
    internal DataGrid SegmentsGrid = new();
    internal DataGridTextColumn SegLengthColumn = new();
    internal DataGridTextColumn SegTextColumn = new();
    internal DataGridTextColumn SegFreqColumn = new();
    internal DataGridTextColumn SegPartsColumn = new();
    internal DataGridTextColumn SegMaximalColumn = new();

    // Form specificities tab
    internal TabItem FormesSpecifTabItem = new();
    internal TextBlock FormesSpecifPartLabel = new();
    /// <summary>
    /// FormesSpecifPartCombo_SelectionChanged runs on every selection change of this box, including
    /// changes made from code.
    /// </summary>
    internal ComboBox FormesSpecifPartCombo = new();
    internal Button FormesSpecifRunButton = new();
    internal TextBlock FormesSpecifCountLabel = new();
    internal Button FormesSpecifExportButton = new();
    /// <summary>
    /// Show, isolate and clear each bind to their own method.
    /// </summary>
    internal Button FormesSpecifShowButton = new();
    internal Button FormesSpecifIsolateButton = new();
    internal Button FormesSpecifClearButton = new();
    internal DataGrid FormesSpecifGrid = new();
    internal DataGridTextColumn FSTermColumn = new();
    internal DataGridTextColumn FSFreqColumn = new();
    internal DataGridTextColumn FSScoreColumn = new();
    internal DataGridTextColumn FSSigneColumn = new();

    // Enriched CA tab
    internal TabItem AfcEnrichedTabItem = new();
    /// <summary>
    /// None of the three enriched-CA grids or their columns has a subscription in OnInitialized.
    /// </summary>
    internal DataGrid VarianceGrid = new();
    internal DataGridTextColumn VarianceDimColumn = new();
    internal DataGridTextColumn VarianceEigenColumn = new();
    internal DataGridTextColumn VariancePercentColumn = new();
    internal DataGridTextColumn VarianceAccumColumn = new();
    internal DataGrid RowsContributionGrid = new();
    internal DataGridTextColumn RowsContribNameColumn = new();
    internal DataGridTextColumn RowsContribMassColumn = new();
    internal DataGridTextColumn RowsContribAxisColumn = new();
    internal DataGridTextColumn RowsContribValueColumn = new();
    internal DataGrid ColsContributionGrid = new();
    internal DataGridTextColumn ColsContribNameColumn = new();
    internal DataGridTextColumn ColsContribMassColumn = new();
    internal DataGridTextColumn ColsContribAxisColumn = new();
    internal DataGridTextColumn ColsContribValueColumn = new();

    // Calibration tab
    internal TabItem CalibrationTabItem = new();
    /// <summary>
    /// Bound to RunCalibration_Click, the third trigger of that method.
    /// </summary>
    internal Button CalibrationTabRunButton = new();
    internal TextBlock CalibrationTabCountLabel = new();
    internal TextBlock CalibrationTabHint = new();
    internal DataGrid CalibrationGrid = new();
    internal DataGridTextColumn CalibrationCheckColumn = new();
    internal DataGridTextColumn CalibrationStatusColumn = new();
    internal DataGridTextColumn CalibrationDurationColumn = new();
    internal DataGridTextColumn CalibrationDetailsColumn = new();

    // Hypergeometric tab
    internal TabItem DhyperTabItem = new();
    internal TextBlock DhyperTabQLabel = new();
    /// <summary>
    /// All four input boxes of this tab share DhyperTab_KeyUp, so that handler runs for a released
    /// key in any of them and can only tell them apart by sender.
    /// </summary>
    internal TextBox DhyperTabQBox = new();
    internal TextBlock DhyperTabMLabel = new();
    internal TextBox DhyperTabMBox = new();
    internal TextBlock DhyperTabNLabel = new();
    internal TextBox DhyperTabNBox = new();
    internal TextBlock DhyperTabKLabel = new();
    internal TextBox DhyperTabKBox = new();
    internal Button DhyperTabRunButton = new();
    internal TextBlock DhyperTabResultLabel = new();
    internal TextBlock DhyperTabHint = new();
    /// <summary>
    /// The log box has no subscription.
    /// </summary>
    internal TextBox DhyperLogTextBox = new();

    // Workspaces tab
    internal TabItem WorkspacesTabItem = new();
    internal TextBlock ActiveWorkspaceCaption = new();
    internal TextBlock ActiveWorkspaceLabel = new();
    internal Button WorkspaceNewButton = new();
    internal Button WorkspaceOpenButton = new();
    internal Button WorkspaceUseButton = new();
    internal Button WorkspaceRevealButton = new();
    internal Button WorkspaceForgetButton = new();
    /// <summary>
    /// Like ConcordanceGrid, a double click anywhere in this grid, headers included, reaches
    /// WorkspacesGrid_DoubleClick.
    /// </summary>
    internal DataGrid WorkspacesGrid = new();
    internal DataGridTextColumn WsNameColumn = new();
    internal DataGridTextColumn WsCorpusColumn = new();
    internal DataGridTextColumn WsOpenedColumn = new();
    internal DataGridTextColumn WsPathColumn = new();
    internal TextBlock WorkspacesHint = new();

    // Terminal tab
    internal TabItem TerminalTabItem = new();
    internal TextBlock TerminalLevelLabel = new();
    /// <summary>
    /// TerminalLevelCombo and TerminalFilterBox share TerminalFilter_Changed across
    /// SelectionChanged and TextChanged, so that method's event-argument parameter must be a common
    /// base of both argument types.
    /// </summary>
    internal ComboBox TerminalLevelCombo = new();
    internal TextBlock TerminalFilterLabel = new();
    internal TextBox TerminalFilterBox = new();
    /// <summary>
    /// No handler is attached to TerminalAutoScrollCheck.
    /// </summary>
    internal CheckBox TerminalAutoScrollCheck = new();
    internal Button TerminalCopyButton = new();
    internal Button TerminalSaveButton = new();
    internal Button TerminalClearButton = new();
    internal ListBox TerminalList = new();
    internal TextBlock AnalysisOutputCaption = new();
    internal Button LogCopyButton = new();
    internal Button LogClearButton = new();
    /// <summary>
    /// OutputTextBox has its own copy and clear buttons, LogCopyButton and LogClearButton, which
    /// are separate from the terminal's copy, save and clear buttons.
    /// </summary>
    internal TextBox OutputTextBox = new();
    internal TextBlock TerminalStatusLabel = new();

    // Shared workspace tab
    internal TabItem SharedWorkspaceTabItem = new();
    /// <summary>
    /// Only Checked is wired. When the two radios share a group, checking one unchecks the other,
    /// so every switch raises Checked on exactly one of them, and CollabMode_Changed sees each
    /// switch.
    /// </summary>
    internal RadioButton HostModeRadio = new();
    internal RadioButton JoinModeRadio = new();
    internal StackPanel HostPanel = new();
    internal TextBox CollabDisplayNameBox = new();
    internal Button StartHostingButton = new();
    /// <summary>
    /// StopHostingButton and DisconnectButton both run StopCollab_Click.
    /// </summary>
    internal Button StopHostingButton = new();
    internal StackPanel JoinPanel = new();
    internal TextBox JoinDisplayNameBox = new();
    internal TextBox JoinAddressBox = new();
    internal Button JoinButton = new();
    internal Button DisconnectButton = new();
    internal Button OpenLogFileButton = new();
    /// <summary>
    /// Written with its full namespace, as with UpdateDot, because System.Windows.Shapes is not
    /// imported.
    /// </summary>
    internal System.Windows.Shapes.Ellipse CollabDot = new();
    internal TextBlock CollabStatusText = new();
    internal Border CodeSharePanel = new();
    /// <summary>
    /// The code can be copied two ways: through this private button, which runs CopyCode_Click, or
    /// by a left mouse release on CollabCodeText, which runs the different method CollabCode_Click.
    /// </summary>
    private Button CopyCodeButton = new();
    internal TextBlock CollabCodeText = new();
    internal ItemsControl MembersPanel = new();
    internal ListBox SharedEventsListBox = new();
    /// <summary>
    /// Private, like SendChatButton, so only this class wires or reaches it.
    /// </summary>
    private Button ClearDiagButton = new();
    internal ListBox DiagListBox = new();
    private Button SendChatButton = new();
    /// <summary>
    /// Uses KeyDown, unlike the query boxes on other tabs, which use KeyUp; KeyDown repeats while a
    /// key is held, while KeyUp fires once on release.
    /// </summary>
    internal TextBox ChatInputBox = new();

    // Plot toolbar
    internal ToggleButton Mode3DToggle = new();
    /// <summary>
    /// The three mode toggles share ViewMode_Click through Click. A ToggleButton flips IsChecked
    /// before it raises Click, so the handler already sees the new state of the toggle that was
    /// pressed.
    /// </summary>
    internal ToggleButton Mode2DToggle = new();
    internal ToggleButton BarModeToggle = new();
    internal Border BarSliderPanel = new();
    /// <summary>
    /// BarTopN_Slider ValueChanged runs for each step while the thumb is dragged.
    /// </summary>
    internal Slider BarTopNSlider = new();
    internal TextBlock BarTopNLabel = new();
    internal Separator DimSeparator = new();
    internal TextBlock XDimLabelTextBlock = new();
    /// <summary>
    /// The three axis combos share PlotControl_Changed with the Checked and Unchecked events of the
    /// show-rows, show-columns and show-labels boxes, so that method's argument parameter must be
    /// RoutedEventArgs or a base of it.
    /// </summary>
    internal ComboBox XDimComboBox = new();
    internal TextBlock YDimLabelTextBlock = new();
    internal ComboBox YDimComboBox = new();
    internal TextBlock ZDimLabelTextBlock = new();
    internal ComboBox ZDimComboBox = new();
    internal CheckBox ShowRowsCheckBox = new();
    internal CheckBox ShowColsCheckBox = new();
    internal CheckBox ShowLabelsCheckBox = new();
    internal TextBlock PointScaleLabelTextBlock = new();
    /// <summary>
    /// PointScaleSlider_ValueChanged runs for each change, including those made from code;
    /// PointScaleValueTextBlock has no subscription.
    /// </summary>
    internal Slider PointScaleSlider = new();
    internal TextBlock PointScaleValueTextBlock = new();
    internal Separator ChartSeparator = new();
    /// <summary>
    /// These four toggles use Checked and Unchecked, not Click as the mode toggles do. Both events
    /// also fire when IsChecked is set from code, so ToolbarToggle_Changed runs for programmatic
    /// toggling as well, whereas Click does not fire for it.
    /// </summary>
    internal ToggleButton HistogramToggle = new();
    internal ToggleButton PieChartToggle = new();
    internal ToggleButton PartsPieToggle = new();
    internal ToggleButton FreqLineToggle = new();
    internal Button ResetViewButton = new();
    internal Separator SeqSeparator = new();
    internal Button AddToSequenceButton = new();
    internal Button InterpolatedSequenceButton = new();
    /// <summary>
    /// Wired through Click, so changing IsChecked from code does not run
    /// RecordSequenceToggle_Click.
    /// </summary>
    internal ToggleButton RecordSequenceToggle = new();
    internal TextBlock RecordSequenceStatusText = new();
    /// <summary>
    /// SideBySideToggle and CloudLayersToggle are also wired through Click, with the same
    /// consequence for IsChecked set from code.
    /// </summary>
    internal ToggleButton SideBySideToggle = new();
    internal Button DuplicateCloudButton = new();
    internal Button PinCloudButton = new();
    internal Button AddCloudButton = new();
    internal ToggleButton CloudLayersToggle = new();
    /// <summary>
    /// Shares OpenFriends_Click with FriendsMenuItem.
    /// </summary>
    internal Button OpenFriendsButton = new();

    // Viewport area
    internal ColumnDefinition PeerSplitterColumn = new();
    /// <summary>
    /// The four column definitions have no subscriptions.
    /// </summary>
    internal ColumnDefinition PeerViewportColumn = new();
    internal ColumnDefinition DocsSplitterColumn = new();
    internal ColumnDefinition DocsColumn = new();
    /// <summary>
    /// MouseDown fires on press for any button, and MouseRightButtonUp fires on release of the
    /// right button, so a single right click reaches FactorialMap3D_MouseDown first and
    /// FactorialMap3D_MouseRightButtonUp second.
    /// </summary>
    internal HelixToolkit.Wpf.HelixViewport3D FactorialMap3D = new();
    internal Border InfoPanel = new();
    /// <summary>
    /// Private, like CloseCloudLayersPanelButton, and wired only to InfoPanelClose_Click.
    /// </summary>
    private Button InfoPanelCloseButton = new();
    internal TextBlock InfoPanelBadge = new();
    internal TextBlock InfoPanelTitle = new();
    internal TextBlock InfoPanelStats = new();
    internal TextBlock InfoPanelCoords = new();
    internal Border InfoPanelFreqBorder = new();
    internal ItemsControl InfoPanelFreqList = new();
    /// <summary>
    /// The loading overlay, its texts and its steps list have no subscriptions.
    /// </summary>
    internal Border LoadingOverlay = new();
    internal TextBlock LoadingSpinnerText = new();
    internal TextBlock LoadingTitleText = new();
    internal ItemsControl LoadingStepsList = new();
    internal Border NavHintBorder = new();
    internal Border BarModeStatusBorder = new();
    internal TextBlock BarModeStatusText = new();
    internal Border FlatModeHint = new();
    internal Border DrillBanner = new();
    internal Button DrillBackButton = new();
    internal TextBlock DrillBannerText = new();
    internal TextBlock DrillByLabel = new();
    /// <summary>
    /// DrillVariableCombo_SelectionChanged runs on every selection change of this box, including
    /// changes made from code.
    /// </summary>
    internal ComboBox DrillVariableCombo = new();
    internal TextBlock DrillBannerHint = new();
    internal Border DrillHintBadge = new();
    internal TextBlock DrillHintText = new();
    internal Border AnimationPanel = new();
    /// <summary>
    /// Previous, play-pause and next each bind to their own method; AnimSpeedSlider has no
    /// ValueChanged handler.
    /// </summary>
    internal Button PrevDatasetButton = new();
    internal Button PlayPauseButton = new();
    internal Button NextDatasetButton = new();
    internal TextBlock DatasetIndexLabel = new();
    internal Slider AnimSpeedSlider = new();
    internal Button InterpolationConfigButton = new();
    internal Button ClearSequenceButton = new();
    internal Border CloudLayersPanel = new();
    private Button CloseCloudLayersPanelButton = new();
    internal TextBlock CloudLayersHeader = new();
    internal Button AlignAllLayersButton = new();
    internal Button ClearLayersButton = new();
    internal TextBlock CloudLayersEmptyHint = new();
    internal ItemsControl CloudLayersList = new();
    internal GridSplitter PeerSplitter = new();
    internal Grid PeerPaneContainer = new();
    /// <summary>
    /// The peer viewport has no mouse handlers, unlike FactorialMap3D.
    /// </summary>
    internal HelixToolkit.Wpf.HelixViewport3D PeerFactorialMap3D = new();
    internal TextBlock PeerPaneLabel = new();
    internal GridSplitter DocsSplitter = new();
    internal DockPanel DocsPaneContainer = new();
    internal TextBlock DocsPaneLabel = new();
    internal TextBlock DocsPaneHint = new();
    /// <summary>
    /// No events are attached to DocsHost or its labels.
    /// </summary>
    internal UniformGrid DocsHost = new();
    internal Border Chart3DPanel = new();
    /// <summary>
    /// The chart panel and its plot view have no subscriptions.
    /// </summary>
    internal OxyPlot.Wpf.PlotView Chart3DPlot = new();

    /// <summary>
    /// Subscribes every handler in one pass. Each += adds a new delegate, so a second run would
    /// attach every handler twice; the wiring relies on WPF calling OnInitialized once per window.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        // Runs first so that the Initialized event is raised before any handler below is attached.
        base.OnInitialized(e);

        LanguageComboBox.SelectionChanged += LanguageComboBox_SelectionChanged;
        ThemeToggleButton.Click += ThemeToggle_Click;

        // Many of the lines below attach the same method to a menu item and to a button, so adding
        // or renaming a handler usually means changing more than one line.
        OpenFileMenuItem.Click += BrowseInput_Click;
        CreateLexTableMenuItem.Click += CreateLexicalTable_Click;
        ImportTxtMenuItem.Click += ImportTxtCorpus_Click;
        ImportXmlMenuItem.Click += ImportXmlCorpus_Click;
        ImportAlcesteMenuItem.Click += ImportAlcesteCorpus_Click;
        ImportTreeTaggerDirMenuItem.Click += ImportTreeTaggerDirectory_Click;
        ImportAstartexMenuItem.Click += ImportAstartex_Click;
        ImportLexicoMenuItem.Click += ImportLexico_Click;
        ExportProjectMenuItem.Click += ExportProject_Click;
        ImportProjectMenuItem.Click += ImportProject_Click;
        TreeCloudMenuItem.Click += RunTreeCloud_Click;
        CleanerMenuItem.Click += OpenCleaner_Click;

        CorpusInfoMenuItem.Click += OpenCorpusInfo_Click;
        BuildIndexMenuItem.Click += BuildIndexOnly_Click;
        RefreshCwbMenuItem.Click += RefreshCwb_Click;
        UseCwbMenuItem.Click += UseCwbAsInput_Click;

        RunDemoCaMenuItem.Click += RunDemoCa_Click;
        RunMergedDemoCaMenuItem.Click += RunMergedDemoCa_Click;
        RunCurrentCaMenuItem.Click += RunCurrentInputCa_Click;
        RunConcordanceMenuItem.Click += ConcordanceGo_Click;
        RunCoocMenuItem.Click += RunCooccurrence_Click;
        RunSpecifMenuItem.Click += RunSpecificites_Click;
        RunChecksMenuItem.Click += RunCalibration_Click;
        RunDhyperMenuItem.Click += RunDhyper_Click;

        CoocGraphMenuItem.Click += OpenCoocGraph_Click;
        WordDistributionMenuItem.Click += OpenWordDistribution_Click;
        WordTopologyMenuItem.Click += OpenWordTopology_Click;
        SpecifWindowMenuItem.Click += OpenSpecif_Click;
        CorpusTextMenuItem.Click += OpenCorpusText_Click;
        AnnotationsMenuItem.Click += OpenAnnotations_Click;
        GenCoocMenuItem.Click += OpenGeneralizedCooc_Click;
        CoocFilterListMenuItem.Click += OpenCoocFilterList_Click;
        FilteredWordsMenuItem.Click += OpenFilteredWords_Click;
        PlotsDataMenuItem.Click += OpenPlotsData_Click;
        ResetPlotViewMenuItem.Click += ResetView_Click;

        HelpCoocMenuItem.Click += HelpCooc_Click;
        HelpSpecifMenuItem.Click += HelpSpecif_Click;
        HelpGenCoocMenuItem.Click += HelpGenCooc_Click;
        AboutMenuItem.Click += About_Click;
        CreditsMenuItem.Click += Credits_Click;
        CheckUpdateMenuItem.Click += UpdateStatus_Click;
        UpdateMenuItem.Click += UpdateStatus_Click;

        AdminUserManagementMenuItem.Click += OpenAdmin_Click;
        SessionsMenuItem.Click += OpenSessions_Click;
        FriendsMenuItem.Click += OpenFriends_Click;
        LogoutMenuItem.Click += Logout_Click;

        // Third subscription of UpdateStatus_Click, after the two update menu items.
        UpdateStatusButton.Click += UpdateStatus_Click;

        BrowseButton.Click += BrowseInput_Click;
        InputPathTextBox.TextChanged += InputPath_Changed;
        RecentCorporaComboBox.SelectionChanged += RecentCorpora_SelectionChanged;
        PartitionVarComboBox.SelectionChanged += PartitionVar_SelectionChanged;
        PartitionPartsCombo.DropDownOpened += PartitionPartsCombo_DropDownOpened;
        ImportTxtButton.Click += ImportTxtCorpus_Click;
        ImportTxtFolderButton.Click += ImportTxtFolderCorpus_Click;
        ImportXmlButton.Click += ImportXmlCorpus_Click;
        ImportAlcesteButton.Click += ImportAlcesteCorpus_Click;
        ImportTreeTaggerDirButton.Click += ImportTreeTaggerDirectory_Click;
        RunTreeCloudButton.Click += RunTreeCloud_Click;
        OpenCleanerButton.Click += OpenCleaner_Click;
        CorpusInfoButton.Click += OpenCorpusInfo_Click;
        OpenAdminButton.Click += OpenAdmin_Click;
        CancelTreeTaggerButton.Click += CancelTreeTagger_Click;
        WordPickerButton.Click += OpenWordPicker_Click;
        ColsRegexAddBtn.Click += ColsRegexAdd_Click;
        ColsRegexRemoveBtn.Click += ColsRegexRemove_Click;
        RegexShowBtn.Click += RegexShow_Click;
        RegexHideBtn.Click += RegexHide_Click;
        // Border exposes no Click event, so each swatch uses MouseLeftButtonUp, which fires on
        // release of the left button over the border.
        Swatch_Red.MouseLeftButtonUp += Swatch_Click;
        Swatch_DarkRed.MouseLeftButtonUp += Swatch_Click;
        Swatch_Orange.MouseLeftButtonUp += Swatch_Click;
        Swatch_Yellow.MouseLeftButtonUp += Swatch_Click;
        Swatch_Lime.MouseLeftButtonUp += Swatch_Click;
        Swatch_Green.MouseLeftButtonUp += Swatch_Click;
        Swatch_Teal.MouseLeftButtonUp += Swatch_Click;
        Swatch_Cyan.MouseLeftButtonUp += Swatch_Click;
        Swatch_Blue.MouseLeftButtonUp += Swatch_Click;
        Swatch_Violet.MouseLeftButtonUp += Swatch_Click;
        Swatch_Pink.MouseLeftButtonUp += Swatch_Click;
        Swatch_Magenta.MouseLeftButtonUp += Swatch_Click;
        Swatch_White.MouseLeftButtonUp += Swatch_Click;
        Swatch_Silver.MouseLeftButtonUp += Swatch_Click;
        Swatch_Gray.MouseLeftButtonUp += Swatch_Click;
        Swatch_Black.MouseLeftButtonUp += Swatch_Click;
        ColorPickerBtn.Click += ColorPicker_Click;
        HeartbeatCheckBox.Checked += HeartbeatCheckBox_Checked;
        HeartbeatCheckBox.Unchecked += HeartbeatCheckBox_Unchecked;
        HeartbeatSpeedSlider.ValueChanged += HeartbeatSpeedSlider_Changed;
        HeartbeatAmplSlider.ValueChanged += HeartbeatAmplSlider_Changed;
        MarkSizeSlider.ValueChanged += MarkSizeSlider_Changed;
        MarkPointSizeSlider.ValueChanged += MarkPointSizeSlider_Changed;
        RegexMarkBtn.Click += RegexMark_Click;
        RegexUnmarkBtn.Click += RegexUnmark_Click;
        RegexUnmarkAllBtn.Click += RegexUnmarkAll_Click;
        ThematicLoadButton.Click += ThematicLoad_Click;
        ThematicSaveButton.Click += ThematicSave_Click;
        ThematicCopyButton.Click += ThematicCopyToFilter_Click;
        ThematicCopyRegexButton.Click += ThematicCopyToRegex_Click;
        ThematicClearButton.Click += ThematicClear_Click;
        RunCaButton.Click += RunCurrentInputCa_Click;
        BuildIndexButton.Click += BuildIndexOnly_Click;
        LexicalTablesButton.Click += CreateLexicalTables_Click;

        BrowseCwbImportFolderButton.Click += BrowseCwbImportFolder_Click;
        CwbImportButton.Click += CwbImport_Click;
        RefreshCwbButton.Click += RefreshCwb_Click;
        CwbCorpusComboBox.SelectionChanged += CwbCorpusComboBox_SelectionChanged;
        UseCwbAsInputButton.Click += UseCwbAsInput_Click;
        LimitStructureComboBox.SelectionChanged += LimitStructureComboBox_SelectionChanged;
        LimitAttributeComboBox.SelectionChanged += LimitAttributeComboBox_SelectionChanged;
        PartFilterTextBox.TextChanged += PartFilterTextBox_TextChanged;
        SelectAllPartsButton.Click += SelectAllParts_Click;
        SelectAllPartsUnfilteredButton.Click += SelectAllPartsUnfiltered_Click;
        ClearPartsSelectionButton.Click += ClearPartsSelection_Click;
        InvertPartsSelectionButton.Click += InvertPartsSelection_Click;
        CopyPartsSelectionButton.Click += CopyPartsSelection_Click;
        CopyVisiblePartsButton.Click += CopyVisibleParts_Click;
        LimitValuesListBox.SelectionChanged += LimitValuesListBox_SelectionChanged;

        RunDemoButton.Click += RunDemoCa_Click;
        RunMergedButton.Click += RunMergedDemoCa_Click;
        RunCurrentButton.Click += RunCurrentInputCa_Click;
        ConcordancePartCombo.SelectionChanged += ConcordancePartCombo_SelectionChanged;
        RunConcordanceButton.Click += ConcordanceGo_Click;
        ConcordanceSpecificityButton.Click += ConcordanceSpecificity_Click;
        RunCooccurrenceButton.Click += RunCooccurrence_Click;
        CoocRecGraphButton.Click += CoocGraph_Click;
        RunSpecificitesButton.Click += RunSpecificites_Click;
        RunDhyperButton.Click += RunDhyper_Click;
        RunCalibrationButton.Click += RunCalibration_Click;

        ResultsPartitionCombo.SelectionChanged += ResultsPartitionCombo_SelectionChanged;
        ColsHideAllButton.Click += CloudColsHideAll_Click;
        ColsShowAllButton.Click += CloudColsShowAll_Click;
        CloudRowsFilterBox.TextChanged += CloudRowsFilter_Changed;
        RowsHideAllButton.Click += CloudRowsHideAll_Click;
        RowsShowAllButton.Click += CloudRowsShowAll_Click;
        LexicalUpdateCaButton.Click += LexicalUpdateCa_Click;
        LexicalInterpolateButton.Click += LexicalInterpolate_Click;
        LexicalCheckSelectedButton.Click += LexicalCheckSelected_Click;
        LexicalUncheckSelectedButton.Click += LexicalUncheckSelected_Click;
        LexicalExportButton.Click += CloudLexicalExport_Click;
        CloudLexicalGrid.AutoGeneratingColumn += CloudLexicalGrid_AutoGeneratingColumn;
        CloudLexicalGrid.PreviewKeyDown += CloudLexicalGrid_PreviewKeyDown;
        LexicalRowsAddButton.Click += LexicalRowsAdd_Click;
        LexicalRowsRemoveButton.Click += LexicalRowsRemove_Click;
        LexicalColsAddButton.Click += LexicalColsAdd_Click;
        LexicalColsRemoveButton.Click += LexicalColsRemove_Click;

        // The same method is attached again for CoocTabPartitionCombo further down.
        ConcTabPartitionCombo.SelectionChanged += PartitionMirror_SelectionChanged;
        ConcTabQueryBox.KeyUp += ConcTabQuery_KeyUp;
        ConcTabApplyButton.Click += ConcTabApply_Click;
        ExportConcordanceButton.Click += ExportConcordance_Click;
        ConcordanceGrid.MouseDoubleClick += ConcordanceGrid_MouseDoubleClick;
        EditConcordanceAnnotationMenuItem.Click += EditConcordanceAnnotation_Click;
        CopyConcordanceKeywordMenuItem.Click += CopyConcordanceKeyword_Click;
        ConcTreeCloudMenuItem.Click += ConcordanceTreeCloud_Click;
        ConcSpecifMenuItem.Click += ConcordanceSpecificity_Click;
        ConcCoocMenuItem.Click += ConcordanceCooccurrence_Click;

        CoocTabPartitionCombo.SelectionChanged += PartitionMirror_SelectionChanged;
        CoocPartCombo.DropDownOpened += CoocPartCombo_DropDownOpened;
        CoocTabPoleBox.KeyUp += CoocTabPole_KeyUp;
        CoocTabRecursivityCombo.SelectionChanged += CoocTabRecursivity_Changed;
        CoocApplyButton.Click += CoocTabApply_Click;
        // Six subscriptions of one method: a keystroke in any of the five boxes, or a change of
        // plot metric, runs CooccurrenceFilters_Changed.
        CoocTokenFilterTextBox.TextChanged += CooccurrenceFilters_Changed;
        CoocMinFreqTextBox.TextChanged += CooccurrenceFilters_Changed;
        CoocMinCountTextBox.TextChanged += CooccurrenceFilters_Changed;
        CoocMinScoreTextBox.TextChanged += CooccurrenceFilters_Changed;
        CoocMaxShownTextBox.TextChanged += CooccurrenceFilters_Changed;
        CoocPlotMetricComboBox.SelectionChanged += CooccurrenceFilters_Changed;
        CoocCopyButton.Click += CopyCooccurrenceGrid_Click;
        CoocExportButton.Click += ExportCooccurrence_Click;
        CoocGraphButton.Click += OpenCoocGraph_Click;
        CoocDetachButton.Click += CooccurrencePlotDetach_Click;
        CoocHelpButton.Click += ToggleCooccurrenceHelp_Click;
        CooccurrenceGrid.MouseDoubleClick += CooccurrenceGrid_MouseDoubleClick;
        CoocCopyTokenMenuItem.Click += CoocCopyToken_Click;
        CoocUseTokenAsQueryMenuItem.Click += CoocUseTokenAsQuery_Click;

        GenCoocCalculerButton.Click += GenCoocCalculer_Click;
        GenCoocExportTabButton.Click += GenCoocExportTab_Click;
        GenCoocExportGdfButton.Click += GenCoocExportGdf_Click;

        SpecifTabFormsBox.KeyUp += SpecifTabForms_KeyUp;
        SpecifTabModeCombo.SelectionChanged += SpecifTabMode_Changed;
        SpecifTabRunButton.Click += SpecifTabRun_Click;
        ExportSpecifButton.Click += ExportSpecificites_Click;
        SpecifHelpButton.Click += HelpSpecif_Click;
        SpecifTreeCloudButton.Click += SpecifTreeCloud_Click;
        SpecifCoocButton.Click += SpecifCooccurrence_Click;
        SpecifHistogramDetachButton.Click += SpecifHistogramDetach_Click;

        TrajectoryFormBox.KeyUp += TrajectoryForm_KeyUp;
        TrajectoryRunButton.Click += TrajectoryRun_Click;
        TrajectoryCsvButton.Click += TrajectoryCsv_Click;

        DiversityRunButton.Click += DiversityRun_Click;
        DiversityCsvButton.Click += DiversityCsv_Click;

        SegmentsRunButton.Click += SegmentsRun_Click;
        SegmentsCsvButton.Click += SegmentsCsv_Click;
        SegmentsFilterBox.TextChanged += SegmentsFilter_Changed;

        FormesSpecifPartCombo.SelectionChanged += FormesSpecifPartCombo_SelectionChanged;
        FormesSpecifRunButton.Click += FormesSpecifRun_Click;
        FormesSpecifExportButton.Click += FormesSpecifExport_Click;
        FormesSpecifShowButton.Click += FormesSpecifShow_Click;
        FormesSpecifIsolateButton.Click += FormesSpecifIsolate_Click;
        FormesSpecifClearButton.Click += FormesSpecifClear_Click;

        CalibrationTabRunButton.Click += RunCalibration_Click;

        DhyperTabQBox.KeyUp += DhyperTab_KeyUp;
        DhyperTabMBox.KeyUp += DhyperTab_KeyUp;
        DhyperTabNBox.KeyUp += DhyperTab_KeyUp;
        DhyperTabKBox.KeyUp += DhyperTab_KeyUp;
        DhyperTabRunButton.Click += DhyperTabRun_Click;

        WorkspaceNewButton.Click += WorkspaceNew_Click;
        WorkspaceOpenButton.Click += WorkspaceOpenFolder_Click;
        WorkspaceUseButton.Click += WorkspaceUse_Click;
        WorkspaceRevealButton.Click += WorkspaceReveal_Click;
        WorkspaceForgetButton.Click += WorkspaceForget_Click;
        WorkspacesGrid.MouseDoubleClick += WorkspacesGrid_DoubleClick;

        TerminalLevelCombo.SelectionChanged += TerminalFilter_Changed;
        TerminalFilterBox.TextChanged += TerminalFilter_Changed;
        TerminalCopyButton.Click += TerminalCopy_Click;
        TerminalSaveButton.Click += TerminalSave_Click;
        TerminalClearButton.Click += TerminalClear_Click;
        LogCopyButton.Click += LogCopy_Click;
        LogClearButton.Click += LogClear_Click;

        // Only Checked is attached for either radio; Unchecked is not handled.
        HostModeRadio.Checked += CollabMode_Changed;
        JoinModeRadio.Checked += CollabMode_Changed;
        StartHostingButton.Click += StartHosting_Click;
        StopHostingButton.Click += StopCollab_Click;
        JoinButton.Click += JoinSession_Click;
        DisconnectButton.Click += StopCollab_Click;
        OpenLogFileButton.Click += OpenLogFile_Click;
        CopyCodeButton.Click += CopyCode_Click;
        CollabCodeText.MouseLeftButtonUp += CollabCode_Click;
        ClearDiagButton.Click += ClearDiag_Click;
        SendChatButton.Click += SendChat_Click;
        ChatInputBox.KeyDown += ChatInput_KeyDown;

        // Click, not Checked, so setting these toggles' IsChecked from code does not run
        // ViewMode_Click.
        Mode3DToggle.Click += ViewMode_Click;
        Mode2DToggle.Click += ViewMode_Click;
        BarModeToggle.Click += ViewMode_Click;
        BarTopNSlider.ValueChanged += BarTopNSlider_ValueChanged;
        XDimComboBox.SelectionChanged += PlotControl_Changed;
        YDimComboBox.SelectionChanged += PlotControl_Changed;
        ZDimComboBox.SelectionChanged += PlotControl_Changed;
        ShowRowsCheckBox.Checked += PlotControl_Changed;
        ShowRowsCheckBox.Unchecked += PlotControl_Changed;
        ShowColsCheckBox.Checked += PlotControl_Changed;
        ShowColsCheckBox.Unchecked += PlotControl_Changed;
        ShowLabelsCheckBox.Checked += PlotControl_Changed;
        ShowLabelsCheckBox.Unchecked += PlotControl_Changed;
        PointScaleSlider.ValueChanged += PointScaleSlider_ValueChanged;
        // Checked and Unchecked both lead to ToolbarToggle_Changed, so the handler runs on either
        // transition of any of the four toggles.
        HistogramToggle.Checked += ToolbarToggle_Changed;
        HistogramToggle.Unchecked += ToolbarToggle_Changed;
        PieChartToggle.Checked += ToolbarToggle_Changed;
        PieChartToggle.Unchecked += ToolbarToggle_Changed;
        PartsPieToggle.Checked += ToolbarToggle_Changed;
        PartsPieToggle.Unchecked += ToolbarToggle_Changed;
        FreqLineToggle.Checked += ToolbarToggle_Changed;
        FreqLineToggle.Unchecked += ToolbarToggle_Changed;
        ResetViewButton.Click += ResetView_Click;
        AddToSequenceButton.Click += AddToSequence_Click;
        InterpolatedSequenceButton.Click += BuildInterpolatedSequence_Click;
        RecordSequenceToggle.Click += RecordSequenceToggle_Click;
        SideBySideToggle.Click += SideBySideToggle_Click;
        DuplicateCloudButton.Click += DuplicateCloud_Click;
        PinCloudButton.Click += PinCurrentCloud_Click;
        AddCloudButton.Click += AddCloudFromFiles_Click;
        CloudLayersToggle.Click += CloudLayersToggle_Click;
        OpenFriendsButton.Click += OpenFriends_Click;

        // FactorialMap3D is the only viewport that receives mouse handlers; PeerFactorialMap3D is
        // not wired.
        FactorialMap3D.MouseDown += FactorialMap3D_MouseDown;
        FactorialMap3D.MouseRightButtonUp += FactorialMap3D_MouseRightButtonUp;
        InfoPanelCloseButton.Click += InfoPanelClose_Click;
        DrillBackButton.Click += DrillExit_Click;
        DrillVariableCombo.SelectionChanged += DrillVariableCombo_SelectionChanged;
        PrevDatasetButton.Click += PrevDataset_Click;
        PlayPauseButton.Click += PlayPause_Click;
        NextDatasetButton.Click += NextDataset_Click;
        InterpolationConfigButton.Click += InterpolationConfig_Click;
        ClearSequenceButton.Click += ClearSequence_Click;
        CloseCloudLayersPanelButton.Click += CloseCloudLayersPanel_Click;
        AlignAllLayersButton.Click += AlignAllCloudLayers_Click;
        ClearLayersButton.Click += ClearCloudLayers_Click;
    }
}
