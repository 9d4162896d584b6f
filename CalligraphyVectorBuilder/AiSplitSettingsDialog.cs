/*
 * A modal dialog for editing the AI split settings: endpoint address, API key, model name, output
 * folder and timeout. The constructor fills the fields from the settings passed in and adds each
 * model name from the saved history once to the model combo box. Picking a history model copies
 * that preset's address and key into the fields. Confirming checks the required fields, uses the
 * store's default folder when the folder is blank, and builds a new Settings object. Enter is
 * swallowed, so the dialog closes only through its buttons or Esc.
 */
using System.Diagnostics;

namespace CalligraphyVectorBuilder;

internal sealed class AiSplitSettingsDialog : Form
{
    private readonly TextBox _baseUrlTextBox;
    private readonly TextBox _apiKeyTextBox;
    private readonly ComboBox _modelComboBox;
    private readonly TextBox _outputDirectoryTextBox;
    private readonly NumericUpDown _timeoutInput;
    private readonly List<AiModelPreset> _modelHistory;

    /// <summary>
    /// This is replaced only when the user confirms successfully, so callers should read it after
    /// DialogResult.OK; otherwise it is still the empty default instance.
    /// </summary>
    public AiSplitSettings Settings { get; private set; } = new AiSplitSettings();

    public AiSplitSettingsDialog(AiSplitSettings settings)
    {
        Text = "AI 参数设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(600, 268);

        _baseUrlTextBox = new TextBox
        {
            Left = 118,
            Top = 18,
            Width = 460,
            Text = settings.BaseUrl
        };

        _apiKeyTextBox = new TextBox
        {
            Left = 118,
            Top = 54,
            Width = 460,
            Text = settings.ApiKey,
            UseSystemPasswordChar = true
        };

        _modelComboBox = new ComboBox
        {
            Left = 118,
            Top = 90,
            Width = 460,
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems
        };

        // The history is loaded once per dialog and kept so OnModelSelected can look presets up
        // later. When two presets share a model name, the name is listed once and the lookup takes
        // the first one.
        _modelHistory = AiSplitSettingsStore.LoadHistory();
        foreach (AiModelPreset preset in _modelHistory)
        {
            if (!_modelComboBox.Items.Contains(preset.Model))
            {
                _modelComboBox.Items.Add(preset.Model);
            }
        }

        // The handler is attached only after the initial text is set, so filling in the saved
        // model cannot trigger it and overwrite the saved address and key with history values.
        _modelComboBox.Text = settings.Model;
        _modelComboBox.SelectedIndexChanged += OnModelSelected;

        _outputDirectoryTextBox = new TextBox
        {
            Left = 118,
            Top = 126,
            Width = 372,
            Text = settings.OutputDirectory
        };

        Button browseButton = new Button { Text = "选择…", Left = 498, Top = 124, Width = 80, Height = 25 };
        browseButton.Click += OnBrowseButtonClick;

        _timeoutInput = new NumericUpDown
        {
            Left = 118,
            Top = 162,
            Width = 90,
            Minimum = 10,
            Maximum = 600,
            Value = Math.Clamp(settings.TimeoutSeconds, 10, 600)
        };

        Label timeoutHint = new Label
        {
            Text = "秒（等待大模型返回的最长时间，建议不少于 300）",
            Left = 216,
            Top = 165,
            Width = 320,
            AutoSize = false,
            ForeColor = Color.FromArgb(110, 118, 132)
        };

        Label tip = new Label
        {
            Text = "接口地址可填域名、以 /v1 结尾的地址，或完整的 /chat/completions 地址。",
            Left = 14,
            Top = 194,
            Width = 570,
            AutoSize = false,
            ForeColor = Color.FromArgb(110, 118, 132)
        };

        Button okButton = new Button { Text = "确定", Left = 402, Top = 226, Width = 84, Height = 28 };
        okButton.Click += OnOkButtonClick;

        // A button with DialogResult.Cancel closes the modal dialog without a handler, and
        // assigning it to CancelButton below makes Esc do the same.
        Button cancelButton = new Button { Text = "取消", Left = 494, Top = 226, Width = 84, Height = 28, DialogResult = DialogResult.Cancel };

        Button helpButton = new Button { Text = "帮助", Left = 14, Top = 226, Width = 84, Height = 28 };
        helpButton.Click += OnHelpButtonClick;

        Controls.Add(CreateFieldLabel("接口地址：", 18));
        Controls.Add(_baseUrlTextBox);
        Controls.Add(CreateFieldLabel("API Key：", 54));
        Controls.Add(_apiKeyTextBox);
        Controls.Add(CreateFieldLabel("模型名称：", 90));
        Controls.Add(_modelComboBox);
        Controls.Add(CreateFieldLabel("输出文件夹：", 126));
        Controls.Add(_outputDirectoryTextBox);
        Controls.Add(browseButton);
        Controls.Add(CreateFieldLabel("超时时间：", 162));
        Controls.Add(_timeoutInput);
        Controls.Add(timeoutHint);
        Controls.Add(tip);
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        Controls.Add(helpButton);
        CancelButton = cancelButton;
    }

    /// <summary>屏蔽 Enter 键。</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Reporting Enter as handled stops it from confirming or activating any button, so
        // settings are applied only by clicking OK. Other keys still reach the base, so Esc keeps
        // working.
        if (keyData == Keys.Enter)
        {
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static Label CreateFieldLabel(string text, int top)
    {
        // The 3-pixel offset lines the label text up with the control at the same Top. Right
        // alignment inside the 100-pixel width makes every label end just before the inputs at
        // x=118.
        return new Label
        {
            Text = text,
            Left = 14,
            Top = top + 3,
            Width = 100,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight
        };
    }

    private void OnBrowseButtonClick(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new FolderBrowserDialog
        {
            Description = "选择输出文件夹"
        };

        string current = _outputDirectoryTextBox.Text.Trim();
        // The picker opens at the typed folder only if that folder exists; otherwise it starts at
        // its own default.
        if (current.Length > 0 && Directory.Exists(current))
        {
            dialog.SelectedPath = current;
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _outputDirectoryTextBox.Text = dialog.SelectedPath;
        }
    }

    private void OnHelpButtonClick(object? sender, EventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.jalnonix.com/NewsDetail/9123802.html") { UseShellExecute = true });
    }

    private void OnModelSelected(object? sender, EventArgs e)
    {
        // After a selection, the combo text equals the chosen item. The match is exact and
        // case-sensitive, and if nothing matches, the address and key are left as they are.
        string model = _modelComboBox.Text.Trim();
        foreach (AiModelPreset preset in _modelHistory)
        {
            if (string.Equals(preset.Model, model, StringComparison.Ordinal))
            {
                _baseUrlTextBox.Text = preset.BaseUrl;
                _apiKeyTextBox.Text = preset.ApiKey;
                break;
            }
        }
    }

    private void OnOkButtonClick(object? sender, EventArgs e)
    {
        string baseUrl = _baseUrlTextBox.Text.Trim();
        string model = _modelComboBox.Text.Trim();
        // Setting DialogResult to None keeps the modal dialog open so the user can correct the
        // fields.
        if (baseUrl.Length == 0 || model.Length == 0)
        {
            MessageBox.Show(this, "接口地址和模型名称不能空缺。", "AI 参数设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        string outputDirectory = _outputDirectoryTextBox.Text.Trim();
        if (outputDirectory.Length == 0)
        {
            outputDirectory = AiSplitSettingsStore.DefaultOutputDirectory;
        }

        // The API key is stored exactly as typed, without trimming. The timeout value has no
        // decimal places, so the cast to int keeps the whole number.
        Settings = new AiSplitSettings
        {
            BaseUrl = baseUrl,
            ApiKey = _apiKeyTextBox.Text,
            Model = model,
            OutputDirectory = outputDirectory,
            TimeoutSeconds = (int)_timeoutInput.Value
        };
        // Assigning a result to a modal form closes it and returns OK to ShowDialog.
        DialogResult = DialogResult.OK;
    }
}
