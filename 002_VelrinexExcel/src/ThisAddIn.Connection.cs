/*
 * Connects the add-in to Excel for as long as it is loaded. OnConnection keeps the application
 * object and makes this instance reachable through Globals. It then builds the settings, palette,
 * formula-audit and licensing services, registers the keyboard shortcuts and subscribes nine
 * application event handlers. Those handlers and the other members of this partial class use the
 * fields set here, so OnConnection has to run before any handler fires or AuditService is read.
 * OnDisconnection reverses this: it removes the same nine handlers, cleans up the find pane and
 * shortcuts, disposes two timers and saves the settings.
 */
using System;
using Extensibility;
using Velrinex.Core.ColorPalette;
using Velrinex.Core.Licensing;
using Velrinex.Core.Settings;
using Velrinex.Excel.Services;

namespace Velrinex.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ThisAddIn
    {
        /// <summary>
        /// The formula audit service the auto-trace on selection change uses.
        /// </summary>
        internal FormulaAuditService AuditService => _auditService;

        /// <summary>
        /// Called by Excel when it loads the add-in: creates the services, registers the
        /// shortcuts and listens to the application's events.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            _excelApp = (Excel.Application)application;
            Globals.ThisAddIn = this;

            _settingsManager = SettingsManager.Instance;
            _colorPaletteManager = new ColorPaletteManager();
            _colorPaletteManager.LoadFromSettings();
            _auditService = new FormulaAuditService(_excelApp);
            LicenseManager.Instance.Initialize();

            // DispatchShortcut is passed as the callback, so every registered shortcut routes back
            // through this class. The services are created before registration, so a shortcut that
            // fires at once finds them already set.
            _shortcutManager = new ShortcutManager(_excelApp, DispatchShortcut);
            _shortcutManager.RegisterAll();

            // Subscription comes after every service exists, so a handler that Excel raises
            // straight away cannot meet an unset field.
            _excelApp.WorkbookOpen += ExcelApp_WorkbookOpen;
            _excelApp.WorkbookBeforeClose += ExcelApp_WorkbookBeforeClose;
            _excelApp.WorkbookBeforeSave += ExcelApp_WorkbookBeforeSave;
            _excelApp.SheetActivate += ExcelApp_SheetActivate;
            _excelApp.SheetDeactivate += ExcelApp_SheetDeactivate;
            _excelApp.SheetSelectionChange += ExcelApp_SheetSelectionChange;
            _excelApp.SheetChange += ExcelApp_SheetChange;
            _excelApp.WindowActivate += ExcelApp_WindowActivate;
            _excelApp.WindowDeactivate += ExcelApp_WindowDeactivate;
        }

        /// <summary>
        /// Called by Excel when it unloads the add-in: stops listening, removes the pane and the
        /// shortcuts, and saves the settings.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            // An exception in any cleanup step skips the steps after it and is swallowed, so
            // Excel's unload itself is not interrupted.
            try
            {
                if (_excelApp != null)
                {
                    // Each -= here matches a += in OnConnection, so a handler added there needs
                    // its removal here too.
                    _excelApp.WorkbookOpen -= ExcelApp_WorkbookOpen;
                    _excelApp.WorkbookBeforeClose -= ExcelApp_WorkbookBeforeClose;
                    _excelApp.WorkbookBeforeSave -= ExcelApp_WorkbookBeforeSave;
                    _excelApp.SheetActivate -= ExcelApp_SheetActivate;
                    _excelApp.SheetDeactivate -= ExcelApp_SheetDeactivate;
                    _excelApp.SheetSelectionChange -= ExcelApp_SheetSelectionChange;
                    _excelApp.SheetChange -= ExcelApp_SheetChange;
                    _excelApp.WindowActivate -= ExcelApp_WindowActivate;
                    _excelApp.WindowDeactivate -= ExcelApp_WindowDeactivate;
                }

                CleanupSuperFindPane();
                _shortcutManager?.UnregisterAll();
                // The ?. calls let cleanup run when a timer or manager was never created.
                _autoColorTimer?.Dispose();
                _ribbonInvalidateTimer?.Dispose();
                _settingsManager?.Save();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Done in finally so the global reference is cleared even when a cleanup step
                // threw.
                Globals.ThisAddIn = null;
            }
        }
    }
}
