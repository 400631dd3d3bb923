/*
 * Builds an upload payload from two SQL result sets (shop rows, then grouped sale rows), appends
 * report output, gzip-compresses it and posts it over HTTPS, with one retry for transient network
 * failures. RunSync is the entry point. It takes a named mutex so only one run proceeds at a time,
 * asks the cloud which sources it needs, and runs the linked path
 * (UploadLegacyProductLinkedDatabase), the ReportExporter path, or both. Per-source errors are
 * collected and end in a SyncFailedException. When a linked upload fails, the compressed payload
 * is kept in a DPAPI-protected archive file whose name comes from a hash of the cloud URL and
 * token, which is how CountArchiveFiles finds it. CurrentStatus is shared static state that runs
 * overwrite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using App;

namespace App.Reporting {
public static class CloudExporter {
    /// <summary>
    /// Ceiling on the uncompressed payload, checked in BuildSyncPayload; the compressed ceiling
    /// below is ten times smaller and is checked in CompressBytes.
    /// </summary>
    public const int MaxOutputBytes = 100000000;
    public const int MaxCompressedBytes = 10000000;
    /// <summary>
    /// Shared snapshot read elsewhere; RunSync and the linked upload assign a new object rather
    /// than resetting fields, so a reader holding the old reference keeps the old values.
    /// </summary>
    public static SyncSnapshot CurrentStatus = new SyncSnapshot();
    /// <summary>
    /// Extra entropy for ProtectedData.Protect on archive files; the same bytes are needed to
    /// unprotect them later.
    /// </summary>
    private static readonly byte[] ArchiveEntropy = SecurityHelpers.GetEntropy(TextTable.TextEntry576());
    /// <summary>
    /// Used by the linked path; its result must have at least eight columns laid out as
    /// BuildSyncPayload expects: column 2 an integer invoice count, and columns 4, 5 and 6 net,
    /// cash and card amounts.
    /// </summary>
    public static readonly string SalesQuery = TextTable.TextEntry577();

    /// <summary>
    /// Maps six 4xx codes to fixed messages; any other code, for example 500, falls through to a
    /// message that embeds the number between two fixed parts.
    /// </summary>
    public static string HttpErrorMessage(int statusCode) {
        switch (statusCode) {
        case 429:
            return TextTable.TextEntry502();
        case 413:
            return TextTable.TextEntry503();
        case 409:
            return TextTable.TextEntry504();
        case 403:
            return TextTable.TextEntry505();
        case 401:
            return TextTable.TextEntry506();
        case 400:
            return TextTable.TextEntry507();
        }
        return string.Concat(TextTable.TextEntry500(), statusCode, TextTable.TextEntry501());
    }
    public static bool Enabled {
        get { return true; }
    }
    /// <summary>
    /// Escapes only double quote and backslash with a backslash, and writes each control character
    /// below space as a prefix plus its code in the table's numeric format. All other characters,
    /// non-ASCII included, pass through unchanged, so a"b becomes a\"b between the opening text and
    /// the closing quote.
    /// </summary>
    internal static string JsonString(string value) {
        StringBuilder builder = new StringBuilder(TextTable.TextEntry64());
        foreach (char c in value) {
            if (c == '"' || c == '\\') {
                builder.Append('\\');
                builder.Append(c);
            } else if (c < ' ') {
                builder.Append(TextTable.TextEntry508() + ((int)c).ToString(TextTable.TextEntry509()));
            } else {
                builder.Append(c);
            }
        }
        builder.Append('"');
        return builder.ToString();
    }
    /// <summary>
    /// A NULL in any column aborts the whole payload, with the column name in the message. Numbers
    /// and dates are formatted with the invariant culture, so 12.5m becomes "12.5" whatever the
    /// machine's locale; other types use plain ToString.
    /// </summary>
    private static string JsonValue(IDataRecord record, int index) {
        if (record.IsDBNull(index)) throw new InvalidOperationException(TextTable.TextEntry510() + record.GetName(index));
        IFormattable formattable = record[index] as IFormattable;
        if (formattable == null) return record[index].ToString();
        return formattable.ToString(null, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Both readers must be positioned before their first row, and the shop reader is drained
    /// before the sale reader is touched. The totals in counts are filled in only after the whole
    /// stream has been written, so a throw leaves counts with its shop list and no totals.
    /// </summary>
    public static byte[] BuildSyncPayload(IDataReader shopReader, IDataReader saleReader, out SyncSnapshot counts) {
        counts = new SyncSnapshot();
        decimal net = 0, cash = 0, card = 0;
        long inv = 0;
        int shopRows = 0;
        using (MemoryStream ms = new MemoryStream()) {
            using (StreamWriter sw = new StreamWriter(ms, new UTF8Encoding(false))) {
                sw.Write(TextTable.TextEntry511());
                while (shopReader.Read()) {
                    // The counter is incremented before the check, so the 10,001st shop throws
                    // before anything is written for it.
                    if (++shopRows > 10000) throw new InvalidOperationException(TextTable.TextEntry512());
                    string id = JsonValue(shopReader, 0);
                    string name = JsonValue(shopReader, 1);
                    string code = JsonValue(shopReader, 2);
                    // A comma goes before every element except the first, so no trailing comma is
                    // produced.
                    if (shopRows > 1) sw.Write(',');
                    sw.Write(TextTable.TextEntry497() + JsonString(id) + TextTable.TextEntry36() + JsonString(name) + TextTable.TextEntry36() + JsonString(code) + TextTable.TextEntry255());
                    counts.Shops.Add(new Shop { Id = id, Name = name, Code = code });
                }
                sw.Write(TextTable.TextEntry513());
                int groupCount = 0;
                while (saleReader.Read()) {
                    if (++groupCount > 1000000) throw new InvalidOperationException(TextTable.TextEntry514());
                    if (groupCount > 1) sw.Write(',');
                    sw.Write('[');
                    // Each sale group becomes an eight-element array; only column 2 is written
                    // bare, and the other seven are quoted even when numeric.
                    for (int i = 0; i < 8; i++) {
                        if (i > 0) sw.Write(',');
                        string value = JsonValue(saleReader, i);
                        sw.Write(i == 2 ? value : JsonString(value));
                    }
                    sw.Write(']');
                    // Totals come from the raw column values, not the formatted strings; invoices
                    // accumulate in a long so that summing up to a million groups cannot overflow.
                    inv += Convert.ToInt64(saleReader[2]);
                    net += Convert.ToDecimal(saleReader[4]);
                    cash += Convert.ToDecimal(saleReader[5]);
                    card += Convert.ToDecimal(saleReader[6]);
                    // Stop once the uncompressed ceiling is reached.
                    sw.Flush();
                    // The flush makes ms.Length include what the writer has buffered. Checking
                    // after each group stops an oversized export early instead of after the whole
                    // stream; the check after the footer catches the final size.
                    if (ms.Length > 99999998L) throw new InvalidOperationException(TextTable.TextEntry515());
                }
                sw.Write(TextTable.TextEntry516());
                sw.Flush();
                if (ms.Length > MaxOutputBytes) throw new InvalidOperationException(TextTable.TextEntry517());
                counts.Connected = true;
                counts.TotalNetSalesPKR = (double)net;
                counts.TotalCashPKR = (double)cash;
                counts.TotalCardPKR = (double)card;
                // checked throws OverflowException if the invoice total exceeds int.MaxValue,
                // rather than wrapping to a negative count.
                counts.TotalInvoices = checked((int)inv);
                // The division is done in decimal and then converted, for example 1500 net over 3
                // invoices gives 500; zero invoices yields 0 instead of a divide-by-zero
                // exception.
                counts.AverageBasketPKR = inv == 0 ? 0 : (double)(net / inv);
                counts.OperatingMode = TextTable.TextEntry518();
                return ms.ToArray();
            }
        }
    }
    public static byte[] CompressBytes(byte[] data) {
        using (MemoryStream ms = new MemoryStream()) {
            // leaveOpen keeps ms usable after the gzip stream is disposed; disposal writes the
            // final block, so the length check below sees the full compressed size.
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(data, 0, data.Length);
            if (ms.Length > MaxCompressedBytes) throw new InvalidOperationException(TextTable.TextEntry519());
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Returns false, without throwing, when another run holds the mutex, when the configuration
    /// cannot sync, or when the cloud requests neither source. It throws when the status request
    /// fails or when any source fails, and returns true only when every requested source succeeded.
    /// </summary>
    public static bool RunSync(AgentConfig configuration, Action<string> status) {
        using (Mutex mutex = SecurityHelpers.CreateMutex(TextTable.TextEntry520())) {
            bool ownsMutex = false;
            try {
                // WaitOne(0) does not wait. AbandonedMutexException means the previous holder
                // exited without releasing the mutex; ownership still passes to this thread, so it
                // counts as owned.
                try { ownsMutex = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { ownsMutex = true; }
                if (!ownsMutex) { status(TextTable.TextEntry521()); return false; }
                if (!configuration.CanSyncToCloud()) { status(TextTable.TextEntry522()); return false; }
                Dictionary<string, object> statusJson;
                string cloudStatusError;
                if (!ApiClient.PostJson(TextTable.TextEntry448(), configuration.CloudToken, new EmailOnly<string>(configuration.CustomerEmail), out statusJson, out cloudStatusError))
                    throw new InvalidOperationException(TextTable.TextEntry523() + cloudStatusError);

                // These two flags from the cloud's status reply decide which sources run below.
                bool needsLinked = ReportSelectionForm.HasReportAccess(statusJson, TextTable.TextEntry6());
                bool needsShared = ReportSelectionForm.HasReportAccess(statusJson, TextTable.TextEntry315());
                if (needsLinked || needsShared) {
                    status(TextTable.TextEntry524() + (needsLinked && needsShared ? TextTable.TextEntry527() : (needsLinked ? TextTable.TextEntry526() : TextTable.TextEntry525())));
                }
                if (!needsLinked && !needsShared) {
                    status(TextTable.TextEntry528());
                    CurrentStatus.CloudStatus = TextTable.TextEntry529();
                    ApiClient.PostAccountEvent(configuration, TextTable.TextEntry530(), TextTable.TextEntry4());
                    return false;
                }
                ApiClient.PostAccountEvent(configuration, TextTable.TextEntry531(), TextTable.TextEntry4());
                List<string> sourceErrorDetails = new List<string>();
                string lastCategorizedError = TextTable.TextEntry4();
                // When only the shared source runs, status is reset here; otherwise the linked
                // upload replaces CurrentStatus with its own snapshot.
                if (!needsLinked) {
                    SyncSnapshot snapshot = new SyncSnapshot();
                    snapshot.DatabaseCatalog = configuration.DatabaseName;
                    snapshot.OperatingMode = TextTable.TextEntry532();
                    CurrentStatus = snapshot;
                }
                // Attempt 0 maps to source 1 (ReportExporter) and attempt 1 to source 0 (linked).
                // Each requested source runs once, even if the other one failed.
                for (int attempt = 0; attempt < 2; attempt++) {
                    int currentSource = attempt == 0 ? 1 : 0;
                    if (currentSource == 0 && !needsLinked) continue;
                    if (currentSource == 1 && !needsShared) continue;
                    try {
                        if (currentSource == 0) UploadLegacyProductLinkedDatabase(configuration, status);
                        else ReportExporter.UploadCompatibleDatabase(configuration, status);
                    } catch (Exception ex) {
                        SqlException sqlX = ex as SqlException;
                        // SQL errors 207 and 208 (invalid column or object name in SQL Server) get
                        // one category and other SQL errors another. ArchiveStoredException shares
                        // a category with messages containing one marker text. Only the last
                        // failure's category is reported.
                        lastCategorizedError = sqlX != null ? (sqlX.Number == 207 || sqlX.Number == 208 ? TextTable.TextEntry539() : TextTable.TextEntry538()) : (ex is ArchiveStoredException ? TextTable.TextEntry536() : (ex.Message.Contains(TextTable.TextEntry533()) ? TextTable.TextEntry537() : (ex.Message.Contains(TextTable.TextEntry534()) ? TextTable.TextEntry536() : TextTable.TextEntry535())));
                        sourceErrorDetails.Add((currentSource == 0 ? TextTable.TextEntry541() : TextTable.TextEntry540()) + SecurityHelpers.DescribeError(ex));
                        status(sourceErrorDetails[sourceErrorDetails.Count - 1]);
                    }
                }
                // A single source error fails the whole run, even if the other source uploaded
                // successfully.
                if (sourceErrorDetails.Count > 0) {
                    CurrentStatus.CloudStatus = TextTable.TextEntry542() + string.Join(TextTable.TextEntry543(), sourceErrorDetails.ToArray());
                    ApiClient.PostAccountEvent(configuration, TextTable.TextEntry544(), lastCategorizedError);
                    throw new SyncFailedException(sourceErrorDetails.ToArray());
                }
                CurrentStatus.Connected = true;
                CurrentStatus.CloudStatus = TextTable.TextEntry545();
                if (needsShared && needsLinked) CurrentStatus.OperatingMode = TextTable.TextEntry546();
                return true;
            } finally {
                // ReleaseMutex throws when called by a thread that does not own the mutex, so
                // release happens only after a successful acquire.
                if (ownsMutex) mutex.ReleaseMutex();
            }
        }
    }
    /// <summary>
    /// Runs a preparation command, then does every read inside one serializable transaction: a
    /// count check, the shop list, the sales stream and the rewritten report query. It compresses
    /// and uploads after the connection is closed; when the upload fails, it archives the payload
    /// and throws ArchiveStoredException.
    /// </summary>
    private static void UploadLegacyProductLinkedDatabase(AgentConfig configuration, Action<string> status) {
        status(TextTable.TextEntry547());
        byte[] payload;
        SyncSnapshot snapshot;
        using (SqlConnection connection = new SqlConnection(SyncExporter.BuildConnectionString(configuration))) {
            connection.Open();
            using (SqlCommand prepare = new SqlCommand(TextTable.TextEntry548(), connection)) {
                prepare.ExecuteNonQuery();
            }
            // Serializable isolation keeps range locks until commit, so the shops, sales and
            // report reads all see one consistent set of rows.
            using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                using (SqlCommand check = new SqlCommand(TextTable.TextEntry549(), connection, transaction)) {
                    check.CommandTimeout = 120;
                    // Any positive count aborts before anything is read or uploaded.
                    if (Convert.ToInt64(check.ExecuteScalar()) > 0L) throw new InvalidOperationException(TextTable.TextEntry550());
                }
                // Shops are buffered into a DataTable so that only one SqlDataReader is open on
                // the connection while the sales reader streams.
                DataTable shops = new DataTable();
                using (SqlCommand shopCommand = new SqlCommand(TextTable.TextEntry551(), connection, transaction)) {
                    shopCommand.CommandTimeout = 120;
                    using (SqlDataReader shopRows = shopCommand.ExecuteReader()) {
                        shops.Load(shopRows);
                    }
                }
                using (SqlCommand salesCommand = new SqlCommand(SalesQuery, connection, transaction)) {
                    salesCommand.CommandTimeout = 120;
                    using (IDataReader shopReader = shops.CreateDataReader()) {
                        using (SqlDataReader salesReader = salesCommand.ExecuteReader()) {
                            payload = BuildSyncPayload(shopReader, salesReader, out snapshot);
                        }
                    }
                }
                // The report is built last and receives the sales payload, so its result replaces
                // payload as the bytes that get uploaded.
                string reportSql = ReportExporter.RewriteSection(ReportBuilder.ReportQuery, connection, transaction, status);
                status(TextTable.TextEntry552());
                using (SqlCommand reportCommand = new SqlCommand(reportSql, connection, transaction)) {
                    reportCommand.CommandTimeout = 120;
                    using (SqlDataReader reportReader = reportCommand.ExecuteReader()) {
                        payload = ReportBuilder.BuildReportFile(payload, reportReader);
                    }
                }
                transaction.Commit();
            }
        }
        byte[] compressed = CompressBytes(payload);
        // The new snapshot is published before the upload, so status reflects this export even
        // when the upload fails.
        CurrentStatus = snapshot;
        snapshot.DatabaseCatalog = configuration.DatabaseName;
        status(string.Format(CultureInfo.InvariantCulture, TextTable.TextEntry553(), snapshot.Shops.Count, snapshot.TotalInvoices, payload.Length / 1e6, compressed.Length / 1e6));
        // The path is computed before uploading so that a success can remove an archive left by an
        // earlier failed run.
        string archivePath = BuildArchivePath(configuration, TextTable.TextEntry6(), AgentConfig.GetDataDirectory());
        if (!configuration.CanSyncToCloud()) throw new InvalidOperationException(TextTable.TextEntry554());
        status(TextTable.TextEntry555());
        string uploadError;
        if (UploadPayload(configuration, compressed, out uploadError)) {
            // The upload succeeded, so any archive left by an earlier failed run is no longer
            // needed.
            if (File.Exists(archivePath)) File.Delete(archivePath);
            snapshot.CloudStatus = TextTable.TextEntry545();
            status(TextTable.TextEntry556());
            return;
        }
        // LocalMachine scope lets any account on this machine unprotect the file with the same
        // entropy, but not another machine.
        byte[] protectedBytes = ProtectedData.Protect(compressed, ArchiveEntropy, DataProtectionScope.LocalMachine);
        string tempPath = archivePath + TextTable.TextEntry88();
        // Writing to a temporary file and then replacing or moving it means the archive path never
        // holds a half-written file.
        File.WriteAllBytes(tempPath, protectedBytes);
        if (File.Exists(archivePath)) File.Replace(tempPath, archivePath, null);
        else File.Move(tempPath, archivePath);
        snapshot.CloudStatus = TextTable.TextEntry542() + uploadError;
        throw new ArchiveStoredException(uploadError);
    }
    /// <summary>
    /// The SHA-256 input is the URL plus separator text plus the token, so the same account and
    /// endpoint always give the same file name without the token appearing in it. The hex text from
    /// BitConverter has its separator text removed and is cut to 16 characters.
    /// </summary>
    internal static string BuildArchivePath(AgentConfig configuration, string kind, string directory) {
        byte[] hash;
        using (SHA256 sha = SHA256.Create()) {
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(configuration.CloudUrl + TextTable.TextEntry557() + configuration.CloudToken));
        }
        string fileName = string.Concat(TextTable.TextEntry558(), kind, TextTable.TextEntry383(), BitConverter.ToString(hash).Replace(TextTable.TextEntry383(), TextTable.TextEntry4()).Substring(0, 16), TextTable.TextEntry92());
        return Path.Combine(directory, fileName);
    }
    public static int CountPendingFiles(AgentConfig configuration) {
        if (configuration == null || !configuration.CanSyncToCloud()) return 0;
        return CountArchiveFiles(configuration, AgentConfig.GetDataDirectory());
    }
    public static int CountArchiveFiles(AgentConfig configuration, string directory) {
        if (configuration == null || !configuration.CanSyncToCloud()) return 0;
        // At most two archives can exist, one per kind, so the result is 0, 1 or 2.
        return (File.Exists(BuildArchivePath(configuration, TextTable.TextEntry6(), directory)) ? 1 : 0) + (File.Exists(BuildArchivePath(configuration, TextTable.TextEntry315(), directory)) ? 1 : 0);
    }
    private static bool UploadPayload(AgentConfig configuration, byte[] payload, out string error) {
        return UploadTo(configuration, TextTable.TextEntry559(), payload, out error);
    }
    /// <summary>
    /// Rejects any URL that TryParseHttpsUrl refuses. SecurityProtocol is process-wide, so forcing
    /// TLS 1.2 affects every later request in the process. A factory is passed in because an
    /// HttpWebRequest cannot be sent twice, so each retry needs a fresh one.
    /// </summary>
    internal static bool UploadTo(AgentConfig configuration, string requestPath, byte[] payload, out string error) {
        error = TextTable.TextEntry4();
        Uri baseUri;
        if (!AgentConfig.TryParseHttpsUrl(configuration.CloudUrl, out baseUri)) {
            error = TextTable.TextEntry560();
            return false;
        }
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        return PostWithRetry(() => {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, requestPath));
            request.Headers.Add(TextTable.TextEntry102(), TextTable.TextEntry103() + configuration.CloudToken);
            request.Headers.Add(TextTable.TextEntry1439(), configuration.CustomerEmail);
            return request;
        }, payload, out error);
    }
    /// <summary>
    /// Makes at most two attempts. An HTTP error response returns at once without retry. Transient
    /// network statuses and any IOException are retried once, and every other exception fails
    /// immediately. The stage string records which step failed so the error message can name it.
    /// </summary>
    internal static bool PostWithRetry(Func<HttpWebRequest> createRequest, byte[] body, out string error) {
        error = TextTable.TextEntry4();
        for (int attempt = 0; attempt < 2; attempt++) {
            HttpWebRequest request = null;
            string stage = TextTable.TextEntry561();
            try {
                request = createRequest();
                request.ConnectionGroupName = TextTable.TextEntry562();
                request.KeepAlive = false;
                // With buffering off, the body streams directly and ContentLength must be set
                // before GetRequestStream.
                request.AllowWriteStreamBuffering = false;
                request.ServicePoint.Expect100Continue = false;
                request.Method = TextTable.TextEntry100();
                request.ContentType = TextTable.TextEntry563();
                request.ContentLength = body.Length;
                // A redirect is not followed; its status is not OK, so it fails at the response
                // check below.
                request.AllowAutoRedirect = false;
                request.Timeout = 90000;
                request.ReadWriteTimeout = 90000;
                stage = TextTable.TextEntry564();
                using (Stream requestStream = request.GetRequestStream()) {
                    requestStream.Write(body, 0, body.Length);
                }
                stage = TextTable.TextEntry565();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                        stage = TextTable.TextEntry566();
                        string responseText = reader.ReadToEnd();
                        // Success needs both status 200 and a body matching the pattern; anything
                        // else throws into the general catch and is not retried.
                        if (response.StatusCode != HttpStatusCode.OK || !Regex.IsMatch(responseText, TextTable.TextEntry567())) {
                            throw new InvalidOperationException(TextTable.TextEntry568());
                        }
                    }
                }
                return true;
            } catch (WebException ex) {
                // The server answered with an error status, so there is no retry; the response is
                // disposed after its code is mapped.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null) {
                    using (errorResponse) {
                        error = HttpErrorMessage((int)errorResponse.StatusCode);
                    }
                    return false;
                }
                bool transient = ex.Status == WebExceptionStatus.SendFailure || ex.Status == WebExceptionStatus.ReceiveFailure || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure || ex.Status == WebExceptionStatus.Timeout;
                // The finally block still aborts this request before the retry begins.
                if (attempt == 0 && transient) continue;
                error = string.Concat(TextTable.TextEntry569(), stage, TextTable.TextEntry570(), ex.Status, TextTable.TextEntry571());
                return false;
            } catch (IOException ex) {
                if (attempt == 0) continue;
                error = string.Concat(TextTable.TextEntry572(), stage, TextTable.TextEntry573(), ex.HResult.ToString(TextTable.TextEntry574(), CultureInfo.InvariantCulture), TextTable.TextEntry575());
                return false;
            } catch (Exception ex) {
                error = SecurityHelpers.DescribeError(ex);
                return false;
            } finally {
                // Abort runs on every path, success included, so the connection never stays
                // pooled, which matches KeepAlive being off.
                if (request != null) request.Abort();
            }
        }
        // The second attempt never continues, so the loop returns before here; this line satisfies
        // C#'s rule that every path returns a value.
        return false;
    }
    /// <summary>
    /// ArchivePath holds the upload error detail with fixed text appended, while the exception
    /// message itself is fixed.
    /// </summary>
    internal sealed class ArchiveStoredException : InvalidOperationException {
        internal readonly string ArchivePath;
        internal ArchiveStoredException(string detail) : base(TextTable.TextEntry1436()) {
            ArchivePath = detail + TextTable.TextEntry1437();
        }
    }
    internal sealed class SyncFailedException : InvalidOperationException {
        internal readonly string ErrorSummary;
        internal SyncFailedException(string[] errors) : base(TextTable.TextEntry1438()) {
            // Joined with the same separator RunSync uses for CurrentStatus, so both show the same
            // per-source list.
            ErrorSummary = string.Join(TextTable.TextEntry543(), errors);
        }
    }
}
}
