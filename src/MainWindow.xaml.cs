/*
 * Collects input paths and report options from the window's controls, checks them, and runs one of
 * three report jobs on a BackgroundWorker. The jobs are: a Nessus scan turned into a workbook and,
 * depending on the report type, a Word report (with Nmap ports for "nmap"); an Excel report turned
 * back into Word; and an Nmap-only document. Each click handler copies control values into fields
 * before RunWorkerAsync. Its DoWork reads those fields on the worker thread, reports progress
 * whose UserState becomes DocPath, and leaves either a completion string or the caught exception
 * in e.Result, which the completion handler uses with DocPath to decide success. The window also
 * loads and saves settings (language, log, save and cache paths) and checks for ClickOnce updates,
 * starting an asynchronous update that restarts the application.
 */
using Microsoft.Win32;
using NessusReport.excelReport;
using NessusReport.Excel2Word;
using NessusReport.NmapCreator;
using NessusReport.NmapReport;
using NessusReport.Resources;
using NessusReport.Utility;
using NessusReport.VulnClass;
using NessusReport.wordReport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace NessusReport
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reset to false at the start of every BtnStart_Click and set true only for an "nmap" run
        /// whose Nmap file is chosen; CreateOpenXMLDoc receives it. WorkerE2W_DoWork also passes
        /// it, so there it carries whatever the last main run left.
        /// </summary>
        private bool IsNmapSelected = false;
        /// <summary>
        /// Progress window for the running job; each start handler creates a new one, the progress
        /// handlers write into it and the completion handlers close it.
        /// </summary>
        private AlertProgress alert;
        private string NessusPath;
        private string NmapSource;
        private string ActivityCode;
        private string FileName;
        private string RegionName;
        private string SiteName;
        private string CityName;
        private string CountryName;
        private string TemplatePath;
        private string ExcelReportPath;
        private string DocPath;
        /// <summary>
        /// Report type for the main run, taken from the Tag of the checked report option.
        /// Worker_DoWork treats "xls" and "nmap" specially; any other value, including the initial
        /// "both", goes to the default branch and writes the Word report.
        /// </summary>
        private string Whichreport = "both";
        /// <summary>
        /// Copied from ChkShowInfo on each main run and passed to the Nessus list builder.
        /// </summary>
        private Boolean isShowedInfo = false;
        /// <summary>
        /// Lets the AppInfo tab run its update check only on the first visit.
        /// </summary>
        private bool firstUpgCheck = true;
        /// <summary>
        /// True unless InetCheck is ticked; passed both to the Nessus list builder and to the
        /// workbook writer.
        /// </summary>
        private bool WebInfoCheck = true;
        private bool InternalScan = false;

        /// <summary>
        /// Static, so GetLogPath can hand it out without a window instance; every Logger.Log call
        /// in this window writes to it. BtnSetLogPath_Click changes it at once, but only
        /// BtnSaveSets_Click stores it in the settings.
        /// </summary>
        public static String LogPath;
        private String SavePath;
        /// <summary>
        /// Path of a .docx file picked in the settings tab and passed to the Nessus list builder;
        /// it has no default and stays empty until one is chosen.
        /// </summary>
        private String VulnCachePath;

        private String Loc;
        /// <summary>
        /// Filled by WorkerE2W_DoWork from the info row that mentions "operational perimeter"; it
        /// keeps its previous value, initially null, when no row matches.
        /// </summary>
        private String reportName;

        public MainWindow()
        {
            // Settings are read after InitializeComponent because the defaults are written
            // straight into named controls such as TxtSetLog and TxtSetSave.
            InitializeComponent();
            //App Update
            if (Properties.Settings.Default.UpgradeRequired)
            {
                // Upgrade copies user settings from the previously installed version; the flag is
                // then cleared and saved, so later starts skip this block.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            // An empty stored language means the default language; otherwise it is the culture
            // name that BtnSaveSets_Click wrote, "it-IT" or "en-US".
            Loc = Properties.Settings.Default.Language;
            if (Loc.Equals(""))
            {
                LocUtil.SetDefaultLanguage(this);
            }
            else
            {
                LocUtil.SwitchLanguage(this, Loc);
            }

            // An empty log path falls back to a Logs folder under the executable's directory, for
            // example C:\App\ gives C:\App\Logs\. The setting is read back after Save so the field
            // holds exactly the stored value.
            LogPath = Properties.Settings.Default["LogsPath"].ToString();
            if (LogPath == null || LogPath.Equals(""))
            {
                Properties.Settings.Default["LogsPath"] = AppDomain.CurrentDomain.BaseDirectory + "Logs\\";
                Properties.Settings.Default.Save();
                LogPath = Properties.Settings.Default["LogsPath"].ToString();
            }
            TxtSetLog.Text = LogPath;
            // The default save folder is NSS_Reports under Documents. The start handlers test for
            // this path, so while it is in use every run first asks for a folder.
            SavePath = Properties.Settings.Default.SavePath;
            if (SavePath == null || SavePath.Equals(""))
            {
                Properties.Settings.Default["SavePath"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NSS_Reports\\";
                Properties.Settings.Default.Save();
                SavePath = Properties.Settings.Default["SavePath"].ToString();
            }
            TxtSetSave.Text = SavePath;
            txtStatBar.Text = (string)FindResource("StatBarReady");
            txtCurrVers.Text = "v" + GetVersion();

            // No default is applied here, so an unset cache path stays empty and is shown as such.
            VulnCachePath = Properties.Settings.Default.DocCacheVuln;
            TxtSetCache.Text = VulnCachePath;

            // The startup update check runs only for a ClickOnce network deployment. CheckUpdates
            // returns null after showing its own message when the check fails, so a failed check
            // changes no controls.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment AD = ApplicationDeployment.CurrentDeployment;
                info = CheckUpdates(AD);
                if (info != null && (info.UpdateAvailable ))
                {
                    // Both branches show the alert button and icon; only a required update also
                    // puts the mandatory notice in txtInfoStatus.
                    if (!info.IsUpdateRequired)
                    {
                        AlertBtnUpd.Visibility = Visibility.Visible;
                        AlertUpdImg.Visibility = Visibility.Visible;
                        AlertUpdImg.ToolTip = (string)FindResource("UpgAlertToolTip");
                    }
                    else
                    {
                        AlertBtnUpd.Visibility = Visibility.Visible;                      
                        txtInfoStatus.Text = (string)FindResource("UpgMandatoryAlert");                       
                        AlertUpdImg.Visibility = Visibility.Visible;
                        AlertUpdImg.ToolTip = (string)FindResource("UpgAlertToolTip");
                    }
                }
            }
        }

        /// <summary>
        /// Get Method for Log file path
        /// </summary>
        /// <returns></returns>
        public static string GetLogPath()
        {
            // Returns the static field as it is at call time, so it reflects a folder picked in
            // settings even before that folder is saved.
            return LogPath;
        }

        /// <summary>
        /// Open Nessus file .nessus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenNessus_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            op.Title = "Browse Nessus Files";
            op.Filter = "Nessus files (*.nessus)|*.nessus|All files (*.*)|*.*";
            op.CheckFileExists = true;
            op.CheckPathExists = true;
            op.RestoreDirectory = false;
            // On Cancel the label keeps its old text. BtnStart_Click reads the Nessus path from
            // this label, not from the dialog.
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                lblFileNessus.Content = op.FileName;
            }
            op.Dispose();
        }

        /// <summary>
        /// Open Nmap file .xml
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenNamp_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            op.InitialDirectory = @"C:\";
            op.Title = "Browse XML Files";
            op.Filter = "Xml files (*.xml)|*.xml|All files (*.*)|*.*";
            op.CheckFileExists = true;
            op.CheckPathExists = true;
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The same handler serves two tabs: with the NmapCreate tab selected, the path
                // goes to lblNmap, which BtnStartNmap_Click reads; otherwise it goes to
                // lblFileNmap, which the main run reads.
                if (NmapCreate.IsSelected)
                {
                    lblNmap.Content = op.FileName;
                }
                else
                {
                    lblFileNmap.Content = op.FileName;
                }
            }
            op.Dispose();
        }

        /// <summary>
        /// Open Template file .docx
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenTemplate_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            // The dialog opens in the Templates folder under the executable. A .tmpl choice is
            // decrypted to a .docx only when the worker runs.
            op.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + "Templates\\";
            op.Title = "Browse DOCX Files";
            op.Filter = "Template file(*.tmpl)|*.tmpl|Word files (*.docx)|*.docx|All files (*.*)|*.*";
            op.CheckFileExists = true;
            op.CheckPathExists = true;
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                lblFileTemplate.Content = op.FileName;
            }
            op.Dispose();
        }

        /// <summary>
        /// Set by Worker_DoWork and WorkerE2W_DoWork when the template was a .tmpl; the matching
        /// completion handler then deletes the decrypted copy that TemplatePath points to.
        /// </summary>
        private bool isCryptedTemplate = false;

        /// <summary>
        /// Execute only XSL creation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Once Valid is false, the later checks skip their messages, so one click reports only
            // the first missing input.
            Boolean Valid = true;
            // The checks run in order and each overwrites Whichreport, so ChkXLSOnly wins over
            // ChkNmap and ChkNmap over ChkBoth. With none ticked, the value from the previous run
            // stays.
            if ((bool)ChkBoth.IsChecked)
            {
                Whichreport = (string)ChkBoth.Tag;
            }
            if ((bool)ChkNmap.IsChecked)
            {
                Whichreport = (string)ChkNmap.Tag;
            }
            if ((bool)ChkXLSOnly.IsChecked)
            {
                Whichreport = (string)ChkXLSOnly.Tag;
            }
            // Both options are read again for every run.
            WebInfoCheck = true;
            InternalScan = false;
            if ((bool)InetCheck.IsChecked)
            {
                WebInfoCheck = false;
            }
            if ((bool)IntScan.IsChecked)
            {
                InternalScan = true;
            }

            // Control values are copied into fields here on the UI thread; the worker reads only
            // these fields.
            NessusPath = lblFileNessus.Content.ToString();
            NmapSource = lblFileNmap.Content.ToString();
            ActivityCode = TxtActCode.Text;
            FileName = TxtFileName.Text;
            RegionName = TxtRegionName.Text;
            SiteName = TxtSiteName.Text;
            CityName = TxtCityName.Text;
            CountryName = TxtCountryName.Text;
            TemplatePath = lblFileTemplate.Content.ToString();
            // The box is unticked as soon as it is read, so the option applies to this run only
            // and must be ticked again for the next.
            if (ChkShowInfo.IsChecked == true)
            {
                isShowedInfo = true;
                ChkShowInfo.IsChecked = false;
            }
            else
            {
                isShowedInfo = false;
            }

            // A missing Nessus file blocks every report type, "xls" included.
            if (lblFileNessus.Content.Equals("") && Valid)
            {
                MessageBoxResult result = MessageBox.Show((string)FindResource("MissNessus"), (string)FindResource("MissNessusTitle"));
                Valid = false;
            }
            else
            {
                NessusPath = lblFileNessus.Content.ToString();
            }
            IsNmapSelected = false;
            // "xls" needs neither template nor Nmap file. "nmap" checks only the Nmap file. Every
            // other type checks the template.
            switch (Whichreport) 
            {
                case "xls":
                    break;
                case "nmap":
                    if (lblFileNmap.Content.Equals("") && Valid)
                    {
                        MessageBoxResult result = MessageBox.Show((string)FindResource("MissNmap"), (string)FindResource("MissNmapTitle"));
                        IsNmapSelected = false;
                        Valid = false;
                    }
                    else
                    {
                        IsNmapSelected = true;
                    }
                    break;
                default:
                    if (lblFileTemplate.Content.Equals("") && Valid)
                    {
                        MessageBoxResult result = MessageBox.Show((string)FindResource("MissWord"), (string)FindResource("MissWordTitle"));
                        Valid = false;                        
                    }
                    else 
                    {
                        TemplatePath = lblFileTemplate.Content.ToString();
                    }
                    break;
            }
            
            if (Valid)
            {
                // The progress window opens before the folder prompt and the worker start. It is
                // owned by this window and placed at the top edge of the screen.
                alert = new AlertProgress();
                alert.Activate();
                alert.Top = 1;
                alert.Owner = this;
                alert.Show();

                // A folder is asked for when no save path is set or the path is still the default
                // Documents\NSS_Reports\ one. Cancelling keeps the current SavePath for this run.
                if (SavePath == null || SavePath.Equals("") || SavePath.Contains(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NSS_Reports\\"))
                {
                    System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SavePath = dialog.SelectedPath;
                        Debug.WriteLine("Selezionato: " + SavePath.ToString());
                        MessageBoxResult answer = MessageBox.Show("Salvare sempre su "+Environment.NewLine + SavePath.ToString(), "Confirm", MessageBoxButton.YesNo);
                        // The chosen folder is used for this run either way; Yes also saves it as
                        // the setting and shows it in the settings tab. Save followed by Reload
                        // makes the stored settings match what was just written.
                        if (answer == MessageBoxResult.Yes)
                        {
                            TxtSetSave.Text = dialog.SelectedPath;
                            Properties.Settings.Default["SavePath"] = SavePath;
                            Properties.Settings.Default.Save();
                            Properties.Settings.Default.Reload();
                        }
                    }
                    dialog.Dispose();
                }
                // A new worker is made for every run. WorkerReportsProgress must be true because
                // the builders and writers receive the worker as sender and report progress
                // through it, and that progress is what sets DocPath.
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += Worker_DoWork;
                worker.ProgressChanged += Worker_ProgressChanged;
                worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
                // The log entry is written before RunWorkerAsync, so it marks the start even if
                // the worker fails at once.
                Logger.Log(LogPath, "Process Started");
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// In workbook-only mode neither a template nor an Nmap file is needed, so both pickers are
        /// hidden.
        /// </summary>
        private void ChkOnlyXls_CheckedChanged(object sender, RoutedEventArgs e)
        {
            BtnLoadTemplate.Visibility = Visibility.Collapsed;
            lblFileTemplate.Visibility = Visibility.Collapsed;
            BtnLoadNmap.Visibility = Visibility.Collapsed;
            lblFileNmap.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The Nmap mode needs both a template and an Nmap file, so both pickers are shown.
        /// </summary>
        private void ChkBothNmap_CheckedChanged(object sender, RoutedEventArgs e)
        {
            BtnLoadTemplate.Visibility = Visibility.Visible;
            lblFileTemplate.Visibility = Visibility.Visible;
            BtnLoadNmap.Visibility = Visibility.Visible;
            lblFileNmap.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// The default mode needs a template but no Nmap file.
        /// </summary>
        private void ChkBoth_CheckedChanged(object sender, RoutedEventArgs e)
        {
            BtnLoadTemplate.Visibility = Visibility.Visible;
            lblFileTemplate.Visibility = Visibility.Visible;
            BtnLoadNmap.Visibility = Visibility.Collapsed;
            lblFileNmap.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Execute Excel to Word
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void openExcel_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            op.InitialDirectory = @"C:\";
            op.Title = "Browse Excel Files";
            op.Filter = "Excel Files (*.xlsx,*.xls)|*.xlsx;*.xls|All files (*.*)|*.*";
            op.CheckFileExists = true;
            op.CheckPathExists = true;
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // BtnStartE2W_Click reads the workbook path from this label.
                lblExcelRpt.Content = op.FileName;
            }
            op.Dispose();
        }

        private void openXlsTemplate_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            // This picker fills lblWordTmpl, which only the Excel-to-Word run uses;
            // lblFileTemplate is used only by the main run.
            op.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory+ "Templates\\";
            op.Title = "Browse DOCX Files";
            op.Filter = "Template file(*.tmpl)|*.tmpl|Word files (*.docx)|*.docx|All files (*.*)|*.*";
            op.CheckFileExists = true;
            op.CheckPathExists = true;
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                lblWordTmpl.Content = op.FileName;
            }
            op.Dispose();
        }

        private void BtnStartE2W_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are set from the labels before validation, so on failure they still hold
            // the empty values.
            ExcelReportPath = lblExcelRpt.Content.ToString();
            TemplatePath = lblWordTmpl.Content.ToString();
            Boolean Valid = true;
            if (lblExcelRpt.Content.ToString().Equals("") && Valid)
            {
                MessageBoxResult result = MessageBox.Show((string)FindResource("MissExcel"), (string)FindResource("MissExcelTitle"));
                Valid = false;
            }
            else
            {
                ExcelReportPath = lblExcelRpt.Content.ToString();
            }

            // When the workbook is missing, this check is skipped, so only one message is shown.
            if (lblWordTmpl.Content.ToString().Equals("") && Valid)
            {
                MessageBoxResult result = MessageBox.Show((string)FindResource("MissWord"), (string)FindResource("MissWordTitle"));
                Valid = false;
            } else
            {
                TemplatePath = lblWordTmpl.Content.ToString();
            }

            // Unlike BtnStart_Click, an empty SavePath does not trigger the folder prompt here;
            // only the default Documents\NSS_Reports\ path does.
            if (Valid)
            {
                // As in BtnStart_Click, the folder prompt appears when the save path is under the
                // default Documents\NSS_Reports folder.
                if (SavePath.Contains(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NSS_Reports\\"))
                {
                    System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SavePath = dialog.SelectedPath;
                        Debug.WriteLine("Selezionato: " + SavePath.ToString());
                        MessageBoxResult answer = MessageBox.Show("Salvare sempre su"+Environment.NewLine + SavePath.ToString(), "Confirm", MessageBoxButton.YesNo);
                        if (answer == MessageBoxResult.Yes)
                        {
                            TxtSetSave.Text = dialog.SelectedPath;
                            Properties.Settings.Default["SavePath"] = SavePath;
                            Properties.Settings.Default.Save();
                            Properties.Settings.Default.Reload();
                        }
                    }
                    dialog.Dispose();
                }
                // The worker setup matches the main run but attaches the E2W handlers, which share
                // the alert and DocPath fields with it.
                alert = new AlertProgress();
                alert.Activate();
                alert.Top = 1;
                alert.Owner = this;
                alert.Show();
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += WorkerE2W_DoWork;
                worker.ProgressChanged += WorkerE2W_ProgressChanged;
                worker.RunWorkerCompleted += WorkerE2W_RunWorkerCompleted;
                Logger.Log(LogPath, "Process Excel to Word Started");
                worker.RunWorkerAsync();
            }
        }

        private void BtnStartNmap_Click(object sender, RoutedEventArgs e)
        {

            Boolean Valid = true;
            // This run reads lblNmap, the label that OpenNamp_Click fills while the NmapCreate tab
            // is selected, and does not need a template or Nessus file.
            if (lblNmap.Content.Equals("") && Valid)
            {
                MessageBoxResult result = MessageBox.Show((string)FindResource("MissNmap"), (string)FindResource("MissNmapTitle"));
                Valid = false;
            }
            else
            {
                NmapSource = lblNmap.Content.ToString();
            }
            if (Valid)
            {
                // The same NSS_Reports test as in BtnStartE2W_Click decides whether to ask for a
                // folder.
                if (SavePath.Contains(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NSS_Reports\\"))
                {
                    System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SavePath = dialog.SelectedPath;
                        Debug.WriteLine("Selezionato: " + SavePath.ToString());
                        MessageBoxResult answer = MessageBox.Show("Salvare sempre su"+Environment.NewLine + SavePath.ToString(), "Confirm", MessageBoxButton.YesNo);
                        if (answer == MessageBoxResult.Yes)
                        {

                            TxtSetSave.Text = dialog.SelectedPath;
                            Properties.Settings.Default["SavePath"] = SavePath;
                            Properties.Settings.Default.Save();
                            Properties.Settings.Default.Reload();
                        }
                    }
                    dialog.Dispose();
                }
                alert = new AlertProgress();
                alert.Activate();
                alert.Top = 1;
                alert.Owner = this;
                alert.Show();
                // The Nmap handlers are attached; their completion handler has no template to
                // delete.
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += WorkerNmap_DoWork;
                worker.ProgressChanged += WorkerNmap_ProgressChanged;
                worker.RunWorkerCompleted += WorkerNmap_RunWorkerCompleted;
                Logger.Log(LogPath, "Process Nmap Started");
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Run report in Background Worker Thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Runs on the worker thread. The sender passed on is the BackgroundWorker, so the
                // builder can report progress. The static VulnerabilityList.vulnerableSystems is
                // read after this call and passed to both writers.
                List<VulnerabilityList> vulnerabilities = VulnerabilityList.buildVulnerabilityListFromNessus(NessusPath,ActivityCode, sender, WebInfoCheck, isShowedInfo, InternalScan, VulnCachePath);
                // Starts empty so that every report type except "nmap" passes the Word writer an
                // empty port map.
                Dictionary<string, List<VulnNmap>> NmapPorts = new Dictionary<string, List<VulnNmap>>();
                // A .tmpl template is decrypted to a .docx with the same base name in the same
                // folder, for example C:\T\rep.tmpl becomes C:\T\rep.docx. TemplatePath is then
                // repointed at the decrypted copy. The flag tells the completion handler to delete
                // that copy, so it is set only when this run's template is a .tmpl.
                isCryptedTemplate = false;
                if (Path.GetExtension(TemplatePath).Equals(".tmpl"))
                {
                    isCryptedTemplate = true;
                    string decryptedPath = Path.GetDirectoryName(TemplatePath)+"\\"+Path.GetFileNameWithoutExtension(TemplatePath)+".docx";
                    Encrypter.Decrypt(TemplatePath, decryptedPath);
                    TemplatePath = decryptedPath;
                }
                // Every type writes the workbook; "both" and "nmap" then write the Word report,
                // "nmap" with the ports of the Nmap file. The Word writer reports its path last.
                // The order here is region, country, site, city. It differs from the order of the
                // text boxes on screen, and CreateOpenXMLXLS receives it positionally.
                string[] Locations = { RegionName, CountryName, SiteName, CityName };
                // Runs for every report type, "xls" included, and receives the same TemplatePath
                // as the Word step, which by now may point to the decrypted copy.
                OpenXMLExcel.CreateOpenXMLXLS(vulnerabilities, VulnerabilityList.vulnerableSystems, TemplatePath, FileName, sender, SavePath, WebInfoCheck, Locations);
                switch (Whichreport)
                {
                    case "xls":
                        break;
                    case "nmap":
                        // After parsing, goto default falls into the shared Word step with the
                        // parsed ports; every type other than "xls" and "nmap" reaches that step
                        // with the empty map.
                        NmapPorts = NmapXMLParse.ParseNmap(NmapSource);
                        goto default;
                    default:
                        OpenXMLReport.CreateOpenXMLDoc(vulnerabilities, VulnerabilityList.vulnerableSystems, TemplatePath, NessusPath, ActivityCode, NmapPorts, sender, SavePath, IsNmapSelected);
                        break;
                }
                // Exceptions are stored in e.Result rather than rethrown, so e.Error stays null
                // and the completion handler tests e.Result with "is Exception".
                e.Result = (string)FindResource("ProcessComplete");
            }
            catch (System.Xml.XmlException ex)
            {
                // XmlException and IOException are caught before the general Exception; all three
                // store the exception the same way.
                e.Result = ex;
            }
            catch (IOException io)
            {
                e.Result = io;
            }
            catch (Exception ioE)
            {
                e.Result = ioE;
            }
        }
        /// <summary>
        /// BackgroundWorker raises this on the UI thread, so the alert and status bar can be
        /// updated directly. Every ReportProgress call must pass a non-null UserState, as ToString
        /// is called on it.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            txtStatBar.Text = (string)FindResource("StatBarWait");
            alert.Message = (string)FindResource("InProgress") + e.ProgressPercentage.ToString() + "%";
            alert.Message2 = e.UserState.ToString();
            alert.ProgressValue = e.ProgressPercentage;
            // The last UserState reported becomes DocPath. The completion handler judges success
            // by whether that file exists and e.Result is no exception.
            DocPath = e.UserState.ToString();
        }
        /// <summary>
        /// Runs on the UI thread once DoWork returns, with e.Result holding either the completion
        /// string or an exception.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            alert.Close();
            // Logs either the completion text or the exception's text.
            Logger.Log(LogPath, e.Result.ToString());
            // Success means the run ended without an exception and the last reported path exists
            // on disk, so a path left by an earlier run or by the workbook step counts for nothing.
            if (!(e.Result is Exception) && File.Exists(DocPath))
            {
                txtStatBar.Text = (string)FindResource("StatBarFinish");
                MessageBoxResult messageBox = MessageBox.Show((string)FindResource("ProcessComplete"), (string)FindResource("ProcessCompleteTitle"), MessageBoxButton.OK);
                // The decrypted template is deleted only on success, after the message box is
                // closed; a failed run leaves it beside the .tmpl.
                if (isCryptedTemplate)
                {
                    File.Delete(TemplatePath);
                }
                ReportTxtBox.Text = e.Result.ToString();
                //Clean Fiels
                lblFileNessus.Content = "";
                lblFileTemplate.Content = "";
                lblFileNmap.Content = "";
                ChkShowInfo.IsChecked = false;
                IntScan.IsChecked = false;
                TxtActCode.Text = "";
            }
            else
            {
                // DocPath in the log may be a path from an earlier run, or null when no progress
                // was reported yet.
                MessageBoxResult messageBox = MessageBox.Show((string)FindResource("ProcessFail"), (string)FindResource("ErrorTitle"), MessageBoxButton.OK);
                ReportTxtBox.Text = (string)FindResource("ProcessFail");
                Logger.Log(LogPath, "Error on file creation. The Path " + DocPath + "isn't available");
            }
            // Runs after either branch and replaces StatBarFinish, so the finished text shows only
            // while the modal message box is open.
            txtStatBar.Text = (string)FindResource("StatBarReady");
        }

        private void WorkerE2W_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Two reads of the same workbook: one for the report details, one for the
                // vulnerability rows.
                DataTable info = ReadData2Xls.ExtractReportInfo(ExcelReportPath);
                DataTable table = ReadData2Xls.ReadAsDataTable(ExcelReportPath);
                // Every field of every info row is scanned, and a later match overwrites an
                // earlier one for both ActivityCode and reportName.
                foreach (DataRow row in info.Rows)
                {
                    foreach (var field in row.ItemArray)
                    {
                        if (field.ToString().Contains("RP"))
                        {
                            // Takes the first match: in "Code RP12_345 x" the match is "RP12_345".
                            // A field that contains "RP" but nothing matching sets ActivityCode to
                            // "", because a failed Match returns an empty Groups[0].Value.
                            Regex rx = new Regex(@"RP\d{0,2}_\d{0,3}");
                            Match m = rx.Match(field.ToString());
                            ActivityCode = m.Groups[0].Value;
                        }
                        // The test is case-insensitive through ToLower. The value is always read
                        // from the row's second column, index 1, whichever column held the label.
                        if (field.ToString().ToLower().Contains("operational perimeter"))
                        {
                            reportName = row.ItemArray[1].ToString();
                        }
                    }
                }
                // The builder receives the worker as sender for progress, as in the main run.
                List<VulnerabilityList> vulnerabilities = VulnerabilityList.BuildVulnerabilityListFromExcel(table, reportName, sender);
                // A .tmpl template is decrypted next to itself as in Worker_DoWork.
                isCryptedTemplate = false;
                if (Path.GetExtension(TemplatePath).Equals(".tmpl"))
                {
                    isCryptedTemplate = true;
                    string decryptedPath = Path.GetDirectoryName(TemplatePath)+"\\"+Path.GetFileNameWithoutExtension(TemplatePath)+".docx";
                    Encrypter.Decrypt(TemplatePath, decryptedPath);
                    TemplatePath = decryptedPath;
                }
                // Word output here never has Nmap ports. NessusPath and IsNmapSelected still carry
                // the values from the last main run, or their initial values.
                Dictionary<string, List<VulnNmap>> NmapPorts = new Dictionary<string, List<VulnNmap>>();
                OpenXMLReport.CreateOpenXMLDoc(vulnerabilities, VulnerabilityList.vulnerableSystems, TemplatePath, NessusPath, ActivityCode, NmapPorts, sender, SavePath, IsNmapSelected);
                // The tables are disposed only on this success path, after the result is set.
                e.Result = (string)FindResource("ProcessComplete");
                info.Dispose();
                table.Dispose();
            }
            catch (System.Xml.XmlException ex)
            {
                e.Result = ex;
            }
            catch (IOException io)
            {
                e.Result = io;
            }
            catch (Exception ioE)
            {
                e.Result = ioE;
            }
        }
        /// <summary>
        /// Same handling as Worker_ProgressChanged: the last UserState becomes DocPath for the
        /// completion test.
        /// </summary>
        private void WorkerE2W_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            txtStatBar.Text = (string)FindResource("StatBarWait");
            alert.Message = (string)FindResource("InProgress") + e.ProgressPercentage.ToString() + "%";
            alert.Message2 = e.UserState.ToString();
            alert.ProgressValue = e.ProgressPercentage;
            DocPath = e.UserState.ToString();
        }
        /// <summary>
        /// Success uses the same test as the main run. No input fields are cleared here.
        /// </summary>
        private void WorkerE2W_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            alert.Close();
            Logger.Log(LogPath, e.Result.ToString());
            if (!(e.Result is Exception) && File.Exists(DocPath))
            {
                txtStatBar.Text = (string)FindResource("StatBarFinish");
                MessageBoxResult messageBox = MessageBox.Show((string)FindResource("ProcessComplete"), (string)FindResource("ProcessCompleteTitle"), MessageBoxButton.OK);
                if (isCryptedTemplate)
                {
                    File.Delete(TemplatePath);
                }
                ReportTxtBox.Text = e.Result.ToString();
            }
            else
            {
                MessageBoxResult messageBox = MessageBox.Show((string)FindResource("ProcessFail"), (string)FindResource("ErrorTitle"), MessageBoxButton.OK);
                // Unlike the main run, the failure text also shows e.Result, so the exception text
                // appears in the report box.
                ReportTxtBox.Text = (string)FindResource("ProcessFail")+Environment.NewLine+e.Result;
                Logger.Log(LogPath, "Error on file creation. The Path " + DocPath + "isn't available");
            }
            txtStatBar.Text = (string)FindResource("StatBarReady");
        }

        private void WorkerNmap_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Reads lblNmap's path copied by BtnStartNmap_Click. A single catch stores any
                // exception in e.Result.
                Dictionary<string, List<VulnNmap>> NmapPorts = NmapXMLParse.ParseNmap(NmapSource);
                // The writer receives the worker as sender; its last progress UserState becomes
                // DocPath, which the completion handler checks.
                NmapCreator.NmapCreator.CreateNmapDoc(NmapPorts, sender, SavePath);
                e.Result = (string)FindResource("ProcessComplete");
            }
            catch (Exception ioE)
            {
                e.Result = ioE;
            }
        }
        private void WorkerNmap_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            txtStatBar.Text = (string)FindResource("StatBarWait");
            // This progress text is a fixed English string, not a resource, so it does not follow
            // the language setting.
            alert.Message = "In progress, please wait... " + e.ProgressPercentage.ToString() + "%";
            alert.Message2 = e.UserState.ToString();
            alert.ProgressValue = e.ProgressPercentage;
            DocPath = e.UserState.ToString();
        }
        /// <summary>
        /// Same success test as the other runs, with no template to remove and no fields to clear.
        /// </summary>
        private void WorkerNmap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            alert.Close();
            Logger.Log(LogPath, e.Result.ToString());
            if (!(e.Result is Exception) && File.Exists(DocPath))
            {
                txtStatBar.Text = (string)FindResource("StatBarFinish");
                MessageBoxResult messageBox = MessageBox.Show((string)FindResource("ProcessComplete"), (string)FindResource("ProcessCompleteTitle"), MessageBoxButton.OK);
                ReportTxtBox.Text = e.Result.ToString();
            }
            else
            {
                MessageBoxResult messageBox = MessageBox.Show((string)FindResource("ProcessFail"), (string)FindResource("ErrorTitle"), MessageBoxButton.OK);
                ReportTxtBox.Text = (string)FindResource("ProcessFail");
                Logger.Log(LogPath, "Error on file creation. The Path " + DocPath + "isn't available");
            }
            txtStatBar.Text = (string)FindResource("StatBarReady");
        }

        /// <summary>
        /// Settings Methods
        /// 
        /// Method: Set Log Files Path
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnSetLogPath_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the dialog. Logger calls use the new folder at once; only
            // BtnSaveSets_Click stores it.
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    LogPath = dialog.SelectedPath;
                    TxtSetLog.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Method: Set the Save Folder for the reports
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnSetSavePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The folder applies to the next run at once, but is stored only by
                // BtnSaveSets_Click. A folder under Documents\NSS_Reports\ still makes the start
                // handlers ask again.
                SavePath = dialog.SelectedPath;
                TxtSetSave.Text = dialog.SelectedPath;
            }
            dialog.Dispose();
        }

        private void BtnSetCachePath_Click(object sender, RoutedEventArgs e)
        {
            // The picker selects a file, not a folder; the path is held in VulnCachePath and
            // stored only by BtnSaveSets_Click.
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            op.InitialDirectory = @"C:\";
            op.Title = "Browse DOCX Files";
            op.Filter = "Word files (*.docx)|*.docx|All files (*.*)|*.*";
            op.CheckFileExists = true;
            op.CheckPathExists = true;
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                VulnCachePath = op.FileName;
                TxtSetCache.Text = VulnCachePath;
            }
            op.Dispose();
        }
        /// <summary>
        /// Method: Save Settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnSaveSets_Click(object sender, RoutedEventArgs e)
        {
            // The stored value is a fixed culture name, while SwitchLanguage receives the checkbox
            // Tag. With neither box ticked, language and setting stay unchanged.
            if (ChkLngIta.IsChecked == true)
            {
                Properties.Settings.Default["Language"] = "it-IT";
                Properties.Settings.Default.Save();
                LocUtil.SwitchLanguage(this, ChkLngIta.Tag.ToString());
            }
            if (ChkLngEng.IsChecked == true)
            {
                Properties.Settings.Default["Language"] = "en-US";
                Properties.Settings.Default.Save();
                LocUtil.SwitchLanguage(this, ChkLngEng.Tag.ToString());
            }
            
            // The paths are written from the fields, not the text boxes, so only values picked
            // through the dialogs, or cleared by the clear button, are saved. An empty SavePath
            // saved here is replaced by the default at the next start.
            Properties.Settings.Default.LogsPath = LogPath;
            Properties.Settings.Default.SavePath = SavePath;
            
            // An emptied cache text box clears the cache path; any other edit to that box is
            // ignored, as the path comes from the picker.
            if(TxtSetCache.Text.Equals(""))
            {
                VulnCachePath="";
            }
            Properties.Settings.Default.DocCacheVuln = VulnCachePath;
            // One Save stores the language, log, save and cache values together.
            Properties.Settings.Default.Save();
            MessageBox.Show((string)FindResource("SaveOK"), (string)FindResource("Settings"));
        }

        /// <summary>
        /// Each language handler unticks the other box, so after either one runs at most one
        /// language is ticked.
        /// </summary>
        private void ChkLngIta_CheckedChanged(object sender, RoutedEventArgs e)
        {
            ChkLngEng.IsChecked = false;
        }
        private void ChkLngEng_CheckedChanged(object sender, RoutedEventArgs e)
        {
            ChkLngIta.IsChecked = false;
        }

        /// <summary>
        /// AppInfo
        /// </summary>
        Assembly assembly = typeof(MainWindow).Assembly;
        /// <summary>
        /// Last update-check result, shared by the constructor, the tab handler and the update
        /// buttons; null when not network-deployed or when the check failed.
        /// </summary>
        UpdateCheckInfo info = null;
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Hidden keeps the report box's layout space; the return skips the AppInfo block.
            if (Settings.IsSelected)
            {
                ReportTxtBox.Visibility = Visibility.Hidden;
                return;
            }
            if (AppInfo.IsSelected)
            {
                // The first assignment replaces the text, so the info is rebuilt from scratch on
                // every visit to the tab.
                AssemblyInfo.Content = assembly.GetName().Name.ToString()+Environment.NewLine;
                AssemblyInfo.Content = AssemblyInfo.Content.ToString()+Environment.NewLine;
                AssemblyInfo.Content = AssemblyInfo.Content.ToString()+"Release: v" + GetVersion()+Environment.NewLine;
                // The flag is cleared even when not network-deployed, so the check is never
                // retried from this tab; the refresh button does its own check.
                if (firstUpgCheck)
                {
                    if (ApplicationDeployment.IsNetworkDeployed)
                    {
                        ApplicationDeployment AD = ApplicationDeployment.CurrentDeployment;
                        BtnRefreshUpgrade.Visibility = Visibility.Visible;
                        info = CheckUpdates(AD);
                        if (info != null && (info.UpdateAvailable ))
                        {
                            AssemblyInfo.Content = AssemblyInfo.Content.ToString()+(string)FindResource("NewVersion") + info.AvailableVersion.ToString() + Environment.NewLine;
                            BtndoUpgrade.Visibility = Visibility.Visible;
                            txtInfoStatus.Text = (string)FindResource("UpgAlertToolTip");
                            AlertBtnUpd.Visibility = Visibility.Visible;
                            AlertUpdImg.Visibility = Visibility.Visible;
                            AlertUpdImg.ToolTip= (string)FindResource("UpgAlertToolTip");
                        }

                    }
                    firstUpgCheck = false;
                }
                
                AssemblyInfo.Content = AssemblyInfo.Content.ToString()+Environment.NewLine;
                // Shows PROCESSOR_ARCHITECTURE from the environment of the running process, read
                // each time the tab opens.
                AssemblyInfo.Content = AssemblyInfo.Content.ToString() + "Build Platform: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") + Environment.NewLine;                                
                AssemblyInfo.Content = AssemblyInfo.Content.ToString()+Environment.NewLine;
                AssemblyInfo.Content = AssemblyInfo.Content.ToString()+"(c) 2019/2020" + " - " + "Mario Rossi" + " - " + "Valmevex S.p.A" + Environment.NewLine;
                ReportTxtBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Any other tab shows the report box again.
                ReportTxtBox.Visibility = Visibility.Visible;
            }
            
        }
         
        /// <summary>
        /// Runs a new check; when an update exists it shows the alerts, adds the version line and
        /// hands over to DoUpgrade, which checks once more and asks before updating.
        /// </summary>
        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {         
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment AD = ApplicationDeployment.CurrentDeployment;
                info = CheckUpdates(AD);
                if (info != null && info.UpdateAvailable)
                {
                    txtInfoStatus.Text = (string)FindResource("UpgAlertToolTip");
                          AlertBtnUpd.Visibility = Visibility.Visible;
                            AlertUpdImg.Visibility = Visibility.Visible;
                            AlertUpdImg.ToolTip= (string)FindResource("UpgAlertToolTip");
                    AlertBtnUpd.Visibility = Visibility.Visible;
                    AssemblyInfo.Content = AssemblyInfo.Content.ToString()+(string)FindResource("NewVersion") + info.AvailableVersion.ToString() + Environment.NewLine;
                    DoUpgrade(AD, info);
                }
                else if (info != null)
                {
                    // Reached only when the check worked and found nothing; a null result means
                    // CheckUpdates already showed an error.
                    MessageBox.Show((string)FindResource("LatestVersion"), (string)FindResource("LatestVersTitle"), MessageBoxButton.OK);
                }
            }
        }

        private void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // The button is made visible only in a network-deployed run, in the tab handler, where
            // CurrentDeployment is available.
            ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;
            info = CheckUpdates(ad);
            if (info != null && info.UpdateAvailable)
            {
               DoUpgrade(ad, info);
            }
        }

        /// <summary>
        /// Returns null both when not network-deployed and when one of the three caught exceptions
        /// occurs, after showing the exception's message behind a localized prefix. The local info
        /// hides the field of the same name.
        /// </summary>
        private UpdateCheckInfo CheckUpdates(ApplicationDeployment ad)
        {
            UpdateCheckInfo info = null;
            if (ApplicationDeployment.IsNetworkDeployed)
            {                
                try
                {
                    info = ad.CheckForDetailedUpdate();
                }
                catch (DeploymentDownloadException dde)
                {
                    System.Windows.MessageBox.Show((string)FindResource("DeploymentDownloadException") + dde.Message);
                    return null;
                }
                catch (InvalidDeploymentException ide)
                {
                    System.Windows.MessageBox.Show((string)FindResource("InvalidDeploymentException") + ide.Message);
                    return null;
                }
                catch (InvalidOperationException ioe)
                {
                    System.Windows.MessageBox.Show((string)FindResource("InvalidOperationException") + ioe.Message);
                    return null;
                }
            }
            return info;
        }

        private void DoUpgrade(ApplicationDeployment ad, UpdateCheckInfo info)
        {
            // The check is repeated, so the decision uses the current result.
            info = CheckUpdates(ad);
            if (info != null && (!info.IsUpdateRequired))
            {
                // For an optional update the user is asked first; Cancel ends here with nothing
                // changed.
                System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show((string)FindResource("UpdAvail"),
                    (string)FindResource("UpdAvailTitle"),
                    System.Windows.Forms.MessageBoxButtons.OKCancel);
                if (System.Windows.Forms.DialogResult.OK == dr)
                {
                    try
                    {
                        // Handlers are attached just before UpdateAsync, so completion and
                        // progress reach this window. They are detached first, so repeated
                        // attempts attach them once.
                        ad.UpdateCompleted -= ad_UpdateCompleted;
                        ad.UpdateProgressChanged -= Ad_UpdateProgressChanged;
                        ad.UpdateCompleted += new System.ComponentModel.AsyncCompletedEventHandler(ad_UpdateCompleted);
                        ad.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(Ad_UpdateProgressChanged);
                        // UpdateAsync returns at once; progress and the outcome arrive through the
                        // two handlers attached above.
                        ad.UpdateAsync();
                    }
                    catch (DeploymentDownloadException dde)
                    {
                        System.Windows.MessageBox.Show((string)FindResource("UpgFailed") + dde);
                    }
                }
            }
            else if (info != null)
            {
                // For a required update the minimum required version fills the resource's format
                // string, and the update then starts without a choice.
                System.Windows.Forms.MessageBox.Show(String.Format((string)FindResource("UpgMandatory"), info.MinimumRequiredVersion.ToString()),
                        (string)FindResource("UpdAvailTitle"),System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Asterisk);
                try
                {
                    ad.UpdateCompleted -= ad_UpdateCompleted;
                    ad.UpdateProgressChanged -= Ad_UpdateProgressChanged;
                    ad.UpdateCompleted += new System.ComponentModel.AsyncCompletedEventHandler(ad_UpdateCompleted);
                    ad.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(Ad_UpdateProgressChanged);
                    ad.UpdateAsync();
                }
                catch (DeploymentDownloadException dde)
                {
                    System.Windows.MessageBox.Show((string)FindResource("UpgFailed") + dde);
                }
            }
                
        }

        /// <summary>
        /// Raised during the update download; it shows the bar and writes the download amounts to
        /// txtInfoStatus.
        /// </summary>
        private void Ad_UpdateProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
        {
            ProgUpd.Visibility = Visibility.Visible;
            // Integer division by 1024 truncates to whole kilobytes: 1,500,000 bytes shows as
            // 1464K.
            String s = string.Format("{0:D}K out of {1:D}K downloaded - {2:D}% complete",
                       e.BytesCompleted / 1024, e.BytesTotal / 1024, e.ProgressPercentage);
            txtInfoStatus.Text = s;
            ProgUpd.Value = e.ProgressPercentage;
        }

        private void ad_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // After a successful update the app restarts into the new version and shuts the
            // current instance down; a failed or cancelled one is reported and nothing restarts.
            if (e.Cancelled || e.Error != null)
            {
                // When the update was cancelled, e.Error may be null, so only the prefix is shown.
                System.Windows.MessageBox.Show((string)FindResource("UpgFailed") + e.Error);
                return;
            }
            System.Windows.MessageBox.Show((string)FindResource("UpgOk"));
            System.Windows.Forms.Application.Restart();
            System.Windows.Application.Current.Shutdown();
            ProgUpd.Visibility = Visibility.Hidden;
            txtInfoStatus.Text = "";
        }

        /// <summary>
        /// App Info - Version Checkers: Read App Version
        /// </summary>
        /// <returns></returns>
        public static string GetVersion()
        {
            // Static and needs no window instance. It returns the ClickOnce deployment version
            // when network-deployed, else the executing assembly's version; it stays empty only
            // when no assembly is found.
            string ver = string.Empty;
            if (ApplicationDeployment.IsNetworkDeployed)
                ver = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            else
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                if (asm != null)
                    ver = asm.GetName().Version.ToString();
            }
            return ver;
        }

        private void AlertBtnUpd_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnSetSavePath_Clear_Click(object sender, RoutedEventArgs e)
        {
            // With SavePath empty, the next main run asks for a folder. Saved empty, it is
            // replaced by the default Documents\NSS_Reports\ path at the next start.
            SavePath = "";
            TxtSetSave.Text = "";
        }
    }
}
