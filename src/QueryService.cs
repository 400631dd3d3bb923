/*
 * Polls a cloud endpoint for one pending SQL command, checks it, runs it against the local
 * database and posts the outcome back. ExecuteWithMutex takes a named mutex and calls
 * executeGated. That method validates the command's ids and row limit, then uses
 * DescribeBlockedKeyword (built on StripComments and the verb regex) and the license status. Only
 * then does it call ExecuteQueryJson, which turns each cell with ToTransportText. The static
 * deploy_hash keeps the last license status so the next poll can report it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace App.Reporting {

// Runs queries received from the cloud against the local SQL Server inside a
// transaction that is always rolled back, and reports the results back to the cloud.
public static class QueryService {
	/// <summary>
	/// Caps on output size and script length, applied in ExecuteQueryJson, ToTransportText,
	/// DescribeBlockedKeyword and the row-limit check in executeGated.
	/// </summary>
	public const int MaxRowLimit = 5000;
	public const int MaxResultSets = 10;
	public const int MaxFieldCount = 200;
	public const int MaxValueLength = 4000;
	public const int MaxMessageCount = 50;
	public const int MaxMessageLength = 500;
	public const int MaxScriptLength = 20000;
	public const int MaxPayloadBytes = 8000000;

	/// <summary>
	/// Yields the TextEntry4 fallback when the dictionary is null, the key is missing or its value
	/// is null; otherwise the invariant-culture text of the value.
	/// </summary>
	static string GetValue(Dictionary<string, object> args, string key) {
		object value;
		return args != null && args.TryGetValue(key, out value) && value != null
			? Convert.ToString(value, CultureInfo.InvariantCulture) : TextTable.TextEntry4();
	}

	// Replaces -- and /* */ comments with a space and quoted strings/identifiers with a placeholder.
	// Unterminated comments, strings or identifiers throw a FormatException.
	public static string StripComments(string query) {
		// One left-to-right pass; each branch advances index past what it consumed, so the loop
		// always ends.
		StringBuilder result = new StringBuilder(query.Length);
		int index = 0; int length = query.Length;
		while (index < length) {
			char current = query[index];
			if (current == '-' && index + 1 < length && query[index + 1] == '-') {
				while (index < length && query[index] != '\n') index++;
				result.Append(' ');
			} else if (current == '/' && index + 1 < length && query[index + 1] == '*') {
				int depth = 1; index += 2;
				while (index < length && depth > 0) {
					if (query[index] == '/' && index + 1 < length && query[index + 1] == '*') { depth++; index += 2; }
					else if (query[index] == '*' && index + 1 < length && query[index + 1] == '/') { depth--; index += 2; }
					else index++;
				}
				if (depth > 0) throw new FormatException(TextTable.TextEntry1112());
				result.Append(' ');
			} else if (current == '\'' || current == '"' || current == '[') {
				char close = current == '[' ? ']' : current;
				index++; bool closed = false;
				while (index < length) {
					if (query[index] == close) {
						// A doubled closing character is an escape, so in 'it''s' the scan steps
						// over '' and ends at the last quote.
						if (index + 1 < length && query[index + 1] == close) { index += 2; continue; }
						index++; closed = true; break;
					}
					index++;
				}
				if (!closed) throw new FormatException(TextTable.TextEntry1113());
				// Single-quoted literals and "..." or [...] identifiers get different
				// placeholders, so their contents never reach keyword matching.
				result.Append(current == '\'' ? TextTable.TextEntry1115() : TextTable.TextEntry1114());
			} else {
				result.Append(current);
				index++;
			}
		}
		return result.ToString();
	}

	// Returns null when the query is admitted, otherwise the message explaining the refusal.
	public static string DescribeBlockedKeyword(string query) {
		// Empty, whitespace-only or over-long scripts are refused before any scanning.
		if (string.IsNullOrWhiteSpace(query) || query.Length > MaxScriptLength) return TextTable.TextEntry1116();
		// The message of an unterminated comment, literal or identifier becomes the refusal text.
		string scan; try { scan = StripComments(query); } catch (FormatException error) { return error.Message; }
		Match match = verb.Match(scan);
		if (!match.Success) return null;
		return TextTable.TextEntry1117() + match.Value.ToUpperInvariant() + TextTable.TextEntry1118();
	}
	/// <summary>
	/// Plain ordinal string comparison, so case and spacing must match exactly.
	/// </summary>
	public static bool IsAcceptedStatus(string mode) { return mode == TextTable.TextEntry1119() || mode == TextTable.TextEntry344(); }

	// Converts a cell value to its transport text, truncated to MaxValueLength characters.
	static string ToTransportText(object value) {
		// Both null and DBNull map to null in the output row.
		if (value == null || value == DBNull.Value) return null;
		string text;
		if (value is byte[]) {
			byte[] bytes = (byte[])value;
			StringBuilder builder = new StringBuilder(TextTable.TextEntry1120());
			// Stops adding bytes once the text reaches MaxValueLength, so large binary values are
			// not formatted in full before the trim below.
			for (int index = 0; index < bytes.Length && builder.Length < MaxValueLength; index++)
				builder.Append(bytes[index].ToString(TextTable.TextEntry1121(), CultureInfo.InvariantCulture));
			text = builder.ToString();
		} else if (value is DateTime) {
			text = ((DateTime)value).ToString(TextTable.TextEntry1122(), CultureInfo.InvariantCulture);
		} else if (value is DateTimeOffset) {
			text = ((DateTimeOffset)value).ToString(TextTable.TextEntry1123(), CultureInfo.InvariantCulture);
		} else {
			text = Convert.ToString(value, CultureInfo.InvariantCulture);
		}
		return text.Length > MaxValueLength ? text.Substring(0, MaxValueLength) : text;
	}

	// Executes one query inside a transaction that is always rolled back and collects its result sets,
	// stopping at the row, result-set, column and payload limits.
	public static Dictionary<string, object> ExecuteQueryJson(AgentConfig cloud, string query, int rowLimit) {
		Stopwatch watch = Stopwatch.StartNew();
		List<object> sets = new List<object>();
		List<object> infoMessages = new List<object>();
		// rows is counted across all result sets, so rowLimit bounds the whole reply. bytes
		// estimates the payload as each row's serialized UTF-8 size plus one.
		int rows = 0; long bytes = 0; bool aborted = false;
		JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = 20000000 };
		using (SqlConnection sql = new SqlConnection(SyncExporter.BuildConnectionString(cloud))) {
			// Messages are capped at MaxMessageCount entries of MaxMessageLength characters; the
			// lock matches the one used when they are copied out below.
			sql.InfoMessage += delegate(object s, SqlInfoMessageEventArgs e) {
				lock (infoMessages) {
					if (infoMessages.Count >= MaxMessageCount) return;
					string message = e.Message ?? TextTable.TextEntry4();
					infoMessages.Add(message.Length > MaxMessageLength ? message.Substring(0, MaxMessageLength) : message);
				}
			};
			sql.Open();
			using (SqlCommand cmd = new SqlCommand(TextTable.TextEntry1124(), sql)) cmd.ExecuteNonQuery();
			using (SqlTransaction transaction = sql.BeginTransaction(IsolationLevel.ReadCommitted))
			try {
				using (SqlCommand queryCommand = new SqlCommand(query, sql, transaction)) {
					// Seconds; a timeout surfaces as a SqlException handled in executeGated.
					queryCommand.CommandTimeout = 120;
					using (SqlDataReader reader = queryCommand.ExecuteReader()) {
						do {
							// Inside do-while, continue jumps to NextResult, so column-less
							// results are skipped and do not count toward MaxResultSets.
							if (reader.FieldCount == 0) continue;
							// Cancel asks the server to stop the remaining batch before the reader
							// is disposed.
							if (sets.Count >= MaxResultSets || reader.FieldCount > MaxFieldCount) { aborted = true; queryCommand.Cancel(); break; }
							List<object> columns = new List<object>();
							for (int index = 0; index < reader.FieldCount; index++) {
								string name = reader.GetName(index);
								// Empty column names get a fallback label, and long names are cut
								// to 128 characters.
								columns.Add(new Dictionary<string, object> { { TextTable.TextEntry694(), string.IsNullOrEmpty(name) ? TextTable.TextEntry1125() : name.Length > 128 ? name.Substring(0, 128) : name }, { TextTable.TextEntry1126(), reader.GetDataTypeName(index) ?? TextTable.TextEntry4() } });
							}
							List<object> set = new List<object>(); bool truncated = false;
							while (reader.Read()) {
								// Checked after Read succeeds, so truncated means a further row
								// really exists. With rowLimit 100 and exactly 100 rows Read ends
								// false and nothing is truncated; with 101 rows the 101st read
								// sets it.
								if (rows >= rowLimit) { truncated = true; break; }
								object[] row = new object[reader.FieldCount];
								for (int index = 0; index < reader.FieldCount; index++) row[index] = ToTransportText(reader.GetValue(index));
								bytes += Encoding.UTF8.GetByteCount(serializer.Serialize(row)) + 1;
								// The row that crosses the budget is dropped, but its size stays
								// in bytes.
								if (bytes > MaxPayloadBytes) { truncated = true; break; }
								set.Add(row); rows++;
							}
							// The set is recorded even when truncated, so the rows gathered so far
							// are still returned.
							sets.Add(new Dictionary<string, object> { { TextTable.TextEntry1127(), columns }, { TextTable.TextEntry1097(), set }, { TextTable.TextEntry1098(), truncated } });
							if (truncated) { aborted = true; queryCommand.Cancel(); break; }
						} while (reader.NextResult());
					}
				}
			} finally {
				// The transaction is always rolled back.
				try { transaction.Rollback(); } catch { }
			}
		}
		List<object> warns;
		bool warnLocked = false;
		try {
			// The ref flag makes sure Exit runs only when Enter actually took the lock.
			Monitor.Enter(infoMessages, ref warnLocked);
			warns = new List<object>(infoMessages);
		} finally {
			if (warnLocked) Monitor.Exit(infoMessages);
		}
		Dictionary<string, object> result = new Dictionary<string, object>();
		result.Add(TextTable.TextEntry971(), DateTime.UtcNow.ToString(TextTable.TextEntry296()));
		result.Add(TextTable.TextEntry1083(), watch.ElapsedMilliseconds);
		result.Add(TextTable.TextEntry1128(), sets);
		result.Add(TextTable.TextEntry1129(), warns);
		result.Add(TextTable.TextEntry1130(), rows);
		result.Add(TextTable.TextEntry1098(), aborted);
		result.Add(TextTable.TextEntry1131(), true);
		return result;
	}

	// Polls the cloud for one pending query while holding the named mutex, so only one run is active at a time.
	public static OptionKind ExecuteWithMutex(AgentConfig cloud, Action<string> notify) {
		// Returns None without touching the mutex when sync is unavailable or a required setting
		// is missing.
		if (cloud == null || !cloud.CanSyncToCloud() || cloud.GetMissingSettingMessage().Length != 0) { return OptionKind.None; }
		using (Mutex gate = SecurityHelpers.CreateMutex(TextTable.TextEntry1132())) {
			bool held = false;
			try {
				// A zero timeout makes this a non-blocking try; an abandoned mutex is owned by
				// this thread afterwards, so it counts as held.
				try { held = gate.WaitOne(0, false); }
				catch (AbandonedMutexException) { held = true; }
				if (!held) { return OptionKind.Busy; }
				return executeGated(cloud, notify);
			} finally {
				// Released only when acquired, since releasing an unowned mutex throws.
				if (held) { gate.ReleaseMutex(); }
			}
		}
	}
	// Fetches the next command, validates and runs it, and posts the outcome back to the cloud.
	static OptionKind executeGated(AgentConfig cloud, Action<string> notify) {
		Dictionary<string, object> polled = new Dictionary<string, object>();
		polled.Add(TextTable.TextEntry1040(), cloud.CustomerEmail);
		polled.Add(TextTable.TextEntry1133(), cloud.AllowOwnerSql);
		// Reports the license status saved by the previous run, or the initial value before any
		// run.
		polled.Add(TextTable.TextEntry1134(), deploy_hash);
		polled.Add(TextTable.TextEntry1135(), typeof(QueryService).Assembly.GetName().Version.ToString());
		Dictionary<string, object> response; string postError;
		// A failed poll returns Unknown and nothing is executed or posted.
		if (!ApiClient.PostJson(TextTable.TextEntry1136(), cloud.CloudToken, polled, out response, out postError)) { return OptionKind.Unknown; }
		Dictionary<string, object> command = response != null && response.ContainsKey(TextTable.TextEntry1028()) ? response[TextTable.TextEntry1028()] as Dictionary<string, object> : null;
		if (command == null) { return OptionKind.NothingPending; }
		Dictionary<string, object> body = new Dictionary<string, object>();
		body.Add(TextTable.TextEntry1040(), cloud.CustomerEmail);
		body.Add(TextTable.TextEntry928(), GetValue(command, TextTable.TextEntry928()));
		string query = GetValue(command, TextTable.TextEntry1137());
		if (!cloud.AllowOwnerSql) {
			body[TextTable.TextEntry1031()] = TextTable.TextEntry1138();
		} else if (!Guid.TryParse(GetValue(command, TextTable.TextEntry926()), out _) || !Guid.TryParse(GetValue(command, TextTable.TextEntry928()), out _) || !int.TryParse(GetValue(command, TextTable.TextEntry1139()), NumberStyles.None, CultureInfo.InvariantCulture, out int limit) || limit < 1 || limit > MaxRowLimit) {
			body[TextTable.TextEntry1031()] = TextTable.TextEntry1032();
		} else {
			string refusal = DescribeBlockedKeyword(query);
			if (refusal != null) {
				body[TextTable.TextEntry1031()] = TextTable.TextEntry1140();
				body[TextTable.TextEntry1141()] = refusal;
			} else {
				// The license status is read only for queries that pass the keyword check, and
				// stored for the next poll.
				deploy_hash = LicenseLabels.ReadLicenseStatus(cloud);
				if (!IsAcceptedStatus(deploy_hash)) {
					body[TextTable.TextEntry1031()] = TextTable.TextEntry1142();
					body[TextTable.TextEntry1141()] = TextTable.TextEntry1143() + deploy_hash + TextTable.TextEntry1144();
				} else {
					try {
						body[TextTable.TextEntry1033()] = ExecuteQueryJson(cloud, query, limit);
						// notify runs only after a successful execution.
						notify(TextTable.TextEntry1145());
					} catch (SqlException error) {
						// SQL Server numbers -2 (client timeout) and 1222 (lock request timeout)
						// get their own status; the message is cut to 1000 characters.
						body[TextTable.TextEntry1031()] = error.Number == -2 || error.Number == 1222 ? TextTable.TextEntry1046() : TextTable.TextEntry1146();
						body[TextTable.TextEntry1141()] = error.Message.Length > 1000 ? error.Message.Substring(0, 1000) : error.Message;
					} catch (Exception error) {
						body[TextTable.TextEntry1031()] = TextTable.TextEntry1146();
						// Only the exception type name is reported, not its message.
						body[TextTable.TextEntry1141()] = error.GetType().Name;
					}
				}
			}
		}
		Dictionary<string, object> completed;
		// Every fetched command gets a completion post, refusals included, addressed by the
		// command's id field.
		if (!ApiClient.PostJson(TextTable.TextEntry1147() + GetValue(command, TextTable.TextEntry926()) + TextTable.TextEntry1041(), cloud.CloudToken, body, out completed, out postError)) { return OptionKind.Unknown; }
		return OptionKind.Completed;
	}
	static readonly Regex verb = new Regex(TextTable.TextEntry1148(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	/// <summary>
	/// Written only inside executeGated, which runs while the named mutex is held.
	/// </summary>
	static string deploy_hash = TextTable.TextEntry851();
}
}
