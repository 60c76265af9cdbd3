/*
 * Drives InstallerForm through reflection on its private fields and methods, so tests can click
 * its drawn regions and read its state without real input. Parallel test runs are turned off
 * because InstallTests sets process-wide environment variables and uses a fixed registry key.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CalriVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Drives the real window on the Xvfb display through its own mouse handlers.
    static class Window
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static InstallerForm Open()
        {
            InstallerForm form = new InstallerForm();
            form.Show();
            // Processes pending messages once, so the shown form has handled its startup messages
            // before any click.
            Application.DoEvents();
            return form;
        }

        public static void Click(InstallerForm form, string rect)
        {
            // The named field must be a Rectangle. The click lands at its centre, e.g. a rect at
            // (10,20) sized 100x30 gives (60,35). The protected handlers are invoked directly,
            // down then up, with no mouse messages sent.
            System.Drawing.Rectangle r = (System.Drawing.Rectangle)form.GetType().GetField(rect, Any).GetValue(form);
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
            form.GetType().GetMethod("OnMouseDown", Any).Invoke(form, new object[] { e });
            form.GetType().GetMethod("OnMouseUp", Any).Invoke(form, new object[] { e });
        }

        public static object Get(InstallerForm form, string field)
        {
            return form.GetType().GetField(field, Any).GetValue(form);
        }

        public static string T(InstallerForm form, string key)
        {
            return (string)form.GetType().GetMethod("T", Any).Invoke(form, new object[] { key });
        }

        /// <summary>
        /// Polls the condition and processes messages every 10 ms. It returns without error at the
        /// timeout, so callers assert afterwards.
        /// </summary>
        public static void Pump(Func<bool> until, int ms = 20000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }

    public class WindowTests
    {
        [Fact]
        public void LanguageClicksSwitchTheTexts()
        {
            using (InstallerForm form = Window.Open()) {
                Window.Click(form, "_langTrRect");
                Assert.Equal("Yükle", Window.T(form, "install"));
                Window.Click(form, "_langRuRect");
                Assert.Equal("Установить", Window.T(form, "install"));
                Window.Click(form, "_langEnRect");
                Assert.Equal("Install", Window.T(form, "install"));
            }
        }

        [Fact]
        public void CloseMarkClosesTheReadyWindow()
        {
            InstallerForm form = Window.Open();
            Window.Click(form, "_closeRect");
            // Pumps for up to 5 seconds so the form's message handling can finish closing it.
            Window.Pump(() => form.IsDisposed, 5000);
            Assert.True(form.IsDisposed);
        }
    }
}
