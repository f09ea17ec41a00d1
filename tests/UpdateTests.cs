/*
 * Starts a local Python update server and points https_proxy at it, so that the program's update
 * requests are answered from files in a temporary folder. The fixture is created once for the test
 * class. Each test writes a manifest and a random installer with Publish, then Update clicks the
 * update item, answers the box it shows and returns the files left in the per-user Updates folder.
 * The server's stderr lines collect in Log, which lets a test check which hosts were asked for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The stand-in update server, serving a temporary folder, reached as the program's HTTPS proxy.
public class UpdateServer : IDisposable
{
    /// <summary>
    /// The Guid keeps each run's files apart from any others left in the temporary folder.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "daltetor-updates-" + Guid.NewGuid());
    // The requests that the server has answered.
    public readonly StringBuilder Log = new StringBuilder();
    readonly Process server;

    public UpdateServer()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "downloads"));
        // The script gets "0" and the folder as arguments, and its first stdout line is read as
        // the port.
        server = Process.Start(new ProcessStartInfo("python3",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-server.py") + "\" 0 \"" + Folder + "\"") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // This handler runs on a reader thread, hence the lock, which the test also takes when it
        // reads Log.
        server.ErrorDataReceived += (sender, line) => { lock (Log) Log.AppendLine(line.Data); };
        server.BeginErrorReadLine();
        // ReadLine blocks until the server prints its port, so the constructor returns only once
        // requests can be proxied.
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + server.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        // Killed first so that the server stops serving from Folder before the folder is deleted.
        server.Kill();
        Directory.Delete(Folder, true);
    }
}

public class UpdateTests : IClassFixture<UpdateServer>
{
    readonly UpdateServer server;

    public UpdateTests(UpdateServer server)
    {
        this.server = server;
    }

    // Serves a manifest for an installer of 20000 bytes, whose hash matches or not.
    byte[] Publish(int versionCode, string host, bool hashMatches)
    {
        // 20000 matches installerBytes in the manifest, so only the hash can differ.
        var installer = new byte[20000];
        new Random().NextBytes(installer);
        File.WriteAllBytes(Path.Combine(server.Folder, "downloads", "DALTETOR-Games-Setup-4.0.exe"), installer);
        // When hashMatches is false the hash is taken over one zero byte, so it cannot match the
        // installer. The hex is lowercase without dashes, so "AB-01" becomes "ab01".
        var hash = BitConverter.ToString(SHA256.Create().ComputeHash(hashMatches ? installer : new byte[1])).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(Path.Combine(server.Folder, "downloads", "games-release.json"),
            "{\"windows\":{\"versionCode\":" + versionCode + ",\"installerUrl\":\"https://" + host +
            "/downloads/DALTETOR-Games-Setup-4.0.exe\",\"installerSha256\":\"" + hash + "\",\"installerBytes\":20000}}");
        return installer;
    }

    // Clicks "Aggiorna", answers the box that it shows, which must have this caption, and returns
    // the files left in the Updates folder.
    string[] Update(string caption, DialogResult answer)
    {
        string updates;
        using (var form = Ui.Show())
        {
            // Read after Ui.Show, whose static constructor has already set XDG_DATA_HOME, so the
            // folder lies under the temporary path.
            updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daltetor", "Updates");
            // Cleared first so that files from an earlier test are not counted.
            if (Directory.Exists(updates)) Directory.Delete(updates, true);
            var item = Ui.Item(form, "Aggiorna");
            var box = Ui.Answer(answer);
            item.PerformClick();
            Ui.WaitFor(() => box() != null);
            Assert.Equal(caption, box());
            // The item is enabled again with its text restored only when the update run has ended.
            Ui.WaitFor(() => item.Enabled);
            Assert.Equal("Aggiorna", item.Text);
        }
        return Directory.Exists(updates) ? Directory.GetFiles(updates) : new string[0];
    }

    [Fact]
    public void TheSameVersionIsTheLatest()
    {
        // The test treats versionCode 3 as the program's own version, so no installer is fetched.
        Publish(3, "updates.example", true);
        Assert.Empty(Update("DALTETOR aggiornata", DialogResult.OK));
    }

    [Fact]
    public void ANewerVersionIsDownloadedAndVerified()
    {
        var installer = Publish(4, "updates.example", true);
        // Answering No keeps the verified installer in Updates, and its bytes must equal the
        // published ones.
        var files = Update("Nuova versione disponibile", DialogResult.No);
        Assert.Equal("DALTETOR-Games-Setup-4.0.exe", Path.GetFileName(files.Single()));
        Assert.Equal(installer, File.ReadAllBytes(files.Single()));
    }

    [Theory]
    [InlineData("updates.other.example", true)]
    [InlineData("updates.example", false)]
    public void AnInstallerThatFailsTheChecksIsNotKept(string host, bool hashMatches)
    {
        Publish(4, host, hashMatches);
        Assert.Empty(Update("Aggiornamento", DialogResult.OK));
        // For the other host the log shows that the installer was never requested, so the host is
        // checked before any download.
        lock (server.Log) Assert.DoesNotContain("updates.other.example", server.Log.ToString());
    }
}
