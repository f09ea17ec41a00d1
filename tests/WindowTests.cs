/*
 * Drives the program's window through its WebView2 control: the fullscreen item, web messages,
 * navigations, new-window requests and downloads. The browser events are raised by calling the
 * public delegate fields directly, as a page would. The checks read the form's border, bounds and
 * window state, and the scripts recorded in CoreWebView2.Scripts, since no script runs.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Messages and navigations from this local page count as the program's own.
    /// </summary>
    const string Local = "https://games.daltetor.local/game.html";

    static void Message(Form form, string source, string message)
    {
        var core = Ui.Browser(form).CoreWebView2;
        // Source decides the outcome: only messages from the local page change fullscreen.
        core.WebMessageReceived(core, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessage = message });
    }

    [Fact]
    public void FullscreenCoversTheScreenAndGivesBackTheWindow()
    {
        using (var form = Ui.Show())
        {
            // All three values are captured so that the second click must restore each of them.
            var border = form.FormBorderStyle;
            var bounds = form.Bounds;
            var state = form.WindowState;
            var item = Ui.Item(form, "Schermo intero (F11)");
            item.PerformClick();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // Fullscreen means borderless, with the bounds of the screen that holds the form.
            Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
            item.PerformClick();
            Assert.Equal(border, form.FormBorderStyle);
            Assert.Equal(bounds, form.Bounds);
            Assert.Equal(state, form.WindowState);
        }
    }

    [Fact]
    public void OnlyLocalPagesToggleFullscreenAndEscapeNeverEntersIt()
    {
        using (var form = Ui.Show())
        {
            var border = form.FormBorderStyle;
            // Exiting while not in fullscreen changes nothing, and a request to enter from an
            // outside page is ignored.
            Message(form, Local, "daltetor:exit-fullscreen");
            Message(form, "https://games-site.example/", "daltetor:fullscreen");
            Assert.Equal(border, form.FormBorderStyle);
            Message(form, Local, "daltetor:fullscreen");
            // An exit request from an outside page is ignored too, so the form stays borderless.
            Message(form, "https://games-site.example/", "daltetor:exit-fullscreen");
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Message(form, Local, "daltetor:exit-fullscreen");
            Assert.Equal(border, form.FormBorderStyle);
        }
    }

    [Fact]
    public void OutsideAddressesLeaveTheViewAndPageAddressesStay()
    {
        using (var form = Ui.Show())
        {
            var browser = Ui.Browser(form);
            // The outside address is cancelled in NavigationStarting, so Source keeps the home
            // address.
            browser.Source = new Uri("https://games-site.example/games");
            Assert.Equal(Ui.Home, browser.Source.AbsoluteUri);
            // about:blank, a blob on the local host and a local page are each allowed.
            foreach (var address in new[] { "about:blank", "blob:https://games.daltetor.local/1", Local })
            {
                browser.Source = new Uri(address);
                Assert.Equal(address, browser.Source.AbsoluteUri);
            }
            var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = "https://games-site.example/games" };
            browser.CoreWebView2.NewWindowRequested(browser.CoreWebView2, window);
            // Handled means the program took the request instead of leaving it to the browser.
            Assert.True(window.Handled);
        }
    }

    [Fact]
    public void LocalBlobDownloadsAreTakenOverAndThePageIsToldWhenSaved()
    {
        using (var form = Ui.Show())
        {
            var core = Ui.Browser(form).CoreWebView2;
            var other = new CoreWebView2DownloadStartingEventArgs {
                DownloadOperation = new CoreWebView2DownloadOperation { Uri = "blob:https://games-site.example/1" } };
            core.DownloadStarting(core, other);
            // A blob from another host is left to the browser.
            Assert.False(other.Handled);
            var download = new CoreWebView2DownloadOperation { Uri = "blob:https://games.daltetor.local/1" };
            var local = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = download };
            core.DownloadStarting(core, local);
            Assert.True(local.Handled);
            var scripts = core.Scripts.Count;
            // State is still InProgress, the enum's default, so no script may follow.
            download.StateChanged(download, null);
            // Runs any queued work before the test checks that no script was added.
            Application.DoEvents();
            Assert.Equal(scripts, core.Scripts.Count);
            download.State = CoreWebView2DownloadState.Completed;
            download.StateChanged(download, null);
            // The script can arrive after queued UI work, so the test pumps messages until it
            // does.
            Ui.WaitFor(() => core.Scripts.Count > scripts);
            // The first new script carries the saved-copy notice for the page.
            Assert.Contains("Copia salvata", core.Scripts[scripts]);
        }
    }
}
