using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TextObserver.Wpf;

/// <summary>
/// The window's visual tree, built in code from the control fields of MainWindow.Controls (which wires
/// their events once the tree is initialized): a menu bar, the corpus / analysis tabs on the left,
/// the plot toolbar and the 3D viewport on the right, and a status bar.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Builds the whole tree between BeginInit and EndInit, then sets the values that need wired
    /// handlers. The type-keyed styles act as implicit styles: every Button, ToggleButton, TextBox,
    /// ComboBox, CheckBox, RadioButton and TextBlock below gets a margin of 2 and vertical centring
    /// unless it sets its own. Both tab controls start on their first tab. The SelectionChanged
    /// handler is attached only after that, so the initial pick leaves ResultsTabItem alone.
    /// SelectionChanged bubbles up from nested selectors such as the grids and combos inside the
    /// result tabs, hence the OriginalSource check.
    /// </summary>
    private void InitializeComponent()
    {
        BeginInit();
        Width = 1400;
        Height = 900;
        foreach (var type in new[] { typeof(Button), typeof(ToggleButton), typeof(TextBox), typeof(ComboBox), typeof(CheckBox), typeof(RadioButton) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(MarginProperty, new Thickness(2)));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            Resources.Add(type, style);
        }
        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(2)));
        textStyle.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        Resources.Add(typeof(TextBlock), textStyle);

        var root = new DockPanel();
        var menu = BuildMenu();
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);
        var header = new DockPanel { Margin = new Thickness(6, 2, 6, 2) };
        var language = H(LanguageLabelTextBlock, LanguageComboBox, ThemeToggleButton);
        DockPanel.SetDock(language, Dock.Right);
        header.Children.Add(language);
        HeaderTextBlock.FontSize = 16;
        HeaderTextBlock.FontWeight = FontWeights.SemiBold;
        header.Children.Add(V(HeaderTextBlock, SubHeaderTextBlock));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var status = BuildStatusBar();
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(520), MinWidth = 320 });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tabs = new TabControl();
        foreach (var tab in new[] { BuildInputTab(), BuildCwbTab(), BuildAnalysisTab(), Tab(WordFilterTabItem, WordFilterPanelControl),
                     BuildResultsTab(), BuildWorkspacesTab(), BuildTerminalTab(), BuildSharedWorkspaceTab() })
            tabs.Items.Add(tab);
        tabs.SelectedIndex = ResultsTabControl.SelectedIndex = 0;
        main.Children.Add(tabs);
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1);
        main.Children.Add(splitter);
        var plot = new DockPanel();
        var toolbar = BuildPlotToolbar();
        DockPanel.SetDock(toolbar, Dock.Top);
        plot.Children.Add(toolbar);
        plot.Children.Add(BuildViewportArea());
        Grid.SetColumn(plot, 2);
        main.Children.Add(plot);
        root.Children.Add(main);
        Content = root;

        SetDefaults();
        EndInit();

        // Values whose change handlers write their labels are set once those handlers are wired.
        HeartbeatSpeedSlider.Value = 700;
        HeartbeatAmplSlider.Value = 1;
        MarkSizeSlider.Value = 0;
        MarkPointSizeSlider.Value = 0;
        PointScaleSlider.Value = 1;
        BarTopNSlider.Value = 200;
        // A result tab chosen by code brings the results tab to the front.
        ResultsTabControl.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, ResultsTabControl)) ResultsTabItem.IsSelected = true;
        };
    }

    /// <summary>
    /// Menu items are shared fields, and each may sit in one menu only. The Admin headers are fixed
    /// bilingual text set here.
    /// </summary>
    private Menu BuildMenu()
    {
        var menu = new Menu();
        Items(FileMenu, OpenFileMenuItem, CreateLexTableMenuItem, new Separator(), ImportTxtMenuItem, ImportXmlMenuItem, ImportAlcesteMenuItem,
            ImportTreeTaggerDirMenuItem, ImportAstartexMenuItem, ImportLexicoMenuItem, new Separator(), ExportProjectMenuItem, ImportProjectMenuItem,
            new Separator(), TreeCloudMenuItem, CleanerMenuItem);
        Items(CorpusMenu, CorpusInfoMenuItem, BuildIndexMenuItem, RefreshCwbMenuItem, UseCwbMenuItem);
        Items(AnalysisMenu, RunDemoCaMenuItem, RunMergedDemoCaMenuItem, RunCurrentCaMenuItem, new Separator(), RunConcordanceMenuItem,
            RunCoocMenuItem, RunSpecifMenuItem, RunDhyperMenuItem, new Separator(), RunChecksMenuItem);
        Items(ViewMenu, CoocGraphMenuItem, WordDistributionMenuItem, WordTopologyMenuItem, SpecifWindowMenuItem, CorpusTextMenuItem,
            AnnotationsMenuItem, GenCoocMenuItem, CoocFilterListMenuItem, FilteredWordsMenuItem, PlotsDataMenuItem, new Separator(), ResetPlotViewMenuItem);
        // The dot starts collapsed, so the Update item shows its text alone.
        UpdateDot.Width = UpdateDot.Height = 8;
        UpdateDot.Fill = Brushes.Goldenrod;
        UpdateDot.Visibility = Visibility.Collapsed;
        UpdateMenuItem.Header = H(UpdateDot, UpdateMenuText);
        Items(HelpMenu, HelpCoocMenuItem, HelpSpecifMenuItem, HelpGenCoocMenuItem, new Separator(), AboutMenuItem, CreditsMenuItem,
            new Separator(), CheckUpdateMenuItem, UpdateMenuItem);
        AdminMenuItem.Header = "Admin";
        AdminUserManagementMenuItem.Header = "Utilisateurs / Users";
        SessionsMenuItem.Header = "Sessions";
        FriendsMenuItem.Header = "Amis / Friends";
        LogoutMenuItem.Header = "Déconnexion / Log out";
        Items(AdminMenuItem, AdminUserManagementMenuItem, SessionsMenuItem, FriendsMenuItem, LogoutMenuItem);
        foreach (var top in new[] { FileMenu, CorpusMenu, AnalysisMenu, ViewMenu, HelpMenu, AdminMenuItem })
            menu.Items.Add(top);
        return menu;
    }

    private StatusBar BuildStatusBar()
    {
        DrillLevelBadge.Child = DrillLevelText;
        DrillLevelBadge.CornerRadius = new CornerRadius(3);
        DrillLevelBadge.Padding = new Thickness(4, 0, 4, 0);
        UpdateStatusButton.Content = UpdateStatusText;
        UpdateStatusItem.Content = UpdateStatusButton;
        // The update item starts collapsed, so at first only the drill level badge shows.
        UpdateStatusItem.Visibility = Visibility.Collapsed;
        var bar = new StatusBar();
        bar.Items.Add(new StatusBarItem { Content = DrillLevelBadge });
        bar.Items.Add(UpdateStatusItem);
        return bar;
    }

    // The one-click run (index, CA, map) and the table analysis, for which MainWindow.Controls names no button.
    internal Button RunButton = new();
    internal Button RunAnalysisButton = new();

    /// <summary>
    /// Also subscribes the two run buttons, so this must run only once. A second call would double
    /// the Click handlers and re-add controls that are already placed.
    /// </summary>
    private TabItem BuildInputTab()
    {
        RunButton.Click += RunButton_OnClick;
        RunAnalysisButton.Click += RunAnalysisButton_Click;
        DockRow(RecentCorporaPanel, RecentCorporaLabel, RecentCorporaComboBox);
        RecentCorporaComboBox.DisplayMemberPath = "Display";
        DockRow(PartitionVarPanel, PartitionVarLabel, PartitionVarComboBox);
        DockRow(PartitionPartsPanel, PartitionPartsLabel, PartitionPartsCombo);
        var path = new DockPanel();
        DockPanel.SetDock(BrowseButton, Dock.Right);
        path.Children.Add(BrowseButton);
        path.Children.Add(InputPathTextBox);
        TreeTaggerProgressBar.Width = 160;
        TreeTaggerProgressBar.Height = 12;

        // The tooltip names do not always match the brush colour: Yellow paints Gold, Lime
        // LimeGreen, Cyan DarkCyan, Violet BlueViolet and Pink HotPink.
        foreach (var (swatch, name, color) in new[]
                 {
                     (Swatch_Red, "Red", Colors.Red), (Swatch_DarkRed, "DarkRed", Colors.DarkRed), (Swatch_Orange, "Orange", Colors.Orange),
                     (Swatch_Yellow, "Yellow", Colors.Gold), (Swatch_Lime, "Lime", Colors.LimeGreen), (Swatch_Green, "Green", Colors.Green),
                     (Swatch_Teal, "Teal", Colors.Teal), (Swatch_Cyan, "Cyan", Colors.DarkCyan), (Swatch_Blue, "Blue", Colors.Blue),
                     (Swatch_Violet, "Violet", Colors.BlueViolet), (Swatch_Pink, "Pink", Colors.HotPink), (Swatch_Magenta, "Magenta", Colors.Magenta),
                     (Swatch_White, "White", Colors.White), (Swatch_Silver, "Silver", Colors.Silver), (Swatch_Gray, "Gray", Colors.Gray),
                     (Swatch_Black, "Black", Colors.Black),
                 })
        {
            swatch.Width = swatch.Height = 18;
            swatch.Margin = new Thickness(1);
            swatch.Background = new SolidColorBrush(color);
            swatch.ToolTip = name;
            swatch.BorderBrush = Brushes.DimGray;
            ColorSwatchPanel.Children.Add(swatch);
        }
        ActiveColorPreview.Width = ActiveColorPreview.Height = 18;
        // Takes the value of _markColor at build time. Later changes to that field reach the
        // preview only if its background is set again.
        ActiveColorPreview.Background = new SolidColorBrush(_markColor);
        RegexMarkExpander.Header = "Regex";
        // Slider ranges: heartbeat speed 200 to 2000, amplitude 0 to 5, mark size and point size 0
        // to 100. Their starting values are set after EndInit.
        RegexMarkExpander.Content = V(RegexMarkTextBox, H(RegexShowBtn, RegexHideBtn), ColorSwatchPanel, H(ActiveColorPreview, ColorPickerBtn),
            H(HeartbeatCheckBox), H(Slider(HeartbeatSpeedSlider, 200, 2000), HeartbeatSpeedLabel), H(Slider(HeartbeatAmplSlider, 0, 5), HeartbeatAmplLabel),
            H(MarkSizeLabel, Slider(MarkSizeSlider, 0, 100)), H(MarkPointSizeLabel, Slider(MarkPointSizeSlider, 0, 100)),
            H(RegexMarkBtn, RegexUnmarkBtn, RegexUnmarkAllBtn));
        ThematicListsExpander.Header = ThematicListsExpanderHeader;
        ThematicListTextBox.AcceptsReturn = true;
        ThematicListTextBox.Height = 80;
        ThematicListsExpander.Content = V(ThematicListNameLabel, ThematicListTextBox,
            W(ThematicLoadButton, ThematicSaveButton, ThematicCopyButton, ThematicCopyRegexButton, ThematicClearButton));
        AxisContribExpander.Header = AxisContribExpanderHeader;
        AxisContribExpander.Content = V(AxisContribHintLabel, AxisContribSlidersPanel);

        return Tab(InputTabItem, V(InputFileLabelTextBlock, path, RecentCorporaPanel, PartitionVarPanel, PartitionPartsPanel,
            W(ImportSectionLabel, ImportTxtButton, ImportTxtFolderButton, ImportXmlButton, ImportAlcesteButton, ImportTreeTaggerDirButton),
            W(ToolsSectionLabel, RunTreeCloudButton, OpenCleanerButton, CorpusInfoButton, OpenAdminButton),
            H(CancelTreeTaggerButton, TreeTaggerProgressBar),
            Bold(IndexParamsHeaderTextBlock),
            W(MinFreqLabelTextBlock, Box(MinFrequencyTextBox, 60), MaxTermsLabelTextBlock, Box(MaxTermsTextBox, 60)),
            H(PAttributeLabelTextBlock, PAttributeComboBox),
            W(SortLabelTextBlock, SortModeComboBox, ReverseSortCheckBox), ExcludePunctuationCheckBox,
            Bold(RowColFilterLabelTextBlock), H(RowsSelectLabelTextBlock, WordPickerButton), RowsSelectTextBox,
            ColsRemoveLabelTextBlock, ColsRemoveTextBox, W(Box(ColsRegexTextBox, 160), ColsRegexAddBtn, ColsRegexRemoveBtn),
            RegexMarkExpander, ThematicListsExpander, AxisContribExpander,
            W(RunCaButton, BuildIndexButton, RunButton, RunAnalysisButton, LexicalTablesButton)), scroll: true);
    }

    private TabItem BuildCwbTab()
    {
        // The fixed height makes the list scroll by itself inside the tab's scroll viewer instead
        // of growing to show all its items.
        LimitValuesListBox.Height = 220;
        // Extended selection allows several values to be picked with Shift and Ctrl.
        LimitValuesListBox.SelectionMode = SelectionMode.Extended;
        LimitValuesListBox.DisplayMemberPath = "Value";
        LimitStructureComboBox.IsEditable = true;
        LimitAttributeComboBox.IsEditable = true;
        var import = new DockPanel();
        DockPanel.SetDock(BrowseCwbImportFolderButton, Dock.Right);
        import.Children.Add(BrowseCwbImportFolderButton);
        import.Children.Add(CwbImportFolderTextBox);
        return Tab(CwbTabItem, V(
            Group(CwbImportGroupBoxHeader, CwbImportNameTextBox, import, CwbImportLanguageComboBox, CwbImportButton, Wrap(CwbImportStatusTextBlock)),
            W(CwbCorpusLabelTextBlock, Box(CwbCorpusComboBox, 200), RefreshCwbButton), UseCwbAsInputButton,
            H(LimitStructLabelTextBlock, Box(LimitStructureComboBox, 160)),
            Group(LimitByAttrGroupBoxHeader, H(LimitAttrLabelTextBlock, Box(LimitAttributeComboBox, 160)), H(PartFilterLabelTextBlock, Box(PartFilterTextBox, 160)),
                LimitValueLabelTextBlock, Wrap(LimitValuesHintTextBlock), ExcludeLimitValuesCheckBox,
                W(SelectAllPartsButton, SelectAllPartsUnfilteredButton, ClearPartsSelectionButton, InvertPartsSelectionButton, CopyPartsSelectionButton, CopyVisiblePartsButton),
                PartsCountTextBlock, LimitValuesListBox)), scroll: true);
    }

    private TabItem BuildAnalysisTab()
    {
        // These entries are item fields. The tab's mode combo receives separate ComboBoxItems in
        // SetDefaults, as one item cannot belong to two combos.
        SpecifModeCombo.Items.Add(SpecifModeSimple);
        SpecifModeCombo.Items.Add(SpecifModeMultiple);
        SpecifModeCombo.Items.Add(SpecifModeMotif);
        // Shares the item list of the CWB attribute combo through its ItemsSource. Items added to
        // that combo through Items rather than ItemsSource do not appear here.
        PartitionAttributeComboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ItemsControl.ItemsSource)) { Source = LimitAttributeComboBox });
        return Tab(AnalysisTabItem, V(
            Group(CaGroupBoxHeader, W(RunDemoButton, RunMergedButton, RunCurrentButton), H(new TextBlock { Text = "Partition (CWB)" }, Box(PartitionAttributeComboBox, 160))),
            Group(ConcordanceGroupBoxHeader, H(ConcordanceQueryLabelTextBlock, Box(ConcordanceQueryTextBox, 220)), H(ConcordancePartLabelTextBlock, Box(ConcordancePartCombo, 160)),
                W(LeftWindowLabelTextBlock, Box(LeftWindowTextBox, 40), RightWindowLabelTextBlock, Box(RightWindowTextBox, 40), RunConcordanceButton),
                W(ConcordanceFrequencyLabel, ConcordanceFrequencyValue, ConcordanceSpecificityButton)),
            Group(CooccurrenceGroupBoxHeader, H(CoocQueryLabelTextBlock, Box(CoocQueryTextBox, 220)),
                W(CoocRecursivityLabel, CoocRecursivityCombo, CoocRecMinFreqLabel, Box(CoocRecMinFreqTextBox, 40)), CoocLinkWidthCheckBox,
                W(RunCooccurrenceButton, CoocRecGraphButton)),
            Group(SpecificitesGroupBoxHeader, H(SpecifWordLabelTextBlock, Box(SpecifWordTextBox, 220)), H(SpecifModeLabelTextBlock, SpecifModeCombo),
                W(RunSpecificitesButton, SpecifFreqLabelTextBlock, SpecifFreqValueLabel)),
            Group(DhyperGroupBoxHeader, W(DhyperQLabelTextBlock, Box(DhyperQTextBox, 50), DhyperMLabelTextBlock, Box(DhyperMTextBox, 50),
                DhyperNLabelTextBlock, Box(DhyperNTextBox, 50), DhyperKLabelTextBlock, Box(DhyperKTextBox, 50)), H(RunDhyperButton), Wrap(DhyperResultTextBlock)),
            Group(SystemChecksGroupBoxHeader, RunCalibrationButton)), scroll: true);
    }

    /// <summary>
    /// Result sub-tabs are added in the order listed. Index 0, the column cloud, is selected in
    /// InitializeComponent.
    /// </summary>
    private TabItem BuildResultsTab()
    {
        Columns(CloudColsGrid, (ColVisibleColumn, "Visible"), (ColNameColumn, "Label"), (ColMassColumn, "Mass"), (ColAxis1Column, "Axis1"), (ColAxis2Column, "Axis2"), (ColAxis3Column, "Axis3"));
        Columns(CloudRowsGrid, (RowVisibleColumn, "Visible"), (RowNameColumn, "Label"), (RowMassColumn, "Mass"), (RowAxis1Column, "Axis1"), (RowAxis2Column, "Axis2"), (RowAxis3Column, "Axis3"));
        // Columns has just made both grids read-only, so this line must follow those calls. Cells
        // stay locked by each column's own flag, so only the Visible check columns become
        // editable.
        CloudColsGrid.IsReadOnly = CloudRowsGrid.IsReadOnly = false;
        // No Columns call for this grid, so its columns come from the bound data.
        CloudLexicalGrid.AutoGenerateColumns = true;
        LexicalColumnsList.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        // IsChecked binds two-way by default, so ticking a box writes IsActive back.
        LexicalColumnsList.ItemTemplate = ItemTemplateOf(typeof(CheckBox), (CheckBox.ContentProperty, "Name"), (CheckBox.IsCheckedProperty, "IsActive"));

        ConcordanceIndexColumn.Header = "#";
        Columns(ConcordanceGrid, (ConcordanceIndexColumn, "MatchIndex"), (ConcordanceStartColumn, "StartTokenIndex"), (ConcordanceEndColumn, "EndTokenIndex"),
            (ConcordancePartitionColumn, "Partition"), (ConcordanceLeftColumn, "LeftContext"), (ConcordanceKeywordColumn, "Keyword"),
            (ConcordanceAnnotationColumn, "Annotation"), (ConcordanceRightColumn, "RightContext"));
        // Right-aligned left context ends against the keyword column.
        ConcordanceLeftColumn.ElementStyle = RightAligned();
        EditConcordanceAnnotationMenuItem.Header = "Annotation…";
        CopyConcordanceKeywordMenuItem.Header = "Copier / Copy";
        ConcordanceGrid.ContextMenu = Context(EditConcordanceAnnotationMenuItem, CopyConcordanceKeywordMenuItem, new Separator(), ConcTreeCloudMenuItem, ConcSpecifMenuItem, ConcCoocMenuItem);

        CoocLevelColumn.Header = "Niv. / Level";
        CoocViaColumn.Header = "Via";
        Columns(CooccurrenceGrid, (CoocLevelColumn, "Level"), (CoocViaColumn, "Via"), (CoocTokenColumn, "Token"), (CoocCountColumn, "Count"),
            (CoocFrequencyColumn, "Frequency"), (CoocScoreColumn, "Score"), (CoocAvgDistColumn, "AverageDistance"));
        CoocCopyTokenMenuItem.Header = "Copier / Copy";
        CoocUseTokenAsQueryMenuItem.Header = "Requête / Query";
        CooccurrenceGrid.ContextMenu = Context(CoocCopyTokenMenuItem, CoocUseTokenAsQueryMenuItem);
        CoocThresholdSlider.Width = 220;
        CoocHelpTextBlock.TextWrapping = TextWrapping.Wrap;
        CoocHelpExpander.Content = CoocHelpTextBlock;
        CooccurrencePlot.Height = 220;

        GenCoocWordListExpander.Header = GenCoocWordListExpanderHeader;
        GenCoocWordListTextBox.AcceptsReturn = true;
        GenCoocWordListTextBox.Height = 70;
        GenCoocWordListExpander.Content = V(Wrap(GenCoocWordListHint), GenCoocWordListTextBox);
        // Like TrajectoryGrid, this grid gets no Columns call and generates its columns from the
        // bound data.
        GenCoocMatrixGrid.IsReadOnly = true;

        Columns(SpecificitesGrid, (SpecFormColumn, "Form"), (SpecTermColumn, "Term"), (SpecFrequencyColumn, "Frequency"), (SpecScoreColumn, "Score"), (SpecAbsScoreColumn, "AbsScore"));
        SpecifHistogramPlot.Height = 220;
        TrajectoryGrid.IsReadOnly = true;
        // Two equal columns, frequency on the left and specificity on the right, 220 high.
        var trajectoryPlots = new UniformGrid { Columns = 2, Height = 220 };
        trajectoryPlots.Children.Add(TrajectoryFreqPlot);
        trajectoryPlots.Children.Add(TrajectorySpecifPlot);
        Columns(DiversityGrid, (DivPartColumn, "Part"), (DivTokensColumn, "Tokens"), (DivTypesColumn, "Types"), (DivHapaxColumn, "Hapax"),
            (DivHapaxPctColumn, "HapaxShare"), (DivYuleColumn, "YuleK"), (DivTtrColumn, "Ttr"), (DivGuiraudColumn, "Guiraud"), (DivHerdanColumn, "Herdan"));
        DiversityNoteBorder.Child = Wrap(DiversityNoteText);
        DiversityNoteBorder.Background = Brushes.LightYellow;
        Columns(SegmentsGrid, (SegLengthColumn, "Length"), (SegTextColumn, "Text"), (SegFreqColumn, "Frequency"), (SegPartsColumn, "Parts"), (SegMaximalColumn, "Maximal"));
        Columns(FormesSpecifGrid, (FSTermColumn, "Term"), (FSFreqColumn, "Frequency"), (FSScoreColumn, "Score"), (FSSigneColumn, "Sign"));
        Columns(VarianceGrid, (VarianceDimColumn, "Dimension"), (VarianceEigenColumn, "EigenValue"), (VariancePercentColumn, "VariancePercent"), (VarianceAccumColumn, "AccumulatedVariancePercent"));
        Columns(RowsContributionGrid, (RowsContribNameColumn, "Name"), (RowsContribMassColumn, "Mass"), (RowsContribAxisColumn, "Axis"), (RowsContribValueColumn, "Contribution"));
        Columns(ColsContributionGrid, (ColsContribNameColumn, "Name"), (ColsContribMassColumn, "Mass"), (ColsContribAxisColumn, "Axis"), (ColsContribValueColumn, "Contribution"));
        // Each grid goes into the row whose index equals the row count before adding: rows 0, 1
        // and 2. Each is a default star row, so the three grids split the height equally.
        var enriched = new Grid();
        foreach (var grid in new[] { VarianceGrid, RowsContributionGrid, ColsContributionGrid })
        {
            Grid.SetRow(grid, enriched.RowDefinitions.Count);
            enriched.RowDefinitions.Add(new RowDefinition());
            enriched.Children.Add(grid);
        }
        Columns(CalibrationGrid, (CalibrationCheckColumn, "Check"), (CalibrationStatusColumn, "Status"), (CalibrationDurationColumn, "DurationMs"), (CalibrationDetailsColumn, "Details"));
        DhyperTabQLabel.Text = "q";
        DhyperTabMLabel.Text = "m";
        DhyperTabNLabel.Text = "n";
        DhyperTabKLabel.Text = "k";
        DhyperLogTextBox.IsReadOnly = true;
        DhyperLogTextBox.VerticalAlignment = VerticalAlignment.Stretch;
        DhyperLogTextBox.TextWrapping = TextWrapping.Wrap;
        DhyperLogTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        ConcTabPartitionPanel.Orientation = CoocTabPartitionPanel.Orientation = Orientation.Horizontal;
        ConcTabPartitionPanel.Children.Add(ConcTabPartitionLabel);
        ConcTabPartitionPanel.Children.Add(ConcTabPartitionCombo);
        CoocTabPartitionPanel.Children.Add(CoocTabPartitionLabel);
        CoocTabPartitionPanel.Children.Add(CoocTabPartitionCombo);

        foreach (var tab in new[]
                 {
                     Tab(CloudColsTab, Fill(CloudColsGrid, top: new UIElement[] { H(ColsVisibleCountLabel, ColsHideAllButton, ColsShowAllButton) }, bottom: ColsThematicList)),
                     Tab(CloudRowsTab, Fill(CloudRowsGrid, top: new UIElement[] { W(RowsVisibleCountLabel, RowsFilterLabel, Box(CloudRowsFilterBox, 140), RowsHideAllButton, RowsShowAllButton) }, bottom: RowsThematicList)),
                     Tab(CloudLexicalTab, Fill(CloudLexicalGrid, top: new UIElement[]
                     {
                         W(LexicalUpdateCaButton, LexicalInterpolateButton, LexicalCheckSelectedButton, LexicalUncheckSelectedButton, LexicalExportButton, LexicalCountLabel),
                         LexicalColumnsLabel, LexicalColumnsList,
                         W(LexicalRowsRegexLabel, Box(LexicalRowsRegexBox, 140), LexicalRowsAddButton, LexicalRowsRemoveButton),
                         W(LexicalColsRegexLabel, Box(LexicalColsRegexBox, 140), LexicalColsAddButton, LexicalColsRemoveButton), LexicalSelectionLabel,
                     }, bottom: LexicalThematicList)),
                     Tab(ConcordanceTabItem, Fill(ConcordanceGrid, ConcTabPartitionPanel,
                         W(ConcTabPartLabel, ConcTabPartCombo, ConcTabLeftLabel, Box(ConcTabLeftBox, 40), ConcTabQueryLabel, Box(ConcTabQueryBox, 160),
                             ConcTabRightLabel, Box(ConcTabRightBox, 40), ConcTabApplyButton),
                         H(ConcordanceCountLabel, ExportConcordanceButton))),
                     Tab(CooccurrenceTabItem, Fill(CooccurrenceGrid, CoocTabPartitionPanel,
                         W(CoocPartLabel, CoocPartCombo, CoocTabPoleLabel, Box(CoocTabPoleBox, 140), CoocTabRecursivityLabel, CoocTabRecursivityCombo, CoocApplyButton),
                         W(CoocFilterLabelTextBlock, Box(CoocTokenFilterTextBox, 100), CoocMinFreqLabelTextBlock, Box(CoocMinFreqTextBox, 40),
                             CoocMinCountLabelTextBlock, Box(CoocMinCountTextBox, 40), CoocMinScoreLabelTextBlock, Box(CoocMinScoreTextBox, 40),
                             CoocMaxShownLabelTextBlock, Box(CoocMaxShownTextBox, 40), CoocPlotMetricLabelTextBlock, CoocPlotMetricComboBox),
                         W(CoocCopyButton, CoocExportButton, CoocGraphButton, CoocDetachButton, CoocHelpButton),
                         H(CoocThresholdLabel, CoocThresholdValue, CoocThresholdSlider), CoocHelpExpander, CooccurrencePlot)),
                     Tab(GeneralizedCoocTabItem, Fill(GenCoocMatrixGrid,
                         W(GenCoocNbMotsLabel, Box(GenCoocNbMotsTextBox, 40), GenCoocGaucheLabel, Box(GenCoocGaucheTextBox, 40), GenCoocDroiteLabel,
                             Box(GenCoocDroiteTextBox, 40), GenCoocFreqMinLabel, Box(GenCoocFreqMinTextBox, 40), GenCoocFilterCheck, GenCoocCalculerButton),
                         W(GenCoocStatusLabel, GenCoocExportTabButton, GenCoocExportGdfButton), GenCoocWordListExpander)),
                     Tab(SpecificitesTabItem, Fill(SpecificitesGrid,
                         W(SpecifTabFormsLabel, Box(SpecifTabFormsBox, 160), SpecifTabModeLabel, SpecifTabModeCombo, SpecifTabRunButton),
                         W(SpecifCountLabel, ExportSpecifButton, SpecifHelpButton, SpecifTreeCloudButton, SpecifCoocButton, SpecifHistogramDetachButton),
                         SpecifHistogramPlot)),
                     Tab(TrajectoryTabItem, Fill(TrajectoryGrid,
                         W(TrajectoryFormLabel, Box(TrajectoryFormBox, 140), TrajectoryNeighboursLabel, TrajectoryNeighboursCombo, TrajectoryRunButton, TrajectoryCsvButton),
                         Wrap(TrajectorySummaryLabel), trajectoryPlots)),
                     Tab(DiversityTabItem, Fill(DiversityGrid, W(DiversityRunButton, DiversityCsvButton, DiversityWholeCheckBox), Wrap(DiversitySummaryLabel), DiversityNoteBorder)),
                     Tab(SegmentsTabItem, Fill(SegmentsGrid,
                         W(SegmentsRangeLabel, Box(SegmentsMinLengthBox, 40), SegmentsToLabel, Box(SegmentsMaxLengthBox, 40), SegmentsFormsLabel,
                             SegmentsMinFreqLabel, Box(SegmentsMinFreqBox, 40), SegmentsTimesLabel, SegmentsMaximalOnlyCheckBox, SegmentsPunctuationCheckBox,
                             SegmentsRunButton, SegmentsCsvButton),
                         W(SegmentsFilterLabel, Box(SegmentsFilterBox, 140), SegmentsSummaryLabel))),
                     Tab(FormesSpecifTabItem, Fill(FormesSpecifGrid,
                         W(FormesSpecifPartLabel, Box(FormesSpecifPartCombo, 160), FormesSpecifRunButton, FormesSpecifCountLabel),
                         W(FormesSpecifExportButton, FormesSpecifShowButton, FormesSpecifIsolateButton, FormesSpecifClearButton))),
                     Tab(AfcEnrichedTabItem, enriched),
                     Tab(CalibrationTabItem, Fill(CalibrationGrid, W(CalibrationTabRunButton, CalibrationTabCountLabel), Wrap(CalibrationTabHint),
                         H(new TextBlock { Text = "Sortie / Output" }, Box(OutputPathTextBox, 260)))),
                     Tab(DhyperTabItem, Fill(DhyperLogTextBox,
                         W(DhyperTabQLabel, Box(DhyperTabQBox, 50), DhyperTabMLabel, Box(DhyperTabMBox, 50), DhyperTabNLabel, Box(DhyperTabNBox, 50),
                             DhyperTabKLabel, Box(DhyperTabKBox, 50), DhyperTabRunButton),
                         Wrap(DhyperTabResultLabel), Wrap(DhyperTabHint))),
                 })
            ResultsTabControl.Items.Add(tab);
        return Tab(ResultsTabItem, Fill(ResultsTabControl, W(ResultsPartitionLabel, ResultsPartitionCombo, CloudNameLabel)));
    }

    private TabItem BuildWorkspacesTab()
    {
        Columns(WorkspacesGrid, (WsNameColumn, "Name"), (WsCorpusColumn, "Corpus"), (WsOpenedColumn, "Opened"), (WsPathColumn, "Path"));
        return Tab(WorkspacesTabItem, Fill(WorkspacesGrid, new UIElement[]
        {
            H(ActiveWorkspaceCaption, ActiveWorkspaceLabel),
            W(WorkspaceNewButton, WorkspaceOpenButton, WorkspaceUseButton, WorkspaceRevealButton, WorkspaceForgetButton),
        }, bottom: Wrap(WorkspacesHint)));
    }

    private TabItem BuildTerminalTab()
    {
        // Foreground binds to Colour, so that property must yield a value the Brush-typed
        // Foreground accepts.
        TerminalList.ItemTemplate = ItemTemplateOf(typeof(TextBlock), (TextBlock.TextProperty, "Line"), (TextBlock.ForegroundProperty, "Colour"));
        TerminalList.FontFamily = new FontFamily("Consolas");
        OutputTextBox.IsReadOnly = true;
        OutputTextBox.AcceptsReturn = true;
        OutputTextBox.TextWrapping = TextWrapping.Wrap;
        OutputTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        OutputTextBox.VerticalAlignment = VerticalAlignment.Stretch;
        var grid = new Grid();
        UIElement[] rows = { W(TerminalLevelLabel, TerminalLevelCombo, TerminalFilterLabel, Box(TerminalFilterBox, 120), TerminalAutoScrollCheck,
                                 TerminalCopyButton, TerminalSaveButton, TerminalClearButton),
                             TerminalList, H(AnalysisOutputCaption, LogCopyButton, LogClearButton), OutputTextBox, TerminalStatusLabel };
        for (int i = 0; i < rows.Length; i++)
        {
            // The list and the output box take star rows and share the spare height; the toolbar
            // rows and the status label size to their content. Of the five rows, rows 1 and 3 each
            // get half of what is left.
            grid.RowDefinitions.Add(new RowDefinition { Height = rows[i] == TerminalList || rows[i] == OutputTextBox ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(rows[i], i);
            grid.Children.Add(rows[i]);
        }
        return Tab(TerminalTabItem, grid);
    }

    private TabItem BuildSharedWorkspaceTab()
    {
        HostModeRadio.GroupName = JoinModeRadio.GroupName = "CollabMode";
        HostModeRadio.Content = "Héberger / Host";
        JoinModeRadio.Content = "Rejoindre / Join";
        HostPanel.Children.Add(H(new TextBlock { Text = "Nom / Name" }, Box(CollabDisplayNameBox, 160)));
        HostPanel.Children.Add(W(StartHostingButton, StopHostingButton));
        JoinPanel.Children.Add(H(new TextBlock { Text = "Nom / Name" }, Box(JoinDisplayNameBox, 160)));
        JoinPanel.Children.Add(H(new TextBlock { Text = "Adresse / Address" }, Box(JoinAddressBox, 160)));
        JoinPanel.Children.Add(W(JoinButton, DisconnectButton));
        // Host mode is checked in SetDefaults before the handlers are wired. The collapsed join
        // panel and the collapsed stop and disconnect buttons set here are therefore the host-mode
        // starting state.
        JoinPanel.Visibility = StopHostingButton.Visibility = DisconnectButton.Visibility = Visibility.Collapsed;
        CollabDot.Width = CollabDot.Height = 10;
        CollabDot.Fill = Brushes.Gray;
        CodeSharePanel.Child = H(CollabCodeText, CopyCodeButton);
        CodeSharePanel.Visibility = Visibility.Collapsed;
        MembersPanel.MinHeight = 20;
        SharedEventsListBox.Height = DiagListBox.Height = 120;
        return Tab(SharedWorkspaceTabItem, V(H(HostModeRadio, JoinModeRadio), HostPanel, JoinPanel, OpenLogFileButton, H(CollabDot, CollabStatusText),
            CodeSharePanel, MembersPanel, SharedEventsListBox, ClearDiagButton, DiagListBox, H(Box(ChatInputBox, 260), SendChatButton)), scroll: true);
    }

    /// <summary>
    /// The bar slider panel and the recording status start collapsed. The top-N range is 10 to 1000
    /// (200 set after init) and the point scale range is 0.5 to 3 (1 set after init).
    /// </summary>
    private WrapPanel BuildPlotToolbar()
    {
        Mode3DToggle.Tag = "3D";
        Mode2DToggle.Tag = "2D";
        BarModeToggle.Tag = "Bars";
        BarSliderPanel.Child = H(Slider(BarTopNSlider, 10, 1000), BarTopNLabel);
        BarSliderPanel.Visibility = Visibility.Collapsed;
        RecordSequenceStatusText.Visibility = Visibility.Collapsed;
        return W(Mode3DToggle, Mode2DToggle, BarModeToggle, BarSliderPanel, DimSeparator,
            XDimLabelTextBlock, XDimComboBox, YDimLabelTextBlock, YDimComboBox, ZDimLabelTextBlock, ZDimComboBox,
            ShowRowsCheckBox, ShowColsCheckBox, ShowLabelsCheckBox, PointScaleLabelTextBlock, Slider(PointScaleSlider, 0.5, 3), PointScaleValueTextBlock,
            ChartSeparator, HistogramToggle, PieChartToggle, PartsPieToggle, FreqLineToggle, ResetViewButton, SeqSeparator,
            AddToSequenceButton, InterpolatedSequenceButton, RecordSequenceToggle, RecordSequenceStatusText, SideBySideToggle,
            DuplicateCloudButton, PinCloudButton, AddCloudButton, CloudLayersToggle, OpenFriendsButton);
    }

    /// <summary>
    /// Column 0 holds the map at star width. Columns 1 to 4 start at width 0 with their contents
    /// collapsed. Showing the peer or docs pane needs both a non-zero width and a visible element.
    /// </summary>
    private Grid BuildViewportArea()
    {
        var area = new Grid();
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var column in new[] { PeerSplitterColumn, PeerViewportColumn, DocsSplitterColumn, DocsColumn })
        {
            column.Width = new GridLength(0);
            area.ColumnDefinitions.Add(column);
        }

        var map = new Grid();
        map.Children.Add(FactorialMap3D);
        InfoPanel.Child = V(H(InfoPanelBadge, Bold(InfoPanelTitle), InfoPanelCloseButton), InfoPanelStats, InfoPanelCoords, InfoPanelFreqBorder);
        InfoPanelFreqBorder.Child = InfoPanelFreqList;
        var freqItem = new FrameworkElementFactory(typeof(StackPanel));
        freqItem.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var part = new FrameworkElementFactory(typeof(TextBlock));
        part.SetBinding(TextBlock.TextProperty, new Binding("Part"));
        // A fixed part-name width of 110 keeps the bars of all rows starting at the same x.
        // BarWidth is used directly as the bar's width in device-independent units.
        part.SetValue(WidthProperty, 110.0);
        var bar = new FrameworkElementFactory(typeof(Rectangle));
        bar.SetBinding(WidthProperty, new Binding("BarWidth"));
        bar.SetValue(HeightProperty, 10.0);
        bar.SetValue(Shape.FillProperty, Brushes.SteelBlue);
        var count = new FrameworkElementFactory(typeof(TextBlock));
        count.SetBinding(TextBlock.TextProperty, new Binding("Count"));
        freqItem.AppendChild(part);
        freqItem.AppendChild(bar);
        freqItem.AppendChild(count);
        InfoPanelFreqList.ItemTemplate = new DataTemplate { VisualTree = freqItem };
        // Fixed 300 wide at the top right, above the map.
        Overlay(map, InfoPanel, HorizontalAlignment.Right, VerticalAlignment.Top, 300);

        LoadingSpinnerText.FontFamily = new FontFamily("Consolas");
        LoadingOverlay.Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { H(LoadingSpinnerText, Bold(LoadingTitleText)), LoadingStepsList } };
        // Added after InfoPanel, so when shown it covers the info panel. The overlays added below
        // it stay above it.
        Overlay(map, LoadingOverlay, HorizontalAlignment.Stretch, VerticalAlignment.Stretch);
        // Set after Overlay, which would otherwise replace it with its own background.
        LoadingOverlay.Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));

        NavHintBorder.Child = new TextBlock { Text = "🖱 ⟲ / ✥ / ⇕", Foreground = Brushes.DimGray };
        Overlay(map, NavHintBorder, HorizontalAlignment.Left, VerticalAlignment.Bottom);
        NavHintBorder.Visibility = Visibility.Visible;
        BarModeStatusBorder.Child = BarModeStatusText;
        Overlay(map, BarModeStatusBorder, HorizontalAlignment.Left, VerticalAlignment.Top);
        FlatModeHint.Child = new TextBlock { Text = "2D" };
        Overlay(map, FlatModeHint, HorizontalAlignment.Right, VerticalAlignment.Bottom);
        DrillBanner.Child = W(DrillBackButton, Bold(DrillBannerText), DrillByLabel, DrillVariableCombo, DrillBannerHint);
        Overlay(map, DrillBanner, HorizontalAlignment.Center, VerticalAlignment.Top);
        DrillHintBadge.Child = DrillHintText;
        Overlay(map, DrillHintBadge, HorizontalAlignment.Center, VerticalAlignment.Bottom);
        AnimationPanel.Child = H(PrevDatasetButton, PlayPauseButton, NextDatasetButton, DatasetIndexLabel, Slider(AnimSpeedSlider, 100, 3000),
            InterpolationConfigButton, ClearSequenceButton);
        Overlay(map, AnimationPanel, HorizontalAlignment.Center, VerticalAlignment.Bottom);
        AnimSpeedSlider.Value = 650;

        var layerRow = new FrameworkElementFactory(typeof(WrapPanel));
        AddFactory(layerRow, typeof(CheckBox), (CheckBox.IsCheckedProperty, "Visible"));
        var swatch = new FrameworkElementFactory(typeof(Border));
        swatch.SetBinding(Border.BackgroundProperty, new Binding("Swatch"));
        swatch.SetValue(WidthProperty, 12.0);
        swatch.SetValue(HeightProperty, 12.0);
        layerRow.AppendChild(swatch);
        AddFactory(layerRow, typeof(TextBlock), (TextBlock.TextProperty, "Name"));
        // Slider Value binds two-way by default, so dragging writes Opacity. The range is 0 to 1,
        // since only Maximum is changed.
        var opacity = AddFactory(layerRow, typeof(Slider), (RangeBase.ValueProperty, "Opacity"));
        opacity.SetValue(RangeBase.MaximumProperty, 1.0);
        opacity.SetValue(WidthProperty, 70.0);
        AddFactory(layerRow, typeof(CheckBox), (CheckBox.IsCheckedProperty, "ShowLabels")).SetValue(ContentControl.ContentProperty, "Aa");
        // Template buttons get their handler through the factory. In the handler, the sender's
        // DataContext is the layer item of that row.
        foreach (var (caption, handler) in new (string, RoutedEventHandler)[] { ("◉", ActivateCloudLayer_Click), ("⇄", AlignCloudLayer_Click), ("✕", RemoveCloudLayer_Click) })
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentControl.ContentProperty, caption);
            button.AddHandler(ButtonBase.ClickEvent, handler);
            layerRow.AppendChild(button);
        }
        CloudLayersList.ItemTemplate = new DataTemplate { VisualTree = layerRow };
        var layersHeader = new DockPanel();
        DockPanel.SetDock(CloseCloudLayersPanelButton, Dock.Right);
        layersHeader.Children.Add(CloseCloudLayersPanelButton);
        layersHeader.Children.Add(Bold(CloudLayersHeader));
        CloudLayersPanel.Child = Fill(new ScrollViewer { Content = CloudLayersList, MaxHeight = 400 }, layersHeader, W(AlignAllLayersButton, ClearLayersButton), Wrap(CloudLayersEmptyHint));
        // Fixed 320 wide; the layer list scrolls once it passes 400 high.
        Overlay(map, CloudLayersPanel, HorizontalAlignment.Right, VerticalAlignment.Center, 320);

        Chart3DPanel.Child = Chart3DPlot;
        Chart3DPanel.Width = 420;
        Chart3DPanel.Height = 300;
        Overlay(map, Chart3DPanel, HorizontalAlignment.Left, VerticalAlignment.Bottom);
        area.Children.Add(map);

        var peer = PeerPaneContainer;
        peer.Children.Add(PeerFactorialMap3D);
        PeerPaneLabel.VerticalAlignment = VerticalAlignment.Top;
        peer.Children.Add(PeerPaneLabel);
        // Both labels dock at the top in order. DocsHost, added last, fills the rest.
        DockPanel.SetDock(DocsPaneLabel, Dock.Top);
        DockPanel.SetDock(DocsPaneHint, Dock.Top);
        DocsPaneContainer.Children.Add(Bold(DocsPaneLabel));
        DocsPaneContainer.Children.Add(Wrap(DocsPaneHint));
        DocsPaneContainer.Children.Add(DocsHost);
        PeerSplitter.HorizontalAlignment = DocsSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        int columnIndex = 1;
        // Elements take the columns in the order of the definitions above: peer splitter 1, peer
        // 2, docs splitter 3, docs 4.
        foreach (var element in new UIElement[] { PeerSplitter, peer, DocsSplitter, DocsPaneContainer })
        {
            Grid.SetColumn(element, columnIndex++);
            element.Visibility = Visibility.Collapsed;
            area.Children.Add(element);
        }
        return area;
    }

    /// <summary>Starting values the markup would carry: choices of the fixed combos, check states, visibility of the overlays.</summary>
    private void SetDefaults()
    {
        // No selection is set for the language combo here.
        foreach (var name in new[] { "Français", "English" }) LanguageComboBox.Items.Add(new ComboBoxItem { Content = name });
        foreach (var name in new[] { "A-Z", "Lemma A-Z", "By First Line" }) SortModeComboBox.Items.Add(new ComboBoxItem { Content = name });
        SortModeComboBox.SelectedIndex = 0;
        foreach (var combo in new[] { CoocRecursivityCombo, CoocTabRecursivityCombo })
        {
            foreach (var level in new[] { "1", "2", "3" }) combo.Items.Add(new ComboBoxItem { Content = level });
            combo.SelectedIndex = 0;
        }
        foreach (var n in new[] { "0", "3", "5", "10", "20" }) TrajectoryNeighboursCombo.Items.Add(new ComboBoxItem { Content = n });
        // Index 1 selects "3" neighbours.
        TrajectoryNeighboursCombo.SelectedIndex = 1;
        foreach (var metric in new[] { "Nombre d'occurrences", "Score" }) CoocPlotMetricComboBox.Items.Add(new ComboBoxItem { Content = metric });
        CoocPlotMetricComboBox.SelectedIndex = 0;
        foreach (var mode in new[] { "Simple", "Multiple", "Motif" }) SpecifTabModeCombo.Items.Add(new ComboBoxItem { Content = mode });
        SpecifTabModeCombo.SelectedIndex = SpecifModeCombo.SelectedIndex = 0;
        // Plain strings here, so SelectedItem is a string such as "fr". The other fixed combos
        // hold ComboBoxItem objects, whose text is in Content.
        foreach (var lang in new[] { "fr", "en" }) CwbImportLanguageComboBox.Items.Add(lang);
        CwbImportLanguageComboBox.SelectedIndex = 0;
        ShowRowsCheckBox.IsChecked = ShowColsCheckBox.IsChecked = ShowLabelsCheckBox.IsChecked = TerminalAutoScrollCheck.IsChecked = true;
        HostModeRadio.IsChecked = true;
        MinFrequencyTextBox.Text = "1";
        MaxTermsTextBox.Text = "2000";
        LeftWindowTextBox.Text = RightWindowTextBox.Text = "5";
        GenCoocNbMotsTextBox.Text = "50";
        GenCoocGaucheTextBox.Text = GenCoocDroiteTextBox.Text = "10";
        GenCoocFreqMinTextBox.Text = "1";
        // Overlays and notes start hidden. NavHintBorder is not in this list and stays visible.
        foreach (var overlay in new UIElement[] { InfoPanel, LoadingOverlay, BarModeStatusBorder, FlatModeHint, DrillBanner, DrillHintBadge, AnimationPanel,
                     CloudLayersPanel, Chart3DPanel, DiversityNoteBorder, InfoPanelFreqBorder })
            overlay.Visibility = Visibility.Collapsed;

        // Captions the language pass leaves alone.
        Mode3DToggle.Content = "3D";
        BarModeToggle.Content = "▥";
        HistogramToggle.Content = "▇";
        PieChartToggle.Content = "◔";
        PartsPieToggle.Content = "◕";
        FreqLineToggle.Content = "∿";
        RecordSequenceToggle.Content = "●";
        SideBySideToggle.Content = "◫";
        CloudLayersToggle.Content = "☰";
        OpenFriendsButton.Content = "👥";
        foreach (var (button, caption) in new (ContentControl, string)[]
                 {
                     (UpdateStatusButton, "⬆"), (OpenAdminButton, "Admin"), (ColsRegexAddBtn, "+"), (ColsRegexRemoveBtn, "−"), (RegexShowBtn, "👁"),
                     (RegexHideBtn, "⊘"), (ColorPickerBtn, "🎨"), (RegexMarkBtn, "✔"), (RegexUnmarkBtn, "✖"), (RegexUnmarkAllBtn, "✖✖"),
                     (ThematicCopyRegexButton, "→ Regex"), (BrowseCwbImportFolderButton, "…"), (CwbImportButton, "CWB ⇪"), (RunDemoButton, "Démo / Demo"),
                     (RunMergedButton, "Démo ⊕ / Demo ⊕"), (RunButton, "Index ▶ AFC / CA"), (RunAnalysisButton, "Analyse / Analysis"),
                     (LexicalExportButton, "⇩"), (CoocDetachButton, "⧉"), (SpecifHelpButton, "?"),
                     (SpecifHistogramDetachButton, "⧉"), (TrajectoryRunButton, "▶"), (TrajectoryCsvButton, "CSV"), (DiversityCsvButton, "CSV"),
                     (CalibrationTabRunButton, "▶"), (DhyperTabRunButton, "▶"), (StopHostingButton, "■"), (DisconnectButton, "⏏"),
                     (OpenLogFileButton, "📄"), (CopyCodeButton, "⧉"), (ClearDiagButton, "⌫"), (SendChatButton, "➤"), (InfoPanelCloseButton, "✕"),
                     (DrillBackButton, "⬑"), (PrevDatasetButton, "⏮"), (PlayPauseButton, "▶"), (NextDatasetButton, "⏭"),
                     (InterpolationConfigButton, "⚙"), (ClearSequenceButton, "⌫"), (CloseCloudLayersPanelButton, "✕"), (HeartbeatCheckBox, "♥"),
                 })
            button.Content = caption;
    }

    // ---- small builders -------------------------------------------------------------------

    private static StackPanel H(params UIElement[] children) => Add(new StackPanel { Orientation = Orientation.Horizontal }, children);

    /// <summary>
    /// Vertical stack with a margin of 4; Orientation defaults to vertical.
    /// </summary>
    private static StackPanel V(params UIElement[] children) => Add(new StackPanel { Margin = new Thickness(4) }, children);

    private static WrapPanel W(params UIElement[] children) => Add(new WrapPanel(), children);

    /// <summary>
    /// A UIElement can have only one parent panel, and adding one that is already placed throws.
    /// Each control field is therefore placed exactly once across all builders.
    /// </summary>
    private static T Add<T>(T panel, UIElement[] children) where T : Panel
    {
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static void Items(MenuItem menu, params Control[] items)
    {
        foreach (var item in items) menu.Items.Add(item);
    }

    private static ContextMenu Context(params Control[] items)
    {
        var menu = new ContextMenu();
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// The combo, added last, fills the rest of the row.
    /// </summary>
    private static void DockRow(DockPanel panel, TextBlock label, ComboBox combo)
    {
        DockPanel.SetDock(label, System.Windows.Controls.Dock.Left);
        panel.Children.Add(label);
        panel.Children.Add(combo);
    }

    /// <summary>
    /// The header text is made bold in place, and the children stack in a V panel.
    /// </summary>
    private static GroupBox Group(TextBlock header, params UIElement[] children)
        => new() { Header = Bold(header), Content = V(children), Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>
    /// Sets a minimum width only, so the control can still stretch or grow with its content.
    /// </summary>
    private static T Box<T>(T control, double width) where T : FrameworkElement
    {
        control.MinWidth = width;
        return control;
    }

    private static TextBlock Bold(TextBlock text)
    {
        text.FontWeight = FontWeights.SemiBold;
        return text;
    }

    private static TextBlock Wrap(TextBlock text)
    {
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    /// <summary>
    /// Minimum is set before Maximum, and the range coerces Maximum and Value along the way. A new
    /// slider therefore sits at its minimum until Value is set: the heartbeat speed reads 200 until
    /// it is set to 700.
    /// </summary>
    private static Slider Slider(Slider slider, double min, double max)
    {
        slider.Minimum = min;
        slider.Maximum = max;
        slider.Width = 120;
        slider.VerticalAlignment = VerticalAlignment.Center;
        return slider;
    }

    /// <summary>
    /// With scroll, the content sits in a vertical ScrollViewer, which measures it at unbounded
    /// height.
    /// </summary>
    private static TabItem Tab(TabItem tab, UIElement content, bool scroll = false)
    {
        tab.Content = scroll ? new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : content;
        return tab;
    }

    /// <summary>A dock panel: the given rows on top (and one at the bottom), <paramref name="fill"/> taking the rest.</summary>
    private static DockPanel Fill(UIElement fill, params UIElement[] top) => Fill(fill, top, null);

    /// <summary>
    /// Children dock in the order added. Top rows stack downward and the bottom row sits under the
    /// fill. The fill must come last, because DockPanel gives the remaining space only to its last
    /// child.
    /// </summary>
    private static DockPanel Fill(UIElement fill, UIElement[] top, UIElement? bottom)
    {
        var panel = new DockPanel();
        foreach (var row in top)
        {
            DockPanel.SetDock(row, System.Windows.Controls.Dock.Top);
            panel.Children.Add(row);
        }
        if (bottom is not null)
        {
            DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(bottom);
        }
        panel.Children.Add(fill);
        return panel;
    }

    /// <summary>
    /// Overwrites alignment, width, margin, padding, corners, background and border. Any width or
    /// background of its own must therefore be set after the call, as LoadingOverlay's background
    /// is. A width of NaN means auto size. Overlays share one grid cell with the map, and a child
    /// added later is drawn above earlier ones, so the map has to be added first.
    /// </summary>
    private static void Overlay(Grid host, Border overlay, HorizontalAlignment h, VerticalAlignment v, double width = double.NaN)
    {
        overlay.HorizontalAlignment = h;
        overlay.VerticalAlignment = v;
        overlay.Width = width;
        overlay.Margin = new Thickness(8);
        overlay.Padding = new Thickness(6);
        overlay.CornerRadius = new CornerRadius(4);
        overlay.Background = new SolidColorBrush(Color.FromArgb(230, 250, 250, 252));
        overlay.BorderBrush = Brushes.LightGray;
        overlay.BorderThickness = new Thickness(1);
        host.Children.Add(overlay);
    }

    /// <summary>Binds each column to a property of the row records, the grid read-only but for check columns.</summary>
    private static void Columns(DataGrid grid, params (DataGridBoundColumn Column, string Path)[] columns)
    {
        // Leaves the grid read-only. A caller that wants its check columns editable has to clear
        // IsReadOnly again afterwards. Check columns write back on every click (TwoWay,
        // PropertyChanged); all other columns only display.
        grid.AutoGenerateColumns = false;
        grid.IsReadOnly = true;
        foreach (var (column, path) in columns)
        {
            bool check = column is DataGridCheckBoxColumn;
            column.Binding = new Binding(path) { Mode = check ? BindingMode.TwoWay : BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            column.IsReadOnly = !check;
            grid.Columns.Add(column);
        }
    }

    /// <summary>
    /// A new style on each call; only the text alignment changes.
    /// </summary>
    private static Style RightAligned()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        return style;
    }

    private static DataTemplate ItemTemplateOf(System.Type type, params (DependencyProperty Property, string Path)[] bindings)
    {
        var factory = new FrameworkElementFactory(type);
        foreach (var (property, path) in bindings) factory.SetBinding(property, new Binding(path));
        return new DataTemplate { VisualTree = factory };
    }

    /// <summary>
    /// Returns the child factory so the caller can set further values on it, as the opacity slider
    /// and the Aa box do.
    /// </summary>
    private static FrameworkElementFactory AddFactory(FrameworkElementFactory parent, System.Type type, params (DependencyProperty Property, string Path)[] bindings)
    {
        var factory = new FrameworkElementFactory(type);
        foreach (var (property, path) in bindings) factory.SetBinding(property, new Binding(path));
        parent.AppendChild(factory);
        return factory;
    }
}
