/*
 * Reads shops, products, inventory, sales and related rows from a SQL Server database through
 * System.Data.SqlClient, and either sends them onward in batches or gathers them into an in-memory
 * snapshot and a text report. ResolveDataSource first normalises the server name, which it can
 * match against instance names found in the local registry. BuildConnectionString then turns the
 * settings into an encrypted connection string, and TryTestConnection, LoadSnapshot and RunSync
 * all use it. RunSync calls the Export methods in a fixed order over one open connection. Every
 * exporter except ExportShops pages through rows after a cursor held in the shared SyncCheckpoint
 * and hands each page to SendBatch, which posts it with HttpPoster or queues it with PendingQueue.
 * When CloudExporter.Enabled is set, LoadSnapshot and RunSync hand off to CloudExporter and skip
 * the database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using Microsoft.Win32;
using System.Data.SqlClient;

namespace App.Reporting
{
    /// <summary>
    /// Every member is static, so all state lives in the AgentConfig, SyncCheckpoint and
    /// SyncSnapshot objects that are passed in or returned.
    /// </summary>
    public class SyncExporter
    {
        /// <summary>
        /// Resolves against the instance names currently in the local registry. The registry is
        /// read again on every call, including each call from BuildConnectionString and from the
        /// error path of TryTestConnection.
        /// </summary>
        public static string ResolveDataSource(string server)
        {
            return ResolveDataSource(server, GetLocalInstanceNames());
        }
        /// <summary>
        /// Collects the value names under the TextEntry106 subkey of HKEY_LOCAL_MACHINE, first in
        /// the 64-bit registry view and then in the 32-bit view. A name present in both views is
        /// added twice, but the result is only used for case-insensitive equality, so duplicates do
        /// not change the outcome. A missing subkey contributes nothing. Any exception while
        /// opening or reading one view is swallowed, so the other view is still tried; if neither
        /// view is readable the result is an empty array.
        /// </summary>
        private static string[] GetLocalInstanceNames()
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            Microsoft.Win32.RegistryKey baseKey;
            Microsoft.Win32.RegistryKey instanceKey;
            // The order of the views only affects the order of names in the result, not which name
            // ResolveDataSource matches.
            Microsoft.Win32.RegistryView[] views = new Microsoft.Win32.RegistryView[2];
            views[0] = Microsoft.Win32.RegistryView.Registry64;
            views[1] = Microsoft.Win32.RegistryView.Registry32;
            foreach (Microsoft.Win32.RegistryView view in views)
            {
                try
                {
                    // baseKey is assigned before the inner try, so the finally below only runs for
                    // a key that was actually opened; a throw here goes straight to the empty
                    // catch.
                    baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                    try
                    {
                        // OpenSubKey with only a path opens the key read-only, which is all that
                        // listing value names needs.
                        instanceKey = baseKey.OpenSubKey(TextTable.TextEntry106());
                        try
                        {
                            // OpenSubKey returns null when the subkey does not exist, which simply
                            // skips this view.
                            if (instanceKey != null)
                            {
                                names.AddRange(instanceKey.GetValueNames());
                            }
                        }
                        finally
                        {
                            if (instanceKey != null)
                            {
                                instanceKey.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (baseKey != null)
                        {
                            baseKey.Dispose();
                        }
                    }
                }
                catch
                {
                }
            }
            // Returns a new array each call, so callers may keep or change it without affecting
            // later lookups.
            return names.ToArray();
        }
        /// <summary>
        /// Turns a user-typed server into a DataSource value by checking cases in a fixed order,
        /// where the first match wins. Null, empty or whitespace-only input gives TextEntry4. Input
        /// starting with either of two prefixes is re-prefixed. Input containing TextEntry109 or
        /// TextEntry110 keeps its text with slashes normalised. A set of fixed forms passes
        /// through. A name equal to a known instance is prefixed, or mapped when it equals
        /// TextEntry117. Anything else comes back trimmed.
        /// </summary>
        public static string ResolveDataSource(string server, string[] knownInstances)
        {
            if (string.IsNullOrEmpty(server))
            {
                return TextTable.TextEntry4();
            }
            // Trimming before every check means surrounding spaces never affect which case is
            // chosen, and the trimmed value is what the pass-through cases return.
            string trimmed = server.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return TextTable.TextEntry4();
            }
            if (trimmed.StartsWith(TextTable.TextEntry107()) || trimmed.StartsWith(TextTable.TextEntry108()))
            {
                // Substring(2) drops the first two characters of the trimmed input, whichever
                // prefix matched. TrimStart then removes any further run of backslashes or forward
                // slashes, and TextEntry107 is put back in front. Extra separators after the
                // prefix therefore collapse, and the part after TextEntry107 never starts with a
                // slash.
                return TextTable.TextEntry107() + trimmed.Substring(2).TrimStart(new char[] { '\\', '/' });
            }
            if (trimmed.Contains(TextTable.TextEntry109()) || trimmed.Contains(TextTable.TextEntry110()))
            {
                // Only forward slashes are rewritten. Backslashes already present stay, so mixed
                // separators end up uniform.
                return trimmed.Replace('/', '\\');
            }
            // Inputs containing TextEntry36 or TextEntry111, or equal ignoring case to one of four
            // fixed entries, are returned unchanged. This check comes after the slash cases, so an
            // input that also contains TextEntry109 or TextEntry110 is handled above and never
            // reaches it.
            if (trimmed.Contains(TextTable.TextEntry36()) || trimmed.Contains(TextTable.TextEntry111()) || trimmed.Equals(TextTable.TextEntry112(), System.StringComparison.OrdinalIgnoreCase) || trimmed.Equals(TextTable.TextEntry113(), System.StringComparison.OrdinalIgnoreCase) || trimmed.Equals(TextTable.TextEntry114(), System.StringComparison.OrdinalIgnoreCase) || trimmed.Equals(TextTable.TextEntry115(), System.StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
            // TextEntry116 gets the TextEntry107 prefix without consulting the known instances, so
            // it resolves the same way even when the registry lists nothing.
            if (trimmed.Equals(TextTable.TextEntry116(), System.StringComparison.OrdinalIgnoreCase))
            {
                return TextTable.TextEntry107() + trimmed;
            }
            // A null list is treated as empty, so callers passing null get the plain trimmed name
            // back unless an earlier rule matched.
            string[] instances = knownInstances ?? new string[0];
            for (int index = 0; index < instances.Length; index++)
            {
                string instance = instances[index];
                // The comparison is ordinal and case-insensitive, so a name typed in any letter
                // case matches the registry entry. The typed spelling, not the registry spelling,
                // goes into the result.
                if (trimmed.Equals(instance, System.StringComparison.OrdinalIgnoreCase))
                {
                    // A matched TextEntry117 maps to TextEntry112, one of the forms passed through
                    // unchanged above. Every other matched instance gets the TextEntry107 prefix.
                    return (trimmed.Equals(TextTable.TextEntry117(), System.StringComparison.OrdinalIgnoreCase)) ? TextTable.TextEntry112() : (TextTable.TextEntry107() + trimmed);
                }
            }
            // Names that no rule recognises pass through trimmed but otherwise untouched.
            return trimmed;
        }
        /// <summary>
        /// Fails fast, using the config's own missing-setting text as the exception message.
        /// Callers must either check GetMissingSettingMessage first, as TryTestConnection does, or
        /// handle InvalidOperationException.
        /// </summary>
        public static string BuildConnectionString(AgentConfig config)
        {
            string missing = config.GetMissingSettingMessage();
            if (missing.Length > 0)
            {
                throw new System.InvalidOperationException(missing);
            }
            System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            // ResolveDataSource reads the registry here, so building a connection string touches
            // HKEY_LOCAL_MACHINE every time.
            builder.DataSource = SyncExporter.ResolveDataSource(config.ServerInstance);
            // The builder's InitialCatalog setter rejects null, so a null database name is
            // replaced by TextEntry4 before assignment.
            builder.InitialCatalog = ((config.DatabaseName ?? TextTable.TextEntry4()));
            // ConnectTimeout is in seconds. It bounds how long Open waits, not how long each
            // command runs.
            builder.ConnectTimeout = 15;
            // Encryption is always requested. Whether the server certificate is validated depends
            // on TrustServerCertificate from the config.
            builder.Encrypt = true;
            builder.TrustServerCertificate = config.TrustServerCertificate;
            // Exactly one authentication mode is set. Integrated security ignores the SQL username
            // and password, and the SQL branch explicitly turns integrated security off so the
            // credentials are used.
            if (config.UseWindowsAuth)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = config.SqlUsername;
                builder.Password = config.SqlPassword;
            }
            return builder.ConnectionString;
        }
        /// <summary>
        /// Reports incomplete settings as a false return with the missing-setting text, instead of
        /// the exception BuildConnectionString would throw. On success, message is formatted from
        /// the connected catalog, a table count, a sales count and an optional mismatch note. Any
        /// exception while building the string, opening the connection or running the first two
        /// queries becomes a false return with a message built from DescribeError and the resolved
        /// data source.
        /// </summary>
        public static bool TryTestConnection(AgentConfig config, out string message)
        {
            // This is checked here as well as inside BuildConnectionString so that incomplete
            // settings give false instead of reaching the outer catch as an exception.
            message = config.GetMissingSettingMessage();
            if (message.Length > 0)
            {
                return false;
            }
            try
            {
                string connectionString = SyncExporter.BuildConnectionString(config);
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    // Open waits at most the 15-second ConnectTimeout set in BuildConnectionString
                    // before throwing into the outer catch.
                    connection.Open();
                    string catalog = TextTable.TextEntry4();
                    using (System.Data.SqlClient.SqlCommand catalogCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry118(), connection))
                    {
                        // ExecuteScalar returns the first column of the first row.
                        // Convert.ToString turns a null or DBNull result into an empty string, so
                        // catalog stays non-null for the comparison below.
                        catalog = System.Convert.ToString(catalogCommand.ExecuteScalar());
                    }
                    int tableCount = 0;
                    using (System.Data.SqlClient.SqlCommand tableCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry119(), connection))
                    {
                        // Unlike the sales count, a failure here is not caught locally. It sends
                        // control to the outer catch and fails the whole test.
                        tableCount = System.Convert.ToInt32(tableCommand.ExecuteScalar());
                    }
                    int salesCount = 0;
                    // The sales query is optional: if it throws, salesCount stays 0 and the test
                    // still succeeds.
                    try
                    {
                        using (System.Data.SqlClient.SqlCommand salesCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry120(), connection))
                        {
                            salesCount = System.Convert.ToInt32(salesCommand.ExecuteScalar());
                        }
                    }
                    catch
                    {
                    }
                    string mismatch = TextTable.TextEntry4();
                    // A mismatch note is produced only when a database name is configured and the
                    // connected catalog differs from it ignoring case. For example, catalog Main
                    // against configured main gives no note, while catalog Main against configured
                    // Store gives a note with Main first and Store second.
                    if (!string.IsNullOrEmpty(config.DatabaseName) && !catalog.Equals(config.DatabaseName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        mismatch = string.Format(TextTable.TextEntry121(), catalog, config.DatabaseName);
                    }
                    // The test counts as passed even with a mismatch; the note is only folded into
                    // the message.
                    message = string.Format(TextTable.TextEntry122(), catalog, tableCount, salesCount, mismatch);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // ResolveDataSource is evaluated again here, re-reading the registry, so the
                // message names the data source form that was used for the attempt.
                message = TextTable.TextEntry123() + SecurityHelpers.DescribeError(ex) + TextTable.TextEntry124() + SyncExporter.ResolveDataSource(config.ServerInstance) + TextTable.TextEntry125();
                return false;
            }
        }
        /// <summary>
        /// Returns CloudExporter.CurrentStatus directly when CloudExporter.Enabled is set, with no
        /// database work. Otherwise, failures to build the connection string or open the connection
        /// propagate to the caller. Once the connection is open, each section runs its own query
        /// inside its own try/catch, so a failing query leaves only that part empty or zero and
        /// later sections still load. Rows read before a failure within a section are kept, so a
        /// section can be partly filled.
        /// </summary>
        public static SyncSnapshot LoadSnapshot(AgentConfig config)
        {
            if (CloudExporter.Enabled)
            {
                return CloudExporter.CurrentStatus;
            }
            // The snapshot exists before the connection is built, but it is not returned if
            // building or opening fails, because those exceptions leave the method.
            SyncSnapshot snapshot = new SyncSnapshot();
            string connectionString = SyncExporter.BuildConnectionString(config);
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                connection.Open();
                // Connected is set only after Open succeeds, so any snapshot returned from this
                // path has it true.
                snapshot.Connected = true;
                try
                {
                    using (System.Data.SqlClient.SqlCommand catalogCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry118(), connection))
                    {
                        snapshot.DatabaseCatalog = System.Convert.ToString(catalogCommand.ExecuteScalar());
                    }
                }
                catch
                {
                }
                try
                {
                    // This is the same TextEntry126 statement that ExportShops sends, so the
                    // snapshot and the export read the same shop rows.
                    using (System.Data.SqlClient.SqlCommand shopCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry126(), connection))
                    {
                        using (System.Data.SqlClient.SqlDataReader shopReader = shopCommand.ExecuteReader())
                        {
                            while (shopReader.Read())
                            {
                                Shop shop = new Shop();
                                shop.Id = shopReader[TextTable.TextEntry127()].ToString();
                                shop.Name = shopReader[TextTable.TextEntry128()].ToString();
                                // Code falls back to TextEntry130 followed by the shop id when the
                                // column is DBNull or its text is empty. For example, id 7 with no
                                // code gives TextEntry130 followed by 7.
                                shop.Code = ((shopReader[TextTable.TextEntry129()] != System.DBNull.Value) && !string.IsNullOrEmpty(shopReader[TextTable.TextEntry129()].ToString())) ? shopReader[TextTable.TextEntry129()].ToString() : (TextTable.TextEntry130() + shopReader[TextTable.TextEntry127()]);
                                snapshot.Shops.Add(shop);
                            }
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    using (System.Data.SqlClient.SqlCommand productCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry131(), connection))
                    {
                        using (System.Data.SqlClient.SqlDataReader productReader = productCommand.ExecuteReader())
                        {
                            while (productReader.Read())
                            {
                                Product product = new Product();
                                product.Id = productReader[TextTable.TextEntry132()].ToString();
                                product.Code = productReader[TextTable.TextEntry133()].ToString();
                                product.Name = productReader[TextTable.TextEntry134()].ToString();
                                product.AvgCost = System.Convert.ToDouble(productReader[TextTable.TextEntry135()]);
                                snapshot.Products.Add(product);
                            }
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    using (System.Data.SqlClient.SqlCommand inventoryCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry136(), connection))
                    {
                        using (System.Data.SqlClient.SqlDataReader inventoryReader = inventoryCommand.ExecuteReader())
                        {
                            while (inventoryReader.Read())
                            {
                                InventoryItem item = new InventoryItem();
                                item.InventoryId = inventoryReader[TextTable.TextEntry137()].ToString();
                                item.ShopId = inventoryReader[TextTable.TextEntry127()].ToString();
                                item.ProductId = inventoryReader[TextTable.TextEntry138()].ToString();
                                // A DBNull quantity or closing value throws here and stops the
                                // inventory section at this row.
                                item.Quantity = System.Convert.ToDouble(inventoryReader[TextTable.TextEntry139()]);
                                item.ClosingInv = System.Convert.ToDouble(inventoryReader[TextTable.TextEntry140()]);
                                snapshot.Inventory.Add(item);
                            }
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    using (System.Data.SqlClient.SqlCommand receiptCommand = new System.Data.SqlClient.SqlCommand(TextTable.TextEntry141(), connection))
                    {
                        using (System.Data.SqlClient.SqlDataReader receiptReader = receiptCommand.ExecuteReader())
                        {
                            while (receiptReader.Read())
                            {
                                GoodsReceipt receipt = new GoodsReceipt();
                                receipt.RefNo = receiptReader[TextTable.TextEntry142()].ToString();
                                receipt.Date = receiptReader[TextTable.TextEntry143()].ToString();
                                // ProductCode and ShopCode are built by putting fixed table
                                // entries in front of raw column values, not read as stored codes.
                                receipt.ProductCode = TextTable.TextEntry144() + receiptReader[TextTable.TextEntry145()];
                                receipt.Amount = System.Convert.ToDouble(receiptReader[TextTable.TextEntry146()]);
                                receipt.ShopCode = TextTable.TextEntry147() + receiptReader[TextTable.TextEntry127()];
                                snapshot.GRNRecords.Add(receipt);
                            }
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    string totalsSql = TextTable.TextEntry148();
                    using (System.Data.SqlClient.SqlCommand totalsCommand = new System.Data.SqlClient.SqlCommand(totalsSql, connection))
                    {
                        using (System.Data.SqlClient.SqlDataReader totalsReader = totalsCommand.ExecuteReader())
                        {
                            // Only the first row is read. With no row, every total keeps the value
                            // the new snapshot started with.
                            if (totalsReader.Read())
                            {
                                snapshot.TotalInvoices = System.Convert.ToInt32(totalsReader[TextTable.TextEntry149()]);
                                snapshot.TotalNetSalesPKR = System.Convert.ToDouble(totalsReader[TextTable.TextEntry150()]);
                                snapshot.TotalCashPKR = System.Convert.ToDouble(totalsReader[TextTable.TextEntry151()]);
                                snapshot.TotalCardPKR = System.Convert.ToDouble(totalsReader[TextTable.TextEntry152()]);
                                // The guard stops a zero invoice count from producing NaN or
                                // infinity in the double division. For example, net sales 12000
                                // over 8 invoices gives an average of 1500, while 0 invoices
                                // leaves the average untouched.
                                if (snapshot.TotalInvoices > 0)
                                {
                                    snapshot.AverageBasketPKR = snapshot.TotalNetSalesPKR / snapshot.TotalInvoices;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    string invoiceSql = TextTable.TextEntry153();
                    using (System.Data.SqlClient.SqlCommand invoiceCommand = new System.Data.SqlClient.SqlCommand(invoiceSql, connection))
                    {
                        using (System.Data.SqlClient.SqlDataReader invoiceReader = invoiceCommand.ExecuteReader())
                        {
                            while (invoiceReader.Read())
                            {
                                Invoice invoice = new Invoice();
                                invoice.SaleId = invoiceReader[TextTable.TextEntry154()].ToString();
                                invoice.ShopId = invoiceReader[TextTable.TextEntry127()].ToString();
                                invoice.SaleDate = invoiceReader[TextTable.TextEntry155()].ToString();
                                invoice.InvoiceNo = invoiceReader[TextTable.TextEntry142()].ToString();
                                invoice.GrossAmountPKR = System.Convert.ToDouble(invoiceReader[TextTable.TextEntry156()]);
                                invoice.NetAmountPKR = System.Convert.ToDouble(invoiceReader[TextTable.TextEntry157()]);
                                invoice.CashPKR = System.Convert.ToDouble(invoiceReader[TextTable.TextEntry158()]);
                                invoice.CardPKR = System.Convert.ToDouble(invoiceReader[TextTable.TextEntry159()]);
                                invoice.OnlinePKR = System.Convert.ToDouble(invoiceReader[TextTable.TextEntry160()]);
                                // Only a value of exactly 1 marks the invoice voided; 0, 2 or any
                                // other number counts as not voided. DBNull makes Convert.ToInt32
                                // throw and ends the invoice section.
                                invoice.IsVoided = (System.Convert.ToInt32(invoiceReader[TextTable.TextEntry161()]) == 1);
                                snapshot.Invoices.Add(invoice);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // These lines run after the connection is disposed and outside any try/catch, so an
            // exception from PendingQueue or the config propagates to the caller.
            snapshot.QueuedBatchesCount = PendingQueue.CountPending(config);
            // Mode and status depend only on whether cloud sync is configured, not on whether any
            // post has succeeded.
            if (config.CanSyncToCloud())
            {
                snapshot.OperatingMode = TextTable.TextEntry162();
                snapshot.CloudStatus = (TextTable.TextEntry163() + config.CloudUrl);
            }
            else
            {
                snapshot.OperatingMode = TextTable.TextEntry164();
                snapshot.CloudStatus = TextTable.TextEntry3();
            }
            return snapshot;
        }
        /// <summary>
        /// Exports every entity over a single open connection in a fixed order, then flushes queued
        /// payloads when cloud sync is configured. Each exporter catches and logs its own errors,
        /// so one failing entity does not stop the ones after it. Errors building the connection
        /// string or opening the connection propagate to the caller. When CloudExporter.Enabled is
        /// set, the work goes to CloudExporter.RunSync, and the checkpoint is neither read nor
        /// saved here.
        /// </summary>
        public static void RunSync(AgentConfig config, SyncCheckpoint checkpoint, System.Action<string> log)
        {
            if (CloudExporter.Enabled)
            {
                // CloudExporter.RunSync receives only the config and log from here, not the
                // checkpoint or the batch size.
                CloudExporter.RunSync(config, log);
                return;
            }
            string connectionString = SyncExporter.BuildConnectionString(config);
            // The batch size is raised to at least 100. For example, a configured 20 or 0 becomes
            // 100, while 500 stays 500, which also keeps the page size in the SQL positive.
            int batchSize = System.Math.Max(100, config.BatchSize);
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                // One connection is shared by all exporters in turn, so each must dispose its
                // reader before the next command runs.
                connection.Open();
                // The shop export has no cursor and resends all shops on every run.
                SyncExporter.ExportShops(connection, config, log);
                // This call order is the order in which payloads reach the endpoint or the queue;
                // changing it changes that order.
                SyncExporter.ExportProducts(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportProductItems(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportProductPrices(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportInventory(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportSales(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportLineItems(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportTenders(connection, config, checkpoint, batchSize, log);
                SyncExporter.ExportInvoices(connection, config, checkpoint, batchSize, log);
                // This single save persists the cursors that ExportProducts, ExportInventory,
                // ExportSales, ExportLineItems and ExportInvoices only advance in memory. Product
                // items, prices and tenders have already saved after each batch. If the process
                // stops before this line, the in-memory advances are lost and those rows are read
                // and sent again on the next run.
                checkpoint.Save();
            }
            // The flush runs after the export, so it comes after every payload that this run added
            // to the queue.
            if (config.CanSyncToCloud())
            {
                int flushed = PendingQueue.FlushQueue(config.CloudUrl, config.CloudToken, log);
                // Nothing is logged when the flush reports zero payloads.
                if (flushed > 0)
                {
                    log(string.Format(TextTable.TextEntry165(), flushed));
                }
            }
        }
        /// <summary>
        /// Sends all shops as one batch with cursor TextEntry168 and the last-batch flag set, and
        /// sends nothing when the query returns no rows. Any exception, including one from
        /// SendBatch, is logged with DescribeError and swallowed so RunSync continues with the next
        /// exporter.
        /// </summary>
        private static void ExportShops(System.Data.SqlClient.SqlConnection connection, AgentConfig config, System.Action<string> log)
        {
            try
            {
                string sql = TextTable.TextEntry126();
                System.Text.StringBuilder json = new System.Text.StringBuilder();
                int count = 0;
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                try
                {
                    // The reader and command are disposed in finally blocks. The connection string
                    // does not enable multiple active result sets, so a reader left open would
                    // make the next command on this shared connection fail.
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // The separator from TextTable goes before every row except the first,
                            // so the list has no leading or trailing separator.
                            if (count > 0)
                            {
                                json.Append(TextTable.TextEntry36());
                            }
                            // This AppendFormat uses the current culture and inserts the shop id
                            // unescaped; only the name and code go through EscapeJson.
                            json.AppendFormat(TextTable.TextEntry166(), reader[TextTable.TextEntry127()], EscapeJson(reader[TextTable.TextEntry128()].ToString()), EscapeJson(reader[TextTable.TextEntry129()].ToString()));
                            count++;
                        }
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Dispose();
                        }
                    }
                }
                finally
                {
                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
                // A false return from SendBatch needs no handling here because there is no cursor
                // to hold back; the shops are simply read again next run.
                if (count > 0)
                {
                    SendBatch(config, TextTable.TextEntry167(), json.ToString(), TextTable.TextEntry168(), true, log);
                }
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry169() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Pages through product items whose ids follow checkpoint.LastProductItemId, sending one
        /// batch per page. The checkpoint is saved after each accepted batch, so an interrupted run
        /// resumes after the last accepted page.
        /// </summary>
        private static void ExportProductItems(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    // The SQL text is rebuilt on each pass with the page size formatted in. The
                    // cursor goes in as a parameter instead, so its value is never spliced into
                    // the text.
                    string sql = string.Format(TextTable.TextEntry170(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    // maxId starts at the current cursor, so an empty page or lower ids can never
                    // move the cursor backwards.
                    long maxId = checkpoint.LastProductItemId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        // The parameter reads the checkpoint field that the previous pass
                        // advanced, which is how each pass fetches the next page.
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastProductItemId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry138()]);
                                // maxId tracks the largest id seen rather than the last row's id,
                                // so the cursor is correct even if rows arrive out of id order.
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                // The price is converted to decimal and formatted with the
                                // invariant culture, so the decimal separator is a period whatever
                                // the machine's regional settings.
                                decimal price = System.Convert.ToDecimal(reader[TextTable.TextEntry172()]);
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry173(), new object[] { id, reader[TextTable.TextEntry174()], EscapeJson(reader[TextTable.TextEntry175()].ToString()), EscapeJson(reader[TextTable.TextEntry176()].ToString()), EscapeJson(reader[TextTable.TextEntry177()].ToString()), EscapeJson(reader[TextTable.TextEntry178()].ToString()), EscapeJson(reader[TextTable.TextEntry179()].ToString()), reader[TextTable.TextEntry180()], price.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    // An empty page ends the loop without sending anything. When the row total is
                    // an exact multiple of batchSize, for example 200 rows with batchSize 100, two
                    // full pages go out with the last-batch flag false, the third query returns
                    // nothing, and no batch is marked last.
                    if (count == 0)
                    {
                        break;
                    }
                    // A short page marks the end. With batchSize 100, pages of 100, 100 and 37
                    // rows send the flags false, false, true, and the loop stops after the third.
                    lastBatch = (count < batchSize);
                    // When SendBatch returns false, the loop stops and the cursor stays put, so
                    // the same page is read again on the next run. A queued batch counts as
                    // success and advances the cursor.
                    if (!SendBatch(config, TextTable.TextEntry181(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    // The cursor moves to the largest id in the accepted page and is persisted
                    // before the next query uses it.
                    checkpoint.LastProductItemId = maxId;
                    checkpoint.Save();
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                if (log != null)
                {
                    log(TextTable.TextEntry182() + SecurityHelpers.DescribeError(ex));
                }
            }
        }
        /// <summary>
        /// Uses the same paging scheme as ExportProductItems, keyed on
        /// checkpoint.LastProductPriceId, and also saves after each accepted batch.
        /// </summary>
        private static void ExportProductPrices(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry183(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastProductPriceId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastProductPriceId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry184()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                // The price is made a decimal and formatted invariantly. The other
                                // columns go in as the reader returns them, through the
                                // invariant-culture AppendFormat.
                                decimal price = System.Convert.ToDecimal(reader[TextTable.TextEntry185()]);
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry186(), new object[] { id, reader[TextTable.TextEntry187()], price.ToString(System.Globalization.CultureInfo.InvariantCulture), reader[TextTable.TextEntry188()], reader[TextTable.TextEntry189()] });
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    // Passing maxId as the cursor means the payload carries the highest id it
                    // contains, the value the checkpoint takes on success.
                    if (!SendBatch(config, TextTable.TextEntry190(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    checkpoint.LastProductPriceId = maxId;
                    checkpoint.Save();
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                if (log != null)
                {
                    log(TextTable.TextEntry191() + SecurityHelpers.DescribeError(ex));
                }
            }
        }
        /// <summary>
        /// Products are read in pages after LastProductId. The cursor moves only after SendBatch
        /// returns true.
        /// </summary>
        private static void ExportProducts(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry192(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastProductId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastProductId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                // A DBNull or non-numeric id throws here. The catch sits outside
                                // the loop, so the product export ends for this run and the cursor
                                // stays at the last accepted page.
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry132()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                // EscapeJson is applied to the text fields only. The cost value is
                                // inserted as it comes from the reader, in the invariant culture.
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry193(), id, EscapeJson(reader[TextTable.TextEntry133()].ToString()), EscapeJson(reader[TextTable.TextEntry134()].ToString()), reader[TextTable.TextEntry135()]);
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    if (!SendBatch(config, TextTable.TextEntry194(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    // Unlike product items and prices, the advanced cursor is not saved here. It
                    // persists only through the checkpoint.Save at the end of RunSync.
                    checkpoint.LastProductId = maxId;
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry195() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Pages inventory rows after checkpoint.LastInventoryId the same way as the product
        /// export. The cursor advances in memory only, and RunSync saves it.
        /// </summary>
        private static void ExportInventory(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry196(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastInventoryId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastInventoryId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry137()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                // The shop, product, quantity and closing values are inserted as
                                // the reader returns them, formatted with the invariant culture,
                                // and none are escaped.
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry197(), id, reader[TextTable.TextEntry127()], reader[TextTable.TextEntry138()], reader[TextTable.TextEntry139()], reader[TextTable.TextEntry140()]);
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    if (!SendBatch(config, TextTable.TextEntry198(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    checkpoint.LastInventoryId = maxId;
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry199() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Pages sales after checkpoint.LastSaleId, with the cursor advanced in memory and saved by
        /// RunSync at the end.
        /// </summary>
        private static void ExportSales(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry200(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastSaleId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastSaleId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry154()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                // The voided column becomes TextEntry40 when it equals 1 and
                                // TextEntry39 otherwise, the same pair SendBatch uses for its
                                // last-batch flag. The invoice number is the only escaped field.
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry201(), id, reader[TextTable.TextEntry127()], reader[TextTable.TextEntry155()], EscapeJson(reader[TextTable.TextEntry142()].ToString()), reader[TextTable.TextEntry156()], reader[TextTable.TextEntry157()], reader[TextTable.TextEntry158()], reader[TextTable.TextEntry159()], reader[TextTable.TextEntry160()], (System.Convert.ToInt32(reader[TextTable.TextEntry161()]) == 1) ? TextTable.TextEntry40() : TextTable.TextEntry39());
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    if (!SendBatch(config, TextTable.TextEntry202(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    checkpoint.LastSaleId = maxId;
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry203() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Pages line items after checkpoint.LastLineItemId, with an in-memory cursor saved by
        /// RunSync.
        /// </summary>
        private static void ExportLineItems(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry204(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastLineItemId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastLineItemId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry205()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                // Column TextEntry211 is mapped the same way as voided sales:
                                // exactly 1 gives TextEntry40, and any other number gives
                                // TextEntry39.
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry206(), id, reader[TextTable.TextEntry154()], reader[TextTable.TextEntry127()], reader[TextTable.TextEntry138()], reader[TextTable.TextEntry207()], reader[TextTable.TextEntry208()], reader[TextTable.TextEntry209()], reader[TextTable.TextEntry210()], (System.Convert.ToInt32(reader[TextTable.TextEntry211()]) == 1) ? TextTable.TextEntry40() : TextTable.TextEntry39());
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    if (!SendBatch(config, TextTable.TextEntry212(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    checkpoint.LastLineItemId = maxId;
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry213() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Keyed on checkpoint.LastTenderSaleId and saved after every accepted batch, like product
        /// items and prices.
        /// </summary>
        private static void ExportTenders(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry214(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastTenderSaleId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastTenderSaleId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry215()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                // The amount is converted to decimal and formatted invariantly.
                                // Convert.ToDecimal throws on DBNull, which ends the tender export
                                // for this run with the cursor at the last accepted page.
                                decimal amount = System.Convert.ToDecimal(reader[TextTable.TextEntry216()]);
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry217(), new object[] { id, reader[TextTable.TextEntry218()], reader[TextTable.TextEntry219()], amount.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    if (!SendBatch(config, TextTable.TextEntry220(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    checkpoint.LastTenderSaleId = maxId;
                    checkpoint.Save();
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry221() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Pages invoices after checkpoint.LastInvoiceId with an in-memory cursor. It runs last in
        /// RunSync, immediately before the single checkpoint save.
        /// </summary>
        private static void ExportInvoices(System.Data.SqlClient.SqlConnection connection, AgentConfig config, SyncCheckpoint checkpoint, int batchSize, System.Action<string> log)
        {
            try
            {
                bool lastBatch;
                do
                {
                    string sql = string.Format(TextTable.TextEntry222(), batchSize);
                    System.Text.StringBuilder json = new System.Text.StringBuilder();
                    int count = 0;
                    long maxId = checkpoint.LastInvoiceId;
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                    try
                    {
                        command.Parameters.AddWithValue(TextTable.TextEntry171(), checkpoint.LastInvoiceId);
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                long id = System.Convert.ToInt64(reader[TextTable.TextEntry145()]);
                                if (id > maxId)
                                {
                                    maxId = id;
                                }
                                if (count > 0)
                                {
                                    json.Append(TextTable.TextEntry36());
                                }
                                // Only the reference number is escaped; the shop, date, amount and
                                // last column go in as the reader returns them.
                                json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry223(), id, reader[TextTable.TextEntry127()], EscapeJson(reader[TextTable.TextEntry142()].ToString()), reader[TextTable.TextEntry143()], reader[TextTable.TextEntry146()], reader[TextTable.TextEntry224()]);
                                count++;
                            }
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (command != null)
                        {
                            command.Dispose();
                        }
                    }
                    if (count == 0)
                    {
                        break;
                    }
                    lastBatch = (count < batchSize);
                    if (!SendBatch(config, TextTable.TextEntry225(), json.ToString(), maxId.ToString(), lastBatch, log))
                    {
                        break;
                    }
                    checkpoint.LastInvoiceId = maxId;
                } while (!lastBatch);
            }
            catch (System.Exception ex)
            {
                log(TextTable.TextEntry226() + SecurityHelpers.DescribeError(ex));
            }
        }
        /// <summary>
        /// Wraps rows into a payload with a fresh batch id, the entity, the cursor and the
        /// last-batch flag. It queues the payload when cloud sync is not configured; otherwise it
        /// posts it and falls back to the queue if the post fails. It returns true when the payload
        /// was posted or queued, so callers advance their cursor either way. It returns false only
        /// when the queue refuses the payload, which leaves the caller's cursor in place.
        /// </summary>
        private static bool SendBatch(AgentConfig config, string entity, string rows, string cursor, bool lastBatch, System.Action<string> log)
        {
            // A new GUID on every call means a page re-read after a refused batch is sent under a
            // different batch id.
            string batchId = System.Guid.NewGuid().ToString(TextTable.TextEntry61());
            // rows are inserted as given, so only the exporters' EscapeJson calls protect the text
            // inside them.
            string payload = string.Format(System.Globalization.CultureInfo.InvariantCulture, TextTable.TextEntry227(), new object[] { batchId, entity, cursor, (lastBatch ? TextTable.TextEntry40() : TextTable.TextEntry39()), rows });
            if (!config.CanSyncToCloud())
            {
                // MaxQueueFiles is handed to the queue, which decides whether there is room; a
                // refusal is logged with that limit.
                bool queued = PendingQueue.EnqueuePayload(batchId, payload, config.MaxQueueFiles);
                if (queued)
                {
                    if (log != null)
                    {
                        log(string.Format(TextTable.TextEntry228(), entity, cursor, batchId));
                    }
                    return true;
                }
                if (log != null)
                {
                    log(string.Format(TextTable.TextEntry229(), entity, config.MaxQueueFiles));
                }
                // False here tells the exporter to stop its loop and keep its cursor, so the rows
                // are read again on the next run.
                return false;
            }
            string error;
            // On a false return, the error text is kept for the log below. An exception from
            // TryPost would instead reach the exporter's catch and end that exporter's run.
            if (HttpPoster.TryPost(config.CloudUrl, config.CloudToken, payload, out error))
            {
                if (log != null)
                {
                    log(string.Format(TextTable.TextEntry230(), entity, cursor, batchId));
                }
                return true;
            }
            // The same batch id and payload are queued after a failed post, so what waits in the
            // queue is exactly what was attempted.
            bool queuedAfterFailure = PendingQueue.EnqueuePayload(batchId, payload, config.MaxQueueFiles);
            if (queuedAfterFailure)
            {
                if (log != null)
                {
                    log(string.Format(TextTable.TextEntry231(), entity, error));
                }
                // Queuing after a failed post still counts as success, so the caller's cursor
                // advances and those rows now travel only through the queue.
                return true;
            }
            if (log != null)
            {
                log(string.Format(TextTable.TextEntry232(), entity));
            }
            return false;
        }
        /// <summary>
        /// Builds one string from a snapshot: a header of scalar fields, then lists of shops,
        /// products, inventory, receipts and invoices. Each list is opened by its own entry and
        /// closed by TextEntry246; the invoice list ends with TextEntry255 and then TextEntry59.
        /// AppendFormat is called without a culture, so numbers follow the current culture. Names,
        /// codes and reference numbers go through EscapeJson; ids, dates and amounts are inserted
        /// as they are.
        /// </summary>
        public static string BuildReportText(SyncSnapshot snapshot)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(TextTable.TextEntry34());
            // The connected flag uses the same TextEntry40 and TextEntry39 pair as the exporters'
            // true/false values.
            text.AppendFormat(TextTable.TextEntry233(), (snapshot.Connected ? TextTable.TextEntry40() : TextTable.TextEntry39()));
            text.AppendFormat(TextTable.TextEntry234(), snapshot.DatabaseCatalog);
            text.AppendFormat(TextTable.TextEntry235(), snapshot.OperatingMode);
            text.AppendFormat(TextTable.TextEntry236(), snapshot.CloudStatus);
            text.AppendFormat(TextTable.TextEntry237(), snapshot.ExtractedAt);
            text.AppendFormat(TextTable.TextEntry238(), snapshot.TotalNetSalesPKR);
            text.AppendFormat(TextTable.TextEntry239(), snapshot.TotalInvoices);
            text.AppendFormat(TextTable.TextEntry240(), snapshot.TotalCashPKR);
            text.AppendFormat(TextTable.TextEntry241(), snapshot.TotalCardPKR);
            text.AppendFormat(TextTable.TextEntry242(), snapshot.AverageBasketPKR);
            text.AppendFormat(TextTable.TextEntry243(), snapshot.QueuedBatchesCount);
            text.Append(TextTable.TextEntry244());
            int shopIndex;
            for (shopIndex = 0; shopIndex < snapshot.Shops.Count; shopIndex++)
            {
                // The separator goes only between items, so an empty list produces just its
                // opening and closing entries.
                if (shopIndex > 0)
                {
                    text.Append(TextTable.TextEntry36());
                }
                text.AppendFormat(TextTable.TextEntry245(), snapshot.Shops[shopIndex].Id, EscapeJson(snapshot.Shops[shopIndex].Name), EscapeJson(snapshot.Shops[shopIndex].Code));
            }
            text.Append(TextTable.TextEntry246());
            text.Append(TextTable.TextEntry247());
            int productIndex, inventoryIndex, receiptIndex, invoiceIndex;
            Invoice invoice;
            for (productIndex = 0; productIndex < snapshot.Products.Count; productIndex++)
            {
                if (productIndex > 0)
                {
                    text.Append(TextTable.TextEntry36());
                }
                text.AppendFormat(TextTable.TextEntry248(), snapshot.Products[productIndex].Id, EscapeJson(snapshot.Products[productIndex].Code), EscapeJson(snapshot.Products[productIndex].Name), snapshot.Products[productIndex].AvgCost);
            }
            text.Append(TextTable.TextEntry246());
            text.Append(TextTable.TextEntry249());
            for (inventoryIndex = 0; inventoryIndex < snapshot.Inventory.Count; inventoryIndex++)
            {
                if (inventoryIndex > 0)
                {
                    text.Append(TextTable.TextEntry36());
                }
                // Inventory entries hold only ids and numbers, so nothing here is escaped.
                text.AppendFormat(TextTable.TextEntry250(), snapshot.Inventory[inventoryIndex].ShopId, snapshot.Inventory[inventoryIndex].ProductId, snapshot.Inventory[inventoryIndex].Quantity, snapshot.Inventory[inventoryIndex].ClosingInv);
            }
            text.Append(TextTable.TextEntry246());
            text.Append(TextTable.TextEntry251());
            for (receiptIndex = 0; receiptIndex < snapshot.GRNRecords.Count; receiptIndex++)
            {
                if (receiptIndex > 0)
                {
                    text.Append(TextTable.TextEntry36());
                }
                text.AppendFormat(TextTable.TextEntry252(), EscapeJson(snapshot.GRNRecords[receiptIndex].RefNo), snapshot.GRNRecords[receiptIndex].Date, EscapeJson(snapshot.GRNRecords[receiptIndex].ProductCode), snapshot.GRNRecords[receiptIndex].Amount, EscapeJson(snapshot.GRNRecords[receiptIndex].ShopCode));
            }
            text.Append(TextTable.TextEntry246());
            text.Append(TextTable.TextEntry253());
            for (invoiceIndex = 0; invoiceIndex < snapshot.Invoices.Count; invoiceIndex++)
            {
                if (invoiceIndex > 0)
                {
                    text.Append(TextTable.TextEntry36());
                }
                invoice = snapshot.Invoices[invoiceIndex];
                // Each invoice entry carries the sale id, shop, number, date and four amounts. The
                // online amount and voided flag that LoadSnapshot reads are not part of it.
                text.AppendFormat(TextTable.TextEntry254(), invoice.SaleId, invoice.ShopId, EscapeJson(invoice.InvoiceNo), invoice.SaleDate, invoice.NetAmountPKR, invoice.GrossAmountPKR, invoice.CashPKR, invoice.CardPKR);
            }
            text.Append(TextTable.TextEntry255());
            text.Append(TextTable.TextEntry59());
            return text.ToString();
        }
        /// <summary>
        /// Returns TextEntry4 for null or empty input, so callers can pass ToString results and
        /// snapshot fields without their own null checks. Otherwise it applies four Replace calls
        /// in the order written. Each later call works on the output of the earlier ones, so
        /// swapping them changes the result.
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return TextTable.TextEntry4();
            }
            return value.Replace(TextTable.TextEntry109(), TextTable.TextEntry256()).Replace(TextTable.TextEntry64(), TextTable.TextEntry257()).Replace(TextTable.TextEntry258(), TextTable.TextEntry4()).Replace(TextTable.TextEntry259(), TextTable.TextEntry105());
        }
    }
}
