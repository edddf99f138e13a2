/*
 * Drills into one part of a partition, and separately computes and shows specificities for a
 * partition. DrillInto loads the fine corpus, adds a filter for the part to the current drill path
 * and picks a sub-variable. It then builds and materializes the filtered table in the background
 * and runs a correspondence analysis on it. Results are cached by path and variable, and the
 * previous level is pushed onto _drillStack before the new one is shown. EnsureSpecifResultAsync
 * builds, exports and analyses an index only when _lastSpecifResult is null, then renders the
 * selected part.
 */
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TextObserver.Bridge;
using TextObserver.Core;
using static TextObserver.Core.PartitionDrillDown;
using Color = System.Windows.Media.Color;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
namespace TextObserver.Wpf;
public partial class MainWindow : Window
{
	private async Task DrillInto(string part, string variable)
	{
		// Returns at once while another drill is running, or when the current level's variable
		// equals the KN sentinel, so overlapping drills and drilling past that level both do
		// nothing.
		if (_drillBusy || (_drillCurrent != null && _drillCurrent.Variable == Loc.Instance.KN()))
		{
			return;
		}
		bool fr = IsFrenchUi();
		string source = ResolveCorpusTextSource(InputPathTextBox.Text, false);
		// This check runs before _drillBusy is set, so returning here needs no cleanup from the
		// finally block.
		if (string.IsNullOrWhiteSpace(source))
		{
			SetStatus(fr ? Loc.Instance.aGL() : Loc.Instance.aGk());
			return;
		}
		_drillBusy = true;
		HideDrillHint();
		ShowLoadingOverlay(fr ? (Loc.Instance.aGM() + part + Loc.Instance.aFF()) : (Loc.Instance.aGl() + part + Loc.Instance.aFE()));
		// Declared outside the try so that the finally block can delete the temporary file on
		// success, refusal or exception.
		string probeFile = null;
		try
		{
			TextObserver.Core.PartitionDrillDown.FineCorpus fine = await LoadDrillFineAsync(source);
			List<Filter> path = CurrentDrillPath.Append(FilterFor(part, fine)).ToList();
			IReadOnlyList<SubVariable> available = TextObserver.Core.PartitionDrillDown.AvailableSubVariables(fine.Segments, path);
			// The requested variable is kept if it is the KN sentinel or one of the available
			// attributes. Otherwise the first available attribute is used, or KN if none exist.
			// Example: a request for "x" with available [a, b] gives a.
			string chosen = ((variable != null && (variable == Loc.Instance.KN() || available.Any((SubVariable v) => v.Attribute == variable))) ? variable : ((available.Count <= 0) ? Loc.Instance.KN() : available[0].Attribute));
			string key = DrillKey(path, chosen);
			// A cache hit skips both the background build and the analysis. Refused builds are
			// never stored, so they are retried on the next attempt.
			if (!_drillCache.TryGetValue(key, out (TextObserver.Core.PartitionDrillDown.Result, TextObserver.Core.AnalysisResult) cached))
			{
				int max = ReadMaxTerms();
				int min = ReadMinFrequency();
				(TextObserver.Core.PartitionDrillDown.Result, string) tuple = await Task.Run(() => TextObserver.Core.PartitionDrillDown.BuildAndMaterialize(fine, path, chosen));
				// A null file path means the build was refused. The status reports its token and
				// column counts, and the part is recorded in _drillRefusedPart. Nothing is pushed
				// or shown.
				if (tuple.Item2 == null)
				{
					SetStatus(fr ? (Loc.Instance.bP() + part + Loc.Instance.aGO() + tuple.Item1.TokenCount.ToString(Loc.Instance.cl()) + Loc.Instance.RS() + tuple.Item1.Table.ColumnNames.Count + Loc.Instance.aGo() + DrillVariableLabel(chosen, fr) + Loc.Instance.aGP()) : (Loc.Instance.bO() + part + Loc.Instance.aGm() + tuple.Item1.TokenCount.ToString(Loc.Instance.cl()) + Loc.Instance.Ro() + tuple.Item1.Table.ColumnNames.Count + Loc.Instance.aGN() + DrillVariableLabel(chosen, fr) + Loc.Instance.aGn()));
					_drillRefusedPart = part;
					return;
				}
				probeFile = tuple.Item2;
				PushLoadingStep(fr ? Loc.Instance.aGQ() : Loc.Instance.aGp());
				TextObserver.Core.AnalysisResult analysis = await _analysisService.RunCorrespondenceAnalysisAsync(new TextObserver.Core.AnalysisRequest(probeFile, max, min));
				cached = (tuple.Item1, analysis);
				_drillCache[key] = cached;
			}
			// The previous level is pushed only after a result exists, so a refusal or an
			// exception leaves the stack unchanged. At the root, where _drillCurrent is null, a
			// level is synthesized from _lastResult, an empty filter list, the current cloud name,
			// KN and _lastBuiltTable.
			_drillStack.Add(_drillCurrent ?? new DrillLevel(Array.Empty<Filter>(), _lastResult, CloudNameLabel.Text, Loc.Instance.KN(), _lastBuiltTable));
			_semanticZoom.ConfirmEnter(part);
			ShowDrillLevel(new DrillLevel(path, cached.Item2, DrillName(path, cached.Item1), chosen, cached.Item1.Table), available, fine);
			AnimateCameraToOverview();
			int cols = cached.Item1.Table.ColumnNames.Count;
			// A different message is used for a leaf level, where the chosen variable is KN and no
			// sub-variables remain. The displayed depth is _semanticZoom.Level + 1.
			if (chosen == Loc.Instance.KN() && available.Count == 0)
			{
				SetStatus(fr ? (Loc.Instance.KM() + (_semanticZoom.Level + 1) + Loc.Instance.aGt() + part + Loc.Instance.aGU() + cols + Loc.Instance.aGu() + cols + Loc.Instance.aGV() + cols + Loc.Instance.bq() + cols + Loc.Instance.aGv() + cached.Item1.TokenCount.ToString(Loc.Instance.cl()) + Loc.Instance.afd()) : (Loc.Instance.KL() + (_semanticZoom.Level + 1) + Loc.Instance.aGq() + part + Loc.Instance.aGR() + cols + Loc.Instance.aGr() + cols + Loc.Instance.aGS() + cols + Loc.Instance.bq() + cols + Loc.Instance.aGs() + cached.Item1.TokenCount.ToString(Loc.Instance.cl()) + Loc.Instance.aGT()));
			}
			else
			{
				SetStatus(fr ? (Loc.Instance.KM() + (_semanticZoom.Level + 1) + Loc.Instance.aGY() + part + Loc.Instance.aGy() + DrillVariableLabel(chosen, fr) + Loc.Instance.bL() + cols + Loc.Instance.aGZ() + cached.Item1.TokenCount.ToString(Loc.Instance.cl()) + Loc.Instance.aGz()) : (Loc.Instance.KL() + (_semanticZoom.Level + 1) + Loc.Instance.aGW() + part + Loc.Instance.aGw() + DrillVariableLabel(chosen, fr) + Loc.Instance.dR() + cols + Loc.Instance.aGX() + cached.Item1.TokenCount.ToString(Loc.Instance.cl()) + Loc.Instance.aGx()));
			}
		}
		catch (Exception ex)
		{
			ShowOperationalError(Loc.Instance.agA(), Loc.Instance.aga(), ex);
		}
		finally
		{
			// Deleting the file is best-effort: an IOException is swallowed so that the overlay is
			// still hidden and _drillBusy is still cleared.
			if (probeFile != null && System.IO.File.Exists(probeFile))
			{
				try
				{
					System.IO.File.Delete(probeFile);
				}
				catch (IOException)
				{
				}
			}
			HideLoadingOverlay();
			_drillBusy = false;
		}
	}

	/// <summary>
	/// Being async void, the method catches every exception itself. The run button stays disabled
	/// until the finally block, which blocks overlapping runs.
	/// </summary>
	private async void EnsureSpecifResultAsync()
	{
		bool fr = IsFrenchUi();
		FormesSpecifRunButton.IsEnabled = false;
		FormesSpecifCountLabel.Text = (fr ? Loc.Instance.xI() : Loc.Instance.xh());
		try
		{
			// The index is built, exported and analysed only when no result is held. Otherwise the
			// stored result is rendered again for the current selection.
			if (_lastSpecifResult == null)
			{
				string text = InputPathTextBox.Text;
				// If the input text starts with the hu prefix, which is compared
				// case-insensitively, the rest of the text is the partition variable. Otherwise it
				// is null.
				string partitionVariable = (text.StartsWith(Loc.Instance.hu(), StringComparison.OrdinalIgnoreCase) ? text.Substring(Loc.Instance.hu().Length, text.Length - Loc.Instance.hu().Length) : null);
				TextObserver.Core.VocabularyTable index = _legacyWorkflow.BuildIndex(text, ReadMinFrequency(), ReadMaxTerms(), ReadSortMode(), ReverseSortCheckBox.IsChecked == true, partitionVariable, ReadPAttribute(), ReadLimitStructure(), IndexPartitionAttribute(partitionVariable), ReadLimitValues(), ReadLimitExclude(), ReadExcludePunctuation());
				index = _legacyWorkflow.ApplySelectionAndColumnFilters(index, ReadRowsSelection(), ReadColumnsToRemove());
				// A Guid makes the temporary index name unique per run. The file is deleted after
				// the analysis call returns.
				string tempIndex = Path.Combine(Path.GetTempPath(), Loc.Instance.agB() + Guid.NewGuid().ToString(Loc.Instance.CM()) + Loc.Instance.cn());
				_legacyWorkflow.ExportIndex(index, tempIndex);
				_lastSpecifResult = await _analysisService.RunSpecificitesAsync(new TextObserver.Core.SpecificitesRequest(tempIndex));
				System.IO.File.Delete(tempIndex);
				PopulateFormesSpecifPartitions();
			}
			int selectedPartIndex = FormesSpecifPartCombo.SelectedIndex;
			// SelectedIndex is -1 when nothing is selected, so rendering falls back to the first
			// part.
			if (selectedPartIndex < 0)
			{
				selectedPartIndex = 0;
			}
			RenderFormesSpecif(selectedPartIndex);
		}
		catch (Exception ex)
		{
			ShowOperationalError(Loc.Instance.agb(), Loc.Instance.agC(), ex);
		}
		finally
		{
			FormesSpecifRunButton.IsEnabled = true;
		}
	}
}
