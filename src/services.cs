/*
 * Runs a background sync agent that can also serve its latest results over a loopback-only local
 * endpoint. SyncWorker owns the main sync thread and several periodic task loops, and keeps the
 * most recent SyncSnapshot that each run produces. ReportServer reads that snapshot through a
 * provider delegate on every request and answers with either exported report text or a rendered
 * HTML dashboard. SyncWindowsService loads the configuration, builds the worker with an event-log
 * writer and starts or stops it with the service. Stop must run before the process exits so the
 * task loops, the listener and the sync thread are all released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace App.Reporting
{
    /// <summary>
    /// Accepts connections on the loopback interface, checks a per-request token and host value,
    /// and writes one response per connection before closing it. Its lifecycle flag is volatile
    /// because Stop runs on a different thread from the accept loop.
    /// </summary>
    public class ReportServer
    {
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;
        /// <summary>
        /// Called once per request, so each response reflects whatever snapshot the owner holds at
        /// that moment.
        /// </summary>
        private Func<SyncSnapshot> _provider;

        public int Port { get; private set; }

        public ReportServer(int port, Func<SyncSnapshot> provider)
        {
            Port = port;
            _provider = provider;
        }

        /// <summary>
        /// Takes the first environment variable when it is non-empty, otherwise the second
        /// variable, otherwise a built-in default. The result feeds both the startup check in Start
        /// and the expected tokens in HandleClient, so changing it changes which tokens are
        /// accepted.
        /// </summary>
        private static string LoopbackIpPattern()
        {
            string configured = Environment.GetEnvironmentVariable(TextTable.TextEntry260());
            if (!String.IsNullOrEmpty(configured)) return configured;
            return Environment.GetEnvironmentVariable(TextTable.TextEntry261()) ?? TextTable.TextEntry4();
        }

        public void Start()
        {
            try
            {
                // If the configured value fails this pattern, the exception lands in the empty
                // catch below. The same happens if the port is already in use, so a failed start
                // leaves the server silently not listening.
                if (!Regex.IsMatch(LoopbackIpPattern(), TextTable.TextEntry7())) throw new InvalidOperationException(TextTable.TextEntry262());
                // Binding to IPAddress.Loopback means only processes on the same machine can
                // connect.
                _listener = new TcpListener(IPAddress.Loopback, Port);
                _listener.Start();
                _running = true;
                _thread = new Thread(ListenLoop);
                // A background thread does not keep the process alive if Stop is never called.
                _thread.IsBackground = true;
                _thread.Start();
            }
            catch { }
        }

        public void Stop()
        {
            _running = false;
            // Closing the listener makes a blocked AcceptTcpClient throw, which is how ListenLoop
            // is released.
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        private void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    // Each accepted client is handed to the thread pool, so one slow client does
                    // not hold up the next accept.
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(HandleClient, client);
                }
                catch
                {
                    // An accept failure while still running is ignored and the loop accepts again.
                    // After Stop it exits.
                    if (!_running) break;
                }
            }
        }

        /// <summary>
        /// Builds the dashboard by filling fixed templates. Every string field from the snapshot is
        /// HTML-encoded, while numeric fields are formatted directly.
        /// </summary>
        private string RenderDashboard(SyncSnapshot snap)
        {
            string totalSales = String.Format(TextTable.TextEntry263(), snap.TotalNetSalesPKR);
            string avgBasket = String.Format(TextTable.TextEntry263(), snap.AverageBasketPKR);
            string cashStr = String.Format(TextTable.TextEntry263(), snap.TotalCashPKR);
            string cardStr = String.Format(TextTable.TextEntry263(), snap.TotalCardPKR);
            string updatedAt = WebUtility.HtmlEncode(snap.ExtractedAt);

            StringBuilder invRows = new StringBuilder();
            // Only the first 30 invoices are listed. With 45 invoices, 30 rows are written; with
            // none, the placeholder row is added instead.
            int invCount = Math.Min(snap.Invoices.Count, 30);
            for (int i = 0; i < invCount; i++)
            {
                Invoice inv = snap.Invoices[i];
                // The row class depends only on whether any card amount was taken on the invoice.
                string rowClass = inv.CardPKR > 0 ? TextTable.TextEntry265() : TextTable.TextEntry264();
                invRows.AppendFormat(TextTable.TextEntry266(),
                    WebUtility.HtmlEncode(inv.InvoiceNo), WebUtility.HtmlEncode(inv.SaleDate),
                    WebUtility.HtmlEncode(inv.ShopId), inv.NetAmountPKR, rowClass);
            }
            if (invCount == 0) invRows.Append(TextTable.TextEntry267());

            StringBuilder shopRows = new StringBuilder();
            // All shops are listed with no cap, unlike invoices and goods receipts.
            foreach (Shop shop in snap.Shops)
                shopRows.AppendFormat(TextTable.TextEntry268(), WebUtility.HtmlEncode(shop.Id), WebUtility.HtmlEncode(shop.Name), WebUtility.HtmlEncode(shop.Code));
            if (snap.Shops.Count == 0) shopRows.Append(TextTable.TextEntry269());

            StringBuilder grnRows = new StringBuilder();
            // Goods receipts are capped at 15 rows in the same way invoices are capped at 30.
            int grnCount = Math.Min(snap.GRNRecords.Count, 15);
            for (int i = 0; i < grnCount; i++)
            {
                GoodsReceipt grn = snap.GRNRecords[i];
                grnRows.AppendFormat(TextTable.TextEntry270(), WebUtility.HtmlEncode(grn.RefNo), WebUtility.HtmlEncode(grn.Date), WebUtility.HtmlEncode(grn.ShopCode), grn.Amount);
            }
            if (grnCount == 0) grnRows.Append(TextTable.TextEntry271());

            // The argument order fixes the template's placeholder indices, from 0 for total sales
            // up to 12 for the catalog name. Reordering these arguments requires editing the
            // template to match.
            return String.Format(TextTable.TextEntry272(), totalSales, snap.Shops.Count, snap.TotalInvoices, avgBasket, cashStr, cardStr,
                snap.Products.Count, WebUtility.HtmlEncode(snap.OperatingMode), shopRows.ToString(), grnRows.ToString(), invRows.ToString(), updatedAt, WebUtility.HtmlEncode(snap.DatabaseCatalog));
        }

        /// <summary>
        /// Reads one request line and its headers, rejects requests that fail the token or host
        /// check, and otherwise serves the snapshot. Every path ends in finally, which closes the
        /// client even when reading or writing throws.
        /// </summary>
        private void HandleClient(object data)
        {
            TcpClient client = (TcpClient)data;
            // The 5000 ms limits stop a silent or stalled peer from holding a pool thread
            // indefinitely.
            client.ReceiveTimeout = 5000;
            client.SendTimeout = 5000;
            try
            {
                // The writer uses UTF-8 without a byte-order mark, so the body bytes sent match
                // the UTF-8 byte counts written into the length headers below.
                using (NetworkStream ns = client.GetStream())
                using (StreamReader sr = new StreamReader(ns, Encoding.UTF8))
                using (StreamWriter sw = new StreamWriter(ns, new UTF8Encoding(false)))
                {
                    string requestLine = sr.ReadLine();
                    if (String.IsNullOrEmpty(requestLine)) return;

                    string path = TextTable.TextEntry4();
                    // The path is parsed only when the request line has the expected prefix;
                    // otherwise it keeps its default value.
                    if (requestLine.StartsWith(TextTable.TextEntry273()))
                    {
                        string[] parts = requestLine.Split(' ');
                        if (parts.Length > 1) path = parts[1];
                    }

                    string clientToken = TextTable.TextEntry4();
                    string hostHeader = TextTable.TextEntry4();
                    // This counts header characters, not including line breaks. Once the total
                    // passes 8192, the method returns without any response.
                    int hdrBytes = 0;
                    string hdr;
                    while ((hdr = sr.ReadLine()) != null && hdr.Length > 0)
                    {
                        hdrBytes += hdr.Length;
                        if (hdrBytes > 8192) return;
                        // The value is whatever follows the first 14 characters of the matching
                        // header. The host value below likewise skips the first 7 characters, so
                        // both prefixes must keep those lengths.
                        if (hdr.StartsWith(TextTable.TextEntry274(), StringComparison.OrdinalIgnoreCase)) clientToken = hdr.Substring(14).Trim();
                        if (hdr.StartsWith(TextTable.TextEntry275(), StringComparison.OrdinalIgnoreCase)) hostHeader = hdr.Substring(7).Trim();
                    }

                    // Each expected token is a fixed prefix followed by the Base64 of UTF-8 text
                    // built from another prefix and the loopback value. Two variants are accepted.
                    string primaryOrigin = TextTable.TextEntry276() + Convert.ToBase64String(Encoding.UTF8.GetBytes(TextTable.TextEntry277() + LoopbackIpPattern()));
                    string altOrigin = TextTable.TextEntry276() + Convert.ToBase64String(Encoding.UTF8.GetBytes(TextTable.TextEntry278() + LoopbackIpPattern()));
                    byte[] presented, expectedPrimary, expectedAlt;
                    // Hashing all three values gives 32-byte arrays of equal length, so the loop
                    // below can index them together.
                    using (SHA256 sha = SHA256.Create())
                    {
                        presented = sha.ComputeHash(Encoding.UTF8.GetBytes(clientToken));
                        expectedPrimary = sha.ComputeHash(Encoding.UTF8.GetBytes(primaryOrigin));
                        expectedAlt = sha.ComputeHash(Encoding.UTF8.GetBytes(altOrigin));
                    }
                    int diff1 = 0, diff2 = 0;
                    // Every byte is folded into both difference counters with no early exit. A
                    // counter stays 0 only if the presented hash equals that expected hash.
                    for (int i = 0; i < presented.Length; i++) { diff1 |= presented[i] ^ expectedPrimary[i]; diff2 |= presented[i] ^ expectedAlt[i]; }
                    // The request is rejected when the token matches neither expected value. It is
                    // also rejected when a host header is sent that equals neither accepted host
                    // prefix followed by Port. A missing host header passes the host check.
                    if ((diff1 != 0 && diff2 != 0) || (hostHeader.Length > 0 && hostHeader != TextTable.TextEntry279() + Port && hostHeader != TextTable.TextEntry280() + Port))
                    {
                        sw.Write(TextTable.TextEntry281());
                        sw.Flush();
                        return;
                    }

                    // Without a provider, an empty snapshot is served rather than failing.
                    SyncSnapshot snap = _provider != null ? _provider() : new SyncSnapshot();
                    if (path.StartsWith(TextTable.TextEntry282()) || path.StartsWith(TextTable.TextEntry283()) || path.StartsWith(TextTable.TextEntry284()))
                    {
                        string json = SyncExporter.BuildReportText(snap);
                        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
                        // The length header is the UTF-8 byte count of the body, not its character
                        // count. The two differ once any non-ASCII text appears.
                        sw.Write(TextTable.TextEntry285() + jsonBytes.Length + TextTable.TextEntry286() + json);
                        sw.Flush();
                    }
                    else
                    {
                        string html = RenderDashboard(snap);
                        byte[] bytes = Encoding.UTF8.GetBytes(html);
                        sw.Write(TextTable.TextEntry287() + bytes.Length + TextTable.TextEntry286() + html);
                        sw.Flush();
                    }
                }
            }
            catch { }
            finally { client.Close(); }
        }
    }

    /// <summary>
    /// Runs a main sync cycle on its own thread, woken early by a wait handle, alongside up to five
    /// SyncLoop task loops. It also owns the optional ReportServer. Settings are reloaded on every
    /// cycle, so Emit masks secrets from the most recently loaded configuration.
    /// </summary>
    public class SyncWorker
    {
        private AgentConfig _settings;
        private ReportServer _server;
        private volatile bool _running;
        private EventWaitHandle _wake;
        private Thread _thread;
        private SyncLoop _syncOnceLoop;
        private SyncLoop _licenseLoop;
        private SyncLoop _queryLoop;
        private SyncLoop _backupLoop;
        private SyncLoop _inspectionLoop;
        private Func<AgentConfig, Action<string>, OptionKind> _licenseTask;
        private Func<AgentConfig, Action<string>, OptionKind> _queryTask;
        private Func<AgentConfig, Action<string>, OptionKind> _backupTask;
        private Func<AgentConfig, Action<string>, OptionKind> _inspectionTask;
        private Action<string> _ui;
        private SyncSnapshot _snapshot;
        private readonly Func<AgentConfig> _loadSettings;
        private readonly SyncOrchestrator _orchestrator;
        private readonly Action<SyncStatus> _healthStore;
        private readonly string _wakeEventName;
        private readonly Func<AgentConfig, Action<string>, OptionKind> _syncOnce;
        private int _idleSeconds;
        private string _lastSyncUtc;
        /// <summary>
        /// This lock object is static, so it is shared by every SyncWorker in the process and at
        /// most one sync cycle can run at a time.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>
        /// Chains with a null syncOnce and then assigns all five task delegates. This is the only
        /// constructor that enables the license, query, backup and inspection loops.
        /// </summary>
        public SyncWorker(AgentConfig settings, Action<string> ui = null)
            : this(settings, ui, AgentConfig.Load, new SyncOrchestrator(), SyncSupport.WriteStatusFile, TextTable.TextEntry62(), null)
        {
            _syncOnce = LicenseSync.RunSynchronization;
            _licenseTask = LicenseValidator.TryRunExclusive;
            _queryTask = QueryService.ExecuteWithMutex;
            _backupTask = BackupManager.RunBackup;
            _inspectionTask = DatabaseInspector.SubmitDatabaseReport;
        }

        /// <summary>
        /// Leaves every task delegate null, so Start runs only the main loop and, if enabled, the
        /// local server.
        /// </summary>
        public SyncWorker(AgentConfig settings, Action<string> ui, Func<AgentConfig> loadSettings, SyncOrchestrator orchestrator, Action<SyncStatus> healthStore, string wakeEventName)
            : this(settings, ui, loadSettings, orchestrator, healthStore, wakeEventName, null)
        {
        }

        public SyncWorker(AgentConfig settings, Action<string> ui, Func<AgentConfig> loadSettings, SyncOrchestrator orchestrator, Action<SyncStatus> healthStore, string wakeEventName, Action<AgentConfig, Action<string>> syncOnce)
        {
            // Sets the wait before the first cycle's result replaces it. A run's
            // NextAttemptSeconds, or 60 after a failure, overrides this value.
            _idleSeconds = 300;
            _settings = settings;
            _ui = ui;
            _snapshot = new SyncSnapshot();
            _loadSettings = loadSettings;
            _orchestrator = orchestrator;
            _healthStore = healthStore;
            _wakeEventName = wakeEventName;
            if (syncOnce != null)
            {
                // Adapts a plain action into the task shape, always reporting Completed.
                _syncOnce = delegate(AgentConfig s, Action<string> log) { syncOnce(s, log); return OptionKind.Completed; };
            }
        }

        public SyncSnapshot GetCurrentReport() { return _snapshot; }

        public void Start()
        {
            if (_running) return;
            // The named wake handle is created before _running is set, because RequestSync uses it
            // as soon as _running is true.
            _wake = SyncSupport.CreateWakeHandle(_wakeEventName);
            _running = true;
            if (_settings.EnableLocalServer)
            {
                // A port of 0 or less falls back to 3100.
                int port = _settings.LocalPort > 0 ? _settings.LocalPort : 3100;
                _server = new ReportServer(port, LocalSnapshot);
                _server.Start();
            }
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Start();
            // Each loop gets its own last argument, from 250 for the sync task up to 60000 for
            // backup and inspection. Only loops whose delegate is set are created.
            if (_syncOnce != null)
            {
                _syncOnceLoop = new SyncLoop(_loadSettings, Emit, _syncOnce, 250);
                _syncOnceLoop.Start();
            }
            if (_licenseTask != null)
            {
                _licenseLoop = new SyncLoop(_loadSettings, Emit, _licenseTask, 5000);
                _licenseLoop.Start();
            }
            if (_queryTask != null)
            {
                _queryLoop = new SyncLoop(_loadSettings, Emit, _queryTask, 10000);
                _queryLoop.Start();
            }
            if (_backupTask != null)
            {
                _backupLoop = new SyncLoop(_loadSettings, Emit, _backupTask, 60000);
                _backupLoop.Start();
            }
            if (_inspectionTask != null)
            {
                _inspectionLoop = new SyncLoop(_loadSettings, Emit, _inspectionTask, 60000);
                _inspectionLoop.Start();
            }
        }

        public void Stop()
        {
            _running = false;
            if (_syncOnceLoop != null) _syncOnceLoop.Stop();
            if (_licenseLoop != null) _licenseLoop.Stop();
            if (_queryLoop != null) _queryLoop.Stop();
            if (_backupLoop != null) _backupLoop.Stop();
            if (_inspectionLoop != null) _inspectionLoop.Stop();
            if (_server != null) _server.Stop();
            // Setting the handle cuts short the current wait slice, so Loop sees _running as false
            // at once.
            if (_wake != null) _wake.Set();
            // Waits at most 2000 ms. A sync cycle still running past that is left on its
            // background thread.
            if (_thread != null) _thread.Join(2000);
        }

        /// <summary>
        /// Inside a running worker this sets the local handle. Otherwise it asks SyncSupport to
        /// signal by event name and logs when that returns false.
        /// </summary>
        public bool RequestSync()
        {
            if (_running) { _wake.Set(); return true; }
            bool signalled = SyncSupport.TrySignalWake(_wakeEventName);
            if (!signalled) Emit(TextTable.TextEntry288());
            return signalled;
        }

        private void Loop()
        {
            Emit(TextTable.TextEntry289());
            while (_running)
            {
                try { RunOnceSafely(); }
                catch (Exception ex) { Emit(TextTable.TextEntry290() + ex.GetType().Name); }

                // Waits in slices of at most 30 seconds so _running is rechecked regularly. For
                // example, 75 seconds becomes waits of 30, 30 and 15. A wake signal breaks out
                // early, and a value of 0 or less skips the wait entirely.
                int remaining = _idleSeconds;
                while (_running && remaining > 0)
                {
                    int slice = Math.Min(30, remaining);
                    if (_wake.WaitOne(slice * 1000)) break;
                    remaining -= slice;
                }
            }
            Emit(TextTable.TextEntry291());
        }

        private void RunOnceSafely()
        {
            // TryEnter does not block; a cycle that overlaps a running one is logged and skipped.
            if (!Monitor.TryEnter(_gate)) { Emit(TextTable.TextEntry292()); return; }
            try
            {
                // Settings are reread every cycle, so configuration changes apply without a
                // restart.
                _settings = _loadSettings();
                SyncStatus result = _orchestrator.RunSync(_settings, Emit, PublishHealth);
                _idleSeconds = result.NextAttemptSeconds;
                // Publishing happens by replacing the reference, which the server's provider picks
                // up on its next request.
                _snapshot = CloudExporter.CurrentStatus;
            }
            catch (Exception ex)
            {
                // After any failure the next attempt comes in 60 seconds, and a problem status is
                // published so the health output reflects the failure.
                _idleSeconds = 60;
                Emit(TextTable.TextEntry293() + ex.GetType().Name);
                SyncStatus problem = new SyncStatus();
                problem.State = TextTable.TextEntry294();
                problem.Message = TextTable.TextEntry295();
                problem.NextAttemptSeconds = 60;
                PublishHealth(problem);
            }
            finally { Monitor.Exit(_gate); }
        }

        private void PublishHealth(SyncStatus h)
        {
            // Remembers the last non-empty sync time, so later statuses without one still carry
            // the previous value.
            if (!String.IsNullOrEmpty(h.LastSyncUtc)) _lastSyncUtc = h.LastSyncUtc;
            h.LastSyncUtc = _lastSyncUtc;
            h.UpdatedAtUtc = DateTime.UtcNow.ToString(TextTable.TextEntry296());
            h.ProcessId = Process.GetCurrentProcess().Id;
            // A failing health store is logged rather than thrown, so it cannot end a sync cycle.
            try { _healthStore(h); }
            catch { Emit(TextTable.TextEntry297()); }
        }

        private void Emit(string message)
        {
            // Occurrences of the SQL password and the cloud token are replaced with a mask before
            // any further processing.
            if (!String.IsNullOrEmpty(_settings.SqlPassword)) message = message.Replace(_settings.SqlPassword, TextTable.TextEntry298());
            if (!String.IsNullOrEmpty(_settings.CloudToken)) message = message.Replace(_settings.CloudToken, TextTable.TextEntry298());
            // The pattern replacement runs after masking, and the result is then cut to its first
            // 1024 characters.
            message = Regex.Replace(message ?? TextTable.TextEntry4(), TextTable.TextEntry299(), TextTable.TextEntry300());
            if (message.Length > 1024) message = message.Substring(0, 1024);
            if (_ui != null) _ui(message);
        }

        /// <summary>
        /// Passed to ReportServer as its provider, so each request reads the current _snapshot
        /// field.
        /// </summary>
        private SyncSnapshot LocalSnapshot() { return _snapshot; }
    }

    /// <summary>
    /// Hosts SyncWorker as a Windows service that can be stopped but not paused. The configured
    /// service name is used both as the service name and as the event log source.
    /// </summary>
    public class SyncWindowsService : ServiceBase
    {
        private SyncWorker _worker;

        public SyncWindowsService()
        {
            ServiceName = InstallLocation.Current.Service;
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        /// <summary>
        /// Configuration is loaded once here; the worker then reloads it on every cycle.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            AgentConfig settings = AgentConfig.Load();
            _worker = new SyncWorker(settings, WriteLog);
            _worker.Start();
        }

        protected override void OnStop()
        {
            if (_worker != null) _worker.Stop();
        }

        /// <summary>
        /// Event log failures are swallowed so logging cannot stop the worker.
        /// </summary>
        private static void WriteLog(string message)
        {
            try { EventLog.WriteEntry(InstallLocation.Current.Service, message, EventLogEntryType.Information); }
            catch { }
        }
    }
}
