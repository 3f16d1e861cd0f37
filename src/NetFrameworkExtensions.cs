namespace Welvatro;

/// <summary>Members that newer .NET has and net48 lacks, so the code reads the same on both.</summary>
internal static class NetFrameworkExtensions
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(TextBox box)
    {
        /// <summary>A grey hint shown while the box is empty, as a label inside the box.</summary>
        public string PlaceholderText
        {
            set
            {
                var hint = box.Controls.OfType<PlaceholderLabel>().FirstOrDefault();
                if (hint is null)
                {
                    hint = new PlaceholderLabel { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }

    private sealed class PlaceholderLabel : Label { }
}
