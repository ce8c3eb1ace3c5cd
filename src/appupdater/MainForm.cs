/*
 * Runs the updater's single window, which changes screens as the controller reports
 * ApplicationStates. SetViewState hides every body control, shows only the ones the new state
 * needs, and disables Accept while work is in progress. SetViewState, the tray methods and the
 * event handlers can be called from any thread, so each first goes through Posted, which queues
 * the same call on the UI thread and returns. User input goes back through the
 * ApplicationController singleton: the check boxes set SelectedForInstall on the request's builds,
 * and Accept and Cancel send actions to the controller. Billboard paths and download progress
 * arrive as controller events and update _downloadedBillboard and the progress controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using appupdatercore.common;
using appupdatercore.controllers;
using appupdatercore.interfaces;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules8;

namespace appupdater
{
    /// <summary>
    /// The updater's one window: a message per ApplicationStates value, the controls that state needs, Accept and Cancel.
    /// Every IMainForm call and controller event may come from a worker thread; each posts itself to the UI thread.
    /// </summary>
    public class MainForm : Form, IMainForm
    {
        private readonly Label _message = new Label();
        private readonly CheckedListBox _builds = new CheckedListBox();
        private readonly TextBox _details = new TextBox();
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly Label _progressText = new Label();
        private readonly TextBox _billboard = new TextBox();
        private readonly Label _userLabel = new Label();
        private readonly TextBox _user = new TextBox();
        private readonly Label _passwordLabel = new Label();
        private readonly TextBox _password = new TextBox();
        private readonly CheckBox _windowsUpdate = new CheckBox();
        private readonly Button _accept = new Button();
        private readonly Button _cancel = new Button();
        private readonly NotifyIcon _trayIcon = new NotifyIcon();
        /// <summary>
        /// The controls that SetViewState hides before it shows the ones a state needs. _message,
        /// _accept and _cancel are not in this array, so they stay visible in every state.
        /// </summary>
        private readonly Control[] _body;
        /// <summary>
        /// The last state applied by SetViewState. OnAccept reads it to decide whether the
        /// credential boxes hold values to pass to the controller.
        /// </summary>
        private ApplicationStates _state;
        /// <summary>
        /// Path of the billboard HTML from the BillboardLoaded event. While it is null, working
        /// screens fall back to the controller's default billboard path.
        /// </summary>
        private string _downloadedBillboard;

        public MainForm()
        {
            Text = StringsManager.Instance.Value("title");
            ClientSize = new Size(480, 280);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = CustomerFileSupport.IsRTLLanguage ? RightToLeft.Yes : RightToLeft.No;

            // Several body controls share the same bounds; for example, _builds, _details and
            // _progress all start at (12, 62). The layout works because SetViewState shows only
            // one state's controls at a time.
            _message.Bounds = new Rectangle(12, 12, 456, 44);
            _builds.Bounds = new Rectangle(12, 62, 456, 160);
            _builds.CheckOnClick = true;
            // ItemCheck fires before the item's check state changes, so OnBuildChecked must read
            // e.NewValue rather than the list's current state.
            _builds.ItemCheck += OnBuildChecked;
            _details.Bounds = new Rectangle(12, 62, 456, 130);
            _details.Multiline = true;
            _details.ReadOnly = true;
            _details.ScrollBars = ScrollBars.Vertical;
            _details.TabStop = false;
            _progress.Bounds = new Rectangle(12, 62, 456, 20);
            _progressText.Bounds = new Rectangle(12, 88, 456, 18);
            _billboard.Bounds = new Rectangle(12, 112, 456, 112);
            _billboard.Multiline = true;
            _billboard.ReadOnly = true;
            _billboard.ScrollBars = ScrollBars.Vertical;
            _billboard.TabStop = false;
            _userLabel.Bounds = new Rectangle(12, 65, 110, 20);
            _userLabel.Text = StringsManager.Instance.Value("label.username");
            _user.Bounds = new Rectangle(128, 62, 240, 20);
            _passwordLabel.Bounds = new Rectangle(12, 95, 110, 20);
            _passwordLabel.Text = StringsManager.Instance.Value("label.password");
            _password.Bounds = new Rectangle(128, 92, 240, 20);
            _password.UseSystemPasswordChar = true;
            _windowsUpdate.Bounds = new Rectangle(12, 200, 456, 22);
            _windowsUpdate.Text = StringsManager.Instance.Value("label.launch.windows.update");
            // The check box writes straight through to the controller. When SetViewState sets
            // Checked from the controller, this handler writes the same value back.
            _windowsUpdate.CheckedChanged += (s, e) => ApplicationController.Instance.LaunchWindowsUpdate = _windowsUpdate.Checked;
            _accept.Bounds = new Rectangle(300, 240, 80, 26);
            _accept.Text = StringsManager.Instance.Value("button.accept");
            _accept.Click += OnAccept;
            _cancel.Bounds = new Rectangle(388, 240, 80, 26);
            _cancel.Text = StringsManager.Instance.Value("button.cancel");
            _cancel.Click += (s, e) => ApplicationController.Instance.UpdateAction(ApplicationActions.Cancel);
            AcceptButton = _accept;

            // Every body control starts hidden; SetViewState reveals the ones the current state
            // needs.
            _body = new Control[] { _builds, _details, _progress, _progressText, _billboard, _userLabel, _user, _passwordLabel, _password, _windowsUpdate };
            Controls.AddRange(_body);
            Controls.AddRange(new Control[] { _message, _accept, _cancel });
            foreach (Control control in _body)
            {
                control.Visible = false;
            }

            // The tray icon reuses the form's icon. Double-clicking it is the way back after
            // MinimizeToTray hides the window.
            _trayIcon.Icon = Icon;
            _trayIcon.DoubleClick += (s, e) => ShowWindow();

            // These events can be raised on worker threads; both handlers post themselves to the
            // UI thread before touching any control.
            ApplicationController.Instance.DownloadStatusChanged += OnDownloadStatusChanged;
            ApplicationController.Instance.BillboardLoaded += OnBillboardLoaded;

            // Worker threads post to this window from the start (the debug UI's progress begins before Application.Run).
            CreateHandle();
        }

        #region IMainForm

        public string GetLanguage(bool emptyIfEnglish)
        {
            return CustomerFileSupport.GetLanguage(ApplicationController.Instance.Settings.MyLanguage, emptyIfEnglish);
        }

        public void InitializeNonUI()
        {
            // Tray mode: the window is never shown, but its handle must exist for Invoke and for worker completions.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
        }

        public void SetViewState(ApplicationStates viewState)
        {
            // Off the UI thread, Posted queues this same call and returns true, so the code below
            // only runs on the UI thread.
            if (Posted(() => SetViewState(viewState)))
            {
                return;
            }
            ApplicationController controller = ApplicationController.Instance;
            ExecutionRequest request = controller.ExecutionRequest;
            // In working states Accept is disabled and the progress bar is shown further down.
            bool working = IsWorking(viewState);
            _state = viewState;
            // The message is looked up by "state." plus the enum name, for example
            // "state.DownloadingUpdates".
            _message.Text = StringsManager.Instance.Value("state." + viewState);
            _accept.Enabled = !working;
            foreach (Control control in _body)
            {
                control.Visible = false;
            }

            switch (viewState)
            {
            case ApplicationStates.SelectApplicationsToUpdate:
                // The list is rebuilt in request.Builds order, so item i is Builds[i].
                // OnBuildChecked depends on that mapping.
                _builds.Items.Clear();
                foreach (BuildIdentifier build in request.Builds)
                {
                    _builds.Items.Add(build.LocalizedApplicationName + " (" + build.ID + ")", build.SelectedForInstall);
                }
                _builds.Visible = true;
                // Accept stays disabled until at least one build is selected. With every box
                // unchecked, SelectedCount returns 0 and Accept is off.
                _accept.Enabled = SelectedCount() > 0;
                break;
            case ApplicationStates.RulesFailed:
                ShowDetails(FailedRules(request));
                break;
            case ApplicationStates.WorkerFailed:
                ShowDetails(controller.CurrentErrorMessage);
                break;
            case ApplicationStates.WorkerException:
                // If there is no WorkerException, the details box is shown empty.
                ShowDetails(controller.WorkerException == null ? "" : controller.WorkerException.Message);
                break;
            case ApplicationStates.WindowsUpdateRecommended:
                ShowDetails(DependencyFailures(controller.DependencyFailures));
                _windowsUpdate.Checked = controller.LaunchWindowsUpdate;
                _windowsUpdate.Visible = true;
                break;
            case ApplicationStates.ProxyAuthRequired:
                _user.Text = controller.UsernameForDefaultProxy ?? "";
                _password.Text = controller.PasswordForDefaultProxy ?? "";
                _userLabel.Visible = _user.Visible = _passwordLabel.Visible = _password.Visible = true;
                // Focus goes to the user name box so the user can type the credentials straight
                // away.
                _user.Focus();
                break;
            case ApplicationStates.DownloadingUpdates:
                // Only the download screen reports a percentage: the bar restarts at 0 as a
                // continuous bar and OnDownloadStatusChanged moves it. Other working states get a
                // marquee below.
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 0;
                _progressText.Text = "";
                _progressText.Visible = true;
                break;
            }

            if (working)
            {
                if (viewState != ApplicationStates.DownloadingUpdates)
                {
                    _progress.Style = ProgressBarStyle.Marquee;
                }
                _progress.Visible = true;
                if (request.ShowBillboards)
                {
                    // A downloaded billboard takes precedence over the default one. Either path
                    // goes through HtmlFileText, which returns an empty string for a missing file.
                    _billboard.Text = HtmlFileText(_downloadedBillboard ?? controller.GetDefaultBillboardPath());
                    _billboard.Visible = true;
                }
            }

            // -hc: the window stays hidden while searching and appears with the first screen after it.
            if (request.VisibleUI && request.HideSearchForUpdate && !Visible && viewState != ApplicationStates.CheckForUpdates)
            {
                ShowWindow();
            }
        }

        public void MinimizeToTray()
        {
            if (Posted(MinimizeToTray))
            {
                return;
            }
            // The tray icon is shown before the window hides, so the user always has a way to
            // bring the window back.
            _trayIcon.Visible = true;
            Hide();
        }

        public void ShowTrayIcon(bool visible)
        {
            if (Posted(() => ShowTrayIcon(visible)))
            {
                return;
            }
            // The tooltip text is cut to 63 characters to stay within NotifyIcon's length limit;
            // for example, a 70-character title keeps its first 63.
            _trayIcon.Text = Text.Length > 63 ? Text.Substring(0, 63) : Text;
            _trayIcon.Visible = visible;
        }

        public void SetExtendedViewOption(string key, string option)
        {
            if (Posted(() => SetExtendedViewOption(key, option)))
            {
                return;
            }
            // Only the "title" key has an effect; any other key is ignored.
            if (key == "title")
            {
                Text = option;
                _trayIcon.Text = option.Length > 63 ? option.Substring(0, 63) : option;
            }
        }

        #endregion

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The controller ends the process; the window itself never closes.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                ApplicationController.Instance.UserRequestExit();
            }
            // Close reasons other than the user closing the window, such as Windows shutting down,
            // still close the form normally.
            base.OnFormClosing(e);
        }

        private void OnAccept(object sender, EventArgs e)
        {
            if (_state == ApplicationStates.ProxyAuthRequired)
            {
                // The credentials are copied only on the proxy screen, and before Accept is sent,
                // so the controller already has them when it acts on the action.
                ApplicationController.Instance.UsernameForDefaultProxy = _user.Text;
                ApplicationController.Instance.PasswordForDefaultProxy = _password.Text;
            }
            ApplicationController.Instance.UpdateAction(ApplicationActions.Accept);
        }

        private void OnBuildChecked(object sender, ItemCheckEventArgs e)
        {
            // e.Index maps to Builds[e.Index] because of the order used in SetViewState. The flag
            // is set from NewValue first, so SelectedCount already sees the change.
            ApplicationController.Instance.ExecutionRequest.Builds[e.Index].SelectedForInstall = e.NewValue == CheckState.Checked;
            _accept.Enabled = SelectedCount() > 0;
        }

        private void OnDownloadStatusChanged(DownloadStatusInfo status)
        {
            // A null status is dropped before any posting happens.
            if (status == null || Posted(() => OnDownloadStatusChanged(status)))
            {
                return;
            }
            // The percentage is clamped to the bar's default 0..100 range, because ProgressBar
            // throws for a value outside its range. For example, 105 becomes 100 and -3 becomes 0.
            _progress.Value = Math.Max(0, Math.Min(100, status.PercentBytesDownloaded));
            _progressText.Text = status.Build.LocalizedApplicationName + ": " + String.Format(StringsManager.Instance.Value("download.progress"),
                FormatStringHelper.FormatKBorMB(status.TotalBytesDownloaded), FormatStringHelper.FormatKBorMB(status.TotalBytesToDownload));
        }

        private void OnBillboardLoaded(Billboard billboard)
        {
            if (Posted(() => OnBillboardLoaded(billboard)))
            {
                return;
            }
            // The path is kept even when the billboard is hidden, so the next working screen shows
            // it instead of the default.
            _downloadedBillboard = billboard.DownloadHtmlPath;
            if (_billboard.Visible)
            {
                _billboard.Text = HtmlFileText(_downloadedBillboard);
            }
        }

        /// <summary>
        /// BeginInvoke returns without waiting for the queued call. It needs a window handle, which
        /// is why the constructor and InitializeNonUI create one.
        /// </summary>
        private bool Posted(Action action)
        {
            if (!InvokeRequired)
            {
                return false;
            }
            BeginInvoke(action);
            return true;
        }

        private void ShowWindow()
        {
            // Setting WindowState to Normal after Show restores a minimized window, and Activate
            // brings it to the front.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ShowDetails(string text)
        {
            _details.Text = text ?? "";
            _details.Visible = true;
        }

        private static bool IsWorking(ApplicationStates state)
        {
            // These are the states in which the controller is busy and the user has nothing to
            // accept.
            return state == ApplicationStates.Initializing || state == ApplicationStates.CheckForUpdates || state == ApplicationStates.RetryRules
                || state == ApplicationStates.DownloadingUpdates || state == ApplicationStates.InstallingUpdates;
        }

        private static int SelectedCount()
        {
            int count = 0;
            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall)
                {
                    count++;
                }
            }
            return count;
        }

        private static string FailedRules(ExecutionRequest request)
        {
            List<string> lines = new List<string>();
            foreach (BuildIdentifier build in request.Builds)
            {
                // Builds the user did not select, and builds without an update record, have no
                // rule results to report.
                if (!build.SelectedForInstall || !build.HasUpdateRecord)
                {
                    continue;
                }
                foreach (BuildUpdateRule rule in build.UpdateRecord.Rules)
                {
                    if (!rule.ExecutePassed)
                    {
                        // Each line reads "application: rule (code) url". The cast shows the enum
                        // member's name when ErrorCode matches one, and the bare number otherwise.
                        lines.Add(build.LocalizedApplicationName + ": " + rule + " (" + (MeldanixExitCode)rule.ExecuteErrorCode + ")" + ResolutionUrl(rule));
                    }
                }
            }
            return String.Join("\r\n", lines);
        }

        private static string ResolutionUrl(BuildUpdateRule rule)
        {
            try
            {
                // Any failure to parse ExecuteXmlOut simply leaves the resolution URL out of the
                // line.
                string url = String.IsNullOrEmpty(rule.ExecuteXmlOut) ? null : XmlMessage.Deserialize(rule.ExecuteXmlOut).urlFailureResolution;
                return String.IsNullOrEmpty(url) ? "" : " " + url;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string DependencyFailures(MeldanixExitCode[] failures)
        {
            List<string> lines = new List<string>();
            // A null array gives an empty text. Each failure's text is looked up by "dependency."
            // plus its enum name.
            foreach (MeldanixExitCode failure in failures ?? new MeldanixExitCode[0])
            {
                lines.Add(StringsManager.Instance.Value("dependency." + failure));
            }
            return String.Join("\r\n", lines);
        }

        /// <summary>
        /// The text of an HTML file (tags stripped). The product writes paths with '\', which under Mono
        /// name a file in the current folder; when that does not exist the '/' form is read instead.
        /// </summary>
        private static string HtmlFileText(string path)
        {
            try
            {
                // If the path does not exist as written, its backslashes are replaced with '/' and
                // that form is tried.
                if (!File.Exists(path))
                {
                    path = path.Replace('\\', '/');
                }
                if (!File.Exists(path))
                {
                    Logger.Instance.Error("Billboard not found: " + path);
                    return "";
                }
                // Runs of whitespace, including line breaks in the source, collapse to one space,
                // so only the block tags handled below produce new lines.
                string html = Regex.Replace(File.ReadAllText(path), @"\s+", " ");
                // head, script and style elements are removed together with their content; the
                // backreference makes each one end at its own closing tag.
                html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase);
                html = Regex.Replace(html, @"<(br|p|div|h\d|li|tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                // Entities are decoded only after the tags are stripped, so a decoded "&lt;b&gt;"
                // stays as text. For example, "<p>A &amp; B</p><p></p>" becomes "\nA & B\n" and
                // ends up as the single line "A & B".
                html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
                List<string> lines = new List<string>();
                // Lines are trimmed, and blank ones, such as those left by empty paragraphs, are
                // dropped.
                foreach (string line in html.Split('\n'))
                {
                    if (line.Trim().Length > 0)
                    {
                        lines.Add(line.Trim());
                    }
                }
                return String.Join("\r\n", lines);
            }
            catch (Exception ex)
            {
                // A read or regex error is logged, and the billboard is then shown empty.
                Logger.Instance.Error("Billboard not read: " + path + ": " + ex.Message);
                return "";
            }
        }
    }
}
