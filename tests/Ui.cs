using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The tests share one display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Shows the program's own window and runs its messages while a test waits.
static class Ui
{
    public const string Home = "https://games.daltetor.local/index.html";

    static Ui()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME: the program's per-user data goes to
        // a temporary folder, not into the home folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Path.Combine(Path.GetTempPath(), "daltetor-tests-" + Guid.NewGuid()));
    }

    public static DaltetorGames Show()
    {
        var form = new DaltetorGames();
        form.Show();
        return form;
    }

    public static WebView2 Browser(Form form)
    {
        return form.Controls.OfType<WebView2>().Single();
    }

    public static ToolStripMenuItem Item(Form form, string text)
    {
        return form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);
    }

    public static void WaitFor(Func<bool> condition)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "Timed out waiting for a condition.");
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
        }
    }

    // Answers the next message box that the program shows (under Mono a message box is a form of
    // Application.OpenForms); the function returned gives its caption once it is answered.
    public static Func<string> Answer(DialogResult result)
    {
        string caption = null;
        var timer = new Timer { Interval = 20 };
        timer.Tick += (sender, args) => {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is DaltetorGames));
            if (box == null) return;
            timer.Dispose();
            caption = box.Text;
            box.DialogResult = result;
        };
        timer.Start();
        return () => caption;
    }
}
