/*
 * Hosts a local HTML game collection in a WebView2 control inside a WinForms window, with a menu
 * for going home, fullscreen, an external site and self-update. The constructor builds the menu
 * and browser, and the Shown event starts StartBrowserAsync. That method creates the WebView2
 * environment, maps a virtual host to the content folder, and installs handlers that send off-host
 * navigation to the system browser, deny permissions and relay page key messages back to the form.
 * ToggleFull saves and restores window state in fields. UpdateApp fetches a manifest, validates
 * it, downloads the installer to a .part file, checks its size and SHA-256, then renames it and
 * optionally launches it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class DaltetorGames : Form
{
    /// <summary>
    /// CoreWebView2 stays null until EnsureCoreWebView2Async completes, which is why the menu and
    /// download handlers check it before use.
    /// </summary>
    readonly WebView2 browser;
    /// <summary>
    /// Lives on the virtual host that StartBrowserAsync maps to the content folder, so it only
    /// resolves after that mapping exists.
    /// </summary>
    readonly string home;
    /// <summary>
    /// Selects which branch ToggleFull runs next; it also gates the exit-fullscreen message so
    /// Escape does nothing in a normal window.
    /// </summary>
    bool fullScreen;
    /// <summary>
    /// These three fields are written only when entering fullscreen and read back when leaving it.
    /// </summary>
    FormBorderStyle previousBorder;
    Rectangle previousBounds;
    FormWindowState previousState;
    /// <summary>
    /// Its Enabled flag also serves as UpdateApp's guard against overlapping runs, since both the
    /// menu and a page message can start an update.
    /// </summary>
    readonly ToolStripMenuItem update;

    [STAThread]
    static void Main()
    {
        // Forces TLS 1.2 for the HTTPS requests UpdateApp makes through the .NET Framework
        // networking stack.
        System.Net.ServicePointManager.SecurityProtocol =
            System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DaltetorGames());
    }

    public DaltetorGames()
    {
        browser = new WebView2();
        home = "https://games.daltetor.local/index.html";
        update = new ToolStripMenuItem("Aggiorna");
        Text = "DALTETOR Games - Windows";
        Width = 1440;
        Height = 960;
        MinimumSize = new Size(850, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 20, 32);
        var icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "daltetor.ico");
        // The icon is optional; without the file the window keeps the default icon.
        if (File.Exists(icon)) Icon = new Icon(icon);
        var menu = new MenuStrip {
            BackColor = Color.FromArgb(13, 28, 42),
            ForeColor = Color.FromArgb(238, 222, 185),
            Font = new Font("Segoe UI", 10f),
            Padding = new Padding(8, 5, 8, 5)
        };
        var homeItem = new ToolStripMenuItem("I tuoi giochi");
        // Navigates only once the core exists, leaving the first navigation to StartBrowserAsync
        // after its handlers are attached.
        homeItem.Click += (s, e) => { if (browser.CoreWebView2 != null) browser.Source = new Uri(home); };
        menu.Items.Add(homeItem);
        var fullItem = new ToolStripMenuItem("Schermo intero (F11)");
        fullItem.Click += (s, e) => ToggleFull();
        menu.Items.Add(fullItem);
        var siteItem = new ToolStripMenuItem("Sito ufficiale");
        siteItem.Click += (s, e) => OpenExternal("https://games-site.example/games");
        menu.Items.Add(siteItem);
        update.Click += async (s, e) => await UpdateApp();
        menu.Items.Add(update);
        browser.Dock = DockStyle.Fill;
        browser.DefaultBackgroundColor = Color.FromArgb(10, 20, 32);
        Controls.Add(browser);
        // The menu is added after the filling browser, so it is docked first along the top and the
        // browser fills the area below it.
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Browser setup waits until the form is shown; any failure there ends in a message box and
        // Close.
        Shown += async (s, e) => await StartBrowserAsync();
    }

    void ToggleFull()
    {
        if (!fullScreen)
        {
            previousBorder = FormBorderStyle;
            previousBounds = Bounds;
            previousState = WindowState;
            // The window is set to Normal first so the screen-sized bounds below take effect even
            // if it was maximized.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            // Covers the whole monitor the window is mostly on, taskbar area included.
            Bounds = Screen.FromControl(this).Bounds;
            fullScreen = true;
        }
        else
        {
            // Border and bounds are restored before the state, so a window that was maximized
            // maximizes again over its saved normal bounds.
            FormBorderStyle = previousBorder;
            Bounds = previousBounds;
            WindowState = previousState;
            fullScreen = false;
        }
    }

    async Task StartBrowserAsync()
    {
        try
        {
            // Its return value is unused; it throws WebView2RuntimeNotFoundException when no
            // runtime is installed, which reaches the first catch.
            CoreWebView2Environment.GetAvailableBrowserVersionString();

            // The browser profile is kept under the user's local application data folder, so it
            // persists across runs.
            var userData = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Daltetor",
                "GamesWindows");
            Directory.CreateDirectory(userData);
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await browser.EnsureCoreWebView2Async(env);

            browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "games.daltetor.local",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            // Absolute URIs on any other host are cancelled and passed to OpenExternal, which
            // opens only http and https. For example, a link to mailto:x is cancelled and dropped,
            // while about: and blob: pages load inside.
            browser.CoreWebView2.NavigationStarting += (sender, args) => {
                Uri uri;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out uri) &&
                    uri.Host != "games.daltetor.local" &&
                    uri.Scheme != "about" && uri.Scheme != "blob") {
                    args.Cancel = true; OpenExternal(args.Uri);
                }
            };
            // Every popup is suppressed, including same-host ones, and its target goes to the
            // system browser if it is http or https.
            browser.CoreWebView2.NewWindowRequested += (sender, args) => {
                args.Handled = true; OpenExternal(args.Uri);
            };
            // Only blob downloads made by the local pages are taken over; Handled hides the
            // download UI, and other downloads keep their default behaviour.
            browser.CoreWebView2.DownloadStarting += (sender, args) => {
                if (!args.DownloadOperation.Uri.StartsWith(
                    "blob:https://games.daltetor.local/",
                    StringComparison.OrdinalIgnoreCase)) return;
                args.Handled = true;
                var download = args.DownloadOperation;
                download.StateChanged += (s, e) => {
                    if (download.State != CoreWebView2DownloadState.Completed ||
                        IsDisposed) return;
                    // BeginInvoke queues the status update on the form's message loop; the
                    // IsDisposed check above skips it once the form is gone.
                    BeginInvoke((Action)(async () => {
                        if (browser.CoreWebView2 != null)
                            await browser.CoreWebView2.ExecuteScriptAsync(
                                "(function(){var s=document.getElementById('saveStatus')||document.getElementById('transfer-status');if(s)s.textContent='Copia salvata nella cartella Download del PC.';})()");
                    }));
                };
            };
            // Every permission request the pages make is denied.
            browser.CoreWebView2.PermissionRequested += (sender, args) =>
                args.State = CoreWebView2PermissionState.Deny;
            // Runs in each new document before its own scripts; the capture-phase listener turns
            // F11 into a toggle message and Escape into an exit message.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "document.addEventListener('keydown',function(e){if(e.key==='F11'){e.preventDefault();chrome.webview.postMessage('daltetor:fullscreen');}else if(e.key==='Escape'){chrome.webview.postMessage('daltetor:exit-fullscreen');}},true);");
            browser.CoreWebView2.WebMessageReceived += async (sender, args) => {
                Uri uri;
                // Messages from any other host are ignored.
                if (!Uri.TryCreate(args.Source, UriKind.Absolute, out uri) ||
                    uri.Host != "games.daltetor.local") return;
                try {
                    // This call throws when the message is not a string; the empty catch ignores
                    // such messages.
                    var message = args.TryGetWebMessageAsString();
                    // The fullscreen message toggles in either direction, while exit toggles only
                    // when fullscreen is on.
                    if (message == "daltetor:fullscreen" ||
                        (message == "daltetor:exit-fullscreen" && fullScreen))
                        ToggleFull();
                    else if (message == "daltetor:update")
                        await UpdateApp();
                } catch {}
            };
            // The first navigation happens only after the filters and injected script are in
            // place.
            browser.Source = new Uri(home);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            var answer = MessageBox.Show(
                "Per aprire i giochi serve Microsoft Edge WebView2 Runtime, gratuito. Vuoi aprire la pagina ufficiale Microsoft?",
                "Componente Windows necessario", MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (answer == DialogResult.Yes)
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            Close();
        }
        catch (Exception exception)
        {
            // Any other startup failure shows its message and closes the window.
            MessageBox.Show(
                "Impossibile aprire i giochi. Estrai tutto lo ZIP prima di avviare l'applicazione.\n\n" + exception.Message,
                "DALTETOR Games", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Opens only absolute http or https addresses through the shell; anything else is ignored and
    /// launch errors are swallowed.
    /// </summary>
    static void OpenExternal(string address)
    {
        Uri uri;
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch {}
    }

    async Task UpdateApp()
    {
        // Returns at once while another update run holds the item disabled.
        if (!update.Enabled) return;
        update.Enabled = false;
        update.Text = "Controllo aggiornamenti…";
        try
        {
            using (var handler = new System.Net.Http.HttpClientHandler())
            {
                // With redirects off, a 3xx reply fails the success check, so data comes only from
                // the requested URLs.
                handler.AllowAutoRedirect = false;
                using (var client = new System.Net.Http.HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromMinutes(5);
                    var manifestJson = await client.GetStringAsync(
                        "https://updates.example/downloads/games-release.json");
                    // Manifests longer than 262144 characters are rejected before parsing.
                    if (manifestJson.Length > 262144) throw new InvalidDataException("Manifest troppo grande.");
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var manifest = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(manifestJson);
                    var windows = (System.Collections.Generic.Dictionary<string, object>)manifest["windows"];
                    // A versionCode of 3 or less means no newer build, so the method returns after
                    // the message; finally still re-enables the item.
                    if (Convert.ToInt32(windows["versionCode"]) <= 3)
                    {
                        MessageBox.Show("Hai già l’ultima versione dell’app. In Scintille, libri, novità e livelli si aggiornano dal pulsante Aggiornamento.", "DALTETOR aggiornata", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var installerUrl = new Uri((string)windows["installerUrl"]);
                    var expectedHash = ((string)windows["installerSha256"]).ToLowerInvariant();
                    var expectedBytes = Convert.ToInt64(windows["installerBytes"]);
                    // Requires https, the exact host, default port, no query or fragment, a
                    // matching installer path, a 64-digit lowercase hex hash and a size between
                    // 10000 and 400000000 bytes.
                    if (installerUrl.Scheme != "https" || installerUrl.Host != "updates.example" || !installerUrl.IsDefaultPort || installerUrl.Query.Length > 0 || installerUrl.Fragment.Length > 0 || !System.Text.RegularExpressions.Regex.IsMatch(installerUrl.AbsolutePath, "^/downloads/DALTETOR-Games-Setup-[a-zA-Z0-9.\\-]+\\.exe$") || !System.Text.RegularExpressions.Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$") || expectedBytes < 10000 || expectedBytes > 400000000)
                        throw new InvalidDataException("Dati di aggiornamento non validi.");
                    var updateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daltetor", "Updates");
                    Directory.CreateDirectory(updateFolder);
                    // The path pattern leaves no separators, so
                    // /downloads/DALTETOR-Games-Setup-1.2.exe becomes
                    // Updates\DALTETOR-Games-Setup-1.2.exe.
                    var installer = Path.Combine(updateFolder, Path.GetFileName(installerUrl.AbsolutePath));
                    var temporary = installer + ".part";
                    update.Text = "Scarico l’aggiornamento…";
                    // ResponseHeadersRead streams the body instead of buffering the whole
                    // installer in memory.
                    using (var response = await client.GetAsync(installerUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[64 * 1024]; long total = 0; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                total += read;
                                // The download stops as soon as it exceeds the size declared in
                                // the manifest.
                                if (total > expectedBytes) throw new InvalidDataException("Download troppo grande.");
                                await output.WriteAsync(buffer, 0, read);
                                // Uses long math since total*100 can pass the int range; 5000000
                                // of 20000000 bytes shows 25%.
                                update.Text = "Aggiornamento " + (total * 100 / expectedBytes) + "%";
                            }
                            // A stream shorter than the declared size is rejected.
                            if (total != expectedBytes) throw new InvalidDataException("Download incompleto.");
                        }
                    }
                    string actualHash;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var stream = File.OpenRead(temporary)) actualHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (actualHash != expectedHash) { File.Delete(temporary); throw new InvalidDataException("Controllo integrità non superato."); }
                    // File.Move fails if the target exists, so an older installer of the same name
                    // is removed first.
                    if (File.Exists(installer)) File.Delete(installer);
                    File.Move(temporary, installer);
                    if (MessageBox.Show("Aggiornamento scaricato e verificato. Aprire l’installazione? La partita resta salvata; questa finestra verrà chiusa.", "Nuova versione disponibile", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    { Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true }); Close(); }
                }
            }
        }
        catch (Exception) { MessageBox.Show("Non riesco a completare l’aggiornamento. La partita e i contenuti salvati rimangono disponibili. Riprova quando la connessione è disponibile.", "Aggiornamento", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        finally { if (!IsDisposed) { update.Enabled = true; update.Text = "Aggiorna"; } }
    }

    protected override void Dispose(bool disposing)
    {
        // The browser is disposed together with the form.
        if (disposing) browser.Dispose();
        base.Dispose(disposing);
    }
}
