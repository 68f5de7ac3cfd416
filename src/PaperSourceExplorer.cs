/*
 * Shows each installed printer in a tree with its paper sources, split into bins that the print
 * queue's capabilities recognize and hidden or disabled bins, plus capability bins that no paper
 * source matched and, optionally, known media sizes and types. On Shown and on Refresh,
 * InitializePrinterData caches a copy of every printer's paper sources and its matching PrintQueue
 * in two dictionaries, and FillTreeData rebuilds the tree from those caches using the checked menu
 * options. Printing walks the same caches in printBinInfoPages to build a flat list of tagged
 * lines, which pd_printPage consumes page by page through the shared fields outputcount, pagejump
 * and lastusedprinter. Menu check states and window bounds are read from a config file on Load and
 * written back on close only when something changed.
 */
using System;
using System.IO;
using System.Printing;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;

namespace WindowsApplication
{
    /// <summary>
    /// Main window: it owns the tree, both menus and the print components, and every menu click is
    /// routed to one of the handlers near the end of the class.
    /// </summary>
    public class PaperSourceExplorer : System.Windows.Forms.Form
	{
	    // Required designer variable.
	    private System.ComponentModel.IContainer components = null;
	    private System.Windows.Forms.TreeView printersTree;
	    private System.Windows.Forms.ContextMenuStrip printersContextMenu;
	    private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem printToolStripMenuItem;
	    private System.Windows.Forms.PageSetupDialog pageSetupDialog1;
	    private System.Drawing.Printing.PrintDocument printDocument1;
	    private System.Windows.Forms.PrintDialog printDialog1;
	    private System.Windows.Forms.MenuStrip menuStrip1;
	    private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem printToolStripMenuItem1;
	    private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
	    private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem1;
	    private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem displayRuntimetrayToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem displayHiddenTraysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem displayUnrecognizedRuntimetraysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionExpandAllNodesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem otherInformationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem displayAvailableMediaAndSizesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem displayMediatypesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem displayPrinterLocationToolStripMenuItem;

        /// <summary>
        /// Used both for the config folder and file name and for the update-file check in the
        /// constructor.
        /// </summary>
        private static string APP_NAME = "PaperSourceExplorer";
        /// <summary>
        /// Flat list of lines for printing: "**n" lines select a table header, lines that start
        /// with a space are table rows whose columns are separated by '|', and any other line is a
        /// printer title.
        /// </summary>
        private List<string> outputdata;
        /// <summary>
        /// Index of the next line of outputdata to print; it persists across PrintPage calls so
        /// each page continues where the previous one stopped, and printBinInfoPages resets it to
        /// 0.
        /// </summary>
        private int outputcount;
        /// <summary>
        /// Set when a page ended with lines still left, so the first table header on the next page
        /// is preceded by a "(continued)" title.
        /// </summary>
        private bool pagejump;

        private static string BINNR_NAME = "BinNr.";
        private static string TRAYNAME_NAME = "Trayname";
        private static string TYPE_NAME = "Type";
        private static string BIN_NUMBER_HASH = "#:";
        private static string LOCATION_LEFT = " [Loc.:";
        private static string LOCATION_RIGHT = "]";
        /// <summary>
        /// {0} source name, {1} Kind, {2} RawKind, {3}/{4} parentheses around bins that are not
        /// recognized, {5} the runtime name; e.g. a recognized bin "Tray 1", Kind Upper, RawKind 1,
        /// runtime name Tray1 gives "Tray 1" (Upper) BinNr.:1 &lt;Tray1&gt;.
        /// </summary>
        private static string TREENODE_MAKEUP = "{3}\"{0}\" ({1}) " + BINNR_NAME + ":{2}{4}{5}";
        private static string HIDDEN_BINS_LEFT = "(";
        private static string HIDDEN_BINS_RIGHT = ")";
        private static string HIDDEN_BINS_CAPTION= HIDDEN_BINS_LEFT + "Hidden/Disabled bins" + HIDDEN_BINS_RIGHT;
        private static string UNRECOGNIZED_BINS_LEFT = "<";
        private static string UNRECOGNIZED_BINS_RIGHT = ">";
        private static string UNRECOGNIZED_BINS_CAPTION = UNRECOGNIZED_BINS_LEFT + "Unrecognized bins" + UNRECOGNIZED_BINS_RIGHT;
        private static string OTHER_INFORMATION_CAPTION = "Other information";
        private static string MEDIA_AND_SIZES_CAPTION = "Known Media and Mediasizes";
        private static string MEDIA_TYPES_CAPTION = "Known Media types";
        /// <summary>
        /// The leading space makes pd_printPage treat the line as a table row, and '|' splits it
        /// into columns; e.g. RawKind 1, "Tray 1", Upper, runtime Tray1 gives  1|"Tray
        /// 1"|(Upper)|&lt;Tray1&gt;.
        /// </summary>
        private static string PRINT_BIN_MAKEUP = " {2}|{3}\"{0}\"{4}|({1})|{5}";
        
        /// <summary>
        /// Fixed-width fonts keep the row and header text aligned in columns; the title font is
        /// used for printer names.
        /// </summary>
        private Font printFont = new Font("Courier New", 9);
        private Font headerFont = new Font("Courier New", 9, FontStyle.Bold);
        private Font titleFont = new Font("Tahoma", 10, FontStyle.Bold);
        /// <summary>
        /// Parallel lists holding the current table's column captions and minimum widths; each
        /// "**n" line rebuilds them, and every later row reads them.
        /// </summary>
        private List<string> headertext = new List<string>();
        private List<int> headerwidth = new List<int>();

	    /// <summary>
	    /// Sets up the form and makes printing default to the Selection range, so that without a
	    /// change in the dialog only the printer owning the selected tree node is printed.
	    /// </summary>
	    public PaperSourceExplorer()
	    {
		    InitializeComponent();
            printDialog1.AllowSelection = true;
            printDialog1.PrinterSettings.PrintRange = PrintRange.Selection;

            // Both paths are relative, so they are checked in the current working directory; the
            // update item stays disabled unless both files are there.
            checkForUpdatesToolStripMenuItem.Enabled = File.Exists("dcuhelper.exe") && File.Exists(APP_NAME + ".dcupdate");
	    }

        /// <summary>
        /// The components container owns the context menu, so disposing it also releases that menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Both Refresh items share one handler, as do both Print items, and every
        /// display option item goes to optionToolStripMenuItem_Click, which toggles the check
        /// itself. The check states set here are replaced by loadSettings on Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.printersTree = new System.Windows.Forms.TreeView();
            this.printersContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.printToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pageSetupDialog1 = new System.Windows.Forms.PageSetupDialog();
            this.printDocument1 = new System.Drawing.Printing.PrintDocument();
            this.printDialog1 = new System.Windows.Forms.PrintDialog();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.printToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.optionExpandAllNodesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.displayHiddenTraysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.displayRuntimetrayToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.displayPrinterLocationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.displayUnrecognizedRuntimetraysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.otherInformationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.displayAvailableMediaAndSizesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.displayMediatypesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.printersContextMenu.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // printersTree
            // 
            this.printersTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.printersTree.ContextMenuStrip = this.printersContextMenu;
            this.printersTree.Location = new System.Drawing.Point(0, 27);
            this.printersTree.Name = "printersTree";
            this.printersTree.Size = new System.Drawing.Size(338, 370);
            this.printersTree.TabIndex = 0;
            // 
            // printersContextMenu
            // 
            this.printersContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.refreshToolStripMenuItem,
            this.printToolStripMenuItem});
            this.printersContextMenu.Name = "contextMenuStrip1";
            this.printersContextMenu.Size = new System.Drawing.Size(114, 48);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // printToolStripMenuItem
            // 
            this.printToolStripMenuItem.Name = "printToolStripMenuItem";
            this.printToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
            this.printToolStripMenuItem.Text = "Print...";
            this.printToolStripMenuItem.Click += new System.EventHandler(this.printToolStripMenuItem_Click);
            // 
            // pageSetupDialog1
            // 
            this.pageSetupDialog1.Document = this.printDocument1;
            // 
            // printDialog1
            // 
            this.printDialog1.UseEXDialog = true;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(338, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.printToolStripMenuItem1,
            this.toolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // printToolStripMenuItem1
            // 
            this.printToolStripMenuItem1.Name = "printToolStripMenuItem1";
            this.printToolStripMenuItem1.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.P)));
            this.printToolStripMenuItem1.Size = new System.Drawing.Size(149, 22);
            this.printToolStripMenuItem1.Text = "&Print...";
            this.printToolStripMenuItem1.Click += new System.EventHandler(this.printToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(146, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.X)));
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.refreshToolStripMenuItem1,
            this.optionExpandAllNodesToolStripMenuItem,
            this.displayHiddenTraysToolStripMenuItem,
            this.displayRuntimetrayToolStripMenuItem,
            this.displayPrinterLocationToolStripMenuItem,
            this.displayUnrecognizedRuntimetraysToolStripMenuItem,
            this.otherInformationToolStripMenuItem});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.editToolStripMenuItem.Text = "&Edit";
            // 
            // refreshToolStripMenuItem1
            // 
            this.refreshToolStripMenuItem1.Name = "refreshToolStripMenuItem1";
            this.refreshToolStripMenuItem1.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.refreshToolStripMenuItem1.Size = new System.Drawing.Size(296, 22);
            this.refreshToolStripMenuItem1.Text = "&Refresh";
            this.refreshToolStripMenuItem1.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // optionExpandAllNodesToolStripMenuItem
            // 
            this.optionExpandAllNodesToolStripMenuItem.Name = "optionExpandAllNodesToolStripMenuItem";
            this.optionExpandAllNodesToolStripMenuItem.Size = new System.Drawing.Size(296, 22);
            this.optionExpandAllNodesToolStripMenuItem.Text = "E&xpand All Nodes";
            this.optionExpandAllNodesToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // displayHiddenTraysToolStripMenuItem
            // 
            this.displayHiddenTraysToolStripMenuItem.Checked = true;
            this.displayHiddenTraysToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.displayHiddenTraysToolStripMenuItem.Name = "displayHiddenTraysToolStripMenuItem";
            this.displayHiddenTraysToolStripMenuItem.Size = new System.Drawing.Size(296, 22);
            this.displayHiddenTraysToolStripMenuItem.Text = "Display &Hidden/Disabled bins";
            this.displayHiddenTraysToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // displayRuntimetrayToolStripMenuItem
            // 
            this.displayRuntimetrayToolStripMenuItem.Name = "displayRuntimetrayToolStripMenuItem";
            this.displayRuntimetrayToolStripMenuItem.Size = new System.Drawing.Size(296, 22);
            this.displayRuntimetrayToolStripMenuItem.Text = "Display Runtime &bin-names";
            this.displayRuntimetrayToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // displayPrinterLocationToolStripMenuItem
            // 
            this.displayPrinterLocationToolStripMenuItem.Name = "displayPrinterLocationToolStripMenuItem";
            this.displayPrinterLocationToolStripMenuItem.Size = new System.Drawing.Size(296, 22);
            this.displayPrinterLocationToolStripMenuItem.Text = "Display Printer &Location";
            this.displayPrinterLocationToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // displayUnrecognizedRuntimetraysToolStripMenuItem
            // 
            this.displayUnrecognizedRuntimetraysToolStripMenuItem.Checked = true;
            this.displayUnrecognizedRuntimetraysToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.displayUnrecognizedRuntimetraysToolStripMenuItem.Name = "displayUnrecognizedRuntimetraysToolStripMenuItem";
            this.displayUnrecognizedRuntimetraysToolStripMenuItem.Size = new System.Drawing.Size(296, 22);
            this.displayUnrecognizedRuntimetraysToolStripMenuItem.Text = "Display &Unrecognized Runtime bin-names";
            this.displayUnrecognizedRuntimetraysToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // otherInformationToolStripMenuItem
            // 
            this.otherInformationToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.displayAvailableMediaAndSizesToolStripMenuItem,
            this.displayMediatypesToolStripMenuItem});
            this.otherInformationToolStripMenuItem.Name = "otherInformationToolStripMenuItem";
            this.otherInformationToolStripMenuItem.Size = new System.Drawing.Size(296, 22);
            this.otherInformationToolStripMenuItem.Text = "Other Information";
            // 
            // displayAvailableMediaAndSizesToolStripMenuItem
            // 
            this.displayAvailableMediaAndSizesToolStripMenuItem.Name = "displayAvailableMediaAndSizesToolStripMenuItem";
            this.displayAvailableMediaAndSizesToolStripMenuItem.Size = new System.Drawing.Size(250, 22);
            this.displayAvailableMediaAndSizesToolStripMenuItem.Text = "Display Available &Media and Sizes";
            this.displayAvailableMediaAndSizesToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // displayMediatypesToolStripMenuItem
            // 
            this.displayMediatypesToolStripMenuItem.Name = "displayMediatypesToolStripMenuItem";
            this.displayMediatypesToolStripMenuItem.Size = new System.Drawing.Size(250, 22);
            this.displayMediatypesToolStripMenuItem.Text = "Display &Mediatypes";
            this.displayMediatypesToolStripMenuItem.Click += new System.EventHandler(this.optionToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem,
            this.checkForUpdatesToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.aboutToolStripMenuItem.Text = "A&bout";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // checkForUpdatesToolStripMenuItem
            // 
            this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            this.checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.checkForUpdatesToolStripMenuItem.Text = "Check for &Updates...";
            this.checkForUpdatesToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdatesToolStripMenuItem_Click);
            // 
            // PaperSourceExplorer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(338, 397);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.printersTree);
            this.MainMenuStrip = this.menuStrip1;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "PaperSourceExplorer";
            this.Text = "Printer PaperSource Explorer";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PaperSourceExplorer_FormClosed);
            this.Load += new System.EventHandler(this.PaperSourceExplorer_Load);
            this.Shown += new System.EventHandler(this.PaperSourceExplorer_Shown);
            this.printersContextMenu.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

	    /// <summary>
	    /// Runs before the form is shown and prepares the window and its options; the printer data
	    /// itself is loaded later, in Shown.
	    /// </summary>
	    private void PaperSourceExplorer_Load(object sender, System.EventArgs e)
	    {
            // The icon of the main form is the icon that is associated with the application.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Must run before the first FillTreeData call in Shown, because that call reads the
            // Checked states that are restored here.
            loadSettings();

    		// Fake a list expansion so the tree can get its tree-view handle; otherwise, the collapses don't get displayed properly
            printersTree.Nodes.Add(new TreeNode("Loading..."));
	    }

	    /// <summary>
	    /// Fills the tree once the form is visible; FillTreeData clears the nodes first, which
	    /// removes the Loading placeholder added in Load.
	    /// </summary>
	    private void PaperSourceExplorer_Shown(object sender, System.EventArgs e)
	    {
            InitializePrinterData();
		    FillTreeData();
	    }

        /// <summary>
        /// Key is the installed printer name; the value is a private copy of that printer's paper
        /// sources, filled by InitializePrinterData and read by the tree and the print code.
        /// </summary>
        private Dictionary<string, PrinterSettings.PaperSourceCollection> printerAndSources = new Dictionary<string, PrinterSettings.PaperSourceCollection>();
        /// <summary>
        /// Has entries only for printers whose queue FullName equals the installed name exactly; a
        /// printer without an entry gets no capability-based bin matching, location or media
        /// information.
        /// </summary>
        private Dictionary<string, PrintQueue> printerAndQueues = new Dictionary<string, PrintQueue>();
        /// <summary>
        /// Local and connected queues from the local print server, which are searched by name for
        /// each installed printer.
        /// </summary>
        PrintQueueCollection queues;

        /// <summary>
        /// Rebuilds both caches from scratch. It is called on Shown and on every Refresh, but not
        /// when a display option is toggled.
        /// </summary>
        private void InitializePrinterData()
        {
            // Only local queues and connections to shared printers are requested.
            queues = new PrintServer().GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

            // Both dictionaries are cleared first because the loop uses Add, which would throw on
            // a name left over from an earlier call.
            printerAndSources.Clear();
            printerAndQueues.Clear();

            
            // Get a list of printers that are available to the computer.
            //    and cache their information
            //    (Mono keeps each printer's settings until InstalledPrinters is read again, and lets PrinterSettings share
            //     one PaperSourceCollection: read it before the PrintDocument so that every printer is loaded anew, and keep a copy)
            PrinterSettings.StringCollection reloaded = PrinterSettings.InstalledPrinters;
            // A single PrintDocument is reused; setting PrinterName switches its PrinterSettings
            // to that printer before PaperSources is read.
            PrintDocument pd = new PrintDocument();
            foreach (String printername in PrinterSettings.InstalledPrinters)
            {
                pd.PrinterSettings.PrinterName = printername;
                // The sources are copied into a new collection so that each dictionary entry keeps
                // its own list.
                PrinterSettings.PaperSourceCollection sources = new PrinterSettings.PaperSourceCollection(new PaperSource[0]);
                foreach (PaperSource source in pd.PrinterSettings.PaperSources) sources.Add(source);
                // Add throws if the same printer name is listed twice.
                printerAndSources.Add(printername, sources);

                if (queues != null)
                {
                    foreach (PrintQueue queue in queues)
                    {
                        // Exact, case-sensitive comparison; the first queue with this name wins
                        // because of the break.
                        if (queue.FullName.Equals(printername))
                        {
                            printerAndQueues.Add(printername, queue);
                            break;
                        }
                    }
                }
            }
        }

	    /// <summary>
	    /// Clears and rebuilds the whole tree from the cached dictionaries. Each printer node gets
	    /// its recognized bins, then optional hidden, unrecognized and other-information caption
	    /// nodes, depending on the Edit menu options.
	    /// </summary>
	    private void FillTreeData()
	    {
		    printersTree.Nodes.Clear();
		    printersTree.BeginUpdate();

            // Used only to ask whether each printer is the default one.
            PrintDocument pd = new PrintDocument();
		    TreeNode printerNode;
		    PrintQueue thisQueue;
		    PrintCapabilities capabilities;
		    List<String> knownPaperSources;
            TreeNode captionNode;
            int rawnumber;

            foreach (String printername in printerAndSources.Keys)
            {
		        pd.PrinterSettings.PrinterName = printername;

                // see if we really know this printer
                thisQueue = null;
                // A printer name containing "#:" carries a bin number after it; e.g. "Office
                // #:261" gives rawnumber 261. If the rest is not an integer (such as "#:7
                // upstairs"), TryParse leaves 0, which means no bin number is given.
                rawnumber = 0;
                if (printername.Contains(BIN_NUMBER_HASH))
                {
                    Int32.TryParse(printername.Substring(printername.IndexOf(BIN_NUMBER_HASH) + BIN_NUMBER_HASH.Length), out rawnumber);
                }
                // thisQueue stays null when the printer has no matching queue.
                printerAndQueues.TryGetValue(printername, out thisQueue);

                // The location is appended only when the option is checked, a queue is known and
                // its location is not empty; e.g. "Office [Loc.:Floor 2]".
                printerNode = new TreeNode(printername
                                            + (displayPrinterLocationToolStripMenuItem.Checked
                                                && thisQueue != null
                                                && !thisQueue.Location.Equals("")
                                               ? LOCATION_LEFT + thisQueue.Location + LOCATION_RIGHT
                                               : ""));
                // Name keeps the bare printer name so printBinInfoPages can match the selected
                // node against the dictionary keys, whatever the displayed text.
                printerNode.Name = printername;

                capabilities = null;
                knownPaperSources = new List<String>();

                // Capabilities are fetched only when the unrecognized-bins option is on, and they
                // also gate the Other information section below, so media sizes and types appear
                // only while that option is checked too.
                if (thisQueue != null && displayUnrecognizedRuntimetraysToolStripMenuItem.Checked)
                {
                    capabilities = thisQueue.GetPrintCapabilities();
                }
                
                captionNode = null;
                // Pass 0 adds the recognized bins straight under the printer; pass 1, which runs
                // only when hidden bins are shown, collects the unrecognized ones under a caption.
                // knownInputTray is called again for each bin in each pass.
                for (int i = 0; i <= (displayHiddenTraysToolStripMenuItem.Checked ? 1 : 0); i++)
                {
                    // The caption exists only in pass 1, so the check after the bin loop adds
                    // nothing in pass 0.
                    if (i == 1) captionNode = new TreeNode(HIDDEN_BINS_CAPTION);
                    PrinterSettings.PaperSourceCollection sources = null;
                    if (printerAndSources.TryGetValue(printername, out sources))
                    {
                        foreach (PaperSource bin in sources)
                        {
                            string shortname = "";
                            // With no queue, knownInputTray returns false and an empty shortname,
                            // so every bin counts as hidden unless the rawnumber rule below
                            // applies.
                            bool inputtray = knownInputTray(thisQueue, bin, out shortname);

                            // Example: for "Office #:261", a bin with RawKind 261 counts as
                            // recognized even though no capability name matched; its shortname
                            // stays empty.
                            if (!inputtray && rawnumber != 0 && bin.RawKind == rawnumber)
                            //still not found but the system says it should be
                            {
                                inputtray = true;
                            }

                            // The runtime name is shown only in pass 0, so hidden bins never carry
                            // it.
                            TreeNode binNode = new TreeNode( string.Format( TREENODE_MAKEUP,
                                                                            bin.SourceName,
                                                                            bin.Kind,
                                                                            bin.RawKind,
                                                                            inputtray ? "" : HIDDEN_BINS_LEFT,
                                                                            inputtray ? "" : HIDDEN_BINS_RIGHT,
                                                                            (i == 0 && displayRuntimetrayToolStripMenuItem.Checked ? " " + UNRECOGNIZED_BINS_LEFT + shortname + UNRECOGNIZED_BINS_RIGHT : "")
                                                                          ));
                            // The two conditions are exclusive, so each bin lands in only one of
                            // the two lists.
                            if (inputtray && i == 0)
                            {
                                printerNode.Nodes.Add(binNode);
                                // Remembers the matched capability name so that bin is left out of
                                // the unrecognized list below.
                                knownPaperSources.Add(shortname);
                            }
                            if (inputtray == false && i == 1)
                            {
                                captionNode.Nodes.Add(binNode);
                            }
                        }

                        if (captionNode != null && captionNode.Nodes.Count != 0)
                        {
                            printerNode.Nodes.Add(captionNode);
                            if (optionExpandAllNodesToolStripMenuItem.Checked)
                            {
                                captionNode.Expand();
                            }
                        }
                    }
                    // Expansion is applied after each pass while the Expand All option is checked.
                    if (optionExpandAllNodesToolStripMenuItem.Checked)
                    {
                        printerNode.Expand();
                    }
                }

                // Lists capability input bins whose names were not matched by any paper source.
                // Because shortname is the capability bin's own ToString text, the IndexOf lookup
                // compares like with like; a bin recognized only through rawnumber added an empty
                // name and excludes nothing.
                if (capabilities != null && displayUnrecognizedRuntimetraysToolStripMenuItem.Checked)
                {
                    captionNode = new TreeNode(UNRECOGNIZED_BINS_CAPTION);
                    foreach (InputBin bin in capabilities.InputBinCapability)
                    {
                        if (knownPaperSources.IndexOf(bin.ToString()) == -1)
                        {
                            captionNode.Nodes.Add(new TreeNode(UNRECOGNIZED_BINS_LEFT + bin.ToString() + UNRECOGNIZED_BINS_RIGHT));
                        }
                    }
                    
                    // The caption is added only if at least one unmatched bin was found.
                    if (captionNode != null && captionNode.Nodes.Count != 0)
                    {
                        printerNode.Nodes.Add(captionNode);
                        if (optionExpandAllNodesToolStripMenuItem.Checked)
                        {
                            captionNode.Expand();
                            printerNode.Expand();
                        }
                    }
                }

                // Each subsection is added only when it has entries, and the caption only when it
                // has at least one subsection.
                if (capabilities != null)
                {
                    captionNode = new TreeNode(OTHER_INFORMATION_CAPTION);
                    if (displayAvailableMediaAndSizesToolStripMenuItem.Checked)
                    {
                        TreeNode subNode = new TreeNode(MEDIA_AND_SIZES_CAPTION);
                        foreach (PageMediaSize size in capabilities.PageMediaSizeCapability)
                        {
                            subNode.Nodes.Add(size.ToString());
                        }
                        if (subNode.Nodes.Count > 0) captionNode.Nodes.Add(subNode);
                    }
                    if (displayMediatypesToolStripMenuItem.Checked)
                    {
                        TreeNode subNode = new TreeNode(MEDIA_TYPES_CAPTION);
                        foreach (PageMediaType type in capabilities.PageMediaTypeCapability)
                        {
                            subNode.Nodes.Add(type.ToString());
                        }
                        if (subNode.Nodes.Count > 0) captionNode.Nodes.Add(subNode);
                    }
                    if (captionNode.Nodes.Count > 0) 
                    {
                        printerNode.Nodes.Add(captionNode);
                        if (optionExpandAllNodesToolStripMenuItem.Checked) captionNode.Expand();
                    }

                }

                // The default printer is always expanded and selected, whatever the Expand All
                // option says.
                if (pd.PrinterSettings.IsDefaultPrinter)
                {
                    printerNode.Expand();
                    printersTree.SelectedNode = printerNode;
                }
                printersTree.Nodes.Add(printerNode);
            }
            // Ends the update started above so the tree repaints once with all nodes.
            printersTree.EndUpdate();
        }

        
        /// <summary>
        /// Splits a capability bin name into words that start with a capital letter, or into runs
        /// of up to three digits; e.g. "ManualFeed" gives "Manual" and "Feed", and "Tray1" gives
        /// "Tray" and "1".
        /// </summary>
        private Regex splitWords = new Regex(@"([A-Z]{1}[a-z]{0,})|([A-Z]{1}|[0-9]{1,3}[a-z]{0,})", RegexOptions.Compiled);
        /// <summary>
        /// Checks whether a paper source matches any of the queue's capability input bins and
        /// returns the first match's name in shortname. For each capability bin it tries, in order,
        /// a case-insensitive equality, the same with spaces removed from the source name, and a
        /// word-by-word pattern; e.g. source "Manual Feed" matches capability "ManualFeed" by the
        /// second test.
        /// </summary>
        private bool knownInputTray(PrintQueue queue, PaperSource ps, out string shortname)
        {
            bool result = false;
            shortname = "";
            if (queue != null && ps != null)
            {
                // Capabilities are requested again on every call, that is once per bin per pass,
                // rather than reused from the caller.
                PrintCapabilities capabilities = queue.GetPrintCapabilities();
                string mname = ps.SourceName.Trim();
                foreach (InputBin pis in capabilities.InputBinCapability)
                {
                    string psname = pis.ToString();
                    if (psname.Trim().Equals(mname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = true;
                        shortname = psname;
                        break;
                    }
                    if (psname.Trim().Equals(mname.Replace(" ",""), StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = true;
                        shortname = psname;
                        break;
                    }

                    // Builds a pattern from the capability name's words, each followed by optional
                    // non-space characters and at most one space; e.g. "ManualFeed" becomes
                    // ^[M|m]anual\S{0,}\s{0,1}[F|f]eed\S{0,}\s{0,1}, which matches the source
                    // "Manual feeder". Only letters and digits from splitWords go into it, so
                    // nothing needs escaping.
                    MatchCollection matches = splitWords.Matches(psname.Trim());
                    string mexpr = "^";
                    string subexpr;
                    foreach (Object match in matches)
                    {
                        subexpr = match.ToString();
                        // True only when the first character is an uppercase letter; digits and
                        // lowercase letters are left as they are.
                        if (!subexpr.Substring(0, 1).Equals(subexpr.Substring(0, 1).ToLower()))
                        {
                            subexpr = "[" + subexpr.Substring(0, 1) + "|" + subexpr.Substring(0, 1).ToLower() + "]" + subexpr.Substring(1);
                        }
                        mexpr += subexpr + @"\S{0,}\s{0,1}";
                    }
                    // Only the start is anchored, so the source name may carry extra text after
                    // the matched words, and apart from each word's first letter the match is
                    // case-sensitive.
                    Match matchi = Regex.Match(mname, mexpr);
                    if (matchi.Success)
                    {
                        result = true;
                        shortname = psname;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies every option's check state and the window bounds into the loaded config and
        /// writes the file only if at least one value differs from what was loaded.
        /// </summary>
        private void saveSettings()
        {
            bool haschanged = false;

            if (paperSourceConfig.DisplayOptionSet.ExpandAll != optionExpandAllNodesToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ExpandAll = optionExpandAllNodesToolStripMenuItem.Checked;

            if (paperSourceConfig.DisplayOptionSet.ShowHiddenBins != displayHiddenTraysToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ShowHiddenBins = displayHiddenTraysToolStripMenuItem.Checked;
            if (paperSourceConfig.DisplayOptionSet.ShowRuntimeNames != displayRuntimetrayToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ShowRuntimeNames = displayRuntimetrayToolStripMenuItem.Checked;
            if (paperSourceConfig.DisplayOptionSet.ShowPrinterLocation != displayPrinterLocationToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ShowPrinterLocation = displayPrinterLocationToolStripMenuItem.Checked;
            if (paperSourceConfig.DisplayOptionSet.ShowUnrecognizedBins != displayUnrecognizedRuntimetraysToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ShowUnrecognizedBins = displayUnrecognizedRuntimetraysToolStripMenuItem.Checked;

            if (paperSourceConfig.DisplayOptionSet.ShowMediaSizes != displayAvailableMediaAndSizesToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ShowMediaSizes = displayAvailableMediaAndSizesToolStripMenuItem.Checked;
            if (paperSourceConfig.DisplayOptionSet.ShowMediaTypes != displayMediatypesToolStripMenuItem.Checked)
            { haschanged = true; }
            paperSourceConfig.DisplayOptionSet.ShowMediaTypes = displayMediatypesToolStripMenuItem.Checked;

            if (paperSourceConfig.FormOptionSet.Left != this.Left)
            { haschanged = true; }
            paperSourceConfig.FormOptionSet.Left = this.Left;
            if (paperSourceConfig.FormOptionSet.Top != this.Top)
            { haschanged = true; }
            paperSourceConfig.FormOptionSet.Top = this.Top;
            if (paperSourceConfig.FormOptionSet.Width != this.Width)
            { haschanged = true; }
            paperSourceConfig.FormOptionSet.Width = this.Width;
            if (paperSourceConfig.FormOptionSet.Height != this.Height)
            { haschanged = true; }
            paperSourceConfig.FormOptionSet.Height = this.Height;

            if (haschanged)
            {
                // The whole config object is written, not only the changed values.
                global::PaperSourceExplorer.Programs.saveConfiguration(CONFIGURATION_FILE, paperSourceConfig);
            }
        }

        /// <summary>
        /// The config lives in a folder named after the application under the user's application
        /// data folder. Static fields are initialized in the order they appear, so APP_NAME must
        /// stay declared above this one or it would still be null here.
        /// </summary>
        private static string CONFIGURATION_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                                                + "\\" + APP_NAME
                                                + "\\" + APP_NAME + ".config";
        private global::PaperSourceExplorer.PaperSourceConfig paperSourceConfig;

        /// <summary>
        /// Loads the config and applies it; a bound equal to Int32.MaxValue leaves the designer
        /// value in place, while the seven option flags are always applied.
        /// </summary>
        private void loadSettings()
        {
            paperSourceConfig = global::PaperSourceExplorer.Programs.loadConfiguration(CONFIGURATION_FILE);

            if (paperSourceConfig.FormOptionSet.Left != Int32.MaxValue)
            {this.Left = paperSourceConfig.FormOptionSet.Left;}
            if (paperSourceConfig.FormOptionSet.Top != Int32.MaxValue)
            {this.Top = paperSourceConfig.FormOptionSet.Top;}
            if (paperSourceConfig.FormOptionSet.Width != Int32.MaxValue)
            {this.Width = paperSourceConfig.FormOptionSet.Width;}
            if (paperSourceConfig.FormOptionSet.Height != Int32.MaxValue)
            {this.Height = paperSourceConfig.FormOptionSet.Height;}

            optionExpandAllNodesToolStripMenuItem.Checked            = paperSourceConfig.DisplayOptionSet.ExpandAll;
            displayHiddenTraysToolStripMenuItem.Checked              = paperSourceConfig.DisplayOptionSet.ShowHiddenBins;
            displayRuntimetrayToolStripMenuItem.Checked              = paperSourceConfig.DisplayOptionSet.ShowRuntimeNames;
            displayPrinterLocationToolStripMenuItem.Checked          = paperSourceConfig.DisplayOptionSet.ShowPrinterLocation;
            displayUnrecognizedRuntimetraysToolStripMenuItem.Checked = paperSourceConfig.DisplayOptionSet.ShowUnrecognizedBins;
            displayAvailableMediaAndSizesToolStripMenuItem.Checked   = paperSourceConfig.DisplayOptionSet.ShowMediaSizes;
            displayMediatypesToolStripMenuItem.Checked               = paperSourceConfig.DisplayOptionSet.ShowMediaTypes;
        }

        /// <summary>
        /// The last printer title printed; pd_printPage repeats it with "(continued)" at the top of
        /// a following page.
        /// </summary>
        private string lastusedprinter = "";
        private void printInfoOnThisPrinter(string thisprinter)
        {
            PrintDocument pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = thisprinter;
        }
        
        /// <summary>
        /// Builds outputdata for every cached printer, or only for the selected one when the
        /// dialog's range is Selection, and then prints it through printDocument1. The tags "**0"
        /// to "**4" mark recognized, hidden, unrecognized, media size and media type tables.
        /// </summary>
        private void printBinInfoPages()
        {
            // Read from printDialog1 after the dialog has closed, so it reflects the range chosen
            // by the user.
            bool printselected = printDialog1.PrinterSettings.PrintRange == PrintRange.Selection;
            TreeNode printselectedNode = printersTree.SelectedNode;
            while (printselectedNode != null && printselectedNode.Parent != null) printselectedNode = printselectedNode.Parent;
            // With nothing selected the name is empty, no printer matches, and an empty list is
            // printed.
            string printselectedName = printselectedNode != null ? printselectedNode.Name : "";

            outputdata = new List<string>();
            PrintDocument pd = new PrintDocument();
            outputcount = 0;

            PrintQueue thisQueue;
            int rawnumber;
            PrintCapabilities capabilities;
            List<String> knownPaperSources;
            bool captionWritten;

            foreach (String printername in printerAndSources.Keys)
            {
                // When the range is not Selection, every printer is included.
                if (!printselected || (printselected && printername.CompareTo(printselectedName) == 0))
                {
                    // see if we really know this printer
                    thisQueue = null;
                    rawnumber = 0;
                    if (printername.Contains(BIN_NUMBER_HASH))
                    {
                        Int32.TryParse(printername.Substring(printername.IndexOf(BIN_NUMBER_HASH) + BIN_NUMBER_HASH.Length), out rawnumber);
                    }
                    printerAndQueues.TryGetValue(printername, out thisQueue);
                    
                    outputdata.Add(printername
                                   + (displayPrinterLocationToolStripMenuItem.Checked
                                      && thisQueue != null
                                      && !thisQueue.Location.Equals("")
                                      ? LOCATION_LEFT + thisQueue.Location + LOCATION_RIGHT
                                   : ""));
                    // Header for the recognized-bin table; pass 1 below adds "**1" for the hidden
                    // table.
                    outputdata.Add("**0");

                    pd.PrinterSettings.PrinterName = printername;

                    capabilities = null;
                    knownPaperSources = new List<String>();

                    if (thisQueue != null && displayUnrecognizedRuntimetraysToolStripMenuItem.Checked)
                    {
                        capabilities = thisQueue.GetPrintCapabilities();
                    }

                    for (int i = 0; i <= (displayHiddenTraysToolStripMenuItem.Checked ? 1 : 0); i++)
                    {
                        if (i == 1) outputdata.Add("**1");
                        PrinterSettings.PaperSourceCollection sources = null;
                        if (printerAndSources.TryGetValue(printername, out sources))
                        {
                            foreach (PaperSource bin in sources)
                            {
                                string shortname = "";
                                bool inputtray = knownInputTray(thisQueue, bin, out shortname);

                                if (!inputtray && rawnumber != 0 && bin.RawKind == rawnumber)
                                //still not found but the system says it should be
                                {
                                    inputtray = true;
                                }
                                                                
                                string binText = string.Format(PRINT_BIN_MAKEUP, 
                                                               bin.SourceName,
                                                               bin.Kind,
                                                               bin.RawKind,
                                                               inputtray ? "" : HIDDEN_BINS_LEFT,
                                                               inputtray ? "" : HIDDEN_BINS_RIGHT,
                                                               (i == 0 && displayRuntimetrayToolStripMenuItem.Checked ? UNRECOGNIZED_BINS_LEFT + shortname + UNRECOGNIZED_BINS_RIGHT : "")
                                                              );
                                if (inputtray && i == 0)
                                {
                                    outputdata.Add(binText);
                                    knownPaperSources.Add(shortname);
                                }
                                if (inputtray == false && i == 1)
                                {
                                    outputdata.Add(binText);
                                }
                            }
                        }
                    }

                    if (capabilities != null && displayUnrecognizedRuntimetraysToolStripMenuItem.Checked)
                    {
                        // The caption tag is written only before the first entry, so an empty
                        // section prints no header at all.
                        captionWritten = false;
                        foreach (InputBin bin in capabilities.InputBinCapability)
                        {
                            if (knownPaperSources.IndexOf(bin.ToString()) == -1)
                            {
                                if (!captionWritten) 
                                { 
                                    outputdata.Add("**2"); 
                                    captionWritten = true; 
                                }                                
                                outputdata.Add(" " + UNRECOGNIZED_BINS_LEFT + bin.ToString() + UNRECOGNIZED_BINS_RIGHT);
                            }
                        }
                    }
                    if (capabilities != null)
                    {
                        if (displayAvailableMediaAndSizesToolStripMenuItem.Checked)
                        {
                            captionWritten = false;
                            foreach (PageMediaSize size in capabilities.PageMediaSizeCapability)
                            {
                                if (!captionWritten) 
                                { 
                                    outputdata.Add("**3"); 
                                    captionWritten = true; 
                                }
                                // Splits at the first " (" into a name column and the rest; e.g.
                                // "A4 (w x h)" becomes " A4|(w x h)", filling the Medianame and
                                // Size columns.
                                string[] splits = size.ToString().Split(new String[] { " (" }, 2, StringSplitOptions.None);
                                outputdata.Add(" " + splits[0] + "|(" + splits[1]);
                            }
                        }
                        if (displayMediatypesToolStripMenuItem.Checked)
                        {
                            captionWritten = false;
                            foreach (PageMediaType type in capabilities.PageMediaTypeCapability)
                            {
                                if (!captionWritten) 
                                { 
                                    outputdata.Add("**4"); 
                                    captionWritten = true; 
                                }
                                outputdata.Add(" " + type.ToString());
                            }
                        }
                    }
                }
            }

            // The handler is attached only for this job and removed afterwards, so a later print
            // does not run it twice.
            printDocument1.PrintPage += new PrintPageEventHandler(this.pd_printPage);
            printDocument1.Print();
            printDocument1.PrintPage -= new PrintPageEventHandler(this.pd_printPage);
        }

        /// <summary>
        /// Prints lines from outputcount onward until the y position passes the bottom margin. Tag
        /// lines reset the column headers, rows are drawn in columns under a header that is drawn
        /// once per table per page, and other lines are printer titles.
        /// </summary>
        private void pd_printPage(object sender, PrintPageEventArgs pageParameters)
        {
            float pageheight = 0;
            float ypos = 0;
            float xpos = 0;

            // Drawing starts at the page's top-left corner, not at the margins.
            float x = pageParameters.PageBounds.Left;
            float y = pageParameters.PageBounds.Top;

            bool tableheader = false;

            // The loop checks ypos before each line, so the last line on a page may start just
            // above this limit and end below it.
            pageheight = pageParameters.MarginBounds.Height + pageParameters.MarginBounds.Top;
            ypos = y;
            for (; ypos <= pageheight && outputcount < outputdata.Count; outputcount++)
            {
                if (outputdata[outputcount].StartsWith("  "))
                {
                    pageParameters.Graphics.DrawString(outputdata[outputcount], printFont, Brushes.Black, x, ypos, new StringFormat());
                    ypos += printFont.GetHeight(pageParameters.Graphics);
                }
                // A tag rebuilds the header lists for the next table and clears tableheader so the
                // first following row draws the new header; a tag with no number after "**" is
                // skipped.
                if (outputdata[outputcount].StartsWith("**"))
                {
                    int headerformat = 0;
                    if (!int.TryParse(outputdata[outputcount].Substring(2), out headerformat)) continue;
                    headertext.Clear();
                    headerwidth.Clear();
                    tableheader = false;
                    switch (headerformat)
                    {
                        // Recognized bins: number, name, type, plus a runtime-name column only
                        // when that option is checked.
                        case 0:
                            headertext.Add(BINNR_NAME);        headerwidth.Add(60);
                            headertext.Add(TRAYNAME_NAME);     headerwidth.Add(240);
                            headertext.Add(TYPE_NAME);         headerwidth.Add(150);
                            if (displayRuntimetrayToolStripMenuItem.Checked)
                            {
                                headertext.Add("Runtime " + TRAYNAME_NAME); headerwidth.Add(150);
                            }
                            break;
                        // Hidden bins: the same first three columns, with the tray name in
                        // parentheses to match the row text.
                        case 1:
                            headertext.Add(BINNR_NAME);                      headerwidth.Add(60);
                            headertext.Add(HIDDEN_BINS_LEFT + TRAYNAME_NAME 
                                           + HIDDEN_BINS_RIGHT);             headerwidth.Add(240);
                            headertext.Add(TYPE_NAME);                       headerwidth.Add(150);
                            headertext.Add("Hidden/Disabled Trays");         headerwidth.Add(150);
                            break;
                        case 2:
                            headertext.Add("Unrecognized " + TRAYNAME_NAME); headerwidth.Add(240);
                            break;
                        case 3:
                            headertext.Add("Medianame");                     headerwidth.Add(300);
                            headertext.Add("Size");                          headerwidth.Add(300);
                            break;
                        case 4:
                            headertext.Add("Mediatype");                     headerwidth.Add(240);
                            break;
                        default: break;
                    }
                    continue;
                }
                // A table row: the header is drawn first if this page or table has none yet;
                // tableheader is local, so it starts false on every page and each page repeats the
                // header.
                if (outputdata[outputcount].StartsWith(" "))
                {
                    if (!tableheader)
                    {
                        // On a page that began mid-list, a "(continued)" title with the last
                        // printer's name is drawn once before the header.
                        if (!lastusedprinter.Equals("") && pagejump)
                        {
                            pageParameters.Graphics.DrawString(lastusedprinter + " (continued)", titleFont, Brushes.Black, x, ypos, new StringFormat());
                            ypos += 2 * titleFont.GetHeight(pageParameters.Graphics);
                            pagejump = false;
                        }
                        xpos = x;
                        for (int i = 0; i < headertext.Count; i++)
                        {
                            pageParameters.Graphics.DrawString(headertext[i], headerFont, Brushes.Black, xpos, ypos, new StringFormat());
                            xpos += headerwidth[i];
                        }
                        ypos += headerFont.GetHeight(pageParameters.Graphics);
                        tableheader = true;
                    }
                    xpos = x;
                    // Each column advances by the larger of its header width and the measured text
                    // width plus 5; e.g. under width 240 a cell measuring 260 advances 265,
                    // shifting the following columns of that row only. Columns beyond the header
                    // count use the last header width.
                    string[] substr = outputdata[outputcount].Split('|');
                    for (int i = 0; i < substr.Length; i++)
                    {
                        string sub = substr[i];
                        pageParameters.Graphics.DrawString(sub, printFont, Brushes.Black, xpos, ypos, new StringFormat());
                        float thiswidth = 5 + pageParameters.Graphics.MeasureString(sub, printFont, int.MaxValue, new StringFormat()).Width;
                        if (i < headerwidth.Count)
                        {
                            if (thiswidth > headerwidth[i]) xpos += thiswidth;
                            else xpos += headerwidth[i];
                        }
                        else if (thiswidth > headerwidth[headerwidth.Count - 1]) xpos += thiswidth;
                        else xpos += headerwidth[headerwidth.Count - 1];
                    }
                    ypos += printFont.GetHeight(pageParameters.Graphics);
                }
                else
                {
                    if (tableheader) ypos += titleFont.GetHeight(pageParameters.Graphics);
                    pageParameters.Graphics.DrawString(outputdata[outputcount], titleFont, Brushes.Black, x, ypos, new StringFormat());
                    ypos += 2 * titleFont.GetHeight(pageParameters.Graphics);
                    tableheader = false;
                    pagejump = false;
                    lastusedprinter = outputdata[outputcount];
                }
            }
            // Another page is requested while unprinted lines remain; pagejump then marks that the
            // next page continues a printer.
            pageParameters.HasMorePages = outputcount < outputdata.Count;
            pagejump = pageParameters.HasMorePages;
        }

        private void printTestPages()
        {
        }

        /// <summary>
        /// Re-reads printers and queues before rebuilding the tree, unlike the option toggles,
        /// which only rebuild it.
        /// </summary>
        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            InitializePrinterData();
            FillTreeData();
        }

        /// <summary>
        /// The chosen settings, including printer and range, are copied into printDocument1 before
        /// the pages are built and printed.
        /// </summary>
        private void printToolStripMenuItem_Click(object sender, EventArgs e)
        {
			if (printDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				this.printDocument1.PrinterSettings = this.printDialog1.PrinterSettings;
				printBinInfoPages();
			}
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PaperSourceAboutBox aboutbox = new PaperSourceAboutBox();
            aboutbox.ShowDialog();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// After confirmation it starts the helper executable from the working directory and closes
        /// the form, which also saves the settings through FormClosed.
        /// </summary>
        private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show( "Start Check for available updates ?\n" + 
                                 "(Starts DCUHelper & Quits PaperSourceExplorer)",
                                 "Check for update",
                                 MessageBoxButtons.YesNo,
                                 MessageBoxIcon.Question,
                                 MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Process process = new Process();
                process.StartInfo.FileName = "dcuhelper.exe";
                process.Start();
                this.Close();
            }
        }

        /// <summary>
        /// The option items do not toggle on their own, so the check is flipped here and the tree
        /// is rebuilt from the cached data without querying the printers again.
        /// </summary>
        private void optionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem)
            {
                ((ToolStripMenuItem)sender).Checked = !((ToolStripMenuItem)sender).Checked;
                FillTreeData();
            }
        }

        /// <summary>
        /// Settings are saved on every close, whether from Exit, the update command or the window
        /// frame.
        /// </summary>
        private void PaperSourceExplorer_FormClosed(object sender, FormClosedEventArgs e)
        {
            saveSettings();
        }
    }
}
