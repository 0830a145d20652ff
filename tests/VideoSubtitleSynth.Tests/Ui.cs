using System.Reflection;
using System.Windows.Forms;
using VideoSubtitleSynth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoSubtitleSynth.Tests
{
    /// <summary>
    /// Runs the main window as the program does, in a message loop on an STA thread, and answers
    /// the modal dialogs and message boxes it opens.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// A fresh settings folder (ApplicationData under Mono is XDG_CONFIG_HOME), with the first
        /// run already done unless firstRun is set.
        /// </summary>
        public static string NewConfig(bool firstRun = false)
        {
            string dir = Media.NewDir("config");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Directory.CreateDirectory(Path.Combine(dir, "VideoSubtitleSynth"));
            if (!firstRun) File.WriteAllText(Path.Combine(dir, "VideoSubtitleSynth", "first_run.txt"), "done");
            return Path.Combine(dir, "VideoSubtitleSynth");
        }

        /// <summary>
        /// One UI thread for the whole run, as the program has: Mono's WindowsFormsSynchronizationContext
        /// posts every await back through a control made on the first UI thread.
        /// </summary>
        private static readonly Lazy<Control> Loop = new Lazy<Control>(() =>
        {
            Control? invoker = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return invoker!;
        });

        /// <summary>
        /// Shows a new Form1 (its Load starts LibVLC), runs body once it is shown, then closes it.
        /// </summary>
        public static void WithMainWindow(Func<Form1, Task> body, bool firstRun = false, Action? beforeStart = null)
        {
            NewConfig(firstRun);
            var done = new TaskCompletionSource<bool>();
            Loop.Value.BeginInvoke(new Action(() =>
            {
                beforeStart?.Invoke();
                var form = new Form1();
                form.Shown += async (s, e) =>
                {
                    try { await body(form); done.TrySetResult(true); }
                    catch (Exception ex) { done.TrySetException(ex); }
                    // A playing range and a pending cue selection are stopped first: they would
                    // reach the disposed player, which ends this test process (the program itself
                    // ends its message loop with the window).
                    Get<CancellationTokenSource?>(form, "_previewCts")?.Cancel();
                    Get<System.Windows.Forms.Timer>(form, "_selectionDebounceTimer").Stop();
                    await Task.Delay(300);
                    form.Close();
                };
                form.Show();
            }));
            if (!done.Task.Wait(TimeSpan.FromMinutes(4))) throw new TimeoutException("the main window's work did not finish");
        }

        /// <summary>
        /// Once a window with this title is open (a dialog or message box, shown modally later),
        /// runs act on it. A message box is answered by setting its DialogResult.
        /// </summary>
        public static System.Windows.Forms.Timer WhenOpen(string title, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title);
                if (form == null) return;
                timer.Stop();
                act(form);
            };
            timer.Start();
            return timer;
        }

        public static void Answer(string title, DialogResult result) => WhenOpen(title, f => f.DialogResult = result);

        /// <summary>The input that carries this AccessibleName, or the button with this text.</summary>
        public static T Find<T>(Control parent, string name) where T : Control =>
            All(parent).OfType<T>().FirstOrDefault(c => c.AccessibleName == name || (c is Button && c.Text == name))
            ?? throw new InvalidOperationException($"no {typeof(T).Name} named {name} in {parent.Text}");

        /// <summary>Answers Mono's file dialog with this title by typing the path and pressing its button.</summary>
        public static void FileDialog(string title, string path, string button = "Save") => WhenOpen(title, d =>
        {
            All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Find<Button>(d, button).PerformClick();
        });

        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static void Ok(Form dialog) => Find<Button>(dialog, "确定").PerformClick();

        /// <summary>Pumps messages until the condition holds (async work of the window goes on meanwhile).</summary>
        public static async Task Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not reached");
                await Task.Delay(50);
            }
        }

        public static object? Call(object target, string method, params object?[] args)
        {
            var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }

        public static T Get<T>(object target, string field)
        {
            var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!;
            return (T)f.GetValue(target)!;
        }

        /// <summary>Adds an SRT file the way the import menu does and waits for it to be parsed.</summary>
        public static async Task LoadSrt(Form1 form, string path)
        {
            Call(form, "LoadSrt", path);
            await Until(() => Get<Dictionary<string, List<Models.SrtItem>>>(form, "_srtFiles").ContainsKey(Path.GetFileName(path)));
        }

        /// <summary>Presses a key through the window's own ProcessCmdKey, as the keyboard does.</summary>
        public static bool Key(Form1 form, Keys keys)
        {
            var msg = Message.Create(form.Handle, 0x0100 /* WM_KEYDOWN */, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
            var m = typeof(Form1).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var args = new object[] { msg, keys };
            return (bool)m.Invoke(form, args)!;
        }
    }
}
