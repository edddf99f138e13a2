/*
 * A WPF window collects tree-cloud options from its controls and checks them. It builds a
 * TreeCloudRequest, passes it to the injected ITreeCloudService, then lists the files produced and
 * opens the SVG. Control values go to a JSON file in the user's application-data folder. They are
 * loaded once during construction and saved when the window closes and after each successful run.
 * The input-type combo box decides whether the window and step boxes are editable. Failures while
 * loading or saving settings, or while opening the output, are swallowed so they cannot interrupt
 * generation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TextObserver.Core.TreeCloud;

namespace TextObserver.Wpf;

public partial class TreeCloudWindow : Window
{
	/// <summary>
	/// Snapshot of the window's controls as stored in JSON. The index properties hold combo-box
	/// positions, not the values shown. Keys missing from the file keep these initializer defaults
	/// when deserialized.
	/// </summary>
	private sealed class TreeCloudUiSettings
	{
		public string? OutputDirectory { get; set; }

		public int InputTypeIndex { get; set; }

		public int Taxa { get; set; } = 30;

		public int WindowSize { get; set; } = 10;

		public int StepSize { get; set; } = 2;

		public bool RemoveStopwords { get; set; } = true;

		public string? StopwordsPath { get; set; }

		public string? LocatePattern { get; set; }

		public int FormulaIndex { get; set; } = 2;

		public int ColorIndex { get; set; }

		public bool ExportPdf { get; set; }

		public bool ExportJpeg { get; set; } = true;

		public int JpegQuality { get; set; } = 95;
	}

	private readonly ITreeCloudService _treeCloudService;
	private readonly string _language;
	private readonly string _settingsPath;
	/// <summary>
	/// Set only by the constructor that takes a pole word; otherwise it stays unset and reaches the
	/// request as OutputBaseName.
	/// </summary>
	private string _poleWord;

	public TreeCloudWindow(ITreeCloudService treeCloudService, string language)
	{
		_treeCloudService = treeCloudService;
		_language = language;
		_settingsPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"TextualObserver",
			"tree-cloud-ui.json");
		// Controls exist only after InitializeComponent. The temp-folder output path is set before
		// loading so that a saved non-blank directory can replace it.
		InitializeComponent();
		OutputDirTextBox.Text = Path.Combine(Path.GetTempPath(), "TextualObserver", "TreeCloudOutputs");
		LoadSettingsSafe();
		// Runs after loading because the restored input-type index decides whether window and step
		// are enabled.
		ApplyInputTypeUi();
		// Saving on close keeps the last typed values even when no run succeeded.
		Closing += (_, _) => SaveSettingsSafe();
	}

	/// <summary>
	/// Contexts file (<c>{poleWord}.txt</c>): constituency input and pole word in title.
	/// </summary>
	public TreeCloudWindow(ITreeCloudService treeCloudService, string language, string contextsFilePath, string poleWord)
		: this(treeCloudService, language)
	{
		InputPathTextBox.Text = contextsFilePath;
		// Runs after the base constructor, so this forces index 0 (Text input) even if the saved
		// settings chose another type.
		InputTypeComboBox.SelectedIndex = 0;
		ApplyInputTypeUi();
		_poleWord = poleWord;
		// A blank pole word keeps the title defined for the window.
		Title = string.IsNullOrWhiteSpace(poleWord) ? Title : "Tree Cloud — " + poleWord;
	}

	/// <summary>
	/// Maps the label of the selected item to a stopword-language constant. No selection or an
	/// unknown label falls back to the language passed to the constructor.
	/// </summary>
	private string SelectedStopwordsLanguage() =>
		(StopwordsLanguageComboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString() switch
		{
			"Automatic" => TreeCloudStopwordLanguages.Automatic,
			"English" => TreeCloudStopwordLanguages.English,
			"French" => TreeCloudStopwordLanguages.French,
			"Italian" => TreeCloudStopwordLanguages.Italian,
			"Spanish" => TreeCloudStopwordLanguages.Spanish,
			"Portuguese" => TreeCloudStopwordLanguages.Portuguese,
			_ => _language
		};

	private void LoadSettingsSafe()
	{
		try
		{
			if (!File.Exists(_settingsPath))
			{
				return;
			}

			var json = File.ReadAllText(_settingsPath);
			var settings = JsonSerializer.Deserialize<TreeCloudUiSettings>(json);
			if (settings == null)
			{
				return;
			}

			if (!string.IsNullOrWhiteSpace(settings.OutputDirectory))
			{
				OutputDirTextBox.Text = settings.OutputDirectory;
			}

			// Clamped to the three indices that Run_Click maps to input types, so a stored 5
			// becomes 2.
			InputTypeComboBox.SelectedIndex = Math.Clamp(settings.InputTypeIndex, 0, 2);
			// Stored zero or negative counts become 1, so a stored taxa of 0 shows as 1.
			TaxaTextBox.Text = Math.Max(1, settings.Taxa).ToString();
			WindowTextBox.Text = Math.Max(1, settings.WindowSize).ToString();
			StepTextBox.Text = Math.Max(1, settings.StepSize).ToString();
			RemoveStopwordsCheckBox.IsChecked = settings.RemoveStopwords;
			StopwordsPathTextBox.Text = settings.StopwordsPath ?? string.Empty;
			LocatePatternTextBox.Text = settings.LocatePattern ?? string.Empty;
			// Keeps stored indices inside the item lists, in case the file holds a position the
			// combo box no longer has.
			FormulaComboBox.SelectedIndex = Math.Clamp(settings.FormulaIndex, 0, FormulaComboBox.Items.Count - 1);
			ColorComboBox.SelectedIndex = Math.Clamp(settings.ColorIndex, 0, ColorComboBox.Items.Count - 1);
			ExportPdfCheckBox.IsChecked = settings.ExportPdf;
			ExportJpegCheckBox.IsChecked = settings.ExportJpeg;
			// A stored 150 shows as 100, and 0 shows as 1.
			JpegQualityTextBox.Text = Math.Clamp(settings.JpegQuality, 1, 100).ToString();
		}
		catch
		{
			// Ignore broken UI settings files.
		}
	}

	private void SaveSettingsSafe()
	{
		try
		{
			// File.WriteAllText does not create folders, so the settings directory is made first.
			Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
			// Text that cannot be parsed falls back to the same defaults as the class
			// initializers. Parsed values are stored as typed, so "0" is saved and only raised to
			// 1 on the next load.
			var settings = new TreeCloudUiSettings
			{
				OutputDirectory = OutputDirTextBox.Text,
				InputTypeIndex = InputTypeComboBox.SelectedIndex,
				Taxa = int.TryParse(TaxaTextBox.Text, out var t) ? t : 30,
				WindowSize = int.TryParse(WindowTextBox.Text, out var w) ? w : 10,
				StepSize = int.TryParse(StepTextBox.Text, out var s) ? s : 2,
				RemoveStopwords = RemoveStopwordsCheckBox.IsChecked == true,
				StopwordsPath = string.IsNullOrWhiteSpace(StopwordsPathTextBox.Text) ? null : StopwordsPathTextBox.Text.Trim(),
				LocatePattern = string.IsNullOrWhiteSpace(LocatePatternTextBox.Text) ? null : LocatePatternTextBox.Text.Trim(),
				FormulaIndex = FormulaComboBox.SelectedIndex,
				ColorIndex = ColorComboBox.SelectedIndex,
				ExportPdf = ExportPdfCheckBox.IsChecked == true,
				ExportJpeg = ExportJpegCheckBox.IsChecked == true,
				JpegQuality = int.TryParse(JpegQualityTextBox.Text, out var q) ? q : 95
			};
			var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
			File.WriteAllText(_settingsPath, json);
		}
		catch
		{
			// UI settings should never block generation.
		}
	}

	private void BrowseInput_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog
		{
			Filter = "Contexts Files (*.txt;*.docx;*.doc)|*.txt;*.docx;*.doc|Text Files (*.txt)|*.txt|Word Documents (*.docx;*.doc)|*.docx;*.doc|All Files (*.*)|*.*"
		};
		if (dialog.ShowDialog() == true)
		{
			InputPathTextBox.Text = dialog.FileName;
			var ext = Path.GetExtension(dialog.FileName);
			// Word documents switch the input type to index 2. Other extensions leave the current
			// type as it is.
			if (string.Equals(ext, ".doc", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(ext, ".docx", StringComparison.OrdinalIgnoreCase))
			{
				InputTypeComboBox.SelectedIndex = 2; // Corpus + Context Phrase with ID
			}
		}
	}

	private void BrowseOutput_Click(object sender, RoutedEventArgs e)
	{
		// The WinForms dialog is disposable, hence the using declaration.
		using var dialog = new System.Windows.Forms.FolderBrowserDialog
		{
			UseDescriptionForTitle = true,
			Description = "Select output directory"
		};

		if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			OutputDirTextBox.Text = dialog.SelectedPath;
		}
	}

	private void BrowseStopwords_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog
		{
			Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*"
		};
		if (dialog.ShowDialog() == true)
		{
			StopwordsPathTextBox.Text = dialog.FileName;
		}
	}

	private void InputTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		ApplyInputTypeUi();
	}

	private void ApplyInputTypeUi()
	{
		// The handler can run before these controls are assigned, for example while
		// InitializeComponent sets an initial selection.
		if (WindowTextBox == null || StepTextBox == null)
		{
			return;
		}

		// Only text input (index 0) uses the window and step sizes.
		var isOccurrencesMode = InputTypeComboBox.SelectedIndex == 0;
		WindowTextBox.IsEnabled = isOccurrencesMode;
		StepTextBox.IsEnabled = isOccurrencesMode;
	}

	private async void Run_Click(object sender, RoutedEventArgs e)
	{
		// Disabling the button stops a second run from starting while GenerateAsync is awaited.
		// The finally block turns it back on on every path.
		RunButton.IsEnabled = false;
		ProgressBar.Visibility = Visibility.Visible;
		OutputTextBox.Clear();

		try
		{
			var french = MainWindow.IsFrenchUiStatic();
			var input = InputPathTextBox.Text?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(input))
			{
				OutputTextBox.Text = french
					? "Veuillez selectionner un fichier contextes."
					: "Please select an input contexts file.";
				return;
			}

			var outputDir = OutputDirTextBox.Text?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(outputDir))
			{
				OutputTextBox.Text = french
					? "Veuillez choisir un dossier de sortie."
					: "Please choose an output directory.";
				return;
			}

			var inputTypeIndex = InputTypeComboBox.SelectedIndex;
			// Any index outside 0 to 2, including -1 for no selection, is treated as text input.
			TreeCloudInputType inputType = inputTypeIndex switch
			{
				0 => TreeCloudInputType.Text,
				1 => TreeCloudInputType.Concordance,
				2 => TreeCloudInputType.UnitexHtmlConcordance,
				_ => TreeCloudInputType.Text
			};

			// Taxa is the only numeric field that rejects bad input. Window, step and JPEG quality
			// fall back to defaults instead.
			if (!int.TryParse(TaxaTextBox.Text, out var taxa) || taxa <= 0)
			{
				OutputTextBox.Text = french
					? "Le nombre de taxa doit etre un entier positif."
					: "Taxa must be a positive integer.";
				return;
			}

			// For example, "abc" or "-3" becomes 10.
			if (!int.TryParse(WindowTextBox.Text, out var window) || window <= 0)
			{
				window = 10;
			}

			if (!int.TryParse(StepTextBox.Text, out var step) || step <= 0)
			{
				step = 2;
			}

			// Only a lower bound is checked here, so "0" becomes 95.
			if (!int.TryParse(JpegQualityTextBox.Text, out var jpegQuality) || jpegQuality <= 0)
			{
				jpegQuality = 95;
			}

			// Formula and colour mode are passed as the labels shown in the combo boxes. "Locate"
			// is compared ordinally, so it must match that label exactly.
			var formula = (FormulaComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "NS";
			var colorMode = (ColorComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Phrase ID";
			var locatePattern = string.IsNullOrWhiteSpace(LocatePatternTextBox.Text) ? null : LocatePatternTextBox.Text.Trim();
			if (string.Equals(colorMode, "Locate", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(locatePattern))
			{
				OutputTextBox.Text = french
					? "Le mode couleur Locate requiert un motif Locate."
					: "Color=Locate requires a Locate pattern.";
				return;
			}

			// Text fields are trimmed, and blank stopword and locate paths are sent as null.
			var request = new TreeCloudRequest(
				InputPath: input,
				InputType: inputType,
				WindowSize: window > 0 ? window : 10,
				StepSize: step > 0 ? step : 2,
				NumberOfTaxa: taxa > 0 ? taxa : 30,
				RemoveStopwords: RemoveStopwordsCheckBox.IsChecked == true,
				Language: SelectedStopwordsLanguage(),
				StopwordsPath: string.IsNullOrWhiteSpace(StopwordsPathTextBox.Text) ? null : StopwordsPathTextBox.Text.Trim(),
				LocatePattern: locatePattern,
				Formula: formula,
				ColorMode: colorMode,
				OutputDirectory: outputDir,
				ExportPdf: ExportPdfCheckBox.IsChecked == true,
				ExportJpeg: ExportJpegCheckBox.IsChecked == true,
				JpegQuality: jpegQuality > 0 ? jpegQuality : 95,
				OutputBaseName: _poleWord);

			// The await resumes on the UI thread, so the output box can be written directly
			// afterwards.
			var result = await _treeCloudService.GenerateAsync(request);
			// The PDF and JPEG lines appear only when the service returned a non-blank path for
			// them.
			OutputTextBox.Text =
				(french ? "Succes." : "Success.") + Environment.NewLine +
				(french ? "SVG: " : "SVG: ") + result.SvgPath + Environment.NewLine +
				(french ? "Newick: " : "Newick: ") + result.NewickPath + Environment.NewLine +
				(string.IsNullOrWhiteSpace(result.PdfPath)
					? string.Empty
					: (french ? "PDF: " : "PDF: ") + result.PdfPath + Environment.NewLine) +
				(string.IsNullOrWhiteSpace(result.JpegPath)
					? string.Empty
					: (french ? "JPEG: " : "JPEG: ") + result.JpegPath + Environment.NewLine);

			TryOpen(result.SvgPath);
			// Saved only after success, so a failed run does not store its values until the window
			// closes.
			SaveSettingsSafe();
		}
		catch (Exception ex)
		{
			// Only the exception message is shown. The button and progress bar are still reset in
			// finally.
			OutputTextBox.Text = (MainWindow.IsFrenchUiStatic() ? "Echec: " : "Failed: ") + Environment.NewLine + ex.Message;
		}
		finally
		{
			ProgressBar.Visibility = Visibility.Collapsed;
			RunButton.IsEnabled = true;
		}
	}

	/// <summary>
	/// Opens the file in its associated application through the shell. A missing file or a launch
	/// error is skipped silently.
	/// </summary>
	private static void TryOpen(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = path,
					UseShellExecute = true
				});
			}
		}
		catch
		{
			// Opening is best-effort.
		}
	}
}
