/*
 * These tests drive the PaperSourceExplorer form through reflection on its private fields (menu
 * items, the printersTree, printDialog1) and its private printBinInfoPages method, against
 * printers managed with the CUPS lpadmin tool. Each test opens forms through Open, which records
 * them so Dispose can release them when the test ends. The static constructor redirects the
 * configuration folder, and the instance constructor deletes the settings file, so every test
 * starts from default options. The print tests read output back as text through Ghostscript, and
 * several tests change the default printer or the working folder and restore them in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Explorer = WindowsApplication.PaperSourceExplorer;

// The form as the program shows it, on the stand-in printers of stubs/printers/setup.sh (Office_Laser, the default,
// in "Room 101"; Basement_Copier). The settings file lies in a folder of the run's own, never the user's.
public class PaperSourceExplorerTests : IDisposable
{
    /// <summary>
    /// Root under the temp folder for the redirected configuration folder and the update-check
    /// folder.
    /// </summary>
    private static readonly string home = Path.Combine(Path.GetTempPath(), "papersource-tests");
    /// <summary>
    /// PrintedText waits for the default printer's job to appear at this path and then reads it.
    /// </summary>
    private static readonly string prints = "/var/tmp/papersource-prints/Office_Laser.ps";
    private readonly List<Form> forms = new List<Form>();

    static PaperSourceExplorerTests()
    {
        Directory.CreateDirectory(home);
        // Set before any instance constructor reads SettingsFile, so that a settings path taken
        // from the XDG configuration folder falls under home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
    }

    public PaperSourceExplorerTests()
    {
        // File.Delete does nothing when the file is absent, so a first run needs no check.
        File.Delete(SettingsFile);
    }

    public void Dispose()
    {
        foreach (Form form in forms) form.Dispose();
    }

    private static string SettingsFile
    {
        // CONFIGURATION_FILE is a private static field, so GetValue takes null as its target.
        get { return (string)typeof(Explorer).GetField("CONFIGURATION_FILE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    }

    private static T Field<T>(Explorer form, string name)
    {
        // GetField returns null for an unknown name, so a misspelt field shows up as a
        // NullReferenceException rather than a failed assertion.
        return (T)typeof(Explorer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static ToolStripMenuItem Item(Explorer form, string name)
    {
        // For example, "exit" reads the field exitToolStripMenuItem.
        return Field<ToolStripMenuItem>(form, name + "ToolStripMenuItem");
    }

    private Explorer Open()
    {
        Explorer form = new Explorer();
        forms.Add(form);
        form.Show();
        // Handles queued window messages so that the form has finished its start-up work before
        // the test inspects the tree.
        Application.DoEvents();
        return form;
    }

    private static IEnumerable<TreeNode> Printers(Explorer form)
    {
        return Field<TreeView>(form, "printersTree").Nodes.Cast<TreeNode>();
    }

    private static TreeNode Printer(Explorer form, string text)
    {
        // Single throws when no node or several nodes carry the text, so the Assert.NotNull calls
        // that wrap it only add readability.
        return Printers(form).Single(node => node.Text == text);
    }

    private static string[] Texts(TreeNode node)
    {
        return node.Nodes.Cast<TreeNode>().Select(child => child.Text).ToArray();
    }

    private static string Run(string command, string arguments)
    {
        // Reading all of standard output before WaitForExit keeps a full pipe buffer from blocking
        // the child process.
        Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void Start_ListsEachPrinterWithItsRecognizedHiddenAndUnrecognizedBins()
    {
        Explorer form = Open();
        TreeNode office = Printer(form, "Office_Laser");
        TreeNode copier = Printer(form, "Basement_Copier");

        // AutoSelect by the word rule, Manual as it is, Tray2 without the space; Cassette/"Lower Drawer" by nothing
        Assert.Equal(new[] { "\"Automatically Select\" (Custom) BinNr.:257", "\"Manual\" (Manual) BinNr.:4", "\"Tray 2\" (Custom) BinNr.:257",
                             "(Hidden/Disabled bins)", "<Unrecognized bins>" }, Texts(office));
        // Indexes 3 and 4 rely on the group nodes coming after the three recognised bins.
        Assert.Equal(new[] { "(\"Lower Drawer\" (Custom) BinNr.:257)" }, Texts(office.Nodes[3]));
        Assert.Equal(new[] { "<Cassette>" }, Texts(office.Nodes[4]));
        Assert.Equal(new[] { "\"Main Tray\" (Custom) BinNr.:257", "\"Bypass\" (Custom) BinNr.:257" }, Texts(copier));
        // The default printer, Office_Laser, starts selected.
        Assert.Same(office, Field<TreeView>(form, "printersTree").SelectedNode);
    }

    [Fact]
    public void Refresh_ShowsPrintersAddedAndRemovedAndEachPrintersOwnBins()
    {
        Explorer form = Open();
        try
        {
            // -E enables the new printer, and /dev/null discards anything sent to it.
            Run("lpadmin", "-p Refresh_Test -E -v file:///dev/null");
            Field<ToolStripMenuItem>(form, "refreshToolStripMenuItem1").PerformClick();
            Assert.NotNull(Printer(form, "Refresh_Test"));
        }
        finally
        {
            // Removes the printer even when the assertion fails, so later tests see only the two
            // configured printers.
            Run("lpadmin", "-x Refresh_Test");
        }
        Field<ToolStripMenuItem>(form, "refreshToolStripMenuItem1").PerformClick();
        // Sorted so that the order in which the form lists printers does not matter.
        Assert.Equal(new[] { "Basement_Copier", "Office_Laser" }, Printers(form).Select(node => node.Text).OrderBy(text => text));

        // With the first listed printer the default (a refresh reads it first), as Mono's print dialog does: list the
        // printers, then choose another one; the refresh still shows the default's own bins
        string first = PrinterSettings.InstalledPrinters[0];
        try
        {
            Run("lpadmin", "-d " + first);
            PrinterSettings.StringCollection listed = PrinterSettings.InstalledPrinters;
            new PrintDocument().PrinterSettings.PrinterName = first == "Office_Laser" ? "Basement_Copier" : "Office_Laser";
            Field<ToolStripMenuItem>(form, "refreshToolStripMenuItem1").PerformClick();
        }
        finally
        {
            // Later tests and PrintedText rely on Office_Laser being the default again.
            Run("lpadmin", "-d Office_Laser");
        }
        // If Office_Laser is listed first, its first bin must be "Automatically Select"; otherwise
        // Basement_Copier is first and must show "Main Tray".
        Assert.Equal(first == "Office_Laser" ? "\"Automatically Select\" (Custom) BinNr.:257" : "\"Main Tray\" (Custom) BinNr.:257", Printer(form, first).Nodes[0].Text);
    }

    [Fact]
    public void EditOptions_ChangeTheTree()
    {
        Explorer form = Open();
        Item(form, "displayPrinterLocation").PerformClick();
        // Only Office_Laser has a location, so Basement_Copier keeps its plain name.
        Assert.NotNull(Printer(form, "Office_Laser [Loc.:Room 101]"));
        Assert.NotNull(Printer(form, "Basement_Copier"));

        Item(form, "displayRuntimetray").PerformClick();
        // The runtime name is appended in angle brackets after the bin text.
        Assert.Equal("\"Automatically Select\" (Custom) BinNr.:257 <AutoSelect>", Printer(form, "Office_Laser [Loc.:Room 101]").Nodes[0].Text);

        Item(form, "displayAvailableMediaAndSizes").PerformClick();
        Item(form, "displayMediatypes").PerformClick();
        // The "Other information" node exists only once the media size or media type options are
        // on.
        TreeNode other = Printer(form, "Basement_Copier").Nodes.Cast<TreeNode>().Single(node => node.Text == "Other information");
        Assert.Equal(new[] { "Known Media and Mediasizes", "Known Media types" }, Texts(other));
        // Each size shows its name followed by width x height.
        Assert.Equal(new[] { "A4 (595 x 842)", "A5 (420 x 595)" }, Texts(other.Nodes[0]));
        Assert.Equal(new[] { "Plain", "Recycled" }, Texts(other.Nodes[1]));

        Item(form, "displayHiddenTrays").PerformClick();
        Assert.DoesNotContain("(Hidden/Disabled bins)", Texts(Printer(form, "Office_Laser [Loc.:Room 101]")));
        Item(form, "displayUnrecognizedRuntimetrays").PerformClick();
        Assert.DoesNotContain("<Unrecognized bins>", Texts(Printer(form, "Office_Laser [Loc.:Room 101]")));

        Item(form, "optionExpandAllNodes").PerformClick();
        Assert.True(Printer(form, "Basement_Copier").IsExpanded);
    }

    // What reaches the default printer's file, as text
    private static string PrintedText(Explorer form, PrintRange range)
    {
        // Removes the previous job's file so the wait below cannot be satisfied by old output.
        File.Delete(prints);
        // Sets the range on the dialog's settings and calls the print method directly, so no
        // dialog is shown.
        Field<PrintDialog>(form, "printDialog1").PrinterSettings.PrintRange = range;
        typeof(Explorer).GetMethod("printBinInfoPages", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        // Polls every 100 ms for up to 300 rounds (30 seconds) until the file exists and lpstat -o
        // reports no queued jobs.
        for (int wait = 0; wait < 300 && (!File.Exists(prints) || Run("lpstat", "-o").Length > 0); wait++) Thread.Sleep(100);
        // The txtwrite device writes the PostScript file's text to standard output, which Run
        // returns.
        return Run("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=txtwrite -sOutputFile=- " + prints);
    }

    [Fact]
    public void Print_SelectionPrintsTheSelectedPrinterAndAllEveryPrinter()
    {
        Explorer form = Open();
        string selection = PrintedText(form, PrintRange.Selection);
        Assert.Contains("\"Tray 2\"", selection);
        Assert.Contains("<Cassette>", selection);
        Assert.DoesNotContain("Basement_Copier", selection);

        // a bin node's printer, with its location shown
        Item(form, "displayPrinterLocation").PerformClick();
        // Selects Tray 2's bin node rather than the printer node, to check that a selected bin
        // prints its own printer.
        Field<TreeView>(form, "printersTree").SelectedNode = Printer(form, "Office_Laser [Loc.:Room 101]").Nodes[2];
        Assert.Contains("\"Tray 2\"", PrintedText(form, PrintRange.Selection));

        // AllPages must include both printers and Office_Laser's unrecognised Cassette bin.
        string all = PrintedText(form, PrintRange.AllPages);
        Assert.Contains("<Cassette>", all);
        Assert.Contains("Basement_Copier", all);
        Assert.Contains("\"Main Tray\"", all);
    }

    [Fact]
    public void About_ShowsNameAndVersionAndClosesOnOk()
    {
        Explorer form = Open();
        string[] shown = null;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        // The form's timer ticks on the UI thread while the about box is open, captures the texts
        // of its controls and clicks its single button, which lets the menu click return.
        timer.Tick += delegate
        {
            Form about = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open is WindowsApplication.PaperSourceAboutBox);
            // The box may not be open yet at the first tick, so the timer keeps running until it
            // is.
            if (about == null) return;
            timer.Stop();
            shown = about.Controls.Cast<Control>().Select(control => control.Text).ToArray();
            about.Controls.OfType<Button>().Single().PerformClick();
        };
        timer.Start();
        Item(form, "about").PerformClick();
        Assert.Contains("Printer PaperSource Explorer", shown);
        // The version shown comes from the form's assembly version.
        Assert.Contains("Version " + typeof(Explorer).Assembly.GetName().Version, shown);
    }

    [Fact]
    public void Exit_SavesTheSettingsThatTheNextStartRestores()
    {
        Explorer defaults = Open();
        // These checks match the defaults in DisplayOptionSet, which confirms that the
        // constructor's delete left no earlier settings behind.
        Assert.True(Item(defaults, "displayHiddenTrays").Checked && Item(defaults, "displayUnrecognizedRuntimetrays").Checked);
        Assert.False(Item(defaults, "displayPrinterLocation").Checked || Item(defaults, "displayMediatypes").Checked);

        // A placement other than Int32.MaxValue is saved and must come back on the next start.
        defaults.Left = 123;
        Item(defaults, "displayPrinterLocation").PerformClick();
        Item(defaults, "displayHiddenTrays").PerformClick();
        Item(defaults, "exit").PerformClick();
        Assert.True(File.Exists(SettingsFile));

        Explorer restored = Open();
        Assert.Equal(123, restored.Left);
        Assert.True(Item(restored, "displayPrinterLocation").Checked);
        Assert.False(Item(restored, "displayHiddenTrays").Checked);
        Assert.NotNull(Printer(restored, "Office_Laser [Loc.:Room 101]"));

        // An unreadable settings file must fall back to the defaults, with hidden bins shown
        // again.
        File.WriteAllText(SettingsFile, "not a settings file");
        Assert.True(Item(Open(), "displayHiddenTrays").Checked);
    }

    [Fact]
    public void CheckForUpdates_IsEnabledOnlyBesideTheHelperAndItsFile()
    {
        string folder = Path.Combine(home, "updates");
        string start = Environment.CurrentDirectory;
        // Starts from an empty folder so that files from an earlier run cannot enable the item.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // The forms look for the helper and its file in the working folder, which is restored in
        // finally.
        Environment.CurrentDirectory = folder;
        try
        {
            // With the helper alone the item stays disabled, with both files it is enabled, and
            // with the .dcupdate file alone it is disabled again.
            File.WriteAllText("dcuhelper.exe", "");
            Assert.False(Item(new Explorer(), "checkForUpdates").Enabled);
            File.WriteAllText("PaperSourceExplorer.dcupdate", "");
            Assert.True(Item(new Explorer(), "checkForUpdates").Enabled);
            File.Delete("dcuhelper.exe");
            Assert.False(Item(new Explorer(), "checkForUpdates").Enabled);
        }
        finally
        {
            Environment.CurrentDirectory = start;
        }
    }
}
