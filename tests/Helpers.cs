using System.Net;
using System.Reflection;
using Welvatro.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvatro.Tests;

/// <summary>
/// Gives the tests their own application-data folder, so the vault and recovery.json start
/// empty and the user's own are never touched.
/// </summary>
internal static class Sandbox
{
    static Sandbox()
    {
        var home = Path.Combine(Path.GetTempPath(), "welvatro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }

    /// <summary>A new start: no vault, no recovery file, as on first run.</summary>
    public static Vault FreshStart()
    {
        var folder = Path.GetDirectoryName(Vault.DefaultPath)!;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return new Vault();
    }

    /// <summary>A vault created with the password, then locked, as the login finds it.</summary>
    public static Vault ExistingVault(string password, Action<Vault>? fill = null)
    {
        var vault = FreshStart();
        vault.Create(password);
        fill?.Invoke(vault);
        vault.Save();
        vault.Lock();
        return vault;
    }

    public static string RepoFolder(string name)
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, name))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, name);
    }
}

/// <summary>
/// Answers the dialogs a job opens, as a person would: each step runs on the next form that
/// shows (a dialog or a message box), in order. Message box texts are kept in Messages.
/// </summary>
internal sealed class Dialogs : IDisposable
{
    readonly Queue<Action<Form>> _steps;
    readonly HashSet<Form> _seen;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    public List<string> Messages { get; } = new();
    public List<string> Unexpected { get; } = new();

    public Dialogs(params Action<Form>[] steps)
    {
        _steps = new Queue<Action<Form>>(steps);
        _seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        _timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !_seen.Contains(f));
            if (form is null) return;
            _seen.Add(form);
            if (IsMessageBox(form)) Messages.Add(MessageText(form));
            var step = _steps.Count > 0 ? _steps.Dequeue() : f => { Unexpected.Add(f.Text + ": " + MessageText(f)); f.Close(); };
            // Run after this tick returns, so a dialog the step opens gets its own turn.
            form.BeginInvoke(new Action(() => step(form)));
        };
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Dispose();
        Assert.Empty(Unexpected);
        Assert.True(_steps.Count == 0, "Not every expected dialog showed.");
    }

    /// <summary>Closes a message box (or any dialog) with the given answer.</summary>
    public static Action<Form> Answer(DialogResult result) => form => form.DialogResult = result;

    /// <summary>Types into a form's private text field, found by name.</summary>
    public static void Set(Form form, string field, string text) => Field<Control>(form, field).Text = text;

    public static void ClickButton(Control parent, string text) =>
        parent.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    public static void ClickTool(Form form, string text) =>
        form.Controls.OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripItem>()).Single(i => i.Text == text).PerformClick();

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static void SetField(object owner, string name, object value) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(owner, value);

    public static object? Call(object owner, string method, params object[] args) =>
        owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(owner, args);

    static bool IsMessageBox(Form form) => form.GetType().Name == "MessageBoxForm";

    // Mono's message box keeps its text in this field.
    static string MessageText(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? "";
}

/// <summary>A stand-in SMS gateway on this machine: records every request it gets.</summary>
internal sealed class Gateway : IDisposable
{
    public const string Url = "http://127.0.0.1:8026/";
    readonly HttpListener _listener = new();
    public List<string> Requests { get; } = new();
    public int Status { get; set; } = 200;

    public Gateway()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(() =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var line = $"{context.Request.HttpMethod} {context.Request.RawUrl} {context.Request.Headers["X-Key"]} {reader.ReadToEnd()}";
                lock (Requests) Requests.Add(line);
                context.Response.StatusCode = Status;
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
