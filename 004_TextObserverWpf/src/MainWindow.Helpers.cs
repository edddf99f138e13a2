/*
 * Relabels the main window's captions, headers and tooltips for a chosen interface language.
 * ApplyLanguage turns the language code into one flag, and each control then gets either a named
 * STR_ constant or an inline literal for that flag. Some controls keep the same text in both
 * languages. A few assignments read current state first: the stored animation datasets, the last
 * analysis result, the existing combo items and some text boxes. As a result, repeated calls
 * relabel the window without discarding what the user has loaded or selected. The flag is also
 * passed on to the word filter panel and to several other Apply…Language methods of this partial
 * class. All of this sets WPF control properties, so it has to run on the window's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq.Expressions;

namespace TextObserver.Wpf;

/// <summary>
/// MainWindow partial: helper methods.
/// </summary>
public partial class MainWindow
{
/// <summary>
/// Relabeling happens in a single pass. A few controls are assigned twice in this method, and the
/// later assignment is the text that remains when it returns.
/// </summary>
private void ApplyLanguage(string lang)
        {
            // Only the exact two letters "fr" in any letter case select the first branch. "FR" and
            // "Fr" match, while "fr-FR", "en" or an empty string fall through to English, because
            // Equals compares the whole string. A null lang throws here, before any label has
            // changed.
            bool fr = lang.Equals("fr", StringComparison.OrdinalIgnoreCase);
            // The window title and the header text block both take AppTitle whatever the flag is,
            // so they always show the same text.
            Title = AppTitle;
            HeaderTextBlock.Text = AppTitle;
            SubHeaderTextBlock.Text = fr ? "T" + "\u00e9" + "l" + "\u00e9" + "charger un corpus, configurer, analyser." : "Load a corpus, configure parameters, run the analysis.";
            LanguageLabelTextBlock.Text = fr ? STR_LANGUE_COLON_47 : STR_LANGUAGE_COLON_45;
            // The input tab switches between STR_CORPUS and STR_INPUT_73. The two tab headers that
            // follow, and the Terminal tab, show one fixed literal in both languages.
            InputTabItem.Header = fr ? STR_CORPUS : STR_INPUT_73;
            CwbTabItem.Header = "CWB";
            AnalysisTabItem.Header = fr ? STR_ANALYSE_44 : "Analysis";
            WordFilterTabItem.Header = fr ? STR_SELECTION_18 : "Word filter";
            ResultsTabItem.Header = fr ? STR_RESULTATS_55 : "Results";
            WorkspacesTabItem.Header = fr ? STR_ESPACES_48 : "Workspaces";
            TerminalTabItem.Header = "Terminal";
            SharedWorkspaceTabItem.Header = fr ? STR_ESPACES_PARTAGES_50 : "Shared workspaces";
            // The word filter panel receives the flag and sets its own captions, so none of its
            // controls are assigned from this method.
            WordFilterPanelControl.ApplyLanguage(fr);
            InputFileLabelTextBlock.Text = fr ? STR_FICHIER_OU_DOSSIER_19 : "Input file or folder:";
            RecentCorporaLabel.Text = fr ? STR_RECENTS_22 : "Recent:";
            RecentCorporaComboBox.ToolTip = fr ? STR_RECENTS_CORPORA_39 : "Recently loaded corpus paths";
            BrowseButton.Content = fr ? STR_PARCOURIR_20 : "Browse";
            ImportSectionLabel.Text = fr ? STR_IMPORT_23 : "Import:";
            // The TXT, XML and import buttons use the same literal in both branches; only the
            // folder buttons switch.
            ImportTxtButton.Content = "TXT";
            ImportTxtFolderButton.Content = fr ? STR_DOSSIER_TXT_25 : "TXT folder";
            ImportXmlButton.Content = "XML";
            ImportAlcesteButton.Content = "Iramuteq";
            ImportTreeTaggerDirButton.Content = fr ? STR_DOSSIER_D_IMPORTS_24 : "Imports folder";
            ToolsSectionLabel.Text = fr ? STR_OUTILS_26 : "Tools:";
            RunTreeCloudButton.Content = "Tree cloud";
            OpenCleanerButton.Content = fr ? STR_NETTOYEUR_DE_TEXTE_27 : "Text cleaner";
            CorpusInfoButton.Content = fr ? STR_INFOS_DU_CORPUS_28 : "Corpus info";
            CancelTreeTaggerButton.Content = fr ? STR_ANNULER_36 : "Cancel";
            IndexParamsHeaderTextBlock.Text = fr ? STR_PARAMETRES_D_INDEXATION_31 : "Indexing parameters";
            MinFreqLabelTextBlock.Text = fr ? STR_FREQ_MIN_54 : "Min. freq.:";
            MaxTermsLabelTextBlock.Text = fr ? STR_MOTS_MAX_55 : "Max terms:";
            PAttributeLabelTextBlock.Text = fr ? STR_ATTR_P_77 : "P-attr.:";
            SortLabelTextBlock.Text = fr ? STR_TRI_47 : "Sort:";
            ReverseSortCheckBox.Content = fr ? STR_INVERSER_56 : "Reverse";
            RowColFilterLabelTextBlock.Text = fr ? STR_FILTRE_LIGNES_COLONNES_34 : "Row/column filter:";
            RowsSelectLabelTextBlock.Text = fr ? STR_LIGNES_regex_35 : "Rows (regex):";
            WordPickerButton.Content = fr ? STR_PICKER_BTN_3 : "Picker";
            ColsRemoveLabelTextBlock.Text = fr ? STR_COLONNES_a_supprimer_37 : "Columns to remove:";
            RunCaButton.Content = fr ? STR_LANCER_CA_41 : "Run CA";
            // This tooltip uses inline literals in both branches. Most captions around it take
            // their fr text from STR_ constants instead.
            RunCaButton.ToolTip = fr ? "Calcule l'Analyse Factorielle des Correspondances (CA) puis affiche les onglets Concordancier, Co-occurrents et Spécificités." : "Compute Correspondence Analysis (CA) to refresh Concordance, Co-occurrences and Specificities.";
            // BuildIndexButton shows STR_INDEXER_42 whatever the flag is, while its tooltip below
            // still switches between two literals.
            BuildIndexButton.Content = STR_INDEXER_42;
            BuildIndexButton.ToolTip = fr ? "Extrait le contingency table (corpusalice.csv) et les fichiers byrow.csv / bycol.csv du corpus." : "Extract contingency table (R format) and byrow.csv / bycol.csv files from CWB index.";
            CwbImportGroupBoxHeader.Text = fr ? STR_PREANALYSE_OPTIONNELLE_57 : "Optional pre-analysis";
            CwbCorpusLabelTextBlock.Text = fr ? STR_CWB_CORPUS_59 : "CWB corpus:";
            RefreshCwbButton.Content = fr ? STR_ACTUALISER_53 : "Refresh";
            UseCwbAsInputButton.Content = fr ? STR_UTILISER_CWB_42 : "Use CWB";
            LimitStructLabelTextBlock.Text = fr ? STR_RESTREINDRE_A_UNE_STRUCTURE_56 : "Limit to structure:";
            LimitByAttrGroupBoxHeader.Text = fr ? STR_LIMITER_PAR_UNE_PROPRIETE_9 : "Limit by a property";
            LimitAttrLabelTextBlock.Text = fr ? STR_ATTRIBUT_14 : "Property:";
            LimitValueLabelTextBlock.Text = fr ? STR_VALEUR_46 : "Value:";
            LimitValuesHintTextBlock.Text = fr ? STR_VALEURS_SEPAREES_53 : "Separated values:";
            ExcludeLimitValuesCheckBox.Content = fr ? STR_EXCLURE_10 : "Exclude";
            PartFilterLabelTextBlock.Text = fr ? STR_FILTRE_41 : "Filter:";
            SelectAllPartsButton.Content = fr ? STR_TOUS_42 : "All";
            SelectAllPartsUnfilteredButton.Content = fr ? STR_TOUS_SANS_FILTRE_18 : "All (unfiltered)";
            ClearPartsSelectionButton.Content = fr ? STR_TOUTES_45 : "None";
            InvertPartsSelectionButton.Content = fr ? STR_INVERSER_56 : "Invert";
            CopyPartsSelectionButton.Content = fr ? STR_COPIER_53 : "Copy";
            CopyVisiblePartsButton.Content = fr ? STR_COPIER_FILTRE_23 : "Copy (filtered)";
            // Update count if parts are already populated
            UpdatePartsCount();
            // RunCurrentButton and RunCaButton both read "Run CA" in English. Their fr text comes
            // from two different constants, STR_LANCER_AFC_54 here and STR_LANCER_CA_41 above.
            CaGroupBoxHeader.Text = fr ? STR_ANALYSE_44 : "Analysis";
            RunCurrentButton.Content = fr ? STR_LANCER_AFC_54 : "Run CA";
            // The concordance group header and the concordance tab header further down both use
            // STR_CONCORDANCIER_43, with no language switch.
            ConcordanceGroupBoxHeader.Text = STR_CONCORDANCIER_43;
            CooccurrenceGroupBoxHeader.Text = "Co-occurrences";
            // SpecificitesGroupBoxHeader is assigned again lower down with the same constant and
            // literal, so its text ends up the same either way.
            SpecificitesGroupBoxHeader.Text = fr ? STR_SPECIFICITES_EN_CA_16 : "Specificities in CA";
            DhyperGroupBoxHeader.Text = "Hypergeometric test";
            SystemChecksGroupBoxHeader.Text = fr ? STR_DIAGNOSTIC_SYSTEME_15 : "System diagnostics";
            ConcordanceQueryLabelTextBlock.Text = fr ? STR_REQUETE_CONCORDANCE_EX_57 : "Concordance query:";
            LeftWindowLabelTextBlock.Text = fr ? STR_GAUCHE_28 : "Left:";
            RightWindowLabelTextBlock.Text = fr ? STR_DROITE_33 : "Right:";
            RunConcordanceButton.Content = fr ? STR_LANCER_CONCORDANCE_24 : "Run concordance";
            CoocQueryLabelTextBlock.Text = fr ? STR_REQUETE_COOCCURRENTS_EX_31 : "Co-occurrence query:";
            // RunCooccurrenceButton is reassigned in the co-occurrence network section to
            // STR_FILTRER_50 or "Apply". That later value is the caption left after the method
            // returns.
            RunCooccurrenceButton.Content = fr ? STR_LANCER_LES_COOCCURRENTS_31 : "Run co-occurrences";
            // RunSpecificitesButton is likewise reassigned further down, to
            // STR_LANCER_SPECIFICITES_15 or STR_COMPUTE_THE_SPECIFICITIES_16, and that value is
            // the one that stays.
            RunSpecificitesButton.Content = fr ? STR_LANCER_LES_SPECIFICITES_EN_CA_27 : "Run specificities in CA";
            RunCalibrationButton.Content = fr ? STR_DIAGNOSTIC_SYSTEME_15 : "System diagnostics";
            AnalysisOutputCaption.Text = fr ? STR_CONSOLE_DE_SORTIE_10 : "Output console";
            LogCopyButton.Content = fr ? STR_COPIER_53 : "Copy";
            LogClearButton.Content = fr ? STR_EFFACER_49 : "Clear";

            ConcordanceTabItem.Header = STR_CONCORDANCIER_43;
            CooccurrenceTabItem.Header = fr ? STR_COOCCURRENTS_43 : "Co-occurrences";
            SpecificitesTabItem.Header = fr ? STR_SPECIFICITES_EN_CA_16 : "Specificities in CA";
            AfcEnrichedTabItem.Header = fr ? STR_CA_puissance_2_46 : "CA ^ 2";
            CalibrationTabItem.Header = fr ? STR_DIAGNOSTIC_systeme_33 : "System diagnostics";
            // Calibration grid headers. Three switch on the flag; the details column keeps one
            // literal.
            CalibrationCheckColumn.Header = fr ? STR_STADE_39 : "Phase";
            CalibrationStatusColumn.Header = fr ? STR_ETAT_12 : "State";
            CalibrationDurationColumn.Header = fr ? STR_DUREE_15 : "Duration";
            CalibrationDetailsColumn.Header = "Details";
            ConcordanceStartColumn.Header     = fr ? STR_DEBUT_31 : "Start";
            ConcordanceEndColumn.Header       = fr ? STR_FIN_29 : "End";
            ConcordancePartitionColumn.Header = fr ? STR_PART_23 : "Part";
            // The grid's left and right headers take STR_GAUCHE_29 and STR_DROITE_34. These are
            // separate constants from STR_GAUCHE_28 and STR_DROITE_33, which the window-size
            // labels above use.
            ConcordanceLeftColumn.Header      = fr ? STR_GAUCHE_29 : "Left";
            ConcordanceKeywordColumn.Header   = fr ? STR_MOT_GRAPHIQUE_21 : "Keyword";
            ConcordanceAnnotationColumn.Header = "Annotation";
            ConcordanceRightColumn.Header     = fr ? STR_DROITE_34 : "Right";
            // Co-occurrences table columns
            CoocTokenColumn.Header = STR_COOCCURRENT_15;
            CoocCountColumn.Header = fr ? STR_NOMBRE_25 : "Count";
            // The fr branch reuses STR_FREQ_MIN_54, the constant of the min-frequency labels. The
            // English text, however, differs per control: "Frequency" here, "Min frequency:" on
            // the filter label below.
            CoocFrequencyColumn.Header = fr ? STR_FREQ_MIN_54 : "Frequency";
            CoocScoreColumn.Header = fr ? STR_SCORE_15 : "Score";
            CoocAvgDistColumn.Header = fr ? STR_DIST_PART_21 : "Avg dist";
            CoocFilterLabelTextBlock.Text = fr ? STR_FILTRE_41 : "Filter:";
            CoocMinFreqLabelTextBlock.Text = fr ? STR_FREQ_MIN_54 : "Min frequency:";
            CoocMinCountLabelTextBlock.Text = fr ? STR_N_MIN_32 : "Min count (f):";
            CoocMinScoreLabelTextBlock.Text = fr ? STR_SCORE_MIN_17 : "Min score:";
            CoocMaxShownLabelTextBlock.Text = fr ? STR_MAX_AFFICHES_19 : "Max shown:";
            CoocPlotMetricLabelTextBlock.Text = fr ? STR_METRIQUE_GRAPHIQUE_17 : "Plot metric:";
            CoocTabPoleLabel.Text = fr ? STR_POLE_38 : "Pole:";
            CoocTabRecursivityLabel.Text = fr ? STR_RECURSIVITE_EN_40 : "Co-occurrence net:";
            CoocApplyButton.Content = fr ? STR_FILTRER_50 : "Apply";
            ResultsPartitionLabel.Text = fr ? STR_PARTITION_45 : "Partition:";
            CoocTabPartitionLabel.Text = fr ? STR_PARTITION_45 : "Partition:";
            ConcTabPartitionLabel.Text = fr ? STR_PARTITION_45 : "Partition:";
            CoocCopyButton.Content = fr ? STR_COPIER_53 : "Copy";
            CoocGraphButton.Content = fr ? STR_GRAPHIQUE_21 : "Chart";
            // This is a chained assignment. The conditional is evaluated once, and both the
            // expander header and the button content receive that same string.
            CoocHelpButton.Content = CoocHelpExpander.Header = fr ? STR_MODE_D_EMPLOI_39 : "User guide";
            CoocHelpTextBlock.Text = fr ? STR_NDARTICLE_COOCCURRENTS_26 : "N.B.: Article-based analysis - each occurrence counted only once per article";

            // Specificities table columns
            SpecFormColumn.Header = fr ? STR_FORME_22 : "Form";
            SpecTermColumn.Header = STR_MOT_21;
            SpecFrequencyColumn.Header = fr ? STR_FREQUENCE_15 : "Frequency";
            SpecScoreColumn.Header = fr ? STR_SCORE_15 : "Score";
            // The signed and absolute score columns get the same header pair, so their headers are
            // identical in either language.
            SpecAbsScoreColumn.Header = fr ? STR_SCORE_15 : "Score";
            // Of the variance table's four headers, the axis and percentage ones are fixed
            // constants; only the eigenvalue and cumulative headers switch.
            VarianceDimColumn.Header = STR__AXE_46;
            VarianceEigenColumn.Header = fr ? STR_EIGENVALUE_47 : "Eigenvalue";
            VariancePercentColumn.Header = STR_VA_PERCENTAGE_48;
            VarianceAccumColumn.Header = fr ? STR_CUMULATIVE_12 : "Cumulative";
            RowsContribNameColumn.Header = fr ? STR_LIGNE_37 : "Row";
            RowsContribMassColumn.Header = fr ? STR_MASSE_38 : "Weight";
            RowsContribAxisColumn.Header = fr ? STR_AXE_43 : "Axis";
            // The value columns of the row and column contribution tables both use STR__AXE_86 in
            // the fr branch and "Score" in English.
            RowsContribValueColumn.Header = fr ? STR__AXE_86 : "Score";
            ColsContribNameColumn.Header = fr ? STR_COLONNE_19 : "Column";
            ColsContribMassColumn.Header = fr ? STR_MASSE_38 : "Weight";
            ColsContribAxisColumn.Header = fr ? STR_AXE_43 : "Axis";
            ColsContribValueColumn.Header = fr ? STR__AXE_86 : "Score";

            // Specificities panel
            XDimLabelTextBlock.Text = fr ? STR__AXE_9 : "X axis:";
            YDimLabelTextBlock.Text = fr ? STR__AXE_10 : "Y axis:";
            ZDimLabelTextBlock.Text = fr ? STR__AXE_11 : "Z axis:";
            ShowRowsCheckBox.Content = fr ? STR_LIGNES_52 : "Rows";
            ShowColsCheckBox.Content = fr ? STR_COLONNES_53 : "Columns";
            ShowLabelsCheckBox.Content = fr ? STR_ETIQUETTES_24 : "Labels";
            PointScaleLabelTextBlock.Text = fr ? STR_REDUCTION_46 : "Scale:";
            PointScaleSlider.ToolTip = fr ? STR_REDUIRE_OU_AGRANDIR_43 : "Shrink or enlarge items";
            ResetViewButton.Content = fr ? STR_REINITIALISER_56 : "Reset";
            // The 2D toggle keeps the same literal in both languages.
            Mode2DToggle.Content = "2D";

            // Toggle tooltips
            HistogramToggle.ToolTip = fr ? STR_HISTOGRAMME_37 : "Histogram";
            PieChartToggle.ToolTip = fr ? STR_GRAPHIQUE_CAMEMBERT_DE_24 : "Frequency pie chart for the part";
            PartsPieToggle.ToolTip = fr ? STR_GRAPHIQUE_CAMEMBERT_DE_25 : "Part distribution pie chart";
            FreqLineToggle.ToolTip = fr ? STR_GRAPHIQUE_EN_LIGNE_8 : "Line chart of the term's frequency across parts";

            // CA² tab - dynamic labels
            {
                // The Add button shows how many datasets _animDatasets holds at the time of this
                // call. For example, 3 stored datasets give "Add (3)" in English and none gives
                // plain "Add". FormattableString.Invariant formats the number with the invariant
                // culture, and the zero and non-zero cases take their fr text from different
                // constants.
                AddToSequenceButton.Content = _animDatasets.Count > 0
                    ? FormattableString.Invariant($"{(fr ? STR_AJOUTER_24 : "Add")} ({_animDatasets.Count})")
                    : (fr ? STR_AJOUTER_15 : "Add");
                AddToSequenceButton.ToolTip = fr
                    ? STR_AJOUTER_UNE_FREQUENCE_9
                   : "Add a CA dataset to the sequence";
                // The sequence controls that follow keep their own content, except the
                // interpolated button; only their tooltips are set.
                InterpolatedSequenceButton.Content = fr ? STR_INTERPOLE_5 : "Interpolated";
                InterpolatedSequenceButton.ToolTip = fr
                    ? STR_CALCULER_ET_AFFICHER_L_ANIMATION_27
                    : "Compute and display the CA+ animation (using current parameters)";
                PrevDatasetButton.ToolTip = fr
                    ? STR_DATASET_PRECEDENT_26
                    : "Previous dataset";
                NextDatasetButton.ToolTip = fr
                    ? STR_DATASET_SUIVANT_26
                    : "Next dataset";
                PlayPauseButton.ToolTip = fr
                    ? STR_LECTURE_PAUSE_44
                : "Play / pause the sequence in a loop";
                ClearSequenceButton.ToolTip = fr
                    ? STR_VIDER_LA_SEQUENCE_31
                    : "Clear the stored CA datasets";
                AnimSpeedSlider.ToolTip = fr
                    ? STR_VITESSE_D_EPHEMERERISATION_40
                    : "Animation speed: interpolation duration per step (100% → 4s, progressive acceleration)";
            }

            // Hypergeometric test panel
            DhyperTabItem.Header = STR_TABLE_22;
            DhyperQLabelTextBlock.Text = STR_q_39;
            DhyperMLabelTextBlock.Text = STR_M_0;
            DhyperNLabelTextBlock.Text = STR_N_46;
            DhyperKLabelTextBlock.Text = STR_k_46;
            // This inline literal pair is the same one used for RunDhyperMenuItem in the Analysis
            // menu, so the button and the menu entry read alike.
            RunDhyperButton.Content = fr ? "Diagnostic hypergéométrique de Lafon en 4 ligne" : "Hypergeometric diagnostics in 4 rows";
            // The result text is reset only while it starts with "Résultat" or "Result", compared
            // without case, which marks it as a placeholder in either language. Any other text,
            // such as a computed result that begins differently, is kept. The English reset value
            // "result" matches the check itself, so a later call can relabel it again.
            if (DhyperResultTextBlock.Text.StartsWith("R" + "\u00e9" + "sultat", StringComparison.OrdinalIgnoreCase)
                || DhyperResultTextBlock.Text.StartsWith("Result", StringComparison.OrdinalIgnoreCase))
            {
                DhyperResultTextBlock.Text = fr ? STR_default_4 : "result";
            }

            // FCA2 tables panel
            AxisContribExpanderHeader.Text = fr ? STR_AXES_E_PC_DEFINIES_PARLES_LIGNES_30 : "Axes defined by lines";
            // The hint depends on _lastFca at the moment of the call. Null gives the
            // not-yet-computed text; any other value gives the alternative constant or "TBD".
            AxisContribHintLabel.Text = _lastFca == null
                ? (fr ? STR_ANALYSE_A_FAIRE_EN_CA_29 : "None (not created in CA)")
                : (fr ? STR_A_REVOIR_7 : "TBD");
            ThematicListsExpanderHeader.Text = fr ? STR_LISTES_THEMATIQUES_16 : "Thematic lists";
            ThematicLoadButton.Content = fr ? STR_CHARGER_48 : "Load";
            ThematicSaveButton.Content = fr ? STR_ENREGISTRER_34 : "Save";
            ThematicCopyButton.Content = fr ? STR_COPIER_53 : "Copy";
            ThematicClearButton.Content = fr ? STR_EFFACER_49 : "Clear";
            ThematicLoadButton.ToolTip = fr
                ? STR_CHARGER_UN_TABLEAU_THEMATIQUE_18
                : "Load a thematic list (CSV)";
            ThematicSaveButton.ToolTip = fr
                ? STR_ENREGISTRER_UN_TABLEAU_THEMATIQUE_17
                : "Save the thematic list (CSV)";
            ThematicCopyButton.ToolTip = fr
                ? STR_COPIER_UN_TABLEAU_THEMATIQUE_19
                : "Copy the thematic list";
            ThematicClearButton.ToolTip = fr
                ? STR_EFFACER_UN_TABLEAU_THEMATIQUE_17
                : "Clear the thematic list";
            // The list name label is reset only while the thematic list text box is empty. Once
            // the box has text, whatever name is shown is left unchanged across calls.
            if (ThematicListTextBox.Text.Length == 0)
                ThematicListNameLabel.Text = fr ? STR_ACTIVE_LIST_9 : "Thematic list";

            // Concordance RCP panel
            ConcordancePartLabelTextBlock.Text = fr ? STR_PARTITION_45 : "Partition:";
            // This block runs only when the concordance combo already holds a sequence of strings
            // with at least one item. A null ItemsSource, an empty sequence or a source of another
            // element type skips it.
            if (ConcordancePartCombo.ItemsSource is System.Collections.Generic.IEnumerable<string> concParts &&
                concParts.Any())
            {
                // ToList makes a new list, so the first entry can be changed without writing into
                // the current source. Assigning that new list to ItemsSource makes the combo show
                // the change.
                var list = concParts.ToList();
                var firstRaw = list[0];
                // Only the first entry can be the "all parts" item, and only when it holds one of
                // the two known texts; partition names after it are never touched. For example,
                // with the flag set, ["All parts", "A", "B"] becomes [STR_ALL_PARTS_33, "A", "B"].
                if (firstRaw == "All parts" || firstRaw == STR_ALL_PARTS_33)
                    list[0] = fr ? STR_ALL_PARTS_33 : "All parts";
                // Replacing ItemsSource clears the selection, so the index is saved first and put
                // back afterwards. The index still points at the same item because the new list
                // keeps the original length and order.
                var savedIdx = ConcordancePartCombo.SelectedIndex;
                ConcordancePartCombo.ItemsSource = list;
                ConcordancePartCombo.SelectedIndex = savedIdx;
            }

            SpecificitesGroupBoxHeader.Text = fr ? STR_SPECIFICITES_EN_CA_16 : "Specificities in CA";
            SpecifWordLabelTextBlock.Text = fr ? STR_RADICAL_OU_MOT_42 : "Forms:";
            SpecifModeLabelTextBlock.Text = fr ? STR_MODE_27 : "Mode:";
            SpecifTabFormsLabel.Text = fr ? STR_RADICAL_OU_MOT_42 : "Forms:";
            SpecifTabModeLabel.Text = fr ? STR_MODE_27 : "Mode:";
            // Here the English side is the constant and the fr side is the literal "Calculer", the
            // reverse of most lines. The other Compute buttons below follow the same pattern.
            SpecifTabRunButton.Content = fr ? "Calculer" : STR_COMPUTE_21;
            // This runs after the tab bar's form and mode labels and its run button have been
            // relabeled, and before RunSpecificitesButton gets its final caption.
            SyncSpecifTabBarFromPanel();
            RunSpecificitesButton.Content = fr ? STR_LANCER_SPECIFICITES_15 : STR_COMPUTE_THE_SPECIFICITIES_16;
            SpecifFreqLabelTextBlock.Text = fr ? STR_MIN_FREQ_26 : "Min freq:";
            SpecifModeSimple.Content = STR_SIMPLE_19;
            SpecifModeMultiple.Content = "Multiple";
            SpecifModeMotif.Content = fr ? STR_MOTIF_10 : "Pattern";
            SpecifModeSimple.ToolTip = fr ? STR_UN_SEUL_TERME_38 : "A single full form (no wildcards).";
            SpecifModeMultiple.ToolTip = fr ? STR_PLUSIEURS_TERMES_SEPARES_46 : "Several full forms, separated by commas or semicolons.";
            SpecifModeMotif.ToolTip = fr ? STR_VOCABULAIRE_AYANT_UN_RADICAL_31 : "Wildcards allowed: * (any number of characters), ? (exactly one character). E.g. artifi*, *tion, ?ourt...";
            SpecifWordTextBox.ToolTip = fr ? STR_ACCEPTE_20 : "Exact form (simple mode). Accepts * and ? when the query has multiple forms or wildcard prefix.";
            SpecifTreeCloudButton.Content = "Word cloud";
            SpecifTreeCloudButton.ToolTip = fr ? STR_SELECTION_25 : "Show cloud for selection";
            SpecifCoocButton.Content = "Cooccurrence graph";
            SpecifCoocButton.ToolTip = fr ? STR_SELECTION_26 : "Cooccurrence graph for selection";
            FormesSpecifTabItem.Header = fr ? STR_SPECIFITES_formes_44 : "Form specificities";
            // The checkbox content and tooltip switch together; its checked state is not changed
            // here.
            ExcludePunctuationCheckBox.Content = fr ? STR_NE_PAS_PRENDRE_EN_COMPTE_38 : "Drop punctuation";
            ExcludePunctuationCheckBox.ToolTip = fr ? STR_IGNORER_LES_MOTS_PUREMENT_18 : "Filter word forms that consist only of punctuation marks (, ' - % + * etc.)";
            CoocPartLabel.Text = fr ? STR_PARTITION_45 : "Partition:";
            CoocPartCombo.ToolTip = fr ? STR_CHOIX_DE_LA_PARTITION_23 : "Partition for the cooccurrence network";
            // The partition combo gets a one-item list holding only the automatic entry, which is
            // then selected, if it has no source or no selected item. A source with items but no
            // selection is replaced as well. A combo that has both a source and a selection keeps
            // them.
            if (CoocPartCombo.SelectedItem == null || CoocPartCombo.ItemsSource == null)
            {
                CoocPartCombo.ItemsSource = new System.Collections.Generic.List<string> { fr ? STR_AUTO_9 : "(automatic)" };
                CoocPartCombo.SelectedIndex = 0;
            }
            CoocRecursivityLabel.Text = fr ? STR_RECURSIVITE_EN_40 : "Recursion:";
            CoocRecMinFreqLabel.Text = fr ? STR_MIN_FREQ_26 : "Min freq:";
            CoocLinkWidthCheckBox.Content = fr ? STR_LIENS_PAR_LARGEUR_23 : "Show links by width";
            RunCooccurrenceButton.Content = fr ? STR_FILTRER_50 : "Apply";
            CoocRecGraphButton.Content = fr ? STR_ou_GRAPHIQUE_47 : "or graphic";
            ConcordanceFrequencyLabel.Text = fr ? STR_FREQUENCE_15 : "Frequency";
            ConcordanceSpecificityButton.Content = fr ? STR_SCORE_15 : "Score";
            ConcTreeCloudMenuItem.Header = fr ? "R" + "\u00e9" + "sultat du concordancier" : "Concordance as a cloud";
            ConcSpecifMenuItem.Header = fr ? STR_RESULTAT_COMME_UN_TABLEAU_RADICALES_AG_DES_cooccurren_38 : "Concordance as a table (grouped by lemma)";
            ConcCoocMenuItem.Header = fr ? STR_RESULTAT_DES_COOCCURRENCES_31 : "Concordance as a co-occurrence network";
            FormesSpecifPartLabel.Text = fr ? STR_PARTITION_45 : "Partition:";
            FormesSpecifRunButton.Content = fr ? "Calculer" : STR_COMPUTE_21;
            // FormesSpecifExportButton and the other Export buttons further down show
            // STR_EXPORTER_7 in both languages.
            FormesSpecifExportButton.Content = STR_EXPORTER_7;
            FSTermColumn.Header = fr ? STR_FORME_22 : "Form";
            FSFreqColumn.Header = fr ? STR_FREQUENCE_15 : "Frequency";
            FSScoreColumn.Header = fr ? STR_SCORE_15 : "Score";
            FSSigneColumn.Header = fr ? STR_SIGNE_15 : "Sign";

            // Specificity forms list panel (isolation buttons)
            FormesSpecifShowButton.Content = fr ? STR_AFFICHER_48 : "Show";
            FormesSpecifShowButton.ToolTip = fr
                ? STR_AFFICHER_LE_NUAGE_DE_LA_SELECTION_12
                : STR_SHOW_A_CLOUD_OF_THE_SELECTION_5;
            // From here on, many buttons take both their fr and their English captions from
            // constants; the English side is no longer always an inline literal.
            FormesSpecifIsolateButton.Content = fr ? STR_ISOLER_35 : STR_ISOLATE_27;
            FormesSpecifIsolateButton.ToolTip = fr
                ? STR_ISOLER_LES_MOTS_SELECTIONNES_DU_CORPUS_42
                : STR_ISOLATE_THE_SELECTED_TOKENS_FROM_THE_CORPUS_7;
            FormesSpecifClearButton.Content = fr ? STR_EFFACER_51 : STR_CLEAR_33;
            FormesSpecifClearButton.ToolTip = fr
                ? STR_SUPPRIMER_L_ISOLEMENT_ET_REAFFICHER_LE_CORPUS_COMPLET_29
                : STR_REMOVE_ISOLATION_AND_RESTORE_THE_FULL_CORPUS_5;

            // Cloud right panel - Buttons
            LexicalTablesButton.Content = fr ? STR_TABLEAUX_LEXICAUX_30 : STR_LEXICAL_VIEW_20;
            LexicalTablesButton.ToolTip = fr
                ? STR_CREER_UN_TABLEAU_UNIQUE_A_PARTIR_DE_LA_SELECTION_14
                : "Create the 'Lexical' dataset from the current selection (or all if none)";
            DuplicateCloudButton.Content = fr ? STR_DUPLIQUER_44 : "Duplicate";
            DuplicateCloudButton.ToolTip = fr
                ? STR_DUPLIQUER_CE_NUAGE_DANS_UN_NOUVEAU_LAYER_23
                : "Duplicate this word cloud into a new layer";
            DocsPaneHint.Text = fr ? STR_SELECTIONNER_UN_TERME_DANS_UN_UNKN_HHH_10 : "Select a term in a clustergram, or a cooccurrent in a network";
            // Called after the documents pane hint has been given its new text and before the pin
            // and add buttons are relabeled.
            UpdateDocumentsColumn();
            PinCloudButton.Content = fr ? STR_EPINGLER_15 : STR_PIN_29;
            PinCloudButton.ToolTip = fr ? STR_EPINGLER_LA_VUE_COURANTE_DANS_UN_HHH_32 : "Pin the current view into a layer";
            AddCloudButton.Content = fr ? STR_AJOUTER_SELECTION_11 : STR_ADD_SELECTION_9;
            AddCloudButton.ToolTip = fr ? STR_AJOUTER_LA_VUE_COURANTE_COMME_UN_NOUVEL_HHH_25 : "Add the current view as a new layer";
            CloudLayersToggle.ToolTip = fr
                ? STR_ENCERCLER_ET_ANNOTER_LES_LAYERS_D_UN_MEME_DOC_36
                : "Circle and annotate layers of the same document";
            AlignAllLayersButton.Content = fr ? STR_ALIGNER_TOUT_16 : STR_ALIGN_ALL_20;
            AlignAllLayersButton.ToolTip = fr ? STR_RECENTRER_TOUS_LES_LAYERS_CURRENT_DOC_12 : "Recenter all layers of the current document";
            ClearLayersButton.Content = fr ? STR_EFFACER_51 : STR_CLEAR_33;
            CloudLayersEmptyHint.Text = fr ? STR_SELECTIONNER_UN_TERME_DANS_UN_UNKN_OPP_10 : "Select a term in a clustergram";
            // Called once the cloud layer captions and the empty-layers hint have been set.
            UpdateCloudLayersHeader();

            // Lexical rectangular view - Buttons
            LexicalUpdateCaButton.Content = fr ? STR_MISE_A_JOUR_CA_18 : STR_UPDATE_CA_20;
            LexicalUpdateCaButton.ToolTip = fr
                ? STR_RELANCER_LE_CA_AVEC_LE_TABLEAU_COURANT_33
                : STR_RERUN_THE_CA_WITH_THE_CURRENT_TABLEAU_22;
            LexicalInterpolateButton.Content = fr ? STR_INTERPOLER_44 : STR_INTERPOLATE_38;
            LexicalInterpolateButton.ToolTip = fr
                ? STR_AFFICHER_L_ANIMATION_DE_TRANSITION_VERS_LE_CA_29
                : "Show the transition animation to the new CA result";

            ///region Cloud - Lexical

            LexicalCheckSelectedButton.Content = fr ? STR_COCHER_42 : STR_CHECK_23;
            LexicalCheckSelectedButton.ToolTip = fr
                ? STR_COCHER_TOUTES_LES_LIGNES_DECOCHEES_SELECTIONNEES_42
                : "Check all unchecked selected rows";
            LexicalUncheckSelectedButton.Content = fr ? STR_DECOCHER_38 : STR_UNCHECK_30;
            LexicalUncheckSelectedButton.ToolTip = fr
                ? STR_DECOCHER_TOUTES_LES_LIGNES_COCHEES_SELECTIONNEES_38
                : "Uncheck all checked selected rows";

            // Tab 'Cloud - Lexical' - contrôles manuels row/column (version RCP complète)
            LexicalColumnsLabel.Text         = fr ? STR_UNKN_COLONNES_UNKN_MOTIFS_25 : "Columns: patterns and cols to remove";
            LexicalRowsRegexLabel.Text       = fr ? STR_LIGNES_UNKN_MOTIFS_8 : "Rows: patterns";
            LexicalRowsAddButton.Content     = fr ? STR_AJOUTER_15 : "Add";
            LexicalRowsRemoveButton.Content  = fr ? STR_SUPPRIMER_12 : "Remove";
            LexicalColsRegexLabel.Text       = fr ? STR_COLONNES_a_retirer_38 : "Cols to remove:";
            LexicalColsAddButton.Content     = fr ? STR_AJOUTER_15 : "Add";
            LexicalColsRemoveButton.Content  = fr ? STR_SUPPRIMER_12 : "Remove";
            CloudLexicalGrid.ToolTip         = fr ? STR_CLIQUER_SUR_COLONNE_39 : "Click the active column header to check/uncheck all rows";
            // Refreshed after the lexical row and column controls and the grid tooltip have been
            // set.
            UpdateLexicalSelectionLabel();

            ///endregion Cloud - Lexical

            ///region COOC gene

            GeneralizedCoocTabItem.Header = fr ? STR_COOCCURRENTS_generalisees_45 : "Generalized cooc's";

            // Labels of the generalized co-occurrence tab. The left and right labels reuse
            // STR_GAUCHE_28 and STR_DROITE_33, the same constants as the concordance window
            // labels.
            GenCoocNbMotsLabel.Text = fr ? STR_n_26 : "n words";
            GenCoocGaucheLabel.Text = fr ? STR_GAUCHE_28 : "Left";
            GenCoocDroiteLabel.Text = fr ? STR_DROITE_33 : "Right";
            GenCoocFreqMinLabel.Text = fr ? STR_FREQ_MIN_54 : "Min frequency:";
            GenCoocFilterCheck.Content = fr ? STR_OMETTRE_DE_lAFFICHAGE_38 : "Discard first n words";

            GenCoocCalculerButton.Content = fr ? "Calculer" : STR_COMPUTE_21;
            GenCoocWordListExpanderHeader.Text = fr ? STR_LISTE_DE_MOTS_DIMENSION_9 : "Word list (axis dimension)";
            GenCoocWordListHint.Text = fr ? STR_MODIFIEE_EN_TEMPS_REEL_25 : STR_EDITED_IN_REAL_TIME_20;

            // Both export buttons of this tab, and the three Export buttons just below, show one
            // constant each, whatever the flag.
            GenCoocExportTabButton.Content = STR_EXPORTER_EN_TAB_22;
            GenCoocExportGdfButton.Content = STR_EXPORTER_EN_GDF_23;

            ExportConcordanceButton.Content = STR_EXPORTER_7;
            ExportSpecifButton.Content = STR_EXPORTER_7;
            CoocExportButton.Content = STR_EXPORTER_7;

            // Menu Fichier
            ExportProjectMenuItem.Header = fr ? STR_EXPORTER_LE_PROJET_19 : "Export project";
            ImportProjectMenuItem.Header = fr ? STR_IMPORTER_LE_PROJET_18 : "Import project";
            ImportAstartexMenuItem.Header = fr
                ? STR_IMPORTER_LES_LISTES_THEMATIQUES_AST_tex_18
                : "Import thematic lists (AST TeX)";
            ImportLexicoMenuItem.Header = fr ? STR_IMPORTER_LA_LEXICO_table_14 : "Import lexical table";

            ///region UI STANDARD DE WINDOWS

            // ---- MENU FICHIER ----
            FileMenu.Header = fr ? STR_FICHIER_16 : "File";
            OpenFileMenuItem.Header = fr ? STR_OUVRIR_11 : "Open";
            CreateLexTableMenuItem.Header = fr ? STR_CREER_TABLEAUX_LEXICAUX_27 : "Create lexical table";
            ImportTxtMenuItem.Header = fr ? STR_IMPORTER_TXT_ANNOTES_14 : "Import annotated TXT";
            ImportXmlMenuItem.Header = fr ? STR_IMPORTER_XML_15 : "Import XML";
            ImportAlcesteMenuItem.Header = fr ? STR_IMPORTER_UN_FICHIER_AVEC_CORPUS_14 : "Import a Iramuteq corpus file";
            ImportTreeTaggerDirMenuItem.Header = fr ? STR_IMPORTER_LE_DOSSIER_D_IMPORTS_DE_CE_PC_21 : "Import imports folder";
            // The tree cloud menu item, like the Corpus menu header below, uses a fixed constant
            // in both languages.
            TreeCloudMenuItem.Header = STR_TIRAGE_DE_MOTS_SELECTION_31;
            CleanerMenuItem.Header = fr ? STR_NETTOYEUR_DE_TEXTE_27 : "Text cleaner";

            // ---- MENU CORPUS ----
            CorpusMenu.Header = STR_CORPUS_4;
            CorpusInfoMenuItem.Header = fr ? STR_INFORMATIONS_23 : "Corpus info";
            BuildIndexMenuItem.Header = fr ? STR_INDEXER_43 : "Index corpus";
            // The refresh menu item uses STR_ACTUALISER_131, a different constant from the
            // STR_ACTUALISER_53 used by RefreshCwbButton.
            RefreshCwbMenuItem.Header = fr ? STR_ACTUALISER_131 : "Refresh CWB data";
            UseCwbMenuItem.Header = fr ? STR_UTILISER_es_result_39 : "Use CWB result as input";

            // ---- MENU ANALYSE ----
            AnalysisMenu.Header = fr ? STR_ANALYSE_44 : "Analysis";
            RunDemoCaMenuItem.Header = fr ? STR_LANCER_DEMO_CA_28 : "Run demo CA";
            RunMergedDemoCaMenuItem.Header = fr ? STR_LANCER_DEMO_CA_MERGE_36 : "Run demo CA (merged)";
            RunCurrentCaMenuItem.Header = fr ? STR_LANCER_AFC_54 : "Run CA";
            RunConcordanceMenuItem.Header = fr ? STR_LANCER_CONCORDANCE_24 : "Run concordance";
            RunCoocMenuItem.Header = fr ? STR_LANCER_LES_COOCCURRENTS_31 : "Run co-occurrences";
            RunSpecifMenuItem.Header = fr ? STR_LANCER_LES_SPECIFICITES_EN_CA_32 : "Run specificities in CA";
            RunChecksMenuItem.Header = fr ? STR_DIAGNOSTIC_SYSTEME_15 : "System diagnostics";
            RunDhyperMenuItem.Header = fr ? "Diagnostic hypergéométrique de Lafon en 4 ligne" : "Hypergeometric diagnostics in 4 rows";

            // ---- MENU AFFICHAGE ----
            ViewMenu.Header = fr ? STR_AFFICHAGE_12 : "View";
            CoocGraphMenuItem.Header = fr ? STR_GRAPHIQUE_COOCCURRENTS_6 : "Co-occurrences chart";
            WordDistributionMenuItem.Header = fr ? STR_DISTRIBUTION_DES_MOTS_8 : "Word distribution";
            WordTopologyMenuItem.Header = fr ? STR_TOPOLOGIE_WORD_EN_CA_9 : "Word topology in CA";
            SpecifWindowMenuItem.Header = fr ? STR_SPECIFICITES_EN_CA_FENETRE_13 : "Specificities in CA window";
            CorpusTextMenuItem.Header = fr ? STR_TEXTE_DU_CORPUS_41 : "Corpus text";
            AnnotationsMenuItem.Header = fr ? STR_ANNOTATIONS_35 : "Annotations";
            GenCoocMenuItem.Header = fr ? STR_RESEAU_DE_GENCOOC_12 : "genCooc network";
            CoocFilterListMenuItem.Header = fr ? STR_ETUDE_DE_L_IMPACT_EN_CA_VIA_COOCCURRENTS_22 : "Impact study of a cooccurrents list";
            FilteredWordsMenuItem.Header = fr ? STR_LISTE_DES_MOTS_FILTRES_13 : "Filtered words list";
            PlotsDataMenuItem.Header = fr ? STR_DONNEES_DES_GRAPHIQUES_20 : "Plots data";
            ResetPlotViewMenuItem.Header = fr ? STR_REINITIALISER_LA_VUE_DES_GRAPHIQUES_23 : "Reset plot view";

            // Other regions of the window are relabeled by their own Apply…Language methods, each
            // given the same flag. RebuildTerminal is placed directly after ApplyTerminalLanguage,
            // so the rebuild happens once the terminal's language call has returned.
            ApplyTerminalLanguage(fr);
            RebuildTerminal();
            ApplyWorkspacesLanguage(fr);
            ApplyCloudLanguage(fr);
            ApplyPartitionLanguage(fr);
            ApplySegmentsLanguage(fr);
            ApplyDiversityLanguage(fr);
            // ApplyTestMarks receives the same flag and ends this group of delegated calls. The
            // group sits between the View menu block and the Help menu block.
            ApplyTestMarks(fr);

            // ---- MENU AIDE ----
            HelpMenu.Header = STR_AIDE_9;
            HelpCoocMenuItem.Header = fr ? STR_MODE_D_EMPLOI_39 : "User guide";
            HelpSpecifMenuItem.Header = fr ? STR_USING_SPECIFICITIES_8 : "Specificities";
            HelpGenCoocMenuItem.Header = fr ? STR_USING_GENCOOC_8 : "GenCooc";
            AboutMenuItem.Header = fr ? STR_A_PROPOS_8 : "About";
            CreditsMenuItem.Header = fr ? STR_CREDITS_8 : "Credits";

            ///endregion UI STANDARD DE WINDOWS
            ApplyUpdatesLanguage(fr);

            // Tooltips for new icon buttons
            ColsRegexAddBtn.ToolTip      = fr ? "Ajouter un motif à la liste des colonnes" : "Add pattern to column list";
            ColsRegexRemoveBtn.ToolTip   = fr ? "Supprimer le motif sélectionné"            : "Remove selected pattern";
            ColsRegexTextBox.ToolTip     = fr ? "Motifs de colonnes (un par ligne)"          : "Column patterns (one per line)";
            RowsSelectTextBox.ToolTip    = fr ? "Motifs de lignes — tronquer le tableau RCP" : "Row patterns — trims the RCP table";
            ColsRemoveTextBox.ToolTip    = fr ? "Motifs de colonnes a retirer"               : "Column patterns to remove";
            // The theme toggle only gets a tooltip here; the theme it shows is not read or changed
            // by this method.
            ThemeToggleButton.ToolTip    = fr ? "Basculer entre thème sombre et clair"       : "Toggle dark / light theme";

        }
}
