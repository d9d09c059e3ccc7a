using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RallaDor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The trial test uses up the saves, so its collection ("zz ...") runs after all others.
[assembly: TestCollectionOrderer("RallaDor.Tests.ByCollectionName", "RallaDor.Tests")]

namespace RallaDor.Tests
{
    public class ByCollectionName : Xunit.ITestCollectionOrderer
    {
        public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(
            System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    /// <summary>Runs WinForms code on one STA thread and reaches the program's private members.</summary>
    static class Ui
    {
        static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();

        /// <summary>One UI thread for every test, as the program has (Mono's WinForms marshals to the first one).</summary>
        static Ui()
        {
            // Under the test runner the program's data folder is the test host's, kept from run to run;
            // each run starts without the files that an earlier run left there, as on a new machine.
            foreach (var name in new[] { "settings.xml", "words.xml", "templates.xml" })
                File.Delete(Path.Combine(Application.StartupPath, name));
            if (Directory.Exists(Path.Combine(Application.StartupPath, "backup")))
                Directory.Delete(Path.Combine(Application.StartupPath, "backup"), true);
            var t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var a in Work.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new Exception("UI thread failed", error);
        }

        public static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>Closes the main window without the unsaved-changes question.</summary>
        public static void Close(MainForm f)
        {
            SetField(f, "_isDirty", false);
            f.Close();
            f.Dispose();
        }

        /// <summary>Pumps messages until the condition holds (or the time runs out).</summary>
        public static bool Pump(Func<bool> until, int ms = 8000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }

        /// <summary>Clicks a button whether or not its tab page is showing.</summary>
        public static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });

        public static ImageCanvas Canvas(MainForm f) => Field<ImageCanvas>(f, "_canvas");

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>A shown main window, as Main creates it.</summary>
        public static MainForm Main(string startupFile = null)
        {
            var f = new MainForm(startupFile);
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>A main window browsing a new folder that holds one page, p.png.</summary>
        public static MainForm WithPage(out string page, int w = 400, int h = 300)
        {
            page = Page(TempDir(), "p.png", w, h);
            var f = Main();
            Call(f, "LoadFolder", Path.GetDirectoryName(page));
            return f;
        }

        /// <summary>Answers the next modal dialogs by clicking the button with this text (or closing them).</summary>
        public static System.Windows.Forms.Timer Answer(string buttonText = null, string typeText = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Modal || !f.Visible || f.InvokeRequired) continue;
                    var box = All(f).OfType<TextBox>().FirstOrDefault();
                    if (typeText != null && box != null) box.Text = typeText;
                    var btn = All(f).OfType<Button>().FirstOrDefault(b => b.Text == buttonText);
                    try { if (btn != null) btn.PerformClick(); else f.Close(); }
                    catch (Exception) { }
                }
            };
            timer.Start();
            return timer;
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ralladortest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Page(string dir, string name, int w = 400, int h = 300)
        {
            string p = Path.Combine(dir, name);
            using (var b = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.LightGray);
                b.Save(p, System.Drawing.Imaging.ImageFormat.Png);
            }
            return p;
        }
    }
}
