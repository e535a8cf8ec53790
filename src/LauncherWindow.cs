/*
 * Shows a small window that finds the newest verified game copy, tries to update it from the
 * server on a background thread, starts the game and stays hidden until the game exits.
 * Program.Main first handles the cache-cleanup switch. It then uses two named mutexes, so only one
 * launcher runs and none runs while another process holds the maintenance mutex. StartGame runs
 * once the window is shown, falls back to the installed copy when the update check fails, and
 * closes the window in its finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HollowArena;

internal sealed class LauncherWindow : Form
{
    private readonly Label status;
    private readonly ProgressBar progress;
    /// <summary>
    /// Stays true until StartGame's finally block, so closing the window by hand while work is
    /// still under way ends the whole process.
    /// </summary>
    private bool working = true;

    public LauncherWindow()
    {
        Text = "Hollow Arena";
        ClientSize = new Size(480, 180);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 25, 38);
        ForeColor = Color.FromArgb(238, 222, 190);
        Label title = new Label { Text = "HOLLOW ARENA", Font = new Font("Georgia", 24), Location = new Point(30, 24), AutoSize = true };
        status = new Label { Text = "Checking for updates…", Location = new Point(32, 83), Size = new Size(420, 35) };
        progress = new ProgressBar { Location = new Point(32, 128), Size = new Size(415, 10), Style = ProgressBarStyle.Marquee };
        Controls.Add(title); Controls.Add(status); Controls.Add(progress);
        // Starting on Shown lets the window appear before any updater work begins.
        Shown += async (s, e) => await StartGame();
        FormClosing += (s, e) => { if (working) Environment.Exit(0); };
    }

    private void Report(string message)
    {
        // Report runs on the worker thread, both directly and as the Updater's progress callback,
        // so it posts the label change to the UI thread; the IsDisposed check drops updates once
        // the form is gone.
        if (!IsDisposed) BeginInvoke(new Action(() => status.Text = message));
    }

    private async Task StartGame()
    {
        // All three are set inside the background lambda and read after the await; next ends as
        // the folder to launch.
        string installed = null, next = null, warning = null;
        try
        {
            await Task.Run(() =>
            {
                Updater updater = new Updater(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HollowArena"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"), Report);
                Report("Verifying installed game…");
                installed = updater.Installed();
                try
                {
                    Report("Checking for updates…");
                    Release latest = updater.Latest();
                    // Parse guarantees 10 to 14 digit versions, so they compare as numbers:
                    // installed 1000000005 against latest 1000000004 keeps the installed copy.
                    if (installed != null && long.Parse(Updater.ReadRelease(installed).version) >= long.Parse(latest.version)) { next = installed; return; }
                    next = updater.Prepare(latest, installed, updater.Download);
                }
                catch (Exception ex)
                {
                    // Without a valid installed copy there is nothing to fall back to, so the
                    // error reaches the outer catch and no game starts.
                    if (installed == null) throw;
                    warning = ex.Message; next = installed;
                }
            });
            if (warning != null) MessageBox.Show(this, "Update check failed. Starting your installed version. Online play may require the latest update.\n\n" + warning, "Hollow Arena", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(next, "HollowArenaGame.exe"), "-- --launcher");
            start.WorkingDirectory = next; start.UseShellExecute = true;
            using (Process game = Process.Start(start))
            {
                // The wait runs on a pool thread so the hidden form's message loop keeps running;
                // when the game exits, finally closes the form and Application.Run returns.
                Hide();
                await Task.Run(() => game.WaitForExit());
            }
        }
        catch (Exception ex) { MessageBox.Show(this, "Could not start Hollow Arena. Your existing files were kept.\n\n" + ex.Message, "Hollow Arena", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { working = false; Close(); }
    }
}

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The Updater's HTTPS requests use TLS 1.2.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // This switch skips both mutexes and the window and only cleans the store.
        if (Array.IndexOf(args, "--uninstall-cache") >= 0)
        {
            Updater.CleanCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HollowArena"));
            return;
        }
        bool owned;
        // Local\ scopes the name to the current session; a second launcher that fails to own it
        // returns at once.
        using (var singleton = new System.Threading.Mutex(true, @"Local\HollowArenaUpdater", out owned))
        {
            if (!owned) return;
            using (var maintenance = new System.Threading.Mutex(false, @"Local\HollowArenaMaintenance"))
            {
                bool acquired = false;
                // Waits up to 60000 ms with --wait-for-setup and otherwise only tests once; an
                // abandoned mutex counts as acquired because its former owner has exited.
                try { acquired = maintenance.WaitOne(Array.IndexOf(args, "--wait-for-setup") >= 0 ? 60000 : 0); }
                catch (System.Threading.AbandonedMutexException) { acquired = true; }
                if (!acquired) { MessageBox.Show("Hollow Arena is being installed or updated. Please try again when it finishes.", "Hollow Arena"); return; }
                // The maintenance mutex stays held for the whole life of the window and is
                // released in finally.
                try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new LauncherWindow()); }
                finally { maintenance.ReleaseMutex(); }
            }
        }
    }
}
