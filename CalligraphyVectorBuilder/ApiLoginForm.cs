/*
 * A modal login dialog that takes a username and password and shows which server it will contact.
 * OK checks that both fields are filled, then calls ApiClient.Login synchronously on the UI
 * thread. On failure, the error appears in the red message label and the dialog stays open for
 * another try. On success, it closes with DialogResult.OK, and the new token has already been
 * stored by Login. ApiClient.PromptLogin opens it after a 401, passing the last known username.
 * Enter is swallowed, so signing in takes a click on the login button.
 */
namespace CalligraphyVectorBuilder;

/// <summary>登录窗口：向中间服务器申请访问口令。</summary>
internal sealed class ApiLoginForm : Form
{
    private readonly TextBox _usernameTextBox;
    private readonly TextBox _passwordTextBox;
    private readonly Label _messageLabel;

    public ApiLoginForm(string initialUsername)
    {
        Text = "登录";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 196);

        _usernameTextBox = new TextBox
        {
            Left = 96,
            Top = 18,
            Width = 304,
            Text = initialUsername
        };

        _passwordTextBox = new TextBox
        {
            Left = 96,
            Top = 54,
            Width = 304,
            UseSystemPasswordChar = true
        };

        _messageLabel = new Label
        {
            Left = 14,
            Top = 88,
            Width = 386,
            Height = 34,
            AutoSize = false,
            ForeColor = Color.FromArgb(192, 64, 64)
        };

        Label serverLabel = new Label
        {
            Text = "服务器：" + ApiClient.BaseUrl,
            Left = 14,
            Top = 128,
            Width = 386,
            AutoSize = false,
            ForeColor = Color.FromArgb(110, 118, 132)
        };

        Button okButton = new Button { Text = "登录", Left = 216, Top = 152, Width = 84, Height = 28 };
        okButton.Click += OnOkButtonClick;

        Button cancelButton = new Button { Text = "取消", Left = 310, Top = 152, Width = 84, Height = 28, DialogResult = DialogResult.Cancel };

        Controls.Add(CreateFieldLabel("用户名：", 18));
        Controls.Add(_usernameTextBox);
        Controls.Add(CreateFieldLabel("密　码：", 54));
        Controls.Add(_passwordTextBox);
        Controls.Add(_messageLabel);
        Controls.Add(serverLabel);
        Controls.Add(okButton);
        Controls.Add(cancelButton);

        CancelButton = cancelButton;
        // Focus starts in the username field, even when it is pre-filled.
        ActiveControl = _usernameTextBox;
    }

    /// <summary>屏蔽 Enter 键。</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static Label CreateFieldLabel(string text, int top)
    {
        return new Label
        {
            Text = text,
            Left = 14,
            Top = top + 3,
            Width = 82,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight
        };
    }

    private void OnOkButtonClick(object? sender, EventArgs e)
    {
        string username = _usernameTextBox.Text.Trim();
        string password = _passwordTextBox.Text;
        // The password is not trimmed, so leading and trailing spaces are sent as part of it.
        if (username.Length == 0 || password.Length == 0)
        {
            _messageLabel.Text = "请输入用户名和密码。";
            return;
        }

        _messageLabel.Text = "正在登录...";
        // Pumps pending messages so the status text is painted before the blocking Login call
        // freezes the window.
        Application.DoEvents();

        if (!ApiClient.Login(username, password, out string error))
        {
            _messageLabel.Text = error;
            return;
        }

        // Closing after setting the result is what lets PromptLogin see OK from ShowDialog.
        DialogResult = DialogResult.OK;
        Close();
    }
}
