/*
 * Starts the main window and keeps the settings as XML, with one serializer for PaperSourceConfig
 * shared by loading and saving. Loading turns any failure into defaults, while saving lets errors
 * reach the caller.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PaperSourceExplorer
{
    static class Programs
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WindowsApplication.PaperSourceExplorer());
        }

        /// <summary>
        /// Building an XmlSerializer generates serialization code, so one static instance serves
        /// both methods.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(PaperSourceConfig));

        // A missing or unreadable file gives the defaults.
        public static PaperSourceConfig loadConfiguration(string file)
        {
            try
            {
                using (StreamReader reader = new StreamReader(file))
                {
                    return (PaperSourceConfig)serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return new PaperSourceConfig();
            }
        }

        public static void saveConfiguration(string file, PaperSourceConfig config)
        {
            // The path needs a directory part: for a bare file name GetDirectoryName gives an
            // empty string and CreateDirectory throws ArgumentException.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (StreamWriter writer = new StreamWriter(file))
            {
                serializer.Serialize(writer, config);
            }
        }
    }
}
