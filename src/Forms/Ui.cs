/*
 * Shared WinForms helpers that give every form the same brand colours, captions, text fields,
 * primary buttons and message boxes. It also provides a small modal prompt for one line of text.
 * Every message box uses the same title and differs only in its buttons and icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welvatro.Forms;

internal static class Ui
{
    public static readonly Color Brand = Color.FromArgb(18, 52, 86);
    public static readonly Color BrandLight = Color.FromArgb(232, 238, 245);

    /// <summary>
    /// `Top` is moved down 4 pixels so a caption created with the same y as its field lines up with
    /// the field's text. For example, y 108 puts the label at 112.
    /// </summary>
    public static Label Caption(string text, int x, int y) => new()
    {
        Text = text,
        Left = x,
        Top = y + 4,
        Width = 110,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(70, 70, 70),
    };

    public static TextBox Field(int x, int y, int width, bool password = false) => new()
    {
        Left = x,
        Top = y,
        Width = width,
        UseSystemPasswordChar = password,
    };

    /// <summary>
    /// `UseVisualStyleBackColor` is false and the style is flat, so the `Brand` back colour is
    /// drawn instead of the system button look.
    /// </summary>
    public static Button PrimaryButton(string text, int width = 110) => new()
    {
        Text = text,
        Width = width,
        Height = 32,
        BackColor = Brand,
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        UseVisualStyleBackColor = false,
    };

    public static void Error(IWin32Window owner, string message) =>
        MessageBox.Show(owner, message, "Welvatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void Info(IWin32Window owner, string message) =>
        MessageBox.Show(owner, message, "Welvatro", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Returns true only for Yes. No, or closing the box, gives false.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string message) =>
        MessageBox.Show(owner, message, "Welvatro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Simple single-line input dialog. Returns null if cancelled.</summary>
    public static string Prompt(IWin32Window owner, string title, string label, bool secret = false)
    {
        // `using` disposes the form when the method returns, after `input.Text` has been read.
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(420, 130),
        };
        var lbl = new Label { Text = label, Left = 16, Top = 16, Width = 380, AutoSize = false, Height = 20 };
        var input = Field(16, 44, 386, secret);
        var ok = PrimaryButton("OK", 90);
        ok.Left = 212;
        ok.Top = 82;
        ok.DialogResult = DialogResult.OK;
        var cancel = new Button { Text = "Cancel", Left = 312, Top = 82, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { lbl, input, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Any result other than OK, including closing the window, returns null, not an empty
        // string.
        return form.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
    }
}
