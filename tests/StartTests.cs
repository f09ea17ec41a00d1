/*
 * Starts the program's window and checks what its start does. On success the browser reaches
 * Ui.Home, a page's permission request is denied and the home menu item brings the browser back.
 * On failure a message box with a given caption appears and the window closes by itself. The
 * failures are forced by setting an environment variable that the WebView2 class reads and by
 * moving the content folder aside, and each is undone in a finally block so that later tests start
 * normally.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpensTheHomePageDeniesPermissionsAndTheMenuGoesHome()
    {
        using (var form = Ui.Show())
        {
            var browser = Ui.Browser(form);
            // The address is set during start rather than at once, so the test pumps messages
            // until it appears.
            Ui.WaitFor(() => browser.Source != null);
            Assert.Equal(Ui.Home, browser.Source.AbsoluteUri);
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content", "index.html")));

            var permission = new CoreWebView2PermissionRequestedEventArgs();
            // The args start at Default, so Deny can only come from a handler that the program
            // attached.
            browser.CoreWebView2.PermissionRequested(browser.CoreWebView2, permission);
            Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);

            // This local address passes NavigationStarting, which gives the home item a change to
            // undo.
            browser.Source = new Uri("https://games.daltetor.local/other.html");
            Ui.Item(form, "I tuoi giochi").PerformClick();
            Assert.Equal(Ui.Home, browser.Source.AbsoluteUri);
        }
    }
}

public class StartFailureTests
{
    // Shows the window, answers the box that the start shows, and waits for the window to close.
    static void Closes(string caption, DialogResult answer)
    {
        var box = Ui.Answer(answer);
        var form = Ui.Show();
        // box() stays null until the timer from Answer finds a window other than the main one and
        // answers it.
        Ui.WaitFor(() => box() != null);
        Assert.Equal(caption, box());
        // The program disposes the form itself, so the test never disposes it.
        Ui.WaitFor(() => form.IsDisposed);
    }

    [Fact]
    public void WithoutTheRuntimeTheInstallPromptAnsweredNoCloses()
    {
        // Set before Ui.Show so that GetAvailableBrowserVersionString throws during start.
        Environment.SetEnvironmentVariable("WEBVIEW2_RUNTIME_MISSING", "1");
        try { Closes("Componente Windows necessario", DialogResult.No); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_RUNTIME_MISSING", null); }
    }

    [Fact]
    public void WithoutTheContentFolderTheErrorAsksForTheWholeZip()
    {
        var content = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content");
        // Moving the folder rather than deleting it lets the finally block put it back.
        Directory.Move(content, content + ".away");
        try { Closes("DALTETOR Games", DialogResult.OK); }
        finally { Directory.Move(content + ".away", content); }
    }
}
