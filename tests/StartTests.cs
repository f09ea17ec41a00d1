using System;
using System.IO;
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
            Ui.WaitFor(() => browser.Source != null);
            Assert.Equal(Ui.Home, browser.Source.AbsoluteUri);
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content", "index.html")));

            var permission = new CoreWebView2PermissionRequestedEventArgs();
            browser.CoreWebView2.PermissionRequested(browser.CoreWebView2, permission);
            Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);

            browser.Source = new Uri("https://games.daltetor.local/other.html");
            Ui.Item(form, "I tuoi giochi").PerformClick();
            Assert.Equal(Ui.Home, browser.Source.AbsoluteUri);
        }
    }
}
