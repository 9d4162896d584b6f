/*
 * Main Windows Forms window. The process tab shows each source image beside its vector preview;
 * the Bézier tab traces a chosen image and redraws a smoothed outline as the slider moves. Long
 * work runs on the UI thread, so display methods pump messages and the wait methods spin in
 * DoEvents-plus-Sleep loops. Button handlers only set request flags and disable buttons;
 * WaitForBatchAction turns those flags into one BatchAction by fixed priority and clears them.
 * Picture boxes own the bitmaps they show, and each replacement disposes the previous image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CalligraphyVectorBuilder
{
internal sealed class PreviewWindow : Form
{
	/// <summary>
	/// Radio buttons appear in this order, and "其它" is the fallback for unknown fonts and for no
	/// selection. Entries must stay distinct because each becomes both a dictionary key and a
	/// button.
	/// </summary>
	private static readonly string[] FontOptions = { "行书", "楷书", "篆体", "隶书", "草书", "其它" };
	/// <summary>
	/// Darkness threshold passed to BitmapMask.FromBitmap when the Bézier test sample is built.
	/// </summary>
	private readonly byte _blackThreshold;
	/// <summary>
	/// Root folder whose "shards" subfolder is the cache cleared by the delete-cache button.
	/// </summary>
	private readonly string _workDirectory;
	private readonly TabControl _tabControl;
	private readonly TabPage _processTab;
	private readonly TabPage _bezierTab;
	private readonly TabPage _dictionaryTab;
	private readonly TabPage _compositionTab;
	private readonly TabPage _aiSplitTab;
	private readonly Label _titleLabel;
	private readonly Label _detailLabel;
	private readonly Label _batchActionLabel;
	private readonly PictureBox _originalPictureBox;
	private readonly PictureBox _vectorPictureBox;
	private readonly Panel _manualPanel;
	private readonly Label _manualPromptLabel;
	/// <summary>
	/// Maps each FontOptions entry, compared ordinally, to its button; the checked button is the
	/// selected font.
	/// </summary>
	private readonly Dictionary<string, RadioButton> _fontRadioButtons;
	private readonly TextBox _artistTextBox;
	private readonly Button _confirmButton;
	private readonly Button _startContinueButton;
	private readonly Button _pauseButton;
	private readonly Button _preprocessTransparentButton;
	private readonly Button _preprocessGrayButton;
	private readonly Button _deleteCacheButton;
	private readonly Button _refreshButton;
	private readonly Button _tempCopyButton;
	private readonly Button _missingGlyphButton;
	private readonly Button _addMissingButton;
	private readonly Button _uploadLibraryButton;
	private readonly Button _checkUpdateButton;
	private readonly Button _uploadUpdateButton;
	private readonly Button _setDeadlineButton;
	private readonly ListBox _preprocessListBox;
	private readonly Button _testButton;
	private readonly Label _testFileLabel;
	private readonly Label _testStatusLabel;
	private readonly Label _smoothValueLabel;
	private readonly Label _controlPointCountLabel;
	private readonly TrackBar _smoothTrackBar;
	private readonly PictureBox _testOriginalPictureBox;
	private readonly PictureBox _testVectorPictureBox;
	/// <summary>
	/// The confirm button sets this flag, PromptManualMetadata polls it and HideManualPrompt clears
	/// it.
	/// </summary>
	private bool _manualConfirmRequested;
	/// <summary>
	/// Each request flag below is set by one button handler while messages are pumped and is
	/// consumed once by WaitForBatchAction. The Begin methods also clear the flags that concern
	/// their run.
	/// </summary>
	private bool _startRequested;
	private bool _pauseRequested;
	private bool _preprocessTransparentRequested;
	private bool _preprocessGrayRequested;
	private bool _refreshRequested;
	private bool _tempCopyRequested;
	private bool _missingGlyphRequested;
	private bool _addMissingRequested;
	private bool _uploadLibraryRequested;
	private bool _checkUpdateRequested;
	private bool _uploadUpdateRequested;
	private bool _setDeadlineRequested;
	/// <summary>
	/// Startup requests outrank every button request in WaitForBatchAction, in the order deadline,
	/// login record, update check. They are not cleared when the wait starts, so a request made
	/// before the first wait is still honoured.
	/// </summary>
	private bool _startupUpdateCheckPending;
	private bool _startupDeadlineCheckPending;
	private bool _startupLoginRecordPending;
	/// <summary>
	/// True only for a CheckUpdate that came from the startup request; it is reset on every
	/// WaitForBatchAction return.
	/// </summary>
	private bool _updateCheckAutomatic;
	/// <summary>
	/// From here to _uploadLibraryKind, values are filled by the dialog behind each button. The
	/// stored directories and library path also seed the next dialog's starting location.
	/// </summary>
	private string _updateDirectory = string.Empty;
	private int _updateVersion;
	private int _deadlineVersion;
	private DateTime _deadlineDate = DateTime.Today;
	private string _preprocessDirectory = string.Empty;
	private string _addMissingDirectory = string.Empty;
	private string _uploadLibraryPath = string.Empty;
	private VectorLibraryKind _uploadLibraryKind = VectorLibraryKind.Contour;
	/// <summary>
	/// BeginPreprocess sets this; it prefixes the preprocess progress and summary texts.
	/// </summary>
	private string _preprocessTitle = string.Empty;
	/// <summary>
	/// Traced sample for the Bézier tab. It stays null until a test image traces successfully and
	/// is reset to null on failure, so slider moves then only update the value label.
	/// </summary>
	private VectorizedSample? _testSample;
	/// <summary>
	/// Builds the controls for every tab up front and wires the button handlers, then adds tab
	/// pages according to startup mode. The threshold and work directory are kept for test tracing
	/// and cache deletion.
	/// </summary>
	public PreviewWindow(byte blackThreshold, string workDirectory)
	{
		_blackThreshold = blackThreshold;
		_workDirectory = workDirectory;
		Text = "胜马书法集字 " + Application.ProductVersion;
		Width = 1280;
		Height = 820;
		StartPosition = FormStartPosition.CenterScreen;
		WindowState = FormWindowState.Maximized;
		// ExtractAssociatedIcon can return null; in that case the form keeps its default icon.
		Icon? appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		if (appIcon != null)
		{
			Icon = appIcon;
		}
		_tabControl = new TabControl { Dock = DockStyle.Fill };
		_processTab = new TabPage("批量处理");
		_bezierTab = new TabPage("测试贝兹");
		_dictionaryTab = new TabPage("字典");
		_compositionTab = new TabPage("书法集字");
		_aiSplitTab = new TabPage("AI分割图片");
		_titleLabel = new Label { Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 8, 10, 0), Text = "等待开始..." };
		_detailLabel = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 4, 10, 0), Text = string.Empty };
		_batchActionLabel = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 4, 10, 0), Text = "等待开始。" };
		// Hidden until a preprocess run, which lists the changed files here.
		_preprocessListBox = new ListBox { Dock = DockStyle.Bottom, Height = 150, HorizontalScrollbar = true, IntegralHeight = false, Visible = false };
		_originalPictureBox = CreatePictureBox();
		_vectorPictureBox = CreatePictureBox();
		// Hidden until PromptManualMetadata needs a font and artist from the user.
		_manualPanel = new Panel { Dock = DockStyle.Bottom, Height = 122, Padding = new Padding(10, 8, 10, 10), Visible = false };
		_manualPromptLabel = new Label { Dock = DockStyle.Top, Height = 38, Text = string.Empty };
		_fontRadioButtons = new Dictionary<string, RadioButton>(StringComparer.Ordinal);
		var fontPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false, AutoScroll = true };
		// The buttons share fontPanel, so checking one clears the others.
		foreach (string fontName in FontOptions)
		{
			var radioButton = new RadioButton { AutoSize = true, Margin = new Padding(0, 6, 16, 0), Text = fontName };
			_fontRadioButtons[fontName] = radioButton;
			fontPanel.Controls.Add(radioButton);
		}
		var artistPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
		var artistLabel = new Label { AutoSize = true, Margin = new Padding(0, 8, 8, 0), Text = "书法家：" };
		_artistTextBox = new TextBox { Width = 220, Text = "未知" };
		_confirmButton = new Button { AutoSize = true, Margin = new Padding(12, 2, 0, 0), Text = "确定继续" };
		_confirmButton.Click += OnConfirmButtonClick;
		artistPanel.Controls.Add(artistLabel);
		artistPanel.Controls.Add(_artistTextBox);
		artistPanel.Controls.Add(_confirmButton);
		_startContinueButton = new Button { AutoSize = true, Text = "开始" };
		_startContinueButton.Click += OnStartContinueButtonClick;
		// Stays disabled until BeginBatch or BeginPreprocess starts a run that has images.
		_pauseButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "暂停", Enabled = false };
		_pauseButton.Click += OnPauseButtonClick;
		_preprocessTransparentButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "预处理1（透明底色）" };
		_preprocessTransparentButton.Click += OnPreprocessTransparentButtonClick;
		_preprocessGrayButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "预处理2（浅灰色）" };
		_preprocessGrayButton.Click += OnPreprocessGrayButtonClick;
		_deleteCacheButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "删除今天之前的缓存数据" };
		_deleteCacheButton.Click += OnDeleteCacheButtonClick;
		_refreshButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "刷新缓存与矢量库" };
		_refreshButton.Click += OnRefreshButtonClick;
		_tempCopyButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "临时复制" };
		_tempCopyButton.Click += OnTempCopyButtonClick;
		_missingGlyphButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "查询空缺" };
		_missingGlyphButton.Click += OnMissingGlyphButtonClick;
		_addMissingButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "添加空缺" };
		_addMissingButton.Click += OnAddMissingButtonClick;
		_uploadLibraryButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "上传矢量库" };
		_uploadLibraryButton.Click += OnUploadLibraryButtonClick;
		_checkUpdateButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "检查更新" };
		_checkUpdateButton.Click += OnCheckUpdateButtonClick;
		_uploadUpdateButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "上传升级文件" };
		_uploadUpdateButton.Click += OnUploadUpdateButtonClick;
		_setDeadlineButton = new Button { AutoSize = true, Margin = new Padding(12, 3, 0, 0), Text = "设置版本过期时间" };
		_setDeadlineButton.Click += OnSetDeadlineButtonClick;
		// Top-docked children are docked last-added first, so the prompt label ends up on top,
		// then the font row, then the artist row.
		_manualPanel.Controls.Add(artistPanel);
		_manualPanel.Controls.Add(fontPanel);
		_manualPanel.Controls.Add(_manualPromptLabel);
		_testButton = new Button { AutoSize = true, Text = "测试" };
		_testButton.Click += OnTestButtonClick;
		_testFileLabel = new Label { AutoSize = false, Width = 460, Height = 24, Margin = new Padding(12, 8, 0, 0), Text = "未选择图片" };
		_smoothValueLabel = new Label { AutoSize = true, Margin = new Padding(0, 8, 12, 0), Text = "光滑参数：35" };
		_controlPointCountLabel = new Label { AutoSize = true, Margin = new Padding(12, 8, 0, 0), Text = "控制点数量：0" };
		// The slider range 0 to 100 becomes a smoothing factor of 0 to 1; the starting value 35
		// matches the initial label text.
		_smoothTrackBar = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, LargeChange = 10, SmallChange = 1, Value = 35, Width = 260 };
		_smoothTrackBar.ValueChanged += OnSmoothTrackBarValueChanged;
		_testStatusLabel = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 4, 10, 0), Text = "请选择一张图片进行贝兹平滑测试。" };
		_testOriginalPictureBox = CreatePictureBox();
		_testVectorPictureBox = CreatePictureBox();
		// The pages are built even in simplified mode, so every control field is non-null; only
		// the set of added tabs differs.
		_processTab.Controls.Add(CreateProcessPage());
		_bezierTab.Controls.Add(CreateBezierPage());
		_dictionaryTab.Controls.Add(new DictionaryPage { Dock = DockStyle.Fill });
		_compositionTab.Controls.Add(new CompositionPage { Dock = DockStyle.Fill });
		_aiSplitTab.Controls.Add(new AiSplitPage { Dock = DockStyle.Fill });
		// Simplified mode adds only the dictionary, composition and AI split tabs; the process and
		// Bézier pages stay detached.
		if (!StartupMode.IsSimplified)
		{
			_tabControl.TabPages.Add(_processTab);
			_tabControl.TabPages.Add(_bezierTab);
		}
		_tabControl.TabPages.Add(_dictionaryTab);
		_tabControl.TabPages.Add(_compositionTab);
		_tabControl.TabPages.Add(_aiSplitTab);
		Controls.Add(_tabControl);
		// Starts with "其它" checked, so GetSelectedFont has a defined result before any prompt.
		SelectFontOption("其它");
		UpdateBezierStatus(string.Empty);
		// Placeholders use the box's current client size; CreateMessageBitmap raises this to at
		// least 480 by 480.
		SetPictureBoxImage(_testOriginalPictureBox, CreateMessageBitmap(_testOriginalPictureBox.ClientSize, "请选择一张图片。"));
		SetPictureBoxImage(_testVectorPictureBox, CreateMessageBitmap(_testVectorPictureBox.ClientSize, "贝兹平滑预览将在这里显示。"));
	}
	/// <summary>
	/// First display step for an image: clears any prompt, shows the original (or a placeholder
	/// when it is null), and puts a vectorizing placeholder in the vector box. The bitmap passed in
	/// becomes the picture box's, and it is disposed when the next image replaces it, so the caller
	/// must not dispose it.
	/// </summary>
	public void ShowLoading(SourceImageInfo source, Bitmap? originalBitmap, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		UpdateBatchActionText($"处理中：第 {current}/{total} 张");
		ShowText(source, $"正在处理 {current}/{total}", string.Empty);
		if (originalBitmap != null)
		{
			SetPictureBoxImage(_originalPictureBox, originalBitmap);
		}
		else
		{
			SetPictureBoxImage(_originalPictureBox, CreateMessageBitmap(_originalPictureBox.ClientSize, "原图无法显示"));
		}
		SetPictureBoxImage(_vectorPictureBox, CreateMessageBitmap(_vectorPictureBox.ClientSize, "正在矢量化..."));
		PumpEvents();
	}
	/// <summary>
	/// Changes only the labels and the vector box; the original picture stays as ShowLoading left
	/// it, so this follows that call for the same image.
	/// </summary>
	public void ShowPreview(SourceImageInfo source, VectorizedSample sample, string stage, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		UpdateBatchActionText($"处理中：第 {current}/{total} 张");
		string detail = $"状态：{stage}    尺寸：{sample.Width}x{sample.Height}    轮廓数：{sample.Rings.Count}    黑色像素：{sample.BlackPixelCount}";
		ShowText(source, $"{stage} {current}/{total}", detail);
		SetPictureBoxImage(_vectorPictureBox, RenderVectorPreview(sample, _vectorPictureBox.ClientSize));
		PumpEvents();
	}
	/// <summary>
	/// Writes the labels directly and leaves both pictures unchanged, so they keep showing the
	/// previous image's content.
	/// </summary>
	public void ShowCacheReuse(SourceImageInfo source, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		_batchActionLabel.Text = $"复用缓存：第 {current}/{total} 张";
		_titleLabel.Text = $"复用缓存 {current}/{total}    {source.Character} / {source.Font} / {source.Artist}";
		_detailLabel.Text = source.RelativePath;
		PumpEvents();
	}
	/// <summary>
	/// Shows the error both after the relative path and as a message image in the vector box; the
	/// original picture is left as it is.
	/// </summary>
	public void ShowFailure(SourceImageInfo source, string errorMessage, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		UpdateBatchActionText($"处理中：第 {current}/{total} 张");
		ShowText(source, $"失败 {current}/{total}", errorMessage);
		SetPictureBoxImage(_vectorPictureBox, CreateMessageBitmap(_vectorPictureBox.ClientSize, errorMessage));
		PumpEvents();
	}
	/// <summary>
	/// Blocks until the confirm button is clicked, pumping messages every 30 ms, then returns a
	/// copy of the source with the chosen font and artist. The preselected font is normalized, so
	/// "篆书" appears as "篆体" and an unknown name as "其它". Throws OperationCanceledException if the
	/// window is disposed while waiting.
	/// </summary>
	public SourceImageInfo PromptManualMetadata(SourceImageInfo source, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		ShowText(source, $"等待人工确认 {current}/{total}", source.MetadataPromptReason);
		SetPictureBoxImage(_vectorPictureBox, CreateMessageBitmap(_vectorPictureBox.ClientSize, "文件名不符合规范，请选择书体并填写书法家。"));
		_manualPromptLabel.Text = source.MetadataPromptReason;
		_artistTextBox.Text = string.IsNullOrWhiteSpace(source.Artist) ? "未知" : source.Artist;
		SelectFontOption(NormalizeFontOption(source.Font));
		// Cleared again just before the panel appears, so an earlier stray click cannot confirm at
		// once.
		_manualConfirmRequested = false;
		_manualPanel.Visible = true;
		_artistTextBox.Focus();
		PumpEvents();
		while (!_manualConfirmRequested)
		{
			if (IsDisposed)
			{
				throw new OperationCanceledException("窗口已关闭。");
			}
			Application.DoEvents();
			Thread.Sleep(30);
		}
		// Whitespace-only input falls back to "未知"; any other input is trimmed.
		string artist = string.IsNullOrWhiteSpace(_artistTextBox.Text) ? "未知" : _artistTextBox.Text.Trim();
		string font = GetSelectedFont();
		HideManualPrompt();
		return source.WithManualMetadata(font, artist);
	}
	/// <summary>
	/// Counts down for waitTime while keeping the UI responsive, then returns normally. Clicks
	/// during the wait, such as pause, only set their flags for the caller to read afterwards.
	/// Throws OperationCanceledException if the window closes.
	/// </summary>
	public void WaitBeforeAutoSkipInvalidImage(SourceImageInfo source, string errorMessage, int current, int total, TimeSpan waitTime)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		// The deadline is in UTC, so changes to the local clock's zone or daylight saving do not
		// stretch the wait.
		DateTime skipAt = DateTime.UtcNow + waitTime;
		int lastShownSeconds = -1;
		while (true)
		{
			if (IsDisposed)
			{
				throw new OperationCanceledException("窗口已关闭。");
			}
			TimeSpan remaining = skipAt - DateTime.UtcNow;
			if (remaining <= TimeSpan.Zero)
			{
				break;
			}
			// Rounded up, so 0 never shows while time remains. With 9.2 s left it shows 10, and at
			// 8.9 s it shows 9. The picture is redrawn only when this number changes.
			int seconds = (int)Math.Ceiling(remaining.TotalSeconds);
			if (seconds != lastShownSeconds)
			{
				string message = $"{errorMessage}{Environment.NewLine}{Environment.NewLine}{seconds} 秒后自动跳过。";
				ShowText(source, $"图片格式错误 {current}/{total}", $"等待人工处理，{seconds} 秒后自动跳过");
				UpdateBatchActionText($"处理中：第 {current}/{total} 张");
				SetPictureBoxImage(_vectorPictureBox, CreateMessageBitmap(_vectorPictureBox.ClientSize, message));
				lastShownSeconds = seconds;
			}
			Application.DoEvents();
			Thread.Sleep(100);
		}
	}
	/// <summary>
	/// Idle state between runs: clears all button requests, enables every batch button, and blocks
	/// until a startup request or a button request appears. It returns exactly one action;
	/// savedIndex only chooses between the 开始 and 继续 wording. Throws OperationCanceledException if
	/// the window closes.
	/// </summary>
	public BatchAction WaitForBatchAction(int savedIndex)
	{
		SelectProcessTab();
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_refreshRequested = false;
		_tempCopyRequested = false;
		_missingGlyphRequested = false;
		_addMissingRequested = false;
		_uploadLibraryRequested = false;
		_checkUpdateRequested = false;
		_uploadUpdateRequested = false;
		_setDeadlineRequested = false;
		_pauseButton.Enabled = false;
		_startContinueButton.Enabled = true;
		_preprocessTransparentButton.Enabled = true;
		_preprocessGrayButton.Enabled = true;
		_deleteCacheButton.Enabled = true;
		_refreshButton.Enabled = true;
		_tempCopyButton.Enabled = true;
		_missingGlyphButton.Enabled = true;
		_addMissingButton.Enabled = true;
		_uploadLibraryButton.Enabled = true;
		_checkUpdateButton.Enabled = true;
		_uploadUpdateButton.Enabled = true;
		_setDeadlineButton.Enabled = true;
		_startContinueButton.Text = savedIndex > 0 ? "继续" : "开始";
		UpdateBatchActionText(savedIndex > 0 ? "已记录进度，点击“继续”后开始扫描源目录。" : "点击“开始”后开始扫描源目录。");
		// Exits as soon as any of these fourteen flags is set. _pauseRequested is not among them,
		// so clicking pause while idle never ends this wait.
		while (!_startupDeadlineCheckPending && !_startupLoginRecordPending && !_startupUpdateCheckPending
			&& !_startRequested && !_preprocessTransparentRequested && !_preprocessGrayRequested
			&& !_refreshRequested && !_tempCopyRequested && !_missingGlyphRequested && !_addMissingRequested
			&& !_uploadLibraryRequested && !_checkUpdateRequested && !_uploadUpdateRequested && !_setDeadlineRequested)
		{
			if (IsDisposed)
			{
				throw new OperationCanceledException("窗口已关闭。");
			}
			Application.DoEvents();
			Thread.Sleep(30);
		}
		// Reset before choosing, so only an update check that came from the startup request
		// reports as automatic.
		_updateCheckAutomatic = false;
		BatchAction action;
		// This priority order decides when several flags were set in the same pumping pass. Only
		// one startup flag is consumed per call, so another pending one makes the next call return
		// at once.
		if (_startupDeadlineCheckPending)
		{
			_startupDeadlineCheckPending = false;
			action = BatchAction.CheckVersionDeadline;
		}
		else if (_startupLoginRecordPending)
		{
			_startupLoginRecordPending = false;
			action = BatchAction.RecordLogin;
		}
		else if (_startupUpdateCheckPending)
		{
			_startupUpdateCheckPending = false;
			_updateCheckAutomatic = true;
			action = BatchAction.CheckUpdate;
		}
		else if (_startRequested)
		{
			action = BatchAction.Start;
		}
		else if (_preprocessTransparentRequested)
		{
			action = BatchAction.PreprocessTransparent;
		}
		else if (_preprocessGrayRequested)
		{
			action = BatchAction.PreprocessGray;
		}
		else if (_refreshRequested)
		{
			action = BatchAction.RefreshCache;
		}
		else if (_tempCopyRequested)
		{
			action = BatchAction.TempCopy;
		}
		else if (_missingGlyphRequested)
		{
			action = BatchAction.MissingGlyph;
		}
		else if (_addMissingRequested)
		{
			action = BatchAction.AddMissingGlyph;
		}
		else if (_checkUpdateRequested)
		{
			action = BatchAction.CheckUpdate;
		}
		else if (_uploadUpdateRequested)
		{
			action = BatchAction.UploadUpdateFiles;
		}
		else if (_setDeadlineRequested)
		{
			action = BatchAction.SetVersionDeadline;
		}
		else
		{
			action = BatchAction.UploadLibrary;
		}
		// All button requests are dropped after choosing, so a lower-priority click from the same
		// pass is lost rather than queued; pending startup flags survive.
		_startRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_refreshRequested = false;
		_tempCopyRequested = false;
		_missingGlyphRequested = false;
		_addMissingRequested = false;
		_uploadLibraryRequested = false;
		_checkUpdateRequested = false;
		_uploadUpdateRequested = false;
		_setDeadlineRequested = false;
		_pauseRequested = false;
		_pauseButton.Enabled = false;
		// Buttons stay disabled until the next WaitForBatchAction, so no new request can arrive
		// while the chosen action runs.
		DisableBatchButtons();
		return action;
	}
	/// <summary>
	/// Pumps messages every 50 ms until the task completes in any state, including faulted or
	/// canceled. The caller must still inspect the task for its result or error.
	/// </summary>
	public void WaitForScan(Task<List<SourceImageInfo>> scanTask)
	{
		DateTime startedAt = DateTime.UtcNow;
		int lastShownSeconds = -1;
		while (!scanTask.IsCompleted)
		{
			if (IsDisposed)
			{
				throw new OperationCanceledException("窗口已关闭。");
			}
			// Truncated to whole seconds, so 1.9 s shows as 1; the label changes at most once per
			// second.
			int elapsedSeconds = (int)(DateTime.UtcNow - startedAt).TotalSeconds;
			if (elapsedSeconds != lastShownSeconds)
			{
				UpdateBatchActionText($"正在扫描源目录，已用 {elapsedSeconds} 秒...");
				lastShownSeconds = elapsedSeconds;
			}
			Application.DoEvents();
			Thread.Sleep(50);
		}
	}
	/// <summary>
	/// Two equal columns, with a 28-pixel caption row above the original and vector pictures.
	/// </summary>
	private Control CreateProcessPage()
	{
		var page = new Panel { Dock = DockStyle.Fill };
		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var originalLabel = new Label { Dock = DockStyle.Fill, Text = "原图片", TextAlign = ContentAlignment.MiddleLeft };
		var vectorLabel = new Label { Dock = DockStyle.Fill, Text = "矢量轮廓与填充", TextAlign = ContentAlignment.MiddleLeft };
		var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(10, 6, 10, 0), WrapContents = true };
		buttonPanel.Controls.Add(_startContinueButton);
		buttonPanel.Controls.Add(_pauseButton);
		buttonPanel.Controls.Add(_preprocessTransparentButton);
		buttonPanel.Controls.Add(_preprocessGrayButton);
		buttonPanel.Controls.Add(_deleteCacheButton);
		buttonPanel.Controls.Add(_refreshButton);
		buttonPanel.Controls.Add(_tempCopyButton);
		buttonPanel.Controls.Add(_missingGlyphButton);
		buttonPanel.Controls.Add(_addMissingButton);
		buttonPanel.Controls.Add(_uploadLibraryButton);
		buttonPanel.Controls.Add(_checkUpdateButton);
		buttonPanel.Controls.Add(_uploadUpdateButton);
		buttonPanel.Controls.Add(_setDeadlineButton);
		layout.Controls.Add(originalLabel, 0, 0);
		layout.Controls.Add(vectorLabel, 1, 0);
		layout.Controls.Add(_originalPictureBox, 0, 1);
		layout.Controls.Add(_vectorPictureBox, 1, 1);
		page.Controls.Add(_manualPanel);
		page.Controls.Add(_preprocessListBox);
		page.Controls.Add(layout);
		// The last-added control docks first, so the top area reads title, detail, button panel,
		// then the action line.
		page.Controls.Add(_batchActionLabel);
		page.Controls.Add(buttonPanel);
		page.Controls.Add(_detailLabel);
		page.Controls.Add(_titleLabel);
		return page;
	}
	/// <summary>
	/// A toolbar with the test button, file path, slider and point count sits above a status line
	/// and the same two-column picture layout.
	/// </summary>
	private Control CreateBezierPage()
	{
		var page = new Panel { Dock = DockStyle.Fill };
		var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(10, 8, 10, 0), WrapContents = false };
		toolbar.Controls.Add(_testButton);
		toolbar.Controls.Add(_testFileLabel);
		toolbar.Controls.Add(_smoothValueLabel);
		toolbar.Controls.Add(_smoothTrackBar);
		toolbar.Controls.Add(_controlPointCountLabel);
		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var originalLabel = new Label { Dock = DockStyle.Fill, Text = "原图片", TextAlign = ContentAlignment.MiddleLeft };
		var bezierLabel = new Label { Dock = DockStyle.Fill, Text = "贝兹光滑轮廓与填充", TextAlign = ContentAlignment.MiddleLeft };
		layout.Controls.Add(originalLabel, 0, 0);
		layout.Controls.Add(bezierLabel, 1, 0);
		layout.Controls.Add(_testOriginalPictureBox, 0, 1);
		layout.Controls.Add(_testVectorPictureBox, 1, 1);
		page.Controls.Add(layout);
		page.Controls.Add(_testStatusLabel);
		page.Controls.Add(toolbar);
		return page;
	}
	/// <summary>
	/// Called once a scanned list is ready. Pause is enabled only when there is work, and the
	/// preprocess list is hidden. Upload, update and deadline buttons are not touched here and stay
	/// disabled from WaitForBatchAction. The start text shows nextIndex + 1 capped at total:
	/// nextIndex 3 of 50 shows 4/50, and nextIndex 50 shows 50/50.
	/// </summary>
	public void BeginBatch(int total, int nextIndex)
	{
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_pauseButton.Enabled = total > 0;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_preprocessListBox.Items.Clear();
		_preprocessListBox.Visible = false;
		if (total == 0)
		{
			_pauseButton.Enabled = false;
			UpdateBatchActionText("没有可处理的图片。");
			return;
		}
		UpdateBatchActionText($"处理中：从第 {Math.Min(nextIndex + 1, total)}/{total} 张开始。");
	}
	/// <summary>
	/// Polled by the running loop. Only the pause button sets this flag; the wait, pause, begin and
	/// finish methods clear it.
	/// </summary>
	public bool IsPauseRequested()
	{
		return _pauseRequested;
	}
	/// <summary>
	/// Each value is meaningful only after WaitForBatchAction has returned the action whose button
	/// filled it.
	/// </summary>
	public string PreprocessDirectory => _preprocessDirectory;
	public string AddMissingDirectory => _addMissingDirectory;
	public string UploadLibraryPath => _uploadLibraryPath;
	public VectorLibraryKind UploadLibraryKind => _uploadLibraryKind;
	public string UpdateDirectory => _updateDirectory;
	public int UpdateVersion => _updateVersion;
	public bool UpdateCheckAutomatic => _updateCheckAutomatic;
	public int DeadlineVersion => _deadlineVersion;
	public DateTime DeadlineDate => _deadlineDate;
	/// <summary>
	/// Startup requests may be queued before the first WaitForBatchAction, which then returns them
	/// ahead of any button.
	/// </summary>
	public void RequestStartupUpdateCheck()
	{
		_startupUpdateCheckPending = true;
	}
	public void RequestStartupDeadlineCheck()
	{
		_startupDeadlineCheckPending = true;
	}
	public void RequestStartupLoginRecord()
	{
		_startupLoginRecordPending = true;
	}
	/// <summary>
	/// Uses SelectProcessTab, so it also works in simplified mode where the process tab is not
	/// present.
	/// </summary>
	public void ShowUpdateProgress(string message)
	{
		SelectProcessTab();
		UpdateBatchActionText(message);
	}
	public void ShowUploadLibraryProgress(string message)
	{
		_tabControl.SelectedTab = _processTab;
		UpdateBatchActionText(message);
	}
	/// <summary>
	/// Continue is enabled only while images remain, so nextIndex 10 of 10 leaves it disabled.
	/// Messages are pumped so the paused state paints before the caller goes back to waiting.
	/// </summary>
	public void ShowBatchPaused(int total, int nextIndex)
	{
		_pauseRequested = false;
		_startRequested = false;
		_pauseButton.Enabled = false;
		_startContinueButton.Enabled = nextIndex < total;
		_startContinueButton.Text = "继续";
		UpdateBatchActionText($"已暂停，可从第 {Math.Min(nextIndex + 1, total)}/{total} 张继续。");
		PumpEvents();
	}
	/// <summary>
	/// Button handling is the same as BeginBatch, but the title is kept for later texts and the
	/// changed-file list is cleared and shown.
	/// </summary>
	public void BeginPreprocess(int total, int nextIndex, string title)
	{
		_preprocessTitle = title;
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_pauseButton.Enabled = total > 0;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_preprocessListBox.Items.Clear();
		_preprocessListBox.Visible = true;
		if (total == 0)
		{
			_pauseButton.Enabled = false;
			UpdateBatchActionText(title + "：没有可预处理的图片。");
			return;
		}
		UpdateBatchActionText($"{title}中：从第 {Math.Min(nextIndex + 1, total)}/{total} 张开始。");
	}
	public void ShowPreprocessProgress(SourceImageInfo source, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		_titleLabel.Text = $"{_preprocessTitle} {current}/{total}    {source.Character} / {source.Font} / {source.Artist}";
		_detailLabel.Text = source.RelativePath;
		UpdateBatchActionText($"{_preprocessTitle}中：第 {current}/{total} 张");
	}
	public void ShowPreprocessChangedFile(SourceImageInfo source)
	{
		// The list is only filled while BeginPreprocess has it visible.
		_preprocessListBox.Items.Add(source.FileName);
		// Scrolls so the newest file name stays in view.
		_preprocessListBox.TopIndex = _preprocessListBox.Items.Count - 1;
	}
	/// <summary>
	/// The list box stays visible afterwards with the names of the filled images.
	/// </summary>
	public void ShowPreprocessFinished(int total, int changed, int skipped, int failed)
	{
		_pauseRequested = false;
		_pauseButton.Enabled = false;
		UpdateBatchActionText($"{_preprocessTitle}完成：共 {total} 张，填充 {changed} 张，跳过 {skipped} 张，失败 {failed} 张。");
	}
	/// <summary>
	/// Unlike BeginBatch, pause stays disabled, so a refresh cannot be paused from the window.
	/// </summary>
	public void BeginRefresh(int total)
	{
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_refreshRequested = false;
		_pauseButton.Enabled = false;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_preprocessListBox.Items.Clear();
		_preprocessListBox.Visible = false;
		UpdateBatchActionText($"刷新缓存与矢量库：共 {total} 张需要重新矢量化。");
	}
	/// <summary>
	/// The caller's stage text heads both the title and the action line.
	/// </summary>
	public void ShowRefreshProgress(string relativePath, int current, int total, string stage)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		_titleLabel.Text = $"{stage} {current}/{total}";
		_detailLabel.Text = relativePath;
		UpdateBatchActionText($"{stage}：第 {current}/{total} 张");
	}
	public void ShowRefreshFinished(int refreshed, int skipped, int failed)
	{
		_pauseRequested = false;
		_pauseButton.Enabled = false;
		UpdateBatchActionText($"刷新完成：重新矢量化 {refreshed} 张，跳过 {skipped} 张，失败 {failed} 张。");
	}
	/// <summary>
	/// As in BeginRefresh, pause stays disabled and the changed-file list is cleared and hidden.
	/// </summary>
	public void BeginTempCopy(int total)
	{
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_refreshRequested = false;
		_tempCopyRequested = false;
		_pauseButton.Enabled = false;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_preprocessListBox.Items.Clear();
		_preprocessListBox.Visible = false;
		UpdateBatchActionText($"临时复制：共 {total} 张需要复制。");
	}
	public void ShowTempCopyProgress(string relativePath, int current, int total)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		_titleLabel.Text = $"临时复制 {current}/{total}";
		_detailLabel.Text = relativePath;
		UpdateBatchActionText($"临时复制：第 {current}/{total} 张");
	}
	public void ShowTempCopyFinished(int copied, int skipped, int failed)
	{
		_pauseRequested = false;
		_pauseButton.Enabled = false;
		UpdateBatchActionText($"临时复制完成：已复制 {copied} 张，跳过 {skipped} 张，失败 {failed} 张。");
	}
	/// <summary>
	/// Hides the list box without clearing it, and shows a loading message in the labels until the
	/// first progress call.
	/// </summary>
	public void BeginMissingGlyphQuery()
	{
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_refreshRequested = false;
		_tempCopyRequested = false;
		_missingGlyphRequested = false;
		_pauseButton.Enabled = false;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_preprocessListBox.Visible = false;
		_titleLabel.Text = "查询空缺";
		_detailLabel.Text = "正在加载矢量库...";
		UpdateBatchActionText("查询空缺：正在加载矢量库...");
	}
	/// <summary>
	/// Does not switch tabs; the repaint happens through UpdateBatchActionText.
	/// </summary>
	public void ShowMissingGlyphProgress(string character, int current, int total)
	{
		_titleLabel.Text = $"查询空缺 {current}/{total}";
		_detailLabel.Text = character;
		UpdateBatchActionText($"查询空缺：第 {current}/{total} 个汉字，当前 {character}");
	}
	public void ShowMissingGlyphFinished(int total, int missing)
	{
		_pauseRequested = false;
		_pauseButton.Enabled = false;
		UpdateBatchActionText($"查询空缺完成：共查询 {total} 个汉字，空缺 {missing} 个。");
	}
	/// <summary>
	/// Clears every request flag up to add-missing; pause stays disabled for this run.
	/// </summary>
	public void BeginAddMissing(int total)
	{
		_startRequested = false;
		_pauseRequested = false;
		_preprocessTransparentRequested = false;
		_preprocessGrayRequested = false;
		_refreshRequested = false;
		_tempCopyRequested = false;
		_missingGlyphRequested = false;
		_addMissingRequested = false;
		_pauseButton.Enabled = false;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_preprocessListBox.Items.Clear();
		_preprocessListBox.Visible = false;
		UpdateBatchActionText($"添加空缺：共 {total} 张图片需要矢量化入库。");
	}
	public void ShowAddMissingProgress(string relativePath, int current, int total, string stage)
	{
		_tabControl.SelectedTab = _processTab;
		HideManualPrompt();
		_titleLabel.Text = $"{stage} {current}/{total}";
		_detailLabel.Text = relativePath;
		UpdateBatchActionText($"{stage}：第 {current}/{total} 张");
	}
	public void ShowAddMissingFinished(int added, int skipped, int failed)
	{
		_pauseRequested = false;
		_pauseButton.Enabled = false;
		UpdateBatchActionText($"添加空缺完成：入库 {added} 张，跳过 {skipped} 张，失败 {failed} 张。");
	}
	/// <summary>
	/// The picture boxes own their images (see SetPictureBoxImage), so those bitmaps are released
	/// here before the form itself.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			DisposePictureBoxImage(_originalPictureBox);
			DisposePictureBoxImage(_vectorPictureBox);
			DisposePictureBoxImage(_testOriginalPictureBox);
			DisposePictureBoxImage(_testVectorPictureBox);
		}
		base.Dispose(disposing);
	}
	/// <summary>
	/// The title reads "&lt;title&gt;    character / font / artist". The detail is appended to the
	/// relative path after four spaces, but only when it is non-empty.
	/// </summary>
	private void ShowText(SourceImageInfo source, string title, string detail)
	{
		_titleLabel.Text = $"{title}    {source.Character} / {source.Font} / {source.Artist}";
		_detailLabel.Text = source.RelativePath + (string.IsNullOrEmpty(detail) ? string.Empty : "    " + detail);
		PumpEvents();
	}
	/// <summary>
	/// Detaches the image before disposing it, so the box never paints a disposed image.
	/// </summary>
	private static void DisposePictureBoxImage(PictureBox pictureBox)
	{
		Image? previous = pictureBox.Image;
		pictureBox.Image = null;
		previous?.Dispose();
	}
	/// <summary>
	/// Takes ownership of bitmap and disposes whatever was shown before. Each call must pass a new
	/// bitmap, because passing the one already shown would dispose it while it is displayed.
	/// </summary>
	private static void SetPictureBoxImage(PictureBox pictureBox, Bitmap bitmap)
	{
		Image? previous = pictureBox.Image;
		pictureBox.Image = bitmap;
		previous?.Dispose();
	}
	/// <summary>
	/// Any load error becomes a message image with fallbackTitle above the exception text, so a bad
	/// file does not throw out to the caller.
	/// </summary>
	private static void ShowImageOrMessage(PictureBox pictureBox, string path, string fallbackTitle)
	{
		try
		{
			SetPictureBoxImage(pictureBox, LoadSourceBitmap(path));
		}
		catch (Exception ex)
		{
			SetPictureBoxImage(pictureBox, CreateMessageBitmap(pictureBox.ClientSize, fallbackTitle + Environment.NewLine + Environment.NewLine + ex.Message));
		}
	}
	private void OnConfirmButtonClick(object? sender, EventArgs e)
	{
		_manualConfirmRequested = true;
	}
	private void OnStartContinueButtonClick(object? sender, EventArgs e)
	{
		// Only sets the flag; WaitForBatchAction, which is pumping messages, picks it up.
		_startRequested = true;
	}
	/// <summary>
	/// Takes effect when the running loop next calls IsPauseRequested. The button is disabled so
	/// repeated clicks do nothing.
	/// </summary>
	private void OnPauseButtonClick(object? sender, EventArgs e)
	{
		_pauseRequested = true;
		_pauseButton.Enabled = false;
		UpdateBatchActionText("已请求暂停，将在当前图片处理完成后暂停。");
	}
	private void OnPreprocessTransparentButtonClick(object? sender, EventArgs e)
	{
		RequestPreprocess(true);
	}
	private void OnPreprocessGrayButtonClick(object? sender, EventArgs e)
	{
		RequestPreprocess(false);
	}
	/// <summary>
	/// Shared by both preprocess buttons. It asks for a folder, starting at the previous one if it
	/// still exists, and on OK sets the matching flag. Cancel or a blank path leaves every flag
	/// untouched. Only start and the two preprocess buttons are disabled here; WaitForBatchAction
	/// disables the rest once it returns.
	/// </summary>
	private void RequestPreprocess(bool transparent)
	{
		string actionName = transparent ? "预处理1（填充透明底色）" : "预处理2（填充浅灰色像素）";
		using var dialog = new FolderBrowserDialog
		{
			Description = "选择需要预处理的图片文件夹（含其下各层子文件夹）",
			ShowNewFolderButton = false
		};
		if (!string.IsNullOrEmpty(_preprocessDirectory) && Directory.Exists(_preprocessDirectory))
		{
			dialog.SelectedPath = _preprocessDirectory;
		}
		if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
		{
			UpdateBatchActionText("已取消预处理。");
			return;
		}
		_preprocessDirectory = dialog.SelectedPath;
		if (transparent)
		{
			_preprocessTransparentRequested = true;
		}
		else
		{
			_preprocessGrayRequested = true;
		}
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		UpdateBatchActionText("已请求" + actionName + "，将先扫描所选文件夹。");
	}
	private void OnRefreshButtonClick(object? sender, EventArgs e)
	{
		_refreshRequested = true;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		UpdateBatchActionText("已请求刷新缓存与矢量库，将先读取预处理日志。");
	}
	private void OnTempCopyButtonClick(object? sender, EventArgs e)
	{
		_tempCopyRequested = true;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		UpdateBatchActionText("已请求临时复制，将先读取预处理2的日志。");
	}
	private void OnMissingGlyphButtonClick(object? sender, EventArgs e)
	{
		_missingGlyphRequested = true;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		UpdateBatchActionText("已请求查询空缺，将先加载矢量库并逐字比对。");
	}
	/// <summary>
	/// Follows the same pattern as RequestPreprocess, and keeps the chosen folder for the next
	/// dialog.
	/// </summary>
	private void OnAddMissingButtonClick(object? sender, EventArgs e)
	{
		using var dialog = new FolderBrowserDialog
		{
			Description = "选择需要添加到字库的图片文件夹（含其下各层子文件夹）",
			ShowNewFolderButton = false
		};
		if (!string.IsNullOrEmpty(_addMissingDirectory) && Directory.Exists(_addMissingDirectory))
		{
			dialog.SelectedPath = _addMissingDirectory;
		}
		if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
		{
			UpdateBatchActionText("已取消添加空缺。");
			return;
		}
		_addMissingDirectory = dialog.SelectedPath;
		_addMissingRequested = true;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		UpdateBatchActionText("已请求添加空缺，将先扫描所选文件夹并矢量化入库。");
	}
	/// <summary>
	/// Picks a library file first, then a Yes/No/Cancel box chooses its kind: Yes means Bézier
	/// control points, No means raw contours, and Cancel aborts while keeping the previous path and
	/// kind.
	/// </summary>
	private void OnUploadLibraryButtonClick(object? sender, EventArgs e)
	{
		using var dialog = new OpenFileDialog
		{
			Title = "选择要上传的矢量库文件",
			Filter = "矢量库文件 (*.bin)|*.bin|所有文件 (*.*)|*.*",
			CheckFileExists = true
		};
		if (File.Exists(_uploadLibraryPath))
		{
			dialog.InitialDirectory = Path.GetDirectoryName(_uploadLibraryPath) ?? string.Empty;
			dialog.FileName = Path.GetFileName(_uploadLibraryPath);
		}
		if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.FileName))
		{
			UpdateBatchActionText("已取消上传矢量库。");
			return;
		}
		DialogResult kindChoice = MessageBox.Show(
			this,
			"待上传文件：" + dialog.FileName + Environment.NewLine + Environment.NewLine + "请选择该矢量库的类型：" + Environment.NewLine + "“是”＝贝兹控制点库，“否”＝原始轮廓库。",
			"选择矢量库类型",
			MessageBoxButtons.YesNoCancel,
			MessageBoxIcon.Question,
			MessageBoxDefaultButton.Button1);
		if (kindChoice == DialogResult.Cancel)
		{
			UpdateBatchActionText("已取消上传矢量库。");
			return;
		}
		_uploadLibraryPath = dialog.FileName;
		_uploadLibraryKind = kindChoice == DialogResult.Yes ? VectorLibraryKind.Bezier : VectorLibraryKind.Contour;
		_uploadLibraryRequested = true;
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_uploadLibraryButton.Enabled = false;
		UpdateBatchActionText("已请求上传「" + VectorLibraryKindText.Describe(_uploadLibraryKind) + "」，正在准备连接远程数据库。");
	}
	private void OnCheckUpdateButtonClick(object? sender, EventArgs e)
	{
		// The check itself runs after WaitForBatchAction returns CheckUpdate; coming from the
		// button, UpdateCheckAutomatic is false.
		_checkUpdateRequested = true;
		DisableBatchButtons();
		UpdateBatchActionText("已请求检查更新，正在连接远程升级库。");
	}
	/// <summary>
	/// Requires CalligraphyVectorBuilder.exe in the chosen folder and an explicit Yes before
	/// storing folder and version; otherwise the previous values stay.
	/// </summary>
	private void OnUploadUpdateButtonClick(object? sender, EventArgs e)
	{
		using var dialog = new FolderBrowserDialog
		{
			Description = "请选择要发布的程序目录（其中应包含 CalligraphyVectorBuilder.exe）",
			ShowNewFolderButton = false
		};
		if (Directory.Exists(_updateDirectory))
		{
			dialog.SelectedPath = _updateDirectory;
		}
		if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
		{
			UpdateBatchActionText("已取消上传升级文件。");
			return;
		}
		string executablePath = Path.Combine(dialog.SelectedPath, "CalligraphyVectorBuilder.exe");
		if (!File.Exists(executablePath))
		{
			MessageBox.Show(
				this,
				$"所选目录中没有找到 CalligraphyVectorBuilder.exe：{Environment.NewLine}{dialog.SelectedPath}{Environment.NewLine}{Environment.NewLine}" + "请选择编译输出目录（例如 bin\\Release\\net8.0-windows）。",
				"上传升级文件",
				MessageBoxButtons.OK,
				MessageBoxIcon.Warning);
			return;
		}
		FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
		// Packs the version parts as major*10000 + minor*100 + build, so 1.2.3 gives 10203. The
		// packing is unambiguous only while minor and build stay below 100.
		int version = versionInfo.FileMajorPart * 10000 + versionInfo.FileMinorPart * 100 + versionInfo.FileBuildPart;
		if (MessageBox.Show(
			this,
			$"待发布目录：{dialog.SelectedPath}{Environment.NewLine}程序版本：{versionInfo.FileVersion}（{version}）{Environment.NewLine}{Environment.NewLine}" + "将把该目录下的文件逐个写入远程升级库（同路径同名文件会被覆盖）。是否继续？",
			"上传升级文件",
			MessageBoxButtons.YesNo,
			MessageBoxIcon.Question) != DialogResult.Yes)
		{
			UpdateBatchActionText("已取消上传升级文件。");
			return;
		}
		_updateDirectory = dialog.SelectedPath;
		_updateVersion = version;
		_uploadUpdateRequested = true;
		DisableBatchButtons();
		UpdateBatchActionText("已请求上传升级文件，正在准备连接远程数据库。");
	}
	private void OnSetDeadlineButtonClick(object? sender, EventArgs e)
	{
		// Stores the version and date from the dialog and requests SetVersionDeadline; cancelling
		// leaves the previous values.
		if (!TryPromptVersionDeadline(out int version, out DateTime deadline))
		{
			UpdateBatchActionText("已取消设置版本过期时间。");
			return;
		}
		_deadlineVersion = version;
		_deadlineDate = deadline;
		_setDeadlineRequested = true;
		DisableBatchButtons();
		UpdateBatchActionText($"已请求设置版本 {version} 的过期时间：{deadline:yyyy-MM-dd}。");
	}
	/// <summary>
	/// Modal dialog preset to the local program version and today plus one month. The out values
	/// hold these defaults even when it returns false.
	/// </summary>
	private bool TryPromptVersionDeadline(out int version, out DateTime deadline)
	{
		int currentVersion = UpdateChecker.GetLocalProgramVersion();
		version = currentVersion;
		deadline = DateTime.Today.AddMonths(1);
		using var form = new Form
		{
			Text = "设置版本过期时间",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			ClientSize = new Size(380, 180)
		};
		var versionLabel = new Label { Text = "版本号：", Left = 16, Top = 22, Width = 80, TextAlign = ContentAlignment.MiddleLeft };
		// Clamped because NumericUpDown rejects a Value outside Minimum to Maximum.
		var versionInput = new NumericUpDown { Left = 100, Top = 18, Width = 120, Maximum = 999999, Minimum = 0, Value = Math.Clamp(currentVersion, 0, 999999) };
		var currentVersionLabel = new Label { Left = 228, Top = 22, Width = 140, Text = "当前 " + UpdateChecker.DescribeVersion(currentVersion), TextAlign = ContentAlignment.MiddleLeft };
		var deadlineLabel = new Label { Text = "截止日期：", Left = 16, Top = 60, Width = 80, TextAlign = ContentAlignment.MiddleLeft };
		var deadlinePicker = new DateTimePicker { Left = 100, Top = 56, Width = 160, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = deadline };
		var hintLabel = new Label { Left = 16, Top = 92, Width = 350, Text = "版本号 ≤ 该值的客户端，超过截止日期后强制退出。", TextAlign = ContentAlignment.MiddleLeft };
		// Both buttons carry a DialogResult, so clicking either closes the form with that result;
		// AcceptButton and CancelButton bind Enter and Esc to them.
		var okButton = new Button { Text = "确定", Left = 166, Top = 130, Width = 80, DialogResult = DialogResult.OK };
		var cancelButton = new Button { Text = "取消", Left = 256, Top = 130, Width = 80, DialogResult = DialogResult.Cancel };
		form.Controls.Add(versionLabel);
		form.Controls.Add(versionInput);
		form.Controls.Add(currentVersionLabel);
		form.Controls.Add(deadlineLabel);
		form.Controls.Add(deadlinePicker);
		form.Controls.Add(hintLabel);
		form.Controls.Add(okButton);
		form.Controls.Add(cancelButton);
		form.AcceptButton = okButton;
		form.CancelButton = cancelButton;
		if (form.ShowDialog(this) != DialogResult.OK)
		{
			return false;
		}
		version = (int)versionInput.Value;
		// Date drops any time-of-day part of the picker value.
		deadline = deadlinePicker.Value.Date;
		return true;
	}
	/// <summary>
	/// Disables all twelve request buttons; the pause button is left as it is.
	/// </summary>
	private void DisableBatchButtons()
	{
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		_uploadLibraryButton.Enabled = false;
		_checkUpdateButton.Enabled = false;
		_uploadUpdateButton.Enabled = false;
		_setDeadlineButton.Enabled = false;
	}
	/// <summary>
	/// Runs synchronously on the UI thread rather than through a request flag. After confirmation
	/// it disables the first eight batch buttons, pumps once so the status repaints, and deletes
	/// files dated before today under the work directory's shards folder. It then re-enables those
	/// eight buttons and reports the count.
	/// </summary>
	private void OnDeleteCacheButtonClick(object? sender, EventArgs e)
	{
		string shardDirectory = Path.Combine(_workDirectory, "shards");
		if (!Directory.Exists(shardDirectory))
		{
			UpdateBatchActionText("没有可删除的缓存数据。");
			return;
		}
		if (MessageBox.Show(
			this,
			$"将删除以下目录中生成时间早于今天（{DateTime.Today:yyyy-MM-dd}）的缓存文件：{Environment.NewLine}{shardDirectory}{Environment.NewLine}{Environment.NewLine}" + "删除后这些图片在下次处理时需要重新矢量化。是否继续？",
			"删除今天之前的缓存数据",
			MessageBoxButtons.YesNo,
			MessageBoxIcon.Warning) != DialogResult.Yes)
		{
			UpdateBatchActionText("已取消删除缓存。");
			return;
		}
		_startContinueButton.Enabled = false;
		_preprocessTransparentButton.Enabled = false;
		_preprocessGrayButton.Enabled = false;
		_deleteCacheButton.Enabled = false;
		_refreshButton.Enabled = false;
		_tempCopyButton.Enabled = false;
		_missingGlyphButton.Enabled = false;
		_addMissingButton.Enabled = false;
		UpdateBatchActionText("正在删除今天之前的缓存数据...");
		Application.DoEvents();
		int deletedCount = ShardCacheCleaner.DeleteBefore(shardDirectory, DateTime.Today);
		_startContinueButton.Enabled = true;
		_preprocessTransparentButton.Enabled = true;
		_preprocessGrayButton.Enabled = true;
		_deleteCacheButton.Enabled = true;
		_refreshButton.Enabled = true;
		_tempCopyButton.Enabled = true;
		_missingGlyphButton.Enabled = true;
		_addMissingButton.Enabled = true;
		UpdateBatchActionText($"已删除今天之前的缓存文件 {deletedCount} 个。");
		MessageBox.Show(this, $"已删除 {deletedCount} 个缓存文件。", "删除今天之前的缓存数据", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}
	/// <summary>切到批量处理页；简化模式下没有此页（选中不在页集合中的页会让 Mono 上的页切换失灵），保持当前页。</summary>
	private void SelectProcessTab()
	{
		if (_tabControl.TabPages.Contains(_processTab))
			_tabControl.SelectedTab = _processTab;
	}
	/// <summary>
	/// Also clears the confirm flag, so a click from an earlier prompt cannot carry over.
	/// </summary>
	private void HideManualPrompt()
	{
		_manualConfirmRequested = false;
		_manualPanel.Visible = false;
	}
	/// <summary>
	/// Pumps after every text change, so the label repaints during long work on the UI thread.
	/// </summary>
	private void UpdateBatchActionText(string text)
	{
		_batchActionLabel.Text = text;
		PumpEvents();
	}
	/// <summary>
	/// Returns the first checked option, or "其它" when none is checked.
	/// </summary>
	private string GetSelectedFont()
	{
		foreach (var (fontName, radioButton) in _fontRadioButtons)
		{
			if (radioButton.Checked)
			{
				return fontName;
			}
		}
		return "其它";
	}
	/// <summary>
	/// Checks only the normalized option and unchecks the rest, so exactly one button is checked
	/// afterwards.
	/// </summary>
	private void SelectFontOption(string fontName)
	{
		string normalized = NormalizeFontOption(fontName);
		foreach (var (optionName, radioButton) in _fontRadioButtons)
		{
			radioButton.Checked = string.Equals(optionName, normalized, StringComparison.Ordinal);
		}
	}
	/// <summary>
	/// Maps "篆书" to "篆体", and any name outside FontOptions (compared ordinally, null included) to
	/// "其它". For example, "楷书" stays as it is and "魏碑" becomes "其它".
	/// </summary>
	private static string NormalizeFontOption(string fontName)
	{
		if (string.Equals(fontName, "篆书", StringComparison.Ordinal))
		{
			return "篆体";
		}
		if (!FontOptions.Contains(fontName, StringComparer.Ordinal))
		{
			return "其它";
		}
		return fontName;
	}
	private void OnTestButtonClick(object? sender, EventArgs e)
	{
		using var dialog = new OpenFileDialog
		{
			Title = "选择一张书法图片",
			Filter = "图片文件|*.gif;*.png;*.bmp;*.jpg;*.jpeg;*.tif;*.tiff|所有文件|*.*"
		};
		// Cancel leaves the current test sample and preview untouched.
		if (dialog.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		LoadBezierTestImage(dialog.FileName);
	}
	/// <summary>
	/// Fires on every slider step and reruns resampling, smoothing and rendering for the whole
	/// sample.
	/// </summary>
	private void OnSmoothTrackBarValueChanged(object? sender, EventArgs e)
	{
		UpdateBezierPreview();
	}
	/// <summary>
	/// The original picture loads separately, so it can still appear when tracing fails. On failure
	/// the sample is cleared, the point count resets to 0 and the vector box shows the error.
	/// </summary>
	private void LoadBezierTestImage(string filePath)
	{
		_tabControl.SelectedTab = _bezierTab;
		_testFileLabel.Text = filePath;
		ShowImageOrMessage(_testOriginalPictureBox, filePath, "原图无法显示");
		try
		{
			_testSample = CreateTestSample(filePath);
			UpdateBezierStatus($"尺寸：{_testSample.Width}x{_testSample.Height}    轮廓数：{_testSample.Rings.Count}    黑色像素：{_testSample.BlackPixelCount}");
			UpdateBezierPreview();
		}
		catch (Exception ex)
		{
			_testSample = null;
			UpdateBezierStatus(ex.Message);
			_controlPointCountLabel.Text = "控制点数量：0";
			SetPictureBoxImage(_testVectorPictureBox, CreateMessageBitmap(_testVectorPictureBox.ClientSize, ex.Message));
		}
	}
	/// <summary>
	/// Thresholds the image into a mask and traces pixel contours. It throws when no black pixels
	/// or no rings are found, and the caller shows that message. The loaded bitmap is disposed on
	/// return; the sample keeps only mask data and rings.
	/// </summary>
	private VectorizedSample CreateTestSample(string filePath)
	{
		using Bitmap bitmap = BitmapFileLoader.Load(filePath);
		BitmapMask mask = BitmapMask.FromBitmap(bitmap, _blackThreshold);
		if (mask.BlackPixelCount == 0)
		{
			throw new InvalidOperationException("图片中没有检测到黑色像素。");
		}
		List<ContourRing> rings = PixelContourTracer.Trace(mask);
		if (rings.Count == 0)
		{
			throw new InvalidOperationException("未能提取到轮廓。");
		}
		return new VectorizedSample(mask.Width, mask.Height, mask.BoundingBox, mask.BlackPixelCount, rings, null);
	}
	private void UpdateBezierPreview()
	{
		// The label updates even without a sample, so the slider value always shows.
		_smoothValueLabel.Text = $"光滑参数：{_smoothTrackBar.Value}";
		if (_testSample == null)
		{
			return;
		}
		Bitmap preview = RenderBezierPreview(_testSample, _testVectorPictureBox.ClientSize, _smoothTrackBar.Value, out int controlPointCount);
		_controlPointCountLabel.Text = $"控制点数量：{controlPointCount}";
		SetPictureBoxImage(_testVectorPictureBox, preview);
		PumpEvents();
	}
	private void UpdateBezierStatus(string text)
	{
		// Blank text falls back to the default prompt.
		_testStatusLabel.Text = string.IsNullOrWhiteSpace(text) ? "请选择一张图片进行贝兹平滑测试。" : text;
	}
	/// <summary>
	/// Zoom scales each image to fit while keeping its aspect ratio.
	/// </summary>
	private static PictureBox CreatePictureBox()
	{
		return new PictureBox
		{
			Dock = DockStyle.Fill,
			BackColor = Color.White,
			BorderStyle = BorderStyle.FixedSingle,
			SizeMode = PictureBoxSizeMode.Zoom
		};
	}
	private static Bitmap LoadSourceBitmap(string path)
	{
		return BitmapFileLoader.Load(path);
	}
	/// <summary>
	/// Draws the sample centered on a canvas of at least 480 by 480 with a 24-pixel margin, scaled
	/// uniformly to fit. Stored Bézier rings are drawn when present, traced polygons otherwise.
	/// Example: a 200x100 sample in an 800x600 box gives an area of 752x552, scale min(3.76, 5.52)
	/// = 3.76, drawn size 752x376 at offset (24, 112).
	/// </summary>
	private static Bitmap RenderVectorPreview(VectorizedSample sample, Size targetSize)
	{
		int width = Math.Max(480, targetSize.Width);
		int height = Math.Max(480, targetSize.Height);
		var bitmap = new Bitmap(width, height);
		using Graphics graphics = Graphics.FromImage(bitmap);
		graphics.Clear(Color.White);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		graphics.CompositingQuality = CompositingQuality.HighQuality;
		var area = new RectangleF(24f, 24f, width - 48, height - 48);
		float scale = Math.Min(area.Width / sample.Width, area.Height / sample.Height);
		if (scale <= 0f)
		{
			scale = 1f;
		}
		float drawWidth = sample.Width * scale;
		float drawHeight = sample.Height * scale;
		float offsetX = area.Left + (area.Width - drawWidth) * 0.5f;
		float offsetY = area.Top + (area.Height - drawHeight) * 0.5f;
		using var framePen = new Pen(Color.FromArgb(230, 235, 245));
		using var bboxPen = new Pen(Color.FromArgb(180, 190, 210)) { DashStyle = DashStyle.Dash };
		using var fillBrush = new SolidBrush(Color.FromArgb(96, 173, 216, 255));
		// Outline width grows with scale but never drops below 1.5 pixels; scale 3.76 gives 0.188,
		// so 1.5 is used.
		using var outlinePen = new Pen(Color.FromArgb(20, 52, 128), Math.Max(1.5f, scale * 0.05f));
		using GraphicsPath path = sample.BezierRings.Count > 0
			? BuildStoredBezierPath(sample.BezierRings, scale, offsetX, offsetY)
			: BuildPolygonPath(sample, scale, offsetX, offsetY);
		// The light frame marks the full sample extent, and the dashed box marks the ink bounding
		// box.
		graphics.DrawRectangle(framePen, offsetX, offsetY, drawWidth, drawHeight);
		DrawBoundingBox(graphics, bboxPen, sample.BoundingBox, scale, offsetX, offsetY);
		graphics.FillPath(fillBrush, path);
		graphics.DrawPath(outlinePen, path);
		return bitmap;
	}
	/// <summary>
	/// Uses the same geometry as RenderVectorPreview, but rebuilds the outline from traced rings
	/// with smoothValue 0..100 turned into a 0..1 factor (35 gives 0.35), and reports the control
	/// point count.
	/// </summary>
	private static Bitmap RenderBezierPreview(VectorizedSample sample, Size targetSize, int smoothValue, out int controlPointCount)
	{
		int width = Math.Max(480, targetSize.Width);
		int height = Math.Max(480, targetSize.Height);
		var bitmap = new Bitmap(width, height);
		using Graphics graphics = Graphics.FromImage(bitmap);
		graphics.Clear(Color.White);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		graphics.CompositingQuality = CompositingQuality.HighQuality;
		var area = new RectangleF(24f, 24f, width - 48, height - 48);
		float scale = Math.Min(area.Width / sample.Width, area.Height / sample.Height);
		if (scale <= 0f)
		{
			scale = 1f;
		}
		float drawWidth = sample.Width * scale;
		float drawHeight = sample.Height * scale;
		float offsetX = area.Left + (area.Width - drawWidth) * 0.5f;
		float offsetY = area.Top + (area.Height - drawHeight) * 0.5f;
		float smoothFactor = smoothValue / 100f;
		using var framePen = new Pen(Color.FromArgb(230, 235, 245));
		using var bboxPen = new Pen(Color.FromArgb(180, 190, 210)) { DashStyle = DashStyle.Dash };
		using var fillBrush = new SolidBrush(Color.FromArgb(96, 173, 216, 255));
		using var outlinePen = new Pen(Color.FromArgb(20, 52, 128), Math.Max(1.5f, scale * 0.05f));
		using GraphicsPath path = BuildBezierPath(sample, scale, offsetX, offsetY, smoothFactor, out controlPointCount);
		graphics.DrawRectangle(framePen, offsetX, offsetY, drawWidth, drawHeight);
		DrawBoundingBox(graphics, bboxPen, sample.BoundingBox, scale, offsetX, offsetY);
		graphics.FillPath(fillBrush, path);
		graphics.DrawPath(outlinePen, path);
		return bitmap;
	}
	/// <summary>
	/// Maps the bounding box corners through the same scale and offset as the outline.
	/// </summary>
	private static void DrawBoundingBox(Graphics graphics, Pen bboxPen, RectangleU16 bbox, float scale, float offsetX, float offsetY)
	{
		graphics.DrawRectangle(
			bboxPen,
			offsetX + bbox.Left * scale,
			offsetY + bbox.Top * scale,
			(bbox.Right - bbox.Left) * scale,
			(bbox.Bottom - bbox.Top) * scale);
	}
	/// <summary>
	/// Alternate (even-odd) fill makes nested rings cut holes; rings with fewer than three points
	/// are skipped.
	/// </summary>
	private static GraphicsPath BuildPolygonPath(VectorizedSample sample, float scale, float offsetX, float offsetY)
	{
		var path = new GraphicsPath(FillMode.Alternate);
		foreach (ContourRing ring in sample.Rings)
		{
			List<PointF> points = BuildRingPoints(ring, scale, offsetX, offsetY);
			if (points.Count >= 3)
			{
				path.AddPolygon(points.ToArray());
			}
		}
		return path;
	}
	/// <summary>
	/// Each ring starts at StartPoint and chains cubic segments, each beginning where the previous
	/// one ended. CloseFigure joins the last end back to the start, and rings without segments are
	/// skipped.
	/// </summary>
	private static GraphicsPath BuildStoredBezierPath(List<BezierRing> rings, float scale, float offsetX, float offsetY)
	{
		var path = new GraphicsPath(FillMode.Alternate);
		foreach (BezierRing ring in rings)
		{
			if (ring.Segments.Count == 0)
			{
				continue;
			}
			path.StartFigure();
			PointF current = ring.StartPoint.ToPointF(scale, offsetX, offsetY);
			foreach (BezierSegment segment in ring.Segments)
			{
				PointF control1 = segment.Control1.ToPointF(scale, offsetX, offsetY);
				PointF control2 = segment.Control2.ToPointF(scale, offsetX, offsetY);
				PointF endPoint = segment.EndPoint.ToPointF(scale, offsetX, offsetY);
				path.AddBezier(current, control1, control2, endPoint);
				current = endPoint;
			}
			path.CloseFigure();
		}
		return path;
	}
	/// <summary>
	/// Each ring is thinned and smoothed before conversion; controlPointCount totals all the rings
	/// drawn.
	/// </summary>
	private static GraphicsPath BuildBezierPath(VectorizedSample sample, float scale, float offsetX, float offsetY, float smoothFactor, out int controlPointCount)
	{
		var path = new GraphicsPath(FillMode.Alternate);
		controlPointCount = 0;
		foreach (ContourRing ring in sample.Rings)
		{
			List<PointF> points = PrepareBezierPoints(BuildRingPoints(ring, scale, offsetX, offsetY), smoothFactor);
			if (points.Count >= 3)
			{
				AddBezierRing(path, points, smoothFactor, ref controlPointCount);
			}
		}
		return path;
	}
	/// <summary>
	/// Rings of four points or fewer are returned as given, not copied. Otherwise the target count
	/// is round(n*(1 - 0.82s)), at least 4, then held between min(12, n) and n. From s = 0.75 it
	/// becomes max(4, round(0.14n)), which can fall below 12. Example with n = 100: s = 0.35 gives
	/// 71 points, and s = 0.8 gives 14.
	/// </summary>
	private static List<PointF> PrepareBezierPoints(List<PointF> rawPoints, float smoothFactor)
	{
		if (rawPoints.Count <= 4)
		{
			return rawPoints;
		}
		float smooth = Math.Clamp(smoothFactor, 0f, 1f);
		int minimumCount = Math.Min(12, rawPoints.Count);
		int targetCount = Math.Max(4, (int)Math.Round(rawPoints.Count * (1f - smooth * 0.82f)));
		targetCount = Math.Min(rawPoints.Count, Math.Max(minimumCount, targetCount));
		if (smooth >= 0.75f)
		{
			targetCount = Math.Max(4, (int)Math.Round(rawPoints.Count * 0.14f));
		}
		List<PointF> result = ResampleClosedRing(rawPoints, targetCount);
		// Passes = 1 + round(2s), rounding halves to even: s = 0.35 gives 2, s = 0.25 gives 1 (0.5
		// rounds to 0), and s = 0.75 gives 3.
		int passes = 1 + (int)Math.Round(smooth * 2f);
		for (int pass = 0; pass < passes; pass++)
		{
			result = SmoothClosedRing(result);
		}
		return result;
	}
	/// <summary>
	/// Keeps targetCount points spread evenly by index. Point i comes from
	/// round(i*count/targetCount), with halves rounded away from zero, and an index already taken
	/// moves on to the next free one. Example: count 10 and target 4 pick indices 0, 3, 5 and 8.
	/// Returns a copy when nothing needs dropping or targetCount is below 3.
	/// </summary>
	private static List<PointF> ResampleClosedRing(List<PointF> points, int targetCount)
	{
		int count = points.Count;
		if (count <= targetCount || targetCount < 3)
		{
			return new List<PointF>(points);
		}
		var result = new List<PointF>(targetCount);
		var usedIndices = new HashSet<int>();
		for (int i = 0; i < targetCount; i++)
		{
			int index = (int)Math.Round((double)(i * count) / targetCount, MidpointRounding.AwayFromZero) % count;
			while (!usedIndices.Add(index))
			{
				index = (index + 1) % count;
			}
			result.Add(points[index]);
		}
		return result;
	}
	/// <summary>
	/// Replaces each point with a 1-2-1 weighted average of itself and its ring neighbours,
	/// wrapping at the ends, so the count stays the same. Example: (0,0), (4,0), (4,4) give (3,1)
	/// for the middle point.
	/// </summary>
	private static List<PointF> SmoothClosedRing(List<PointF> points)
	{
		int count = points.Count;
		if (count < 3)
		{
			return new List<PointF>(points);
		}
		var result = new List<PointF>(count);
		for (int i = 0; i < count; i++)
		{
			PointF previous = points[(i - 1 + count) % count];
			PointF current = points[i];
			PointF next = points[(i + 1) % count];
			result.Add(new PointF((previous.X + current.X * 2f + next.X) / 4f, (previous.Y + current.Y * 2f + next.Y) / 4f));
		}
		return result;
	}
	/// <summary>
	/// Turns the closed ring into one cubic per consecutive point pair using Catmull-Rom tangents:
	/// each control point lies a sixth of the neighbour difference, times tension, away from its
	/// end point. Tension runs from 0.25 at factor 0 to 2.0 at factor 1; factor 0.35 gives 0.8625,
	/// and tension 1.0 matches the standard Catmull-Rom conversion.
	/// </summary>
	private static void AddBezierRing(GraphicsPath path, List<PointF> points, float smoothFactor, ref int controlPointCount)
	{
		int count = points.Count;
		if (count < 3)
		{
			return;
		}
		float tension = 0.25f + Math.Clamp(smoothFactor, 0f, 1f) * 1.75f;
		path.StartFigure();
		for (int i = 0; i < count; i++)
		{
			PointF previous = points[(i - 1 + count) % count];
			PointF current = points[i];
			PointF next = points[(i + 1) % count];
			PointF afterNext = points[(i + 2) % count];
			var control1 = new PointF(current.X + (next.X - previous.X) * tension / 6f, current.Y + (next.Y - previous.Y) * tension / 6f);
			var control2 = new PointF(next.X - (afterNext.X - current.X) * tension / 6f, next.Y - (afterNext.Y - current.Y) * tension / 6f);
			path.AddBezier(current, control1, control2, next);
		}
		path.CloseFigure();
		// Counts three points per segment (two controls and an end point), so a 20-point ring adds
		// 60.
		controlPointCount += count * 3;
	}
	/// <summary>
	/// Walks the chain code from StartX, StartY, moving RunLength pixels per segment and scaling
	/// each vertex. Example: start (2,3), Right 4, Down 2 yields (2,3), (6,3), (6,5) before
	/// scaling. A final vertex equal to the first is dropped, so the closed ring holds no
	/// duplicate.
	/// </summary>
	private static List<PointF> BuildRingPoints(ContourRing ring, float scale, float offsetX, float offsetY)
	{
		var points = new List<PointF>();
		int x = ring.StartX;
		int y = ring.StartY;
		points.Add(ToPointF(x, y, scale, offsetX, offsetY));
		foreach (ContourSegment segment in ring.Segments)
		{
			switch (segment.Direction)
			{
				case Direction.Right:
					x += segment.RunLength;
					break;
				case Direction.Down:
					y += segment.RunLength;
					break;
				case Direction.Left:
					x -= segment.RunLength;
					break;
				case Direction.Up:
					y -= segment.RunLength;
					break;
			}
			points.Add(ToPointF(x, y, scale, offsetX, offsetY));
		}
		if (points.Count > 1 && points[points.Count - 1] == points[0])
		{
			points.RemoveAt(points.Count - 1);
		}
		return points;
	}
	private static PointF ToPointF(int x, int y, float scale, float offsetX, float offsetY)
	{
		return new PointF(offsetX + x * scale, offsetY + y * scale);
	}
	/// <summary>
	/// White canvas of at least 480 by 480, with the message centered inside a 24-pixel margin; the
	/// caller owns the returned bitmap.
	/// </summary>
	private static Bitmap CreateMessageBitmap(Size targetSize, string message)
	{
		int width = Math.Max(480, targetSize.Width);
		int height = Math.Max(480, targetSize.Height);
		var bitmap = new Bitmap(width, height);
		using Graphics graphics = Graphics.FromImage(bitmap);
		graphics.Clear(Color.White);
		var area = new RectangleF(24f, 24f, width - 48, height - 48);
		using var textBrush = new SolidBrush(Color.FromArgb(60, 60, 60));
		using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
		// Falls back to Control.DefaultFont when the message box font is unavailable.
		Font font = SystemFonts.MessageBoxFont ?? Control.DefaultFont;
		graphics.DrawString(message, font, textBrush, area, format);
		return bitmap;
	}
	/// <summary>
	/// Processing queued window messages both repaints changed controls and runs pending click
	/// handlers; this is how requests reach the flags while work runs on the UI thread.
	/// </summary>
	private static void PumpEvents()
	{
		Application.DoEvents();
	}
}
}
