using System;

namespace PaperSourceExplorer
{
    // The options and window placement that PaperSourceExplorer keeps in its settings file.
    public class PaperSourceConfig
    {
        public DisplayOptionSet DisplayOptionSet = new DisplayOptionSet();
        public FormOptionSet FormOptionSet = new FormOptionSet();
    }

    // Defaults as the designer checks the Edit menu.
    public class DisplayOptionSet
    {
        public bool ExpandAll = false;
        public bool ShowHiddenBins = true;
        public bool ShowRuntimeNames = false;
        public bool ShowPrinterLocation = false;
        public bool ShowUnrecognizedBins = true;
        public bool ShowMediaSizes = false;
        public bool ShowMediaTypes = false;
    }

    // Int32.MaxValue: never saved, the form keeps its own placement.
    public class FormOptionSet
    {
        public int Left = Int32.MaxValue;
        public int Top = Int32.MaxValue;
        public int Width = Int32.MaxValue;
        public int Height = Int32.MaxValue;
    }
}
