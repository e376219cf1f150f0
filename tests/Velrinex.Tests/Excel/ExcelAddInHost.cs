using System;
using System.IO;
using Extensibility;
using Velrinex.Core.Settings;
using Velrinex.Excel;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Starts the Excel add-in on the stand-in as Excel does (OnConnection, then GetCustomUI and
    /// the ribbon's onLoad) over a new workbook and fresh settings, and unloads it when disposed.
    /// </summary>
    internal sealed class ExcelAddInHost : IDisposable
    {
        public Excel.Application App { get; }
        public Excel.Workbook Workbook { get; }
        public ThisAddIn AddIn { get; }
        public Excel.Worksheet Sheet => (Excel.Worksheet)Workbook.Sheets[1];

        public ExcelAddInHost()
        {
            Microsoft.Office.ComRuntime.Install();
            var settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velrinex", "settings.json");
            if (File.Exists(settingsFile))
                File.Delete(settingsFile);
            SettingsManager.Instance.Load();
            App = new Excel.Application();
            Workbook = App.Workbooks.Add();
            AddIn = new ThisAddIn();
            Array custom = new object[0];
            AddIn.OnConnection(App, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
            AddIn.GetCustomUI("Microsoft.Excel.Workbook");
        }

        /// <summary>Selects cells of the first sheet, e.g. "A1:B3".</summary>
        public Excel.Range Select(string address)
        {
            var range = Sheet.Range[address];
            range.Select();
            return range;
        }

        public void Dispose()
        {
            Array custom = new object[0];
            AddIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            App.Quit();
        }
    }
}
