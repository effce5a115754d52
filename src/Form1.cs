/*
 * Runs a Windows Forms window that shows whether this device meets its compliance checks. It talks
 * to a local agent over a named pipe by speaking HTTP on it, and to a remote ingress server over
 * ordinary HTTP. On load, a background task makes sure the agent is running and reads its info,
 * which sets the ingress address and current version. It then checks for updates and lists the
 * registered work/school tenants. With no tenants it fetches status under the default policy;
 * otherwise selecting a tenant runs MakeRefresh, which gets a temporary id from the agent and
 * passes it to FetchStatus to draw one row per check. Shared state ties these calls together: the
 * nonce sent as a csrf-token, the ingress URI, the chosen policy id, the list of drawn check
 * controls, and the status-animation token and task pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Win32;
using OpenTelemetry.Trace;
using Semver;
using Ensure.Properties;

namespace Ensure
{
    /// <summary>
    /// Tells platform analyzers that this class depends on Windows-only APIs such as the registry
    /// and the Windows sign-in broker.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    public class Form1 : Form
    {
        /// <summary>
        /// Every request on this client goes through the named pipe opened in the constructor's
        /// ConnectCallback, so the localhost base address only shapes request URIs and is never
        /// resolved.
        /// </summary>
        private readonly HttpClient _agentClient;
        /// <summary>
        /// Used for calls to the ingress server (update check and check results), with a 30-second
        /// timeout.
        /// </summary>
        private readonly HttpClient _defaultClient;
        /// <summary>
        /// Guard against a second sign-in starting while one is in progress; EntraBtn_Click sets it
        /// and clears it in its finally block.
        /// </summary>
        private bool _entraChecking = false;
        /// <summary>
        /// When _policyId equals this value, FetchStatus requests the short URL with no policy
        /// segment; a tenant whose PolicyId is 0 is mapped to it.
        /// </summary>
        private const int DefaultPolicyId = 1;
        /// <summary>
        /// Drives row highlighting in BuildTenantRow; tenants are matched by Id, not by reference.
        /// </summary>
        private TenantInfo _selectedTenant;
        private const string _entraClientId = "YOUR_ENTRA_CLIENT_ID";
        /// <summary>
        /// Scopes asked for at interactive sign-in; of the result, only its TenantId is read, for
        /// tracing.
        /// </summary>
        private static readonly string[] _entraScopes = new[] { "User.Read" };
        /// <summary>
        /// Non-null only while the status animation runs; StartStatusAnimation treats a non-null
        /// value as "already running" and StopStatusAnimationAsync sets it back to null.
        /// </summary>
        private CancellationTokenSource _statusAniCts;
        /// <summary>
        /// The running animation loop, kept so StopStatusAnimationAsync can wait for it to exit
        /// before disposing the token source.
        /// </summary>
        private Task _statusAniTask;
        private IContainer components;
        /// <summary>
        /// Cosmetic lines cycled under the status header while waiting; the loop shuffles them and
        /// none is tied to real check progress.
        /// </summary>
        private static readonly string[] _progressSteps =
        [
            "Scanning for Active Antivirus Protection",
            "Verifying Full-Disk Encryption",
            "Assessing Firewall Configuration",
            "Confirming Latest OS Updates",
            "Validating Passphrase Strength Requirements",
            "Checking Lock-Screen Security Policy",
            "Auditing Remote-Access Software"
        ];

        /// <summary>
        /// Builds both HTTP clients and a first nonce before the controls are created.
        /// </summary>
        public Form1()
        {
            // ConnectCallback replaces the usual TCP connect: the handler runs HTTP over whatever
            // stream the callback returns, here a pipe on the local machine (".").
            var socketHandlerOverride = new SocketsHttpHandler() {
                ConnectCallback = async (context, cancellationToken) =>
                {
                    var pipe = new NamedPipeClientStream(".", @"Ensure\Device-Trust-Passport", PipeDirection.InOut, PipeOptions.Asynchronous);

                    // The linked source fires on either the request's own cancellation or the
                    // 5-second limit below, so an agent that doesn't accept the pipe fails the
                    // request within 5 seconds.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(TimeSpan.FromSeconds(5));

                    await pipe.ConnectAsync(cts.Token);

                    // The connected pipe becomes the connection stream that the handler reads and
                    // writes HTTP on.
                    return pipe;
                }
            };

            _agentClient = new HttpClient(socketHandlerOverride);
            _agentClient.BaseAddress = new Uri("http://localhost/");
            // The 25-minute limit leaves room for long agent calls such as /refresh and
            // /entracheck.
            _agentClient.Timeout = TimeSpan.FromMinutes(25);

            _defaultClient = new HttpClient();
            _defaultClient.Timeout = TimeSpan.FromSeconds(30);

            // Gives _nonce a random value before any request can send it, replacing the field
            // initializer.
            generateNonce();

            // Creates the controls and wires Form1_Load, which starts the startup sequence.
            InitializeComponent();
        }

        /// <summary>
        /// Server-supplied DisplayName takes precedence and gets a colon added; otherwise known
        /// check names map to fixed labels, e.g. "firewall" becomes "Firewall:". Unknown names come
        /// back as they are, without a colon.
        /// </summary>
        private static string LabelFor(Check check)
        {
            if (!string.IsNullOrEmpty(check.DisplayName)) return check.DisplayName + ":";

            return check.Name switch
            {
                "antivirus" => "Anti-Malware:",
                "encryption" => "Encryption:",
                "firewall" => "Firewall:",
                "passphrase" => "Passphrase:",
                "updates" => "OS Updates:",
                "lockscreen" => "Lockscreen:",
                "remotesoftware" => "No Remote Access:",
                "osversion" => "OS Version:",
                _ => check.Name
            };
        }

        /// <summary>
        /// Reads the EditionID value; Windows Home editions report IDs containing "Core". A missing
        /// value becomes "" and so counts as not Home. The encryption remediation link uses this to
        /// choose between the BitLocker Control Panel page and the server's link.
        /// </summary>
        private static bool isWindowsHome()
        {
            using var span = Instrumentation.AS.StartActivity();
            var edition = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", null) as string ?? "";
            span?.SetTag("windows.edition", edition);
            return edition.Contains("Core");
        }

        /// <summary>
        /// Shows the header at once and starts the loop on the thread pool; later frames add a
        /// random step line under the header.
        /// </summary>
        private void StartStatusAnimation(string message = "Retrieving device status...")
        {
            // Only one animation runs at a time: while one is active, a new call is ignored, so
            // the first header stays until StopStatusAnimationAsync runs.
            if (_statusAniCts != null) return;

            statusLbl.BeginInvoke(() =>
            {
                statusLbl.Text = message ?? "";
            });

            _statusAniCts = new CancellationTokenSource();

            // Task.Run with an async lambda returns the loop's own task, so awaiting
            // _statusAniTask waits for the loop to end, not just to start.
            _statusAniTask = Task.Run(() =>
                StatusAnimationLoop(message, _statusAniCts.Token));
        }

        // Returns a Task that completes when the loop exits.
        private async Task StatusAnimationLoop(string header, CancellationToken token)
        {
            // Each outer pass shuffles the steps, and each step waits a random interval, until the
            // token is cancelled.
            var rnd = Random.Shared;

            while (!token.IsCancellationRequested)
            {
                // Ordering by a fresh random key per element gives a new random order on every
                // pass.
                foreach (var step in _progressSteps.OrderBy(_ => rnd.Next()))
                {
                    if (token.IsCancellationRequested) break;

                    // BeginInvoke needs a window handle, so frames are skipped until the label's
                    // handle exists.
                    if (statusLbl.IsHandleCreated)
                    {
                        statusLbl.BeginInvoke(() =>
                        {
                            // the animation may be stopped, and the final status set, before this runs
                            if (!token.IsCancellationRequested) statusLbl.Text = header + "\n" + step;
                        });
                    }

                    // Draws an exponentially distributed wait with a 2000 ms mean: for
                    // NextDouble() = 0.5, -2000 × ln 0.5 ≈ 1386 ms, and for 0.05 it is about 5991
                    // ms.
                    var ms = (int)(-2000.0 * Math.Log(rnd.NextDouble()));
                    // Keeps waits between 400 and 6200 ms; draws above about 0.82 fall below 400
                    // and are raised to it.
                    ms = Math.Clamp(ms, 400, 6200);

                    try
                    {
                        // Passing the token lets a stop end the wait at once instead of after the
                        // full delay.
                        await Task.Delay(ms, token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Leaves the foreach; the while condition then sees the cancelled token
                        // and the loop ends.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the loop, waits for it to exit, then disposes and clears both fields so a later
        /// StartStatusAnimation can start a new one. Callers write the final status text after this
        /// returns; frames still queued check the cancelled token and leave that text alone.
        /// </summary>
        private async Task StopStatusAnimationAsync()
        {
            if (_statusAniCts == null) return;

            _statusAniCts.Cancel();

            try { await _statusAniTask; } catch { /* task already completed or faulted */ }

            _statusAniCts.Dispose();
            _statusAniCts = null;
            _statusAniTask = null;
        }

        /// <summary>
        /// Asks schtasks whether the "Ensure Agent" task exists. Exit code 0 means it does; the
        /// redirected output is never read. This blocks until schtasks exits.
        /// </summary>
        private bool ServiceTaskExists()
        {
            using var span = Instrumentation.AS.StartActivity();
            var startInfo = new ProcessStartInfo {
                FileName = "schtasks",
                Arguments = "/Query /TN \"Ensure Agent\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            using var p = new Process();
            p.StartInfo = startInfo;
            p.Start();
            p.WaitForExit();

            return p.ExitCode == 0;
        }

        /// <summary>
        /// Returns true at once if an ensure-assessment-service process exists. Otherwise it runs
        /// the scheduled task if there is one, or launches the executable next to this app with
        /// --restarter. It does not wait for the agent to answer; LoadInfo's retry loop covers
        /// that.
        /// </summary>
        private bool EnforceServiceRunning()
        {
            using var span = Instrumentation.AS.StartActivity();
            Process[] processes = Process.GetProcessesByName("ensure-assessment-service");
            if (processes.Length != 0) return true;

            span?.AddEvent(new("service not running. trying to start it"));

            var startInfo = new ProcessStartInfo {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            // Once the task exists, this path returns true whatever schtasks reports after the run
            // request.
            if (ServiceTaskExists())
            {
                startInfo.FileName = "schtasks";
                startInfo.Arguments = "/run /TN \"Ensure Agent\"";

                using var p = new Process();
                p.StartInfo = startInfo;
                p.Start();
                p.WaitForExit();

                return true;
            }

            // Falls back to finding the service executable in this program's own directory.
            var exePath = Process.GetCurrentProcess()?.MainModule?.FileName;
            if (exePath == null)
            {
                span?.AddEvent(new("failed to find local executable"));
                return false;
            }

            var dir = Path.GetDirectoryName(exePath);
            if (dir == null)
            {
                span?.AddEvent(new("failed to get current directory"));
                return false;
            }

            var executable = Path.Combine(dir, "ensure-assessment-service.exe");

            startInfo.FileName = executable;
            startInfo.Arguments = "--restarter";

            using var process = new Process();
            process.StartInfo = startInfo;
            // A start failure (file missing or not runnable) raises Win32Exception and is reported
            // as false, which makes LoadInfo show a message and exit.
            try { process.Start(); } catch (Win32Exception) { return false; }

            return true;
        }

        /// <summary>
        /// Runs on a pool thread from Form1_Load. It makes up to 10 attempts at GET /info, 5
        /// seconds apart. On success it records the agent version, shows it, flags an available
        /// update and stores the ingress URI. The animation it starts keeps running until a later
        /// FetchStatus or MakeRefresh stops it.
        /// </summary>
        private async Task<bool> LoadInfo()
        {
            StartStatusAnimation("Retrieving device status...");

            using var span = Instrumentation.AS.StartActivity();

            if (!EnforceServiceRunning())
            {
                MessageBox.Show("The background service is not running. Please reinstall the application and try again.", "Service not running", MessageBoxButtons.OK);
                // Exits the app and returns false so the Form1_Load task stops before any further
                // calls.
                Application.Exit();
                return false;
            }

            var reqUrl = new Uri(_agentClient.BaseAddress, "/info");

            // Any failure inside an attempt (pipe timeout, bad JSON, bad version, bad URL) goes to
            // the catch and is retried, giving roughly 50 seconds of sleeps before giving up.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, reqUrl);
                    req.Headers.Add("accept", "application/json");
                    var response = await _agentClient.SendAsync(req);

                    var agentInfo = await response.Content.ReadFromJsonAsync<AgentInfo>() ?? throw new Exception("invalid response");

                    span?.SetTag("agent.info.has_update", agentInfo.HasUpdate);
                    span?.SetTag("agent.info.latest_version", agentInfo.LatestVersion ?? "unknown");

                    currentVersion = SemVersion.Parse(string.Join(".", agentInfo.Version.Split('.'), 0, 3), SemVersionStyles.Any);

                    // This runs off the UI thread when called from Form1_Load, so the label update
                    // is marshalled to the UI thread.
                    if (versionLbl.InvokeRequired)
                    {
                        versionLbl.Invoke(new System.Windows.Forms.MethodInvoker(delegate {
                            versionLbl.Text = "v" + agentInfo.Version;
                        }));
                    } else
                    {
                        versionLbl.Text = "v" + agentInfo.Version;
                    }

                    if (agentInfo.HasUpdate)
                    {
                        this.UIThread(() => updateLbl.Text = "Update to latest version");
                    }

                    // Replaces the default ingress address; CheckForUpdates and FetchStatus build
                    // their URLs from it, so they must run after this succeeds.
                    _ingressUri = new Uri(agentInfo.IngressURL);
                    span?.SetStatus(ActivityStatusCode.Ok, "service is alive");

                    return true;
                }
                catch (Exception ex)
                {
                    span?.RecordException(ex);
                    Thread.Sleep(5000);
                    span?.SetStatus(ActivityStatusCode.Error, "service seems to be dead");
                }
            }

            // All 10 attempts failed: the animation is stopped so the message box isn't left under
            // a moving status line.
            await StopStatusAnimationAsync();

            MessageBox.Show("The background service could not be started. Please reinstall the application and try again.", "Service not running", MessageBoxButtons.OK);

            return false;
        }

        /// <summary>
        /// GETs the agent root with the csrf-token and returns the temporary id. It retries by
        /// calling itself with retries + 1. A 503 means the agent is still starting and is retried
        /// every second; other non-OK statuses ask the user to retry or cancel, and cancel returns
        /// null. Exceptions are retried every 5 seconds, and after the last one the app exits.
        /// </summary>
        private async Task<string> LoadDeviceId(int retries = 0)
        {
            using var span = Instrumentation.AS.StartActivity();

            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, _agentClient.BaseAddress);
                req.Headers.Add("accept", "application/json");
                req.Headers.Add("csrf-token", _nonce);
                var response = await _agentClient.SendAsync(req);
                var statusCode = response.StatusCode;

                if (statusCode != HttpStatusCode.OK)
                {
                    if (statusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        if (retries < 120)
                        {
                            Thread.Sleep(1000);

                            return await LoadDeviceId(retries + 1);
                        }
                        else
                        {
                            // This exception reaches the catch below with retries already at 120,
                            // so it goes straight to the final message and exit.
                            throw new Exception("service failed to start");
                        }
                    }
                    else
                    {
                        var errorMessage = string.Format("Unable to retrieve a device ID. The server responded with {0}. Please verify your internet connection and try again.", response.StatusCode);
                        var result = MessageBox.Show(errorMessage, "Error communicating with server", MessageBoxButtons.RetryCancel);

                        if (result == DialogResult.Retry)
                        {
                            return await LoadDeviceId(retries + 1);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                var agentStatus = await response.Content.ReadFromJsonAsync<AgentStatus>();

                if (agentStatus == null)
                {
                    span?.SetStatus(ActivityStatusCode.Error, "failed to get temporary id from agent");
                    throw new Exception("failed to get temporary id from agent");
                }

                return agentStatus.TemporaryId;
            }
            catch (Exception)
            {
                // Shares the retry counter with the 503 path, so the two kinds of failure together
                // are limited to 120 retries.
                if (retries < 120)
                {
                    Thread.Sleep(5000);

                    return await LoadDeviceId(retries + 1);
                }
                else
                {
                    MessageBox.Show("Failed to fetch temporary id. Server responsed with {0}.", "Error communicating with server", MessageBoxButtons.OK);
                    Application.Exit();
                }

                return null;
            }
        }

        /// <summary>
        /// Fills 16 bytes from the cryptographic generator and Base64-encodes them into a
        /// 24-character string ending in "==". The value is sent as the csrf-token header to the
        /// agent root, to /refresh and to the ingress check URL.
        /// </summary>
        private void generateNonce()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var nonceBytes = new byte[16];
                rng.GetBytes(nonceBytes);
                _nonce = Convert.ToBase64String(nonceBytes);
            }
        }

        /// <summary>
        /// GETs the latest Windows version from the ingress server and compares its first three
        /// parts with currentVersion from LoadInfo. For example, current 1.4.2 against latest 1.5.0
        /// gives -1 and shows the update link. Errors are traced and give false.
        /// </summary>
        private async Task<bool> CheckForUpdates()
        {
            using var span = Instrumentation.AS.StartActivity();

            try
            {
                var reqUrl = new Uri(_ingressUri, "/updates/latest/windows");
                var req = new HttpRequestMessage(HttpMethod.Get, reqUrl);
                req.Headers.Add("accept", "application/json");
                var response = await _defaultClient.SendAsync(req);
                var updateCheck = await response.Content.ReadFromJsonAsync<UpdateCheck>() ?? throw new Exception("invalid response");

                span?.SetTag("agent.info.latest_version", updateCheck.Version);
                // Unlike LoadInfo, this parse uses the strict default style, so forms such as a
                // "v" prefix or leading zeros throw and end in the catch.
                var latestVersion = SemVersion.Parse(string.Join(".", updateCheck.Version.Split('.'), 0, 3));

                span?.SetTag("agent.version.current", $"{currentVersion}");
                span?.SetTag("agent.version.latest", $"{latestVersion}");

                // Either this check or the agent's HasUpdate flag can show the update link;
                // neither one clears it.
                if (currentVersion.ComparePrecedenceTo(latestVersion) == -1)
                {
                    this.UIThread(() => updateLbl.Text = "Update to latest version");
                }

                return true;
            }
            catch (Exception ex)
            {
                span?.RecordException(ex);
                span?.SetStatus(ActivityStatusCode.Error, "could not check for updates");
            }

            return false;
        }

        /// <summary>
        /// Clears the old rows and gets a temporary id from the agent when none is passed. It then
        /// GETs the check results from the ingress server and draws one row per check: a label, a
        /// pass or fail icon, and a remediation link for each failed check. It returns null on
        /// every path.
        /// </summary>
        private async Task<string> FetchStatus(string tempId = null)
        {
            using var span = Instrumentation.AS.StartActivity();

            ClearOldChecks();

            if (tempId == null)
            {
                span?.AddEvent(new("no temporary id. fetching one"));

                tempId = await LoadDeviceId();

                if (tempId == null)
                {
                    span?.RecordException(new Exception("failed to get temporary id. aborting"));

                    // Gives the recheck button back its idle look and enables it, because the flow
                    // stops here without reaching the normal reset at the end.
                    recheckBtn.BackColor = default;
                    recheckBtn.ForeColor = default;
                    recheckBtn.Enabled = true;

                    await StopStatusAnimationAsync();
                    return null;
                }
            }

            try
            {
                // InvariantCulture keeps the numbers free of locale formatting. With tempId "abc",
                // policy 1 gives "/checks/temp/abc" and policy 5 gives
                // "/checks/temp/abc/policy/5". The leading "/" replaces any path the ingress base
                // URI has.
                var requestUrl = _policyId == DefaultPolicyId ?
                    new Uri(_ingressUri, string.Format(System.Globalization.CultureInfo.InvariantCulture, "/checks/temp/{0}", tempId))
                    : new Uri(_ingressUri, string.Format(System.Globalization.CultureInfo.InvariantCulture, "/checks/temp/{0}/policy/{1}", tempId, _policyId));

                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                request.Headers.Add("accept", "application/json; charset=utf-8");
                request.Headers.Add("csrf-token", _nonce);

                // Does nothing if an animation is already running (for example one started by
                // LoadInfo or MakeRefresh), so that earlier header stays.
                StartStatusAnimation("Retrieving device status...");

                var response = await _defaultClient.SendAsync(request);

                // A 401 is not treated as an error: its body is parsed as a DeviceStatus just like
                // a 200.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    span?.RecordException(new Exception("failed to fetch status"));

                    var errorMessage = string.Format("Unable to fetch the device status. The server responded with {0}. Please check your internet connection and try again.", response.StatusCode);

                    var result = MessageBox.Show(errorMessage, "Error communicating with server", MessageBoxButtons.RetryCancel);

                    if (result == DialogResult.Retry)
                    {
                        span?.AddEvent(new("user decided to retry"));

                        // Retries with the same tempId, so no new id is fetched.
                        return await FetchStatus(tempId);
                    }
                    else
                    {
                        span?.AddEvent(new("user decided to not retry"));

                        recheckBtn.BackColor = default;
                        recheckBtn.ForeColor = default;
                        recheckBtn.Enabled = true;

                        await StopStatusAnimationAsync();
                        return null;
                    }
                }

                var deviceStatus = await response.Content.ReadFromJsonAsync<DeviceStatus>();

                if (deviceStatus == null)
                {
                    recheckBtn.BackColor = default;
                    recheckBtn.ForeColor = default;
                    recheckBtn.Enabled = true;

                    // Caught by the catch below, which shows the generic communication message.
                    throw new Exception("invalid device status returned");
                }

                // Stopping first means queued animation frames, which check the cancelled token,
                // can't overwrite the message written next.
                await StopStatusAnimationAsync();

                // All() on an empty list is true, so a response with no checks shows the ok state.
                // A null Checks list throws and ends in the catch.
                bool allPass = deviceStatus.Checks.All(c => c.Compliant);
                this.UIThread(() =>
                {
                    statusLbl.Text = deviceStatus.Message;
                    SetStatusOk(allPass);
                });

                // Rows start 8 px below the status text inside mainPanel. Each icon sits at x = 16
                // + 130 = 146, and a link at 146 + 20 + 3 = 169.
                var xPos = 16;
                var yPos = statusLbl.Bottom + 8;

                foreach (var check in deviceStatus.Checks)
                {
                    Label label = new Label();
                    label.Text = LabelFor(check);
                    label.Font = new Font(label.Font.Name, 10, label.Font.Style);
                    label.Location = new Point(xPos, yPos);
                    label.AutoSize = true;
                    label.BackColor = Color.Transparent;

                    PictureBox status = new PictureBox();
                    status.BackgroundImageLayout = ImageLayout.Stretch;
                    status.Size = new Size(20, 20);
                    status.Location = new Point(xPos + 130, yPos);
                    status.BackColor = Color.Transparent;

                    if (check.Compliant)
                    {
                        status.BackgroundImage = Resources.check_solid;
                    } else
                    {
                        status.BackgroundImage = Resources.times_solid;
                    }

                    // yPos advances by the label's height plus 3 inside this UI callback, so each
                    // later row is placed below the previous one only after that callback has run.
                    this.UIThread(() =>
                    {
                        mainPanel.Controls.Add(label);
                        // Every control created here goes into checkLabelList so ClearOldChecks
                        // can remove and dispose it on the next fetch.
                        checkLabelList.Add(label);

                        mainPanel.Controls.Add(status);
                        checkLabelList.Add(status);

                        if (!check.Compliant)
                        {
                            // Show remediation link if fail
                            var linkLabel = new LinkLabel();
                            linkLabel.Text = check.Remediation.Help;
                            linkLabel.BackColor = Color.Transparent;
                            linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler((object sender, LinkLabelLinkClickedEventArgs e) =>
                            {
                                using var span = Instrumentation.AS.StartActivity("Remediation Link Click");
                                span?.SetTag("check.name", check.Name);
                                span?.SetTag("check.compliant", check.Compliant);

                                // Turns Recheck green as a cue to run the checks again after
                                // fixing something; the next completed fetch resets it.
                                recheckBtn.BackColor = Color.Green;
                                recheckBtn.ForeColor = Color.White;

                                // On editions other than Home, the encryption link opens the
                                // BitLocker Control Panel page and skips the server's link; Home
                                // falls through to that link.
                                if (check.Name == "encryption" && !isWindowsHome())
                                {
                                    Process.Start(new ProcessStartInfo("control.exe", "/name Microsoft.BitLockerDriveEncryption"));
                                    return;
                                }

                                // Lists the detected applications. Cancel stops before any link
                                // opens; OK goes on to open the remediation link.
                                if (check.Name == "remotesoftware" && check.Extra != null)
                                {
                                    // display a message and give the user a chance to back out
                                    var message = "The following unauthorized application(s) have been detected:\n{0}\n\nPlease close these applications, then close this dialog and click Recheck.\nYou can also uninstall an application by clicking \"Ok\", then uninstalling it from Apps & Features";
                                    var extras = String.Join("\n", check.Extra);
                                    if (MessageBox.Show(string.Format(message, extras), "Remote Access Software found", MessageBoxButtons.OKCancel) != DialogResult.OK)
                                    {
                                        return;
                                    }
                                }

                                if (check.Name == "antivirus")
                                {
                                    // A null anywhere in the chain makes the comparison false and
                                    // skips the dialog. Otherwise the dictionary's keys are shown
                                    // as the allowed products, and Cancel stops before the link
                                    // opens.
                                    if (deviceStatus.Policy?.Antivirus?.Windows?.Count > 0)
                                    {
                                        var avNames = string.Join("\n", deviceStatus.Policy.Antivirus.Windows.Keys);
                                        var message = "The organisation associated with the work or school account you are currently signed in with only permits the use of the anti-malware solutions listed below.\n\n{0}\n\nIf you are currently using a different anti-malware product, we recommend uninstalling it before installing one of the approved solutions. This helps avoid conflicts between security products and ensures that Windows correctly identifies the approved solution as the active protection provider.";
                                        if (MessageBox.Show(string.Format(message, avNames), "Supported Anti-Malware", MessageBoxButtons.OKCancel) != DialogResult.OK)
                                        {
                                            return;
                                        }
                                    }
                                }

                                // Hands the link to explorer, which opens a URL in the default
                                // browser.
                                Process.Start(new ProcessStartInfo("explorer", check.Remediation.Link));
                            });

                            linkLabel.Location = new Point(status.Location.X + status.Size.Width + 3, yPos);
                            linkLabel.AutoSize = true;
                            linkLabel.Size = new Size(label.PreferredHeight, linkLabel.PreferredWidth);

                            mainPanel.Controls.Add(linkLabel);
                            checkLabelList.Add(linkLabel);
                        }

                        yPos += label.Height + 3;
                    });
                }

                // The fetch may finish on a pool thread, so the final button reset is marshalled
                // when needed.
                if (recheckBtn.InvokeRequired)
                {
                    recheckBtn.Invoke((System.Windows.Forms.MethodInvoker)delegate {
                        recheckBtn.BackColor = default;
                        recheckBtn.ForeColor = default;
                        recheckBtn.Enabled = true;
                    });
                } else
                {
                    recheckBtn.BackColor = default;
                    recheckBtn.ForeColor = default;
                    recheckBtn.Enabled = true;
                }

                return null;
            }
            catch (Exception ex)
            {
                span?.RecordException(ex);
                MessageBox.Show("Could not communicate with the server. Please check your internet connection and try again.", "Communication Error", MessageBoxButtons.OK);

                await StopStatusAnimationAsync();
                this.UIThread(() => recheckBtn.Enabled = true);
                return null;
            }
        }

        /// <summary>
        /// POSTs /entracheck to the agent and reads the body line by line, each line one JSON
        /// object. Code 200 gives true and 408 (timed out) gives false; 404 and any other code move
        /// on to the next line. If the body ends with neither, or anything throws, the result is
        /// false.
        /// </summary>
        private async Task<bool> MakeEntraCheck()
        {
            using var span = Instrumentation.AS.StartActivity();

            try
            {
                var requestUrl = new Uri(_agentClient.BaseAddress, "/entracheck");
                var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
                request.Headers.Add("accept", "application/json; charset=utf-8");
                var response = await _agentClient.SendAsync(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    span?.RecordException(new Exception("agent returned non-200 on entracheck"));
                    span?.SetStatus(ActivityStatusCode.Error, "agent error");
                    return false;
                }

                using var stream = await response.Content.ReadAsStreamAsync();
                using var reader = new StreamReader(stream);

                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // A line holding JSON null throws here and ends in the catch, giving false.
                    var entraCheck = JsonConvert.DeserializeObject<EntraCheck>(line) ?? throw new Exception("failed to get entra check from agent");
                    switch (entraCheck.Code)
                    {
                        case 200: return true;

                        case 408:
                            span?.RecordException(new Exception("entra registration timed out"));
                            span?.SetStatus(ActivityStatusCode.Error, "timed out");
                            return false;

                        case 404:
                        default:
                            continue;
                    }
                }
            }
            catch (Exception ex)
            {
                span?.RecordException(ex);
                span?.SetStatus(ActivityStatusCode.Error, "caught exception");
            }

            return false;
        }

        /// <summary>
        /// Runs on the UI thread: removes each tracked check control from mainPanel, disposes it,
        /// then empties the list so the same controls aren't disposed twice.
        /// </summary>
        private void ClearOldChecks()
        {
            this.UIThread(() =>
            {
                foreach (Control c in checkLabelList)
                {
                    mainPanel.Controls.Remove(c);
                    c.Dispose();
                }
                checkLabelList.Clear();
            });
        }



        /// <summary>
        /// Creates a new nonce, disables Recheck, clears the rows and starts the "Checking your
        /// device..." animation. It GETs /refresh from the agent, which returns a temporary id,
        /// then passes that id to FetchStatus, which sends the same nonce to the ingress server.
        /// Each failure kind gets its own message, and some offer a retry through a recursive call.
        /// The finally block always stops the animation and resets the button.
        /// </summary>
        private async Task<bool> MakeRefresh()
        {
            // Must come before the request headers are built so that /refresh and the FetchStatus
            // that follows both carry this new value.
            generateNonce();

            using var span = Instrumentation.AS.StartActivity();

            AgentStatus agentStatus = null;

            recheckBtn.BackColor = default;
            recheckBtn.ForeColor = default;
            recheckBtn.Enabled = false;

            ClearOldChecks();
            StartStatusAnimation("Checking your device...");

            var requestUrl = new Uri(_agentClient.BaseAddress, "/refresh");
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("accept", "application/json; charset=utf-8");
            request.Headers.Add("csrf-token", _nonce);

            try
            {
                var response = await _agentClient.SendAsync(request);

                // As in FetchStatus, a 401 body is still parsed as an AgentStatus.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    span?.SetStatus(ActivityStatusCode.Error, "failed to refresh device status");

                    var errorMessage = string.Format("Unable to refresh the device status. The server responded with {0}. Please check your internet connection and try again.", response.StatusCode);
                    var result = MessageBox.Show(errorMessage, "Error communicating with server", MessageBoxButtons.RetryCancel);

                    if (result == DialogResult.Retry)
                    {
                        span?.AddEvent(new("user decided to retry"));

                        // The inner call's finally runs first; the outer finally then finds the
                        // animation already stopped (no-op) and resets the button again.
                        return await MakeRefresh();
                    }
                    else
                    {
                        span?.AddEvent(new("user decided not to retry"));

                        recheckBtn.BackColor = default;
                        recheckBtn.ForeColor = default;
                        recheckBtn.Enabled = true;

                        return false;
                    }
                }

                agentStatus = await response.Content.ReadFromJsonAsync<AgentStatus>();

                if (agentStatus == null)
                {
                    span?.SetStatus(ActivityStatusCode.Error, "failed to refresh device status");

                    MessageBox.Show(string.Format("Unable to refresh the device status. The server responded with {0}. Please check your internet connection and try again.", response.StatusCode), "Error communicating with server", MessageBoxButtons.OK);
                    recheckBtn.BackColor = default;
                    recheckBtn.ForeColor = default;
                    recheckBtn.Enabled = true;

                    return false;
                }

                // FetchStatus stops the animation and draws the results, so by the time the
                // finally below runs, its stop call does nothing.
                await FetchStatus(agentStatus.TemporaryId);

                return true;
            }
            catch (OperationCanceledException ex)
            {
                span?.RecordException(ex);
                span?.SetStatus(ActivityStatusCode.Error, "agent connection timed out");

                if (MessageBox.Show("Unable to reach the local agent (the connection timed out). The agent service may be starting up or unresponsive. Please try again in a moment.", "Error communicating with agent", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                {
                    span?.AddEvent(new("user decided to retry"));

                    return await MakeRefresh();
                }
                else
                {
                    span?.AddEvent(new("user decided not to retry"));

                    return false;
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                span?.RecordException(ex);
                span?.SetStatus(ActivityStatusCode.Error, "failed to refresh device status");

                MessageBox.Show("Unable to refresh the device status. The agent's response could not be read. Please try again.", "Error communicating with agent", MessageBoxButtons.OK);

                return false;
            }
            catch (HttpRequestException ex)
            {
                span?.RecordException(ex);
                span?.SetStatus(ActivityStatusCode.Error, "agent connection failed");

                if (MessageBox.Show("Unable to reach the local agent. Please check that the Ensure Agent service is running and try again.", "Error communicating with agent", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                {
                    span?.AddEvent(new("user decided to retry"));

                    return await MakeRefresh();
                }
                else
                {
                    span?.AddEvent(new("user decided not to retry"));

                    return false;
                }
            } finally
            {
                await StopStatusAnimationAsync();

                if (recheckBtn.InvokeRequired)
                {
                    recheckBtn.Invoke((System.Windows.Forms.MethodInvoker)delegate {
                        recheckBtn.BackColor = default;
                        recheckBtn.ForeColor = default;
                        recheckBtn.Enabled = true;
                    });
                }
                else
                {
                    recheckBtn.BackColor = default;
                    recheckBtn.ForeColor = default;
                    recheckBtn.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Async void lets the click handler start the refresh without waiting for it.
        /// </summary>
        private async void MakeRefreshAndLoad()
        {
            await MakeRefresh();
        }

        /// <summary>
        /// GETs /entra/tenants from the agent. A non-OK status, an exception or a null list all
        /// give an empty list, so callers treat errors the same as "no tenants".
        /// </summary>
        private async Task<List<TenantInfo>> LoadEntraTenants()
        {
            using var span = Instrumentation.AS.StartActivity();

            try
            {
                var requestUrl = new Uri(_agentClient.BaseAddress, "/entra/tenants");
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                request.Headers.Add("accept", "application/json");
                var response = await _agentClient.SendAsync(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    span?.SetStatus(ActivityStatusCode.Error, $"agent returned {response.StatusCode}");
                    return new List<TenantInfo>();
                }

                var result = await response.Content.ReadFromJsonAsync<EntraTenantsResponse>();
                var tenants = result?.Tenants?.ToList() ?? new List<TenantInfo>();

                span?.SetTag("entra.tenant_count", tenants.Count);
                return tenants;
            }
            catch (Exception ex)
            {
                span?.RecordException(ex);
                return new List<TenantInfo>();
            }
        }

        /// <summary>
        /// Checks every 2 seconds whether the agent reports any tenant and returns true as soon as
        /// one exists, or false once cancelled. Any tenant counts, so if tenants were already
        /// registered it returns true on the first poll.
        /// </summary>
        private async Task<bool> PollLocalEntraRegistration(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var tenants = await LoadEntraTenants();
                if (tenants.Count > 0) return true;

                try { await Task.Delay(2000, ct); }
                catch (OperationCanceledException) { return false; }
            }
            return false;
        }

        /// <summary>
        /// Clears the status text and its tooltip, shows the help link and rebuilds the tenant
        /// rows; callers run it on the UI thread.
        /// </summary>
        private void SetEntraRegisteredUI(List<TenantInfo> tenants)
        {
            entraStatusLbl.Text = "";
            _entraToolTip.SetToolTip(entraStatusLbl, null);
            entraHelpLink.Visible = true;

            RefreshTenantList(tenants);
        }

        /// <summary>
        /// Picks the first non-empty of PolicyName and Name, otherwise the Id, cut to 8 characters
        /// plus an ellipsis when longer; a 36-character id shows only its first 8.
        /// </summary>
        private static string TenantDisplay(TenantInfo t)
        {
            if (!string.IsNullOrEmpty(t.PolicyName)) return t.PolicyName;
            if (!string.IsNullOrEmpty(t.Name)) return t.Name;
            if (t.Id.Length <= 8) return t.Id;
            return t.Id[..8] + "…";
        }

        /// <summary>
        /// Rebuilds every tenant row on the UI thread, with layout suspended during the rebuild.
        /// </summary>
        private void RefreshTenantList(List<TenantInfo> tenants)
        {
            this.UIThread(() =>
            {
                tenantList.SuspendLayout();

                // The snapshot from ToList is needed because disposing a child removes it from
                // tenantList.Controls, which would change the collection during the loop.
                foreach (Control c in tenantList.Controls.Cast<Control>().ToList())
                    c.Dispose();
                tenantList.Controls.Clear();

                foreach (var t in tenants)
                    tenantList.Controls.Add(BuildTenantRow(t));

                tenantList.ResumeLayout();
            });
        }

        /// <summary>
        /// Background of an unselected row while the mouse is over it.
        /// </summary>
        private static readonly Color _tenantRowHoverBg   = Color.FromArgb(240, 240, 237);
        /// <summary>
        /// Background of the selected tenant's row; the selected row also gets a single-line
        /// border.
        /// </summary>
        private static readonly Color _tenantRowSelectedBg = Color.FromArgb(232, 240, 254);
        private static readonly Color _tenantNameSelected = Color.FromArgb(26, 86, 219);
        private static readonly Color _tenantNameDefault  = Color.FromArgb(26, 26, 24);

        /// <summary>
        /// Builds one row whose look is fixed from _selectedTenant at build time. OnTenantSelected
        /// rebuilds the whole list, so the look stays current. Rows are 6 px narrower than the list
        /// (142 px for its 148 px width), and the row's Tag holds the tenant.
        /// </summary>
        private Panel BuildTenantRow(TenantInfo t)
        {
            bool selected = _selectedTenant != null && _selectedTenant.Id == t.Id;
            var row = new Panel {
                Size = new Size(tenantList.ClientSize.Width - 6, 30),
                Margin = new Padding(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                BackColor = selected ? _tenantRowSelectedBg : Color.Transparent,
                BorderStyle = selected ? BorderStyle.FixedSingle : BorderStyle.None,
                Tag = t
            };

            var nameLbl = new Label
            {
                AutoSize = false,
                Location = new Point(8, 6),
                Size = new Size(row.Width - 16, 18),
                Text = TenantDisplay(t),
                Font = new Font(Font.Name, 9, FontStyle.Regular),
                ForeColor = selected ? _tenantNameSelected : _tenantNameDefault,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // The full tenant Id is available as a tooltip, since TenantDisplay may show a name or
            // a shortened Id.
            _entraToolTip.SetToolTip(nameLbl, t.Id);

            row.Controls.Add(nameLbl);

            // Both the row and its label take the click, because a click on the child label isn't
            // passed to the panel.
            row.Click    += (_, __) => OnTenantSelected(t);
            nameLbl.Click += (_, __) => OnTenantSelected(t);

            // Only unselected rows get hover effects. The handlers check the selection again when
            // they fire, so a row that has since become selected isn't recoloured.
            if (!selected)
            {
                row.MouseEnter += (_, __) =>
                {
                    if (_selectedTenant?.Id != t.Id) row.BackColor = _tenantRowHoverBg;
                };
                row.MouseLeave += (_, __) =>
                {
                    if (_selectedTenant?.Id != t.Id) row.BackColor = Color.Transparent;
                };
            }

            return row;
        }

        /// <summary>
        /// Green dot with "active" when every check passed, amber with "Action required" otherwise.
        /// </summary>
        private void SetStatusOk(bool ok)
        {
            statusDotPanel.BackColor = ok
                ? Color.FromArgb(34, 197, 94)
                : Color.FromArgb(245, 158, 11);
            statusTitleLbl.Text = ok ? "PosturePass is active" : "Action required";
        }

        /// <summary>
        /// Async void so it can serve as a click handler. It records the tenant, picks its policy,
        /// redraws the list with the new highlight and runs a full refresh. A PolicyId of 0 becomes
        /// DefaultPolicyId (1), so FetchStatus uses the short URL. It reads _currentTenants, which
        /// must already hold the list being shown.
        /// </summary>
        private async void OnTenantSelected(TenantInfo t)
        {
            using var span = Instrumentation.AS.StartActivity();
            span?.SetTag("tenant.id", t.Id);
            span?.SetTag("policy.id", t.PolicyId);
            span?.SetTag("policy.name", t.PolicyName);

            _selectedTenant = t;
            _policyId = t.PolicyId == 0 ? DefaultPolicyId : t.PolicyId;
            this.UIThread(() => RefreshTenantList(_currentTenants));
            await MakeRefresh();
        }

        /// <summary>
        /// Keeps Recheck disabled while the startup sequence runs on a pool thread, where its waits
        /// don't freeze the window. The order matters: LoadInfo sets the ingress URI and version
        /// that CheckForUpdates and FetchStatus need.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            recheckBtn.Enabled = false;

            Task.Run(async () =>
            {
                if (!await LoadInfo()) return;

                await CheckForUpdates();

                var tenants = await LoadEntraTenants();
                // No registered tenant: status is fetched directly under the default policy.
                if (tenants.Count == 0)
                {
                    await FetchStatus();
                    return;
                }

                this.UIThread(() =>
                {
                    _currentTenants = tenants;
                    SetEntraRegisteredUI(tenants);
                });
                // Queued after the call that sets _currentTenants, which OnTenantSelected reads to
                // rebuild the list.
                this.UIThread(() => OnTenantSelected(tenants[0]));
            });
        }

        private void CloseBtn_Click(Object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void RefreshBtn_Click(Object sender, EventArgs e)
        {
            MakeRefreshAndLoad();
        }

        /// <summary>
        /// Signs in with MSAL through the Windows broker, limited to work/school accounts by the
        /// "organizations" authority. It then waits for the agent to pick up the registration and,
        /// on success, selects the first tenant. Cancelling restores the sidebar as it was; other
        /// MSAL errors show a failure message.
        /// </summary>
        private async void EntraBtn_Click(object sender, EventArgs e)
        {
            using var span = Instrumentation.AS.StartActivity();

            if (_entraChecking) return;
            _entraChecking = true;

            // Saved so a cancelled sign-in can put back exactly what was shown before.
            string prevLabelText = entraStatusLbl.Text;
            var prevLabelColor = entraStatusLbl.ForeColor;

            entraBtn.Visible = false;
            entraSpinner.Visible = true;
            entraHelpLink.Visible = false;

            entraStatusLbl.ForeColor = SystemColors.ControlText;
            entraStatusLbl.Text = "Signing in...";

            try
            {
                var builder = PublicClientApplicationBuilder
                    .Create(_entraClientId)
                    .WithAuthority("https://login.microsoftonline.com/organizations", true);

                var brokerOptions = new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
                {
                    Title = "Register Device"
                };

                // Passing this form's handle makes the broker's sign-in window a child of this
                // form.
                var result = await builder
                    .WithBroker(brokerOptions)
                    .WithDefaultRedirectUri()
                    .Build()
                    .AcquireTokenInteractive(_entraScopes)
                    .WithParentActivityOrWindow(this.Handle)
                    .ExecuteAsync();

                span?.SetTag("entra.tenant_id", result.TenantId);
                span?.AddEvent(new("msal sign-in succeeded, waiting for agent to pick up registration"));

                entraStatusLbl.Text = "Adding tenant...";

                using var localCts = new CancellationTokenSource();
                // Races the agent's /entracheck answer against polling the tenant list; whichever
                // finishes first decides the outcome.
                var entraCheckTask = MakeEntraCheck();
                var localPollTask = PollLocalEntraRegistration(localCts.Token);

                var winner = await Task.WhenAny(entraCheckTask, localPollTask);
                // Stops polling. If polling won, the /entracheck request is left to finish on its
                // own and its result is ignored.
                localCts.Cancel();
                // Polling only finishes first with true, since it is cancelled only after the
                // winner is known; otherwise this is the /entracheck result.
                bool success = await winner;

                entraSpinner.Visible = false;
                entraBtn.Visible = true;

                if (success)
                {
                    var updated = await LoadEntraTenants();

                    this.UIThread(() =>
                    {
                        _currentTenants = updated;
                        SetEntraRegisteredUI(updated);
                    });

                    if (updated.Count > 0)
                    {
                        // Selects the first tenant in the refreshed list, which redraws the rows
                        // and runs MakeRefresh.
                        OnTenantSelected(updated[0]);
                    }
                }
                else
                {
                    entraStatusLbl.ForeColor = Color.Red;
                    entraStatusLbl.Text = "Could not add tenant. Try again.";
                }
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                span?.AddEvent(new("user cancelled sign-in"));
                entraSpinner.Visible = false;
                entraBtn.Visible = true;
                entraStatusLbl.ForeColor = prevLabelColor;
                entraStatusLbl.Text = prevLabelText;
                entraHelpLink.Visible = string.IsNullOrEmpty(prevLabelText);
            }
            catch (MsalException ex)
            {
                span?.RecordException(ex);
                entraSpinner.Visible = false;
                entraBtn.Visible = true;
                entraStatusLbl.ForeColor = Color.Red;
                entraStatusLbl.Text = "Sign-in failed. Try again.";
            }
            finally
            {
                // Cleared on every exit so the button can start a new sign-in.
                _entraChecking = false;
            }
        }

        /// <summary>
        /// Disposes the designer components, then both HTTP clients. The agent client owns its
        /// handler, so this also closes its pipe connections.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            _agentClient.Dispose();
            _defaultClient.Dispose();

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.StartPosition = FormStartPosition.CenterScreen;

            Color sidebarBg     = Color.FromArgb(250, 250, 248);
            Color sidebarBorder = Color.FromArgb(228, 226, 218);
            Color textMuted     = Color.FromArgb(153, 153, 153);

            this.closeBtn          = new Button();
            this.logoPicBox        = new PictureBox();
            this.versionLbl        = new Label();
            this.updateLbl         = new LinkLabel();
            this.statusLbl         = new Label();
            this.recheckBtn        = new Button();
            this.entraBtn          = new Button();
            this.entraStatusLbl    = new Label();
            this.entraHelpLink     = new LinkLabel();
            this.entraSpinner      = new ProgressBar();
            this.sidebarPanel      = new Panel();
            this.sidebarRightBorder = new Panel();
            this.sidebarDivider    = new Panel();
            this.sidebarTenantHeader = new Label();
            this.tenantList        = new FlowLayoutPanel();
            this.mainPanel         = new Panel();
            this.statusDotPanel    = new Panel();
            this.statusTitleLbl    = new Label();
            this.hostnameLbl       = new Label();
            this.mainFooterDivider = new Panel();
            ((ISupportInitialize)(this.logoPicBox)).BeginInit();
            this.SuspendLayout();

            // --- Sidebar panel (0,0 | 180x354) ---
            this.sidebarPanel.Location  = new Point(0, 0);
            this.sidebarPanel.Size      = new Size(180, 354);
            this.sidebarPanel.BackColor = sidebarBg;
            this.sidebarPanel.Name      = "sidebarPanel";

            // --- Sidebar right border (179,0) 1px ---
            this.sidebarRightBorder.Location  = new Point(179, 0);
            this.sidebarRightBorder.Size      = new Size(1, 354);
            this.sidebarRightBorder.BackColor = sidebarBorder;
            this.sidebarRightBorder.Name      = "sidebarRightBorder";

            // --- Logo picture (40,16 | 100x100) ---
            this.logoPicBox.BackgroundImage       = Resources.ensure;
            this.logoPicBox.BackgroundImageLayout = ImageLayout.Stretch;
            this.logoPicBox.Location              = new Point(40, 16);
            this.logoPicBox.Name                  = "logoPicBox";
            this.logoPicBox.Size                  = new Size(100, 100);
            this.logoPicBox.TabStop               = false;
            this.logoPicBox.BackColor             = Color.Transparent;

            // --- Version label (16,120 | 148x16) ---
            this.versionLbl.AutoSize  = false;
            this.versionLbl.TextAlign = ContentAlignment.TopCenter;
            this.versionLbl.Location  = new Point(16, 120);
            this.versionLbl.Name      = "versionLbl";
            this.versionLbl.Size      = new Size(148, 16);
            this.versionLbl.Text      = "Loading Version...";
            this.versionLbl.Font      = new Font(this.Font.Name, 9F, this.Font.Style);
            this.versionLbl.ForeColor = Color.FromArgb(170, 170, 170);
            this.versionLbl.BackColor = Color.Transparent;

            // --- Update label (16,138 | 148x16) ---
            this.updateLbl.AutoSize  = false;
            this.updateLbl.TextAlign = ContentAlignment.TopCenter;
            this.updateLbl.Location  = new Point(16, 138);
            this.updateLbl.Name      = "updateLbl";
            this.updateLbl.Size      = new Size(148, 16);
            this.updateLbl.Text      = "";
            this.updateLbl.Font      = new Font(this.Font.Name, 9F, this.Font.Style);
            this.updateLbl.BackColor = Color.Transparent;
            this.updateLbl.LinkClicked += new LinkLabelLinkClickedEventHandler((object sender, LinkLabelLinkClickedEventArgs e) =>
            {
                Process.Start(new ProcessStartInfo("explorer", "https://www.vendor.example/download-clients/"));
            });

            // --- Sidebar divider (16,162 | 148x1) ---
            this.sidebarDivider.Location  = new Point(16, 162);
            this.sidebarDivider.Size      = new Size(148, 1);
            this.sidebarDivider.BackColor = sidebarBorder;
            this.sidebarDivider.Name      = "sidebarDivider";

            // --- Sidebar tenant header (16,172 | 148x14) ---
            this.sidebarTenantHeader.AutoSize  = false;
            this.sidebarTenantHeader.Location  = new Point(16, 172);
            this.sidebarTenantHeader.Size      = new Size(148, 14);
            this.sidebarTenantHeader.Text      = "Work/School Accounts";
            this.sidebarTenantHeader.Font      = new Font(this.Font.Name, 7F, FontStyle.Bold);
            this.sidebarTenantHeader.ForeColor = textMuted;
            this.sidebarTenantHeader.BackColor = Color.Transparent;
            this.sidebarTenantHeader.Name      = "sidebarTenantHeader";

            // --- Tenant list (FlowLayoutPanel, height = 3 rows * 34px) ---
            this.tenantList.Location       = new Point(16, 188);
            this.tenantList.Size           = new Size(148, 102);
            this.tenantList.FlowDirection  = FlowDirection.TopDown;
            this.tenantList.WrapContents   = false;
            this.tenantList.AutoScroll     = false;
            this.tenantList.BackColor      = Color.Transparent;
            this.tenantList.Name           = "tenantList";

            // --- Entra status label ---
            this.entraStatusLbl.Location  = new Point(16, 290);
            this.entraStatusLbl.Size      = new Size(148, 20);
            this.entraStatusLbl.Name      = "entraStatusLbl";
            this.entraStatusLbl.Text      = "";
            this.entraStatusLbl.TextAlign = ContentAlignment.MiddleCenter;
            this.entraStatusLbl.BackColor = Color.Transparent;

            // --- Entra help link ---
            this.entraHelpLink.AutoSize  = false;
            this.entraHelpLink.Location  = new Point(16, 290);
            this.entraHelpLink.Size      = new Size(148, 20);
            this.entraHelpLink.Name      = "entraHelpLink";
            this.entraHelpLink.Text      = "ⓘ What is this?";
            this.entraHelpLink.TextAlign = ContentAlignment.MiddleCenter;
            this.entraHelpLink.Font      = new Font(this.Font.Name, 9F, this.Font.Style);
            this.entraHelpLink.BackColor = Color.Transparent;
            this.entraHelpLink.LinkClicked += new LinkLabelLinkClickedEventHandler((object sender, LinkLabelLinkClickedEventArgs e) =>
            {
                Process.Start(new ProcessStartInfo("explorer", "https://www.vendor.example/add-entra-tenant"));
            });

            // --- Add Entra button (16,313 | 148x25) ---
            this.entraBtn.Location  = new Point(16, 313);
            this.entraBtn.Name      = "entraBtn";
            this.entraBtn.Size      = new Size(148, 25);
            this.entraBtn.TabIndex  = 1;
            this.entraBtn.Text      = "Add work/school account";
            this.entraBtn.UseVisualStyleBackColor = true;
            this.entraBtn.Click    += new EventHandler(this.EntraBtn_Click);

            // --- Entra spinner (hidden until login in progress) ---
            this.entraSpinner.Location = new Point(16, 313);
            this.entraSpinner.Size     = new Size(148, 25);
            this.entraSpinner.Name     = "entraSpinner";
            this.entraSpinner.Style    = ProgressBarStyle.Marquee;
            this.entraSpinner.Visible  = false;

            // --- Add sidebar controls ---
            this.sidebarPanel.Controls.Add(this.logoPicBox);
            this.sidebarPanel.Controls.Add(this.versionLbl);
            this.sidebarPanel.Controls.Add(this.updateLbl);
            this.sidebarPanel.Controls.Add(this.sidebarDivider);
            this.sidebarPanel.Controls.Add(this.sidebarTenantHeader);
            this.sidebarPanel.Controls.Add(this.tenantList);
            this.sidebarPanel.Controls.Add(this.entraHelpLink);
            this.sidebarPanel.Controls.Add(this.entraStatusLbl);
            this.sidebarPanel.Controls.Add(this.entraBtn);
            this.sidebarPanel.Controls.Add(this.entraSpinner);
            this.sidebarPanel.Controls.Add(this.sidebarRightBorder);

            // --- Main panel (180,0 | 340x354) ---
            this.mainPanel.Location  = new Point(180, 0);
            this.mainPanel.Size      = new Size(340, 354);
            this.mainPanel.BackColor = Color.White;
            this.mainPanel.Name      = "mainPanel";

            // --- Status dot (16,20 | 8x8, border-radius 50%) ---
            this.statusDotPanel.Location  = new Point(16, 20);
            this.statusDotPanel.Size      = new Size(8, 8);
            this.statusDotPanel.BackColor = Color.FromArgb(34, 197, 94);
            this.statusDotPanel.Name      = "statusDotPanel";
            this.statusDotPanel.HandleCreated += (s, e) =>
            {
                using var path = new GraphicsPath();
                path.AddEllipse(0, 0, statusDotPanel.Width, statusDotPanel.Height);
                statusDotPanel.Region = new Region(path);
            };

            // --- Status title label (32,16, right of dot) ---
            this.statusTitleLbl.AutoSize  = false;
            this.statusTitleLbl.Location  = new Point(32, 16);
            this.statusTitleLbl.Size      = new Size(292, 20);
            this.statusTitleLbl.Text      = "PosturePass is active";
            this.statusTitleLbl.Font      = new Font(this.Font.Name, 10F, FontStyle.Regular);
            this.statusTitleLbl.BackColor = Color.Transparent;
            this.statusTitleLbl.Name      = "statusTitleLbl";

            // --- Status lbl (checks content, 12,40) ---
            this.statusLbl.AutoSize     = true;
            this.statusLbl.MaximumSize  = new Size(308, 0);
            this.statusLbl.Location     = new Point(12, 40);
            this.statusLbl.Text         = "Retrieving device status...";
            this.statusLbl.Font         = new Font(this.Font.Name, 10F, FontStyle.Regular);
            this.statusLbl.ForeColor    = Color.FromArgb(107, 107, 103);
            this.statusLbl.BackColor    = Color.Transparent;
            this.statusLbl.Name         = "statusLbl";

            // --- Main footer divider (16,301 | 308x1) ---
            this.mainFooterDivider.Location  = new Point(16, 301);
            this.mainFooterDivider.Size      = new Size(308, 1);
            this.mainFooterDivider.BackColor = sidebarBorder;
            this.mainFooterDivider.Name      = "mainFooterDivider";

            // --- Hostname label (16,279) ---
            this.hostnameLbl.AutoSize  = false;
            this.hostnameLbl.Size      = new Size(308, 20);
            this.hostnameLbl.Location  = new Point(16, 279);
            this.hostnameLbl.TextAlign = ContentAlignment.MiddleRight;
            this.hostnameLbl.Text      = Environment.MachineName;
            this.hostnameLbl.Font      = new Font(this.Font.Name, 9F, this.Font.Style);
            this.hostnameLbl.ForeColor = Color.FromArgb(170, 170, 170);
            this.hostnameLbl.BackColor = Color.Transparent;
            this.hostnameLbl.Name      = "hostnameLbl";

            // --- Recheck button (16,313 | 228x25) ---
            this.recheckBtn.Location  = new Point(16, 313);
            this.recheckBtn.Name      = "recheckBtn";
            this.recheckBtn.Size      = new Size(228, 25);
            this.recheckBtn.TabIndex  = 2;
            this.recheckBtn.Text      = "Recheck";
            this.recheckBtn.UseVisualStyleBackColor = true;
            this.recheckBtn.Click    += new EventHandler(this.RefreshBtn_Click);

            // --- Close button (254,313 | 70x25) ---
            this.closeBtn.Location  = new Point(254, 313);
            this.closeBtn.Name      = "closeBtn";
            this.closeBtn.Size      = new Size(70, 25);
            this.closeBtn.TabIndex  = 3;
            this.closeBtn.Text      = "Close";
            this.closeBtn.UseVisualStyleBackColor = true;
            this.closeBtn.Click    += new EventHandler(this.CloseBtn_Click);

            // --- Add main panel controls ---
            this.mainPanel.Controls.Add(this.statusDotPanel);
            this.mainPanel.Controls.Add(this.statusTitleLbl);
            this.mainPanel.Controls.Add(this.statusLbl);
            this.mainPanel.Controls.Add(this.hostnameLbl);
            this.mainPanel.Controls.Add(this.mainFooterDivider);
            this.mainPanel.Controls.Add(this.recheckBtn);
            this.mainPanel.Controls.Add(this.closeBtn);

            // --- Form ---
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode       = AutoScaleMode.Font;
            this.ClientSize          = new Size(520, 354);
            this.BackColor           = Color.White;
            this.Controls.Add(this.sidebarPanel);
            this.Controls.Add(this.mainPanel);
            this.FormBorderStyle     = FormBorderStyle.FixedSingle;
            this.MaximizeBox         = false;
            Stream iconStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Ensure.Resources.ensure.ico");
            if (iconStream != null)
            {
                this.Icon = new Icon(iconStream);
            }
            this.Name        = "Form1";
            this.Text        = "PosturePass";
            this.Load       += new EventHandler(this.Form1_Load);
            ((ISupportInitialize)(this.logoPicBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Button closeBtn;
        private PictureBox logoPicBox;
        private Label versionLbl;
        private LinkLabel updateLbl;
        /// <summary>
        /// Shared by the animation frames and the final server message; its bottom edge sets where
        /// check rows begin.
        /// </summary>
        private Label statusLbl;
        /// <summary>
        /// MakeRefresh disables and re-enables it, FetchStatus resets it, and a remediation link
        /// click turns it green.
        /// </summary>
        private Button recheckBtn;
        private Button entraBtn;
        private Label entraStatusLbl;
        private LinkLabel entraHelpLink;
        private ProgressBar entraSpinner;
        private Panel sidebarPanel;
        private Panel sidebarRightBorder;
        private Panel sidebarDivider;
        private Label sidebarTenantHeader;
        /// <summary>
        /// FlowLayoutPanel stacking the rows built by BuildTenantRow; RefreshTenantList replaces
        /// them all.
        /// </summary>
        private FlowLayoutPanel tenantList;
        /// <summary>
        /// Holds the fixed status controls plus the per-check rows that FetchStatus adds and
        /// ClearOldChecks removes.
        /// </summary>
        private Panel mainPanel;
        /// <summary>
        /// Clipped to an ellipse once its handle is created; SetStatusOk sets its colour.
        /// </summary>
        private Panel statusDotPanel;
        private Label statusTitleLbl;
        private Label hostnameLbl;
        private Panel mainFooterDivider;
        #endregion

        /// <summary>
        /// Replaced by LoadInfo. Request paths joined to it start with "/", so they replace any
        /// path this base has.
        /// </summary>
        private System.Uri _ingressUri = new System.Uri("https://agent.vendor.example");
        /// <summary>
        /// Stays 0 until LoadInfo parses the agent's version; CheckForUpdates compares against it.
        /// </summary>
        private SemVersion currentVersion = new SemVersion(0);
        /// <summary>
        /// Every control drawn for the last check results, so ClearOldChecks can remove and dispose
        /// them.
        /// </summary>
        private readonly List<Control> checkLabelList = new();
        /// <summary>
        /// Overwritten by the constructor's generateNonce before any request sends it.
        /// </summary>
        private string _nonce = "agent-helper";
        /// <summary>
        /// Chosen by OnTenantSelected and read by FetchStatus to pick the check URL.
        /// </summary>
        private int _policyId = DefaultPolicyId;
        /// <summary>
        /// The tenant list last loaded from the agent, set on the UI thread and read by
        /// OnTenantSelected to rebuild the rows.
        /// </summary>
        private List<TenantInfo> _currentTenants = new();
        /// <summary>
        /// One tooltip shared by the tenant name labels and the sign-in status label.
        /// </summary>
        private readonly ToolTip _entraToolTip = new();
    }
}
