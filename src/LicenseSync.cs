/*
 * Fetches one pending request from a cloud API, checks it against strict shape and range rules,
 * applies it to a SQL Server database, and posts the outcome back. RunSynchronization drives the
 * flow under a named mutex. It either resumes from a per-configuration state file encrypted with
 * DPAPI, or fetches a new request and writes that file before doing any database work.
 * ValidateRequest, with ValidateEstimate and ValidateQuestions, gates execution. PersistRecord
 * maps the validated dictionaries onto stored-procedure parameters; QueryPricing is a read-only
 * fallback for one resource kind. The state file is deleted only after the result post succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace App.Reporting
{
	/// <summary>
	/// Keeps no state between calls apart from the two static readonly fields; each method gets its
	/// inputs as arguments.
	/// </summary>
	public static class LicenseSync
	{
		/// <summary>
		/// A missing key and a null value both come back as TextTable.TextEntry4(), so callers
		/// cannot tell them apart. Other values are formatted with the invariant culture, so a
		/// deserialized decimal such as 2.5 always reads "2.5" and a bool reads "True" or "False".
		/// </summary>
		private static string GetValue(Dictionary<string, object> payload, string key)
		{
			object value;
			if (!payload.TryGetValue(key, out value) || value == null)
				return TextTable.TextEntry4();
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns true when there is no details map or it lacks the estimate key, so the estimate
		/// section is optional. Once present, it must be a dictionary, tied to the right resource
		/// kind, and consistent with one of two modes.
		/// </summary>
		private static bool ValidateEstimate(string resource, Dictionary<string, object> request, Dictionary<string, object> details)
		{
			if (details == null || !details.ContainsKey(TextTable.TextEntry887()))
				return true;
			var estimated = details[TextTable.TextEntry887()] as Dictionary<string, object>;
			if (estimated == null)
				return false;
			var target = request.ContainsKey(TextTable.TextEntry888()) ? request[TextTable.TextEntry888()] as Dictionary<string, object> : null;
			if (resource != TextTable.TextEntry889() && resource != TextTable.TextEntry890())
			{
				// Because && binds tighter than ||, this rejects unless resource is TextEntry888
				// with a non-null nested target whose TextEntry891 field is TextEntry889 or
				// TextEntry890.
				if (resource != TextTable.TextEntry888() || target == null || GetValue(target, TextTable.TextEntry891()) != TextTable.TextEntry889() && GetValue(target, TextTable.TextEntry891()) != TextTable.TextEntry890())
					return false;
			}
			decimal cost;
			long qty;
			// Allow-list: any key outside these seven rejects the whole estimate.
			foreach (string name in estimated.Keys)
			{
				if (name != TextTable.TextEntry892() && name != TextTable.TextEntry893() && name != TextTable.TextEntry894() && name != TextTable.TextEntry895() && name != TextTable.TextEntry896() && name != TextTable.TextEntry694() && name != TextTable.TextEntry897())
					return false;
			}
			// In the TextEntry898 mode the map may hold only the mode key itself, so any extra
			// field rejects it.
			if (GetValue(estimated, TextTable.TextEntry892()) == TextTable.TextEntry898())
				return estimated.Count == 1;
			// Combined with the seven-key allow-list, Count == 7 means every allowed key is
			// present, even if some hold null. The name field must be 1–100 characters and must
			// not match the TextEntry900 pattern.
			if (GetValue(estimated, TextTable.TextEntry892()) != TextTable.TextEntry899() || estimated.Count != 7 || GetValue(estimated, TextTable.TextEntry694()).Length < 1 || GetValue(estimated, TextTable.TextEntry694()).Length > 100 || Regex.IsMatch(GetValue(estimated, TextTable.TextEntry694()), TextTable.TextEntry900()))
				return false;
			foreach (string name in new string[] { TextTable.TextEntry893(), TextTable.TextEntry894() })
			{
				// NumberStyles.None accepts plain digits only, with no sign, point, spaces or
				// separators. So "10" passes, while "10.5", "-1" and "0" fail; the upper bound is
				// 9999999999.
				if (!decimal.TryParse(GetValue(estimated, name), NumberStyles.None, CultureInfo.InvariantCulture, out cost) || cost <= 0m || cost > 9999999999m)
					return false;
			}
			// The indexer cannot throw here because the count and allow-list checks guarantee the
			// key exists; a null value just skips the check.
			if (estimated[TextTable.TextEntry895()] != null)
			{
				// Digits only; text too large for a long fails TryParse and rejects.
				if (!long.TryParse(GetValue(estimated, TextTable.TextEntry895()), NumberStyles.None, CultureInfo.InvariantCulture, out qty) || qty < 0)
					return false;
			}
			if (estimated[TextTable.TextEntry896()] != null)
			{
				// The value must match the TextEntry901 pattern and parse with a decimal point
				// allowed, within 0–100 inclusive.
				if (!Regex.IsMatch(GetValue(estimated, TextTable.TextEntry896()), TextTable.TextEntry901()) || !decimal.TryParse(GetValue(estimated, TextTable.TextEntry896()), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out cost) || cost < 0 || cost > 100)
					return false;
			}
			if (estimated[TextTable.TextEntry897()] != null)
			{
				// Digits only, from 0 to 9999999999 inclusive.
				if (!decimal.TryParse(GetValue(estimated, TextTable.TextEntry897()), NumberStyles.None, CultureInfo.InvariantCulture, out cost) || cost < 0 || cost > 9999999999m)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns null when there is no questions key, which callers treat as "no questions
		/// section". Returns an empty list when the value is not a list of dictionaries.
		/// ValidateQuestions passes the first case and rejects the second through its Count &lt; 1
		/// check.
		/// </summary>
		private static List<Dictionary<string, object>> GetQuestions(Dictionary<string, object> details)
		{
			if (details == null || !details.ContainsKey(TextTable.TextEntry902())) return null;
			var questions = new List<Dictionary<string, object>>();
			var items = details[TextTable.TextEntry902()] as System.Collections.IEnumerable;
			// A string is itself IEnumerable (of chars), so it is excluded explicitly rather than
			// walked character by character.
			if (items == null || details[TextTable.TextEntry902()] is string) return questions;
			// A single non-dictionary element discards everything collected so far and yields an
			// empty list.
			foreach (var item in items) { var question = item as Dictionary<string, object>; if (question == null) return new List<Dictionary<string, object>>(); questions.Add(question); }
			return questions;
		}

		/// <summary>
		/// Applies only when GetQuestions finds a questions section. It then requires a matching
		/// resource kind, distinct input and output rates, and a submitted total that exactly
		/// equals the sum of price times max over all questions.
		/// </summary>
		private static bool ValidateQuestions(string resource, Dictionary<string, object> request, Dictionary<string, object> pricing, Dictionary<string, object> details, decimal inputRate, decimal outputRate)
		{
			var expected = GetQuestions(details);
			if (expected == null) return true;
			var target = request.ContainsKey(TextTable.TextEntry888()) ? request[TextTable.TextEntry888()] as Dictionary<string, object> : null;
			// For resource TextEntry888 the effective kind comes from the nested target's
			// TextEntry891 field; otherwise the resource itself is the kind.
			string kind = resource == TextTable.TextEntry888() && target != null ? GetValue(target, TextTable.TextEntry891()) : resource;
			if (kind != TextTable.TextEntry889() && kind != TextTable.TextEntry890()) return false;
			Guid id;
			if (kind == TextTable.TextEntry890())
			{
				// For kind TextEntry890, the details must carry a GUID and the TextEntry905 mode,
				// and must not contain the TextEntry906 key at all, whatever its value.
				if (!Guid.TryParse(GetValue(details, TextTable.TextEntry903()), out id) || GetValue(details, TextTable.TextEntry904()) != TextTable.TextEntry905() || details.ContainsKey(TextTable.TextEntry906()))
					return false;
			}
			// Questions need differing input and output rates, must not coexist with the
			// TextEntry907 or TextEntry908 keys, and must number 1 to 20.
			if (inputRate == outputRate || details.ContainsKey(TextTable.TextEntry907()) || details.ContainsKey(TextTable.TextEntry908()) || expected.Count < 1 || expected.Count > 20)
				return false;
			var estimated = details.ContainsKey(TextTable.TextEntry887()) ? details[TextTable.TextEntry887()] as Dictionary<string, object> : null;
			long quantity;
			decimal overageRate;
			if (estimated != null && GetValue(estimated, TextTable.TextEntry892()) == TextTable.TextEntry899())
			{
				// In TextEntry899 estimate mode, quantity must be positive and the step rate must
				// be exactly zero ("0.00" also counts). The TextEntry897 field must equal the
				// TextEntry909 string exactly, and the TextEntry894 value may not exceed 32767.
				// ValidateRequest runs ValidateEstimate first, so that value is already known to
				// be digits.
				if (!long.TryParse(GetValue(estimated, TextTable.TextEntry895()), NumberStyles.None, CultureInfo.InvariantCulture, out quantity) || quantity <= 0 || !decimal.TryParse(GetValue(estimated, TextTable.TextEntry896()), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out overageRate) || overageRate != 0 || GetValue(estimated, TextTable.TextEntry897()) != TextTable.TextEntry909() || decimal.Parse(GetValue(estimated, TextTable.TextEntry894()), CultureInfo.InvariantCulture) > 32767)
					return false;
			}
			// Rejects duplicate question ids.
			var seen = new HashSet<string>();
			decimal projected = 0; int visibleQuestions = 0;
			foreach (var question in expected)
			{
				decimal price; int max;
				// Each question needs exactly four keys: a unique id matching TextEntry911, and a
				// label of 1–80 non-blank characters that does not match TextEntry900. It also
				// needs a max that matches TextEntry913 and parses as an int no greater than 50,
				// and a price that matches TextEntry915 and is above 0 and at most 1000000.
				if (question.Count != 4 || !Regex.IsMatch(GetValue(question, TextTable.TextEntry910()), TextTable.TextEntry911()) || !seen.Add(GetValue(question, TextTable.TextEntry910())) || GetValue(question, TextTable.TextEntry912()).Length < 1 || GetValue(question, TextTable.TextEntry912()).Length > 80 || string.IsNullOrWhiteSpace(GetValue(question, TextTable.TextEntry912())) || Regex.IsMatch(GetValue(question, TextTable.TextEntry912()), TextTable.TextEntry900()) || !Regex.IsMatch(GetValue(question, TextTable.TextEntry139()), TextTable.TextEntry913()) || !int.TryParse(GetValue(question, TextTable.TextEntry139()), NumberStyles.None, CultureInfo.InvariantCulture, out max) || max > 50 || !Regex.IsMatch(GetValue(question, TextTable.TextEntry914()), TextTable.TextEntry915()) || !decimal.TryParse(GetValue(question, TextTable.TextEntry914()), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out price) || price <= 0 || price > 1000000)
					return false;
				// Example: prices 2.5 and 1 with max 3 and 4 give projected 7.5 + 4 = 11.5 and
				// visibleQuestions 7.
				projected += price * max; visibleQuestions += max;
			}
			// Requires at least 2 in total across all max values. The first question's id and
			// label must equal the pricing id and label.
			if (visibleQuestions < 2 || GetValue(expected[0], TextTable.TextEntry910()) != GetValue(pricing, TextTable.TextEntry910()) || GetValue(expected[0], TextTable.TextEntry912()) != GetValue(pricing, TextTable.TextEntry912())) return false;
			decimal submittedRate;
			// Decimal equality ignores trailing zeros, so a submitted "11.50" matches a projected
			// 11.5; an unparsable total rejects.
			if (decimal.TryParse(GetValue(details, TextTable.TextEntry916()), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out submittedRate))
				return submittedRate == projected;
			return false;
		}

		/// <summary>
		/// Builds the XML text for the questions parameter, numbering entries from 1 in list order.
		/// Only the label passes through SecurityElement.Escape, which escapes the XML special
		/// characters; the id, max and price are appended as they are. Its only caller runs it
		/// after ValidateRequest succeeds.
		/// </summary>
		private static string BuildQuestionsXml(List<Dictionary<string, object>> questions)
		{
			var value = new StringBuilder(TextTable.TextEntry917());
			for (int index = 0; index < questions.Count; index++)
				value.Append(TextTable.TextEntry918()).Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append(TextTable.TextEntry919()).Append(GetValue(questions[index], TextTable.TextEntry910())).Append(TextTable.TextEntry920()).Append(GetValue(questions[index], TextTable.TextEntry139())).Append(TextTable.TextEntry921()).Append(GetValue(questions[index], TextTable.TextEntry914())).Append(TextTable.TextEntry922()).Append(SecurityElement.Escape(GetValue(questions[index], TextTable.TextEntry912()))).Append(TextTable.TextEntry923());
			return value.Append(TextTable.TextEntry924()).ToString();
		}

		/// <summary>
		/// Returns false instead of throwing on any malformed input, so callers can record a
		/// rejection code without running anything. The checks run in order: top-level ids,
		/// pricing, resource kind, nested payload, extension, estimate, run details and finally
		/// questions.
		/// </summary>
		public static bool ValidateRequest(Dictionary<string, object> request)
		{
			Guid id; decimal billingRate, inputRate, outputRate;
			var pricing = request.ContainsKey(TextTable.TextEntry925()) ? request[TextTable.TextEntry925()] as Dictionary<string, object> : null;
			// The three top-level fields must be GUIDs (id only receives the parsed value),
			// TextEntry929 must be non-empty, and a pricing dictionary must exist.
			if (pricing == null || !Guid.TryParse(GetValue(request, TextTable.TextEntry926()), out id) || !Guid.TryParse(GetValue(request, TextTable.TextEntry927()), out id) || !Guid.TryParse(GetValue(request, TextTable.TextEntry928()), out id) || GetValue(request, TextTable.TextEntry929()).Length < 1) return false;
			// The pricing label follows the same rules as question labels, and the TextEntry139
			// field must equal the TextEntry909 string. The three rates must be digits only;
			// billingRate must be above 0, the other two at least 0, and all at most 9999999999.
			if (GetValue(pricing, TextTable.TextEntry912()).Length < 1 || GetValue(pricing, TextTable.TextEntry912()).Length > 80 || string.IsNullOrWhiteSpace(GetValue(pricing, TextTable.TextEntry912())) || Regex.IsMatch(GetValue(pricing, TextTable.TextEntry912()), TextTable.TextEntry900()) || GetValue(pricing, TextTable.TextEntry139()) != TextTable.TextEntry909() || !decimal.TryParse(GetValue(pricing, TextTable.TextEntry910()), NumberStyles.None, CultureInfo.InvariantCulture, out billingRate) || !decimal.TryParse(GetValue(pricing, TextTable.TextEntry930()), NumberStyles.None, CultureInfo.InvariantCulture, out inputRate) || !decimal.TryParse(GetValue(pricing, TextTable.TextEntry931()), NumberStyles.None, CultureInfo.InvariantCulture, out outputRate) || billingRate <= 0 || billingRate > 9999999999m || inputRate < 0 || outputRate < 0 || inputRate > 9999999999m || outputRate > 9999999999m) return false;
			string resource; Dictionary<string, object> payload, extension, details, run; decimal decisionPrice, extensionCost, targetCostCoins;
			string[] pricingFields = new string[] { TextTable.TextEntry910(), TextTable.TextEntry930(), TextTable.TextEntry931() };
			// The rate strings must also match TextEntry932, on top of the numeric parse above.
			foreach (string name in pricingFields) { if (!Regex.IsMatch(GetValue(pricing, name), TextTable.TextEntry932())) return false; }
			resource = GetValue(request, TextTable.TextEntry933());
			if (resource != TextTable.TextEntry934() && resource != TextTable.TextEntry314() && resource != TextTable.TextEntry889() && resource != TextTable.TextEntry890() && resource != TextTable.TextEntry888()) return false;
			if (resource == TextTable.TextEntry888())
			{
				payload = request.ContainsKey(TextTable.TextEntry888()) ? request[TextTable.TextEntry888()] as Dictionary<string, object> : null;
				// For TextEntry888 the nested payload must carry the TextEntry935 kind. Its
				// optional TextEntry927 and TextEntry936 fields must be GUIDs when non-empty, and
				// only four keys are allowed.
				if (payload == null || GetValue(payload, TextTable.TextEntry933()) != TextTable.TextEntry935() || GetValue(payload, TextTable.TextEntry927()).Length > 0 && !Guid.TryParse(GetValue(payload, TextTable.TextEntry927()), out id)) return false;
				foreach (string name in payload.Keys)
				{
					if (name != TextTable.TextEntry933() && name != TextTable.TextEntry927() && name != TextTable.TextEntry936() && name != TextTable.TextEntry891()) { return false; }
				}
				if (GetValue(payload, TextTable.TextEntry936()).Length > 0 && !Guid.TryParse(GetValue(payload, TextTable.TextEntry936()), out id)) return false;
			}
			extension = request.ContainsKey(TextTable.TextEntry937()) ? request[TextTable.TextEntry937()] as Dictionary<string, object> : null;
			if (extension != null)
			{
				// The direct cast cannot fail for resource TextEntry888, because the
				// nested-payload branch above already returned false when that entry was not a
				// dictionary.
				bool usesInputRate = resource == TextTable.TextEntry890() || resource == TextTable.TextEntry888() && request.ContainsKey(TextTable.TextEntry888()) && GetValue((Dictionary<string, object>)request[TextTable.TextEntry888()], TextTable.TextEntry891()) == TextTable.TextEntry890();
				// The extension's rate reference is compared as a string with the input or output
				// rate, so "010" does not match "10". Both amounts must be digits in 0–9999999999,
				// and the TextEntry941 field must match TextEntry942.
				if (GetValue(extension, TextTable.TextEntry938()) != GetValue(pricing, usesInputRate ? TextTable.TextEntry930() : TextTable.TextEntry931()) || !decimal.TryParse(GetValue(extension, TextTable.TextEntry939()), NumberStyles.None, CultureInfo.InvariantCulture, out decisionPrice) || decisionPrice < 0 || decisionPrice > 9999999999m || !decimal.TryParse(GetValue(extension, TextTable.TextEntry940()), NumberStyles.None, CultureInfo.InvariantCulture, out extensionCost) || extensionCost < 0 || extensionCost > 9999999999m || !Regex.IsMatch(GetValue(extension, TextTable.TextEntry941()), TextTable.TextEntry942())) return false;
				string prompt = GetValue(extension, TextTable.TextEntry943());
				// The prompt may be at most 180 characters, must contain all three
				// TextEntry944–946 fragments, and must not match TextEntry900.
				if (prompt.Length > 180 || !prompt.Contains(TextTable.TextEntry944()) || !prompt.Contains(TextTable.TextEntry945()) || !prompt.Contains(TextTable.TextEntry946()) || Regex.IsMatch(prompt, TextTable.TextEntry900())) return false;
			}
			if (inputRate == outputRate)
			{
				// With equal input and output rates, resource TextEntry314 is refused and every
				// other kind must carry an extension.
				if (resource == TextTable.TextEntry314() || extension == null) return false;
			}
			// details is read from the TextEntry889 key for every resource kind; ValidateEstimate
			// and ValidateQuestions depend on that.
			details = request.ContainsKey(TextTable.TextEntry889()) ? request[TextTable.TextEntry889()] as Dictionary<string, object> : null;
			if (!ValidateEstimate(resource, request, details)) return false;
			if (resource == TextTable.TextEntry889() || resource == TextTable.TextEntry890())
			{
				run = request.ContainsKey(TextTable.TextEntry889()) ? request[TextTable.TextEntry889()] as Dictionary<string, object> : null;
				// Only a real boolean true counts as started; a string "true" or a number leaves
				// started false.
				bool started = resource == TextTable.TextEntry890() && run != null && run.ContainsKey(TextTable.TextEntry906()) && run[TextTable.TextEntry906()] is bool && (bool)run[TextTable.TextEntry906()];
				// A started run must not yet have a GUID (TextEntry903) or a TextEntry947 value,
				// and needs a TextEntry948 name of 1–100 characters. A non-started TextEntry890
				// run needs a GUID instead.
				if (started) { if (GetValue(run, TextTable.TextEntry903()).Length > 0 || GetValue(run, TextTable.TextEntry947()).Length > 0 || GetValue(run, TextTable.TextEntry948()).Length < 1 || GetValue(run, TextTable.TextEntry948()).Length > 100) return false; }
				else if (resource == TextTable.TextEntry890()) { if (run == null || !Guid.TryParse(GetValue(run, TextTable.TextEntry903()), out id)) return false; }
				// TextEntry907 is accepted only for resource TextEntry889 with differing rates and
				// a value matching TextEntry911.
				if (run != null && run.ContainsKey(TextTable.TextEntry907())) { if (resource != TextTable.TextEntry889() || inputRate == outputRate || !Regex.IsMatch(GetValue(run, TextTable.TextEntry907()), TextTable.TextEntry911())) return false; }
				// Both run kinds need an extension and run details. They also need a total
				// matching TextEntry915 that is above 0 and at most 1000000, plus the fixed
				// TextEntry950 marker. TextEntry947 must be 1–100 characters unless started. The
				// mode must be TextEntry905 for TextEntry890, and TextEntry951 or TextEntry952
				// otherwise.
				if (extension == null || run == null || !Regex.IsMatch(GetValue(run, TextTable.TextEntry916()), TextTable.TextEntry915()) || !decimal.TryParse(GetValue(run, TextTable.TextEntry916()), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out targetCostCoins) || targetCostCoins <= 0 || targetCostCoins > 1000000 || GetValue(run, TextTable.TextEntry949()) != TextTable.TextEntry950() || (!started && GetValue(run, TextTable.TextEntry947()).Length < 1) || GetValue(run, TextTable.TextEntry947()).Length > 100 || (resource == TextTable.TextEntry890() ? GetValue(run, TextTable.TextEntry904()) != TextTable.TextEntry905() : GetValue(run, TextTable.TextEntry904()) != TextTable.TextEntry951() && GetValue(run, TextTable.TextEntry904()) != TextTable.TextEntry952())) return false;
			}
			if (!ValidateQuestions(resource, request, pricing, details, inputRate, outputRate)) return false;
			return true;
		}

		/// <summary>
		/// Hashes the cloud token, URL, server instance and database name, joined by a separator,
		/// with SHA-256. The resulting file name is fixed per configuration, and changing any of
		/// the four settings points to a different state file. The token itself never appears in
		/// the name.
		/// </summary>
		private static string GetStatePath(AgentConfig config)
		{
			byte[] bytes; using (SHA256 hash = SHA256.Create()) bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(config.CloudToken, TextTable.TextEntry557(), config.CloudUrl, TextTable.TextEntry557(), config.ServerInstance, TextTable.TextEntry557(), config.DatabaseName)));
			return Path.Combine(AgentConfig.GetDataDirectory(), TextTable.TextEntry953() + BitConverter.ToString(bytes).Replace(TextTable.TextEntry383(), TextTable.TextEntry4()) + TextTable.TextEntry92());
		}

		/// <summary>
		/// LoadState passes the same TextEntry954 label to SecurityHelpers.Unprotect, so the two
		/// must change together or saved state becomes unreadable.
		/// </summary>
		private static readonly byte[] Entropy = SecurityHelpers.GetEntropy(TextTable.TextEntry954());
		private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

		/// <summary>
		/// Encrypts with DPAPI at machine scope plus the entropy, clears the plaintext bytes, and
		/// writes to a side file. That file gets an ACL that blocks inheritance and grants full
		/// control only to the two listed SIDs. The side file is then swapped into place, so a
		/// crash mid-write never leaves a truncated state file at path.
		/// </summary>
		private static void SaveState(string path, Dictionary<string, object> payload)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(Serializer.Serialize((object)payload));
			byte[] protectedData = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
			Array.Clear(bytes, 0, bytes.Length);
			string temp = path + TextTable.TextEntry88();
			FileSecurity security = new FileSecurity();
			security.SetAccessRuleProtection(true, false);
			foreach (string sid in new string[] { TextTable.TextEntry828(), TextTable.TextEntry829() })
				security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl, AccessControlType.Allow));
			// FileMode.Create overwrites a side file left behind by an earlier interrupted save;
			// FileShare.None blocks concurrent readers during the write.
			using (var stream = new FileStream(temp, FileMode.Create, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, security))
				stream.Write(protectedData, 0, protectedData.Length);
			// File.Replace needs an existing target, hence File.Move for the first save; the null
			// argument means no backup copy is kept.
			if (File.Exists(path)) File.Replace(temp, path, (string)null); else File.Move(temp, path);
		}

		private static Dictionary<string, object> LoadState(string path)
		{
			// A decryption or parse failure propagates to RunSynchronization's outer catch, which
			// returns Failed and leaves the file in place.
			byte[] bytes = SecurityHelpers.Unprotect(File.ReadAllBytes(path), TextTable.TextEntry954());
			// The finally block clears the decrypted bytes even when deserialization throws.
			try { return Serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)); } finally { Array.Clear(bytes, 0, bytes.Length); }
		}

		/// <summary>
		/// Read-only fallback for resource TextEntry934, used when PersistRecord fails with SQL
		/// error 2812 or 229. It expects four result sets in order and throws
		/// InvalidOperationException on any mismatch. Each verified set narrows what the returned
		/// summary dictionary may claim.
		/// </summary>
		private static Dictionary<string, object> QueryPricing(AgentConfig config, Dictionary<string, object> request)
		{
			var pricing = (Dictionary<string, object>)request[TextTable.TextEntry925()];
			using (var connection = new SqlConnection(SyncExporter.BuildConnectionString(config)))
			{
				connection.Open();
				using (var command = new SqlCommand(TextTable.TextEntry955(), connection))
				{
					command.CommandTimeout = 30;
					command.Parameters.Add(TextTable.TextEntry956(), SqlDbType.NVarChar, 80).Value = GetValue(pricing, TextTable.TextEntry912());
					command.Parameters.Add(TextTable.TextEntry957(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(pricing, TextTable.TextEntry910()), CultureInfo.InvariantCulture);
					command.Parameters.Add(TextTable.TextEntry958(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(pricing, TextTable.TextEntry930()), CultureInfo.InvariantCulture);
					command.Parameters.Add(TextTable.TextEntry959(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(pricing, TextTable.TextEntry931()), CultureInfo.InvariantCulture);
					decimal inputPrice = 0, outputPrice = 0; int rows = 0;
					using (var reader = command.ExecuteReader())
					{
						// First set: exactly one row, whose first column must equal the pricing id
						// string.
						while (reader.Read()) { rows++; if (reader.GetString(0) != GetValue(pricing, TextTable.TextEntry910())) throw new InvalidOperationException(TextTable.TextEntry960()); }
						if (rows != 1) throw new InvalidOperationException(TextTable.TextEntry961());
						reader.NextResult(); rows = 0; var seen = new HashSet<string>();
						// Second set: distinct names that each equal the input or output rate
						// string. It holds one row when the two rates are the same string and two
						// otherwise.
						while (reader.Read()) { string name = reader.GetString(0); rows++; if (!seen.Add(name) || name != GetValue(pricing, TextTable.TextEntry930()) && name != GetValue(pricing, TextTable.TextEntry931())) throw new InvalidOperationException(TextTable.TextEntry962()); }
						if (rows != (GetValue(pricing, TextTable.TextEntry930()) == GetValue(pricing, TextTable.TextEntry931()) ? 1 : 2)) throw new InvalidOperationException(TextTable.TextEntry963());
						reader.NextResult(); var priced = new HashSet<string>();
						// Third set: each kind may appear once with a non-null price. A kind equal
						// to the input rate string sets inputPrice and any other kind sets
						// outputPrice. An empty set leaves both at 0.
						while (reader.Read()) { string kind = reader.GetString(0); if (!priced.Add(kind) || reader.IsDBNull(1)) throw new InvalidOperationException(TextTable.TextEntry964()); if (kind == GetValue(pricing, TextTable.TextEntry930())) inputPrice = reader.GetDecimal(1); else outputPrice = reader.GetDecimal(1); }
						// Rates given as the same string share a single row, so the output price
						// mirrors the input price.
						if (GetValue(pricing, TextTable.TextEntry930()) == GetValue(pricing, TextTable.TextEntry931())) outputPrice = inputPrice;
						reader.NextResult(); rows = 0;
						// Fourth set: exactly one row holding a positive decimal.
						while (reader.Read()) { rows++; if (reader.IsDBNull(0) || reader.GetDecimal(0) <= 0) throw new InvalidOperationException(TextTable.TextEntry965()); }
						if (rows != 1) throw new InvalidOperationException(TextTable.TextEntry966());
					}
					// The first flag is true only when inputPrice is at least 1. Both prices are
					// formatted with the TextEntry579 format, and the timestamp is taken in UTC.
					return new Dictionary<string, object>() { { TextTable.TextEntry744(), inputPrice >= 1 }, { TextTable.TextEntry967(), false }, { TextTable.TextEntry968(), false }, { TextTable.TextEntry969(), inputPrice.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture) }, { TextTable.TextEntry970(), outputPrice.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture) }, { TextTable.TextEntry971(), DateTime.UtcNow.ToString(TextTable.TextEntry296()) }, { TextTable.TextEntry948(), TextTable.TextEntry972() } };
				}
			}
		}

		/// <summary>
		/// Runs the TextEntry548 command on every call before the stored procedure. Optional
		/// parameters are added only when the request carries their data. It then reads back
		/// exactly one status row plus any grouped catalog rows. The resource argument, not the
		/// request's own kind, is sent as the first parameter; RunSynchronization passes
		/// TextEntry986 on its resume path.
		/// </summary>
		internal static Dictionary<string, object> PersistRecord(AgentConfig config, Dictionary<string, object> request, string resource)
		{
			var pricing = (Dictionary<string, object>)request[TextTable.TextEntry925()];
			var details = request.ContainsKey(TextTable.TextEntry889()) ? request[TextTable.TextEntry889()] as Dictionary<string, object> : null;
			using (var connection = new SqlConnection(SyncExporter.BuildConnectionString(config)))
			{
				connection.Open();
				using (var migrate = new SqlCommand(TextTable.TextEntry548(), connection)) migrate.ExecuteNonQuery();
				using (var command = new SqlCommand(TextTable.TextEntry973(), connection))
				{
					command.CommandType = CommandType.StoredProcedure; command.CommandTimeout = 90;
					command.Parameters.Add(TextTable.TextEntry974(), SqlDbType.VarChar, 20).Value = resource;
					command.Parameters.Add(TextTable.TextEntry975(), SqlDbType.NVarChar, 200).Value = GetValue(request, TextTable.TextEntry929());
					command.Parameters.Add(TextTable.TextEntry976(), SqlDbType.UniqueIdentifier).Value = Guid.Parse(GetValue(request, TextTable.TextEntry927()));
					command.Parameters.Add(TextTable.TextEntry977(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(pricing, TextTable.TextEntry910()), CultureInfo.InvariantCulture);
					command.Parameters.Add(TextTable.TextEntry978(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(pricing, TextTable.TextEntry930()), CultureInfo.InvariantCulture);
					command.Parameters.Add(TextTable.TextEntry979(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(pricing, TextTable.TextEntry931()), CultureInfo.InvariantCulture);
					command.Parameters.Add(TextTable.TextEntry980(), SqlDbType.NVarChar, 80).Value = GetValue(pricing, TextTable.TextEntry912());
					// This parameter is always sent as the constant 1.
					command.Parameters.Add(TextTable.TextEntry981(), SqlDbType.Int).Value = 1;
					SqlParameter template = command.Parameters.Add(TextTable.TextEntry982(), SqlDbType.NVarChar, 100); template.Value = details != null ? GetValue(details, TextTable.TextEntry947()) : (object)DBNull.Value;
					SqlParameter mode = command.Parameters.Add(TextTable.TextEntry983(), SqlDbType.VarChar, 30); mode.Value = details != null ? GetValue(details, TextTable.TextEntry904()) : (object)DBNull.Value;
					// Without details, all three text parameters go as DBNull; the title is also
					// DBNull when it equals TextEntry4().
					SqlParameter title = command.Parameters.Add(TextTable.TextEntry984(), SqlDbType.NVarChar, 100); title.Value = details != null && GetValue(details, TextTable.TextEntry985()) != TextTable.TextEntry4() ? GetValue(details, TextTable.TextEntry985()) : (object)DBNull.Value;
					var extension = request.ContainsKey(TextTable.TextEntry937()) ? request[TextTable.TextEntry937()] as Dictionary<string, object> : null;
					if (details != null)
					{
						// Matches either a request whose own kind is TextEntry890, or a call made
						// with resource TextEntry986 whose details mode is TextEntry905.
						if (GetValue(request, TextTable.TextEntry933()) == TextTable.TextEntry890() || resource == TextTable.TextEntry986() && GetValue(details, TextTable.TextEntry904()) == TextTable.TextEntry905())
						{
							bool startedRun = details.ContainsKey(TextTable.TextEntry906()) && details[TextTable.TextEntry906()] is bool && (bool)details[TextTable.TextEntry906()];
							// A started run sends the flag and its name, and also resets the
							// template parameter set above to DBNull. Otherwise Guid.Parse is used
							// and throws on a malformed id.
							if (startedRun) { command.Parameters.Add(TextTable.TextEntry987(), SqlDbType.Bit).Value = true; command.Parameters.Add(TextTable.TextEntry988(), SqlDbType.NVarChar, 100).Value = GetValue(details, TextTable.TextEntry948()); command.Parameters[TextTable.TextEntry982()].Value = DBNull.Value; }
							else command.Parameters.Add(TextTable.TextEntry989(), SqlDbType.UniqueIdentifier).Value = Guid.Parse(GetValue(details, TextTable.TextEntry903()));
						}
					}
					Guid expectedVersion;
					// For kind TextEntry889 the version GUID is optional; it is sent only when
					// present and parseable.
					if (details != null && GetValue(request, TextTable.TextEntry933()) == TextTable.TextEntry889() && details.ContainsKey(TextTable.TextEntry903()) && Guid.TryParse(GetValue(details, TextTable.TextEntry903()), out expectedVersion))
						command.Parameters.Add(TextTable.TextEntry989(), SqlDbType.UniqueIdentifier).Value = expectedVersion;
					if (details != null && details.ContainsKey(TextTable.TextEntry907())) command.Parameters.Add(TextTable.TextEntry990(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(details, TextTable.TextEntry907()), CultureInfo.InvariantCulture);
					Dictionary<string, object> estimate = details != null && details.ContainsKey(TextTable.TextEntry887()) ? details[TextTable.TextEntry887()] as Dictionary<string, object> : null;
					// Estimate parameters are sent only in TextEntry899 mode; its nullable fields
					// map to DBNull.
					if (estimate != null && GetValue(estimate, TextTable.TextEntry892()) == TextTable.TextEntry899())
					{
						command.Parameters.Add(TextTable.TextEntry991(), SqlDbType.VarChar, 10).Value = TextTable.TextEntry899();
						command.Parameters.Add(TextTable.TextEntry992(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(estimate, TextTable.TextEntry893()), CultureInfo.InvariantCulture);
						command.Parameters.Add(TextTable.TextEntry993(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(estimate, TextTable.TextEntry894()), CultureInfo.InvariantCulture);
						command.Parameters.Add(TextTable.TextEntry994(), SqlDbType.BigInt).Value = estimate[TextTable.TextEntry895()] == null ? DBNull.Value : (object)long.Parse(GetValue(estimate, TextTable.TextEntry895()), CultureInfo.InvariantCulture);
						SqlParameter stepRate = command.Parameters.Add(TextTable.TextEntry995(), SqlDbType.Decimal);
						// The step rate is sent as decimal(18,4) instead of letting SqlClient
						// infer the type from the value.
						stepRate.Precision = 18;
						stepRate.Scale = 4;
						stepRate.Value = estimate[TextTable.TextEntry896()] == null ? DBNull.Value : (object)decimal.Parse(GetValue(estimate, TextTable.TextEntry896()), CultureInfo.InvariantCulture);
						command.Parameters.Add(TextTable.TextEntry996(), SqlDbType.NVarChar, 100).Value = GetValue(estimate, TextTable.TextEntry694());
						command.Parameters.Add(TextTable.TextEntry997(), SqlDbType.Decimal).Value = estimate[TextTable.TextEntry897()] == null ? DBNull.Value : (object)decimal.Parse(GetValue(estimate, TextTable.TextEntry897()), CultureInfo.InvariantCulture);
					}
					// The total is sent unless it equals the TextEntry909 string exactly.
					if (details != null && GetValue(details, TextTable.TextEntry916()) != TextTable.TextEntry909())
					{
						SqlParameter total = command.Parameters.Add(TextTable.TextEntry998(), SqlDbType.Decimal);
						total.Precision = 18;
						total.Scale = 4;
						total.Value = decimal.Parse(GetValue(details, TextTable.TextEntry916()), CultureInfo.InvariantCulture);
					}
					List<Dictionary<string, object>> questions = GetQuestions(details);
					// Questions force a full re-validation and only the TextEntry889, TextEntry890
					// and TextEntry986 resources; anything else throws before the procedure runs.
					if (questions != null) { if (!ValidateRequest(request) || resource != TextTable.TextEntry889() && resource != TextTable.TextEntry890() && resource != TextTable.TextEntry986()) throw new InvalidOperationException(TextTable.TextEntry999()); command.Parameters.Add(TextTable.TextEntry1000(), SqlDbType.Xml).Value = BuildQuestionsXml(questions); }
					if (extension != null) { command.Parameters.Add(TextTable.TextEntry1001(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(extension, TextTable.TextEntry939()), CultureInfo.InvariantCulture); command.Parameters.Add(TextTable.TextEntry1002(), SqlDbType.Decimal).Value = decimal.Parse(GetValue(extension, TextTable.TextEntry940()), CultureInfo.InvariantCulture); command.Parameters.Add(TextTable.TextEntry1003(), SqlDbType.VarChar, 5).Value = GetValue(extension, TextTable.TextEntry941()); command.Parameters.Add(TextTable.TextEntry1004(), SqlDbType.NVarChar, 180).Value = GetValue(extension, TextTable.TextEntry943()); }
					using (SqlDataReader reader = command.ExecuteReader())
					{
						Dictionary<string, object> status = null; bool catalogRows = false;
						var firstGroup = new List<object>(); var secondGroup = new List<object>(); var thirdGroup = new List<object>();
						// Walks every result set and identifies each by its column names, not its
						// position. A set with column TextEntry1005 holds catalog rows, a set with
						// TextEntry1018 holds the status, and any other set is ignored.
						do
						{
							bool hasCatalogRows = false;
							for (int index = 0; index < reader.FieldCount; index++) if (reader.GetName(index) == TextTable.TextEntry1005()) hasCatalogRows = true;
							if (hasCatalogRows)
							{
								catalogRows = true;
								while (reader.Read())
								{
									// Each catalog row becomes a four-key dictionary; the
									// TextEntry1013 column picks which of the three lists receives
									// it.
									var item = new Dictionary<string, object> { { TextTable.TextEntry1006(), Convert.ToString(reader[TextTable.TextEntry1007()], CultureInfo.InvariantCulture) }, { TextTable.TextEntry1008(), Convert.ToString(reader[TextTable.TextEntry1009()], CultureInfo.InvariantCulture) }, { TextTable.TextEntry694(), Convert.ToString(reader[TextTable.TextEntry1010()], CultureInfo.InvariantCulture) }, { TextTable.TextEntry1011(), Convert.ToBoolean(reader[TextTable.TextEntry1012()], CultureInfo.InvariantCulture) } };
									string group = Convert.ToString(reader[TextTable.TextEntry1013()], CultureInfo.InvariantCulture);
									var destination = group == TextTable.TextEntry1014() ? firstGroup : group == TextTable.TextEntry1015() ? secondGroup : group == TextTable.TextEntry1016() ? thirdGroup : null;
									// An unknown group, or a 2001st row in a single group, aborts
									// the whole call.
									if (destination == null || destination.Count >= 2000) throw new InvalidOperationException(TextTable.TextEntry1017());
									destination.Add((object)item);
								}
							}
							else
							{
								bool hasStatus = false;
								for (int index = 0; index < reader.FieldCount; index++) if (reader.GetName(index) == TextTable.TextEntry1018()) hasStatus = true;
								if (hasStatus)
								{
									// The status set needs a first row whose status column is
									// exactly 1. That column is dropped from the result, along
									// with null columns, and decimals become
									// TextEntry579-formatted strings.
									if (!reader.Read() || Convert.ToInt32(reader[TextTable.TextEntry1018()]) != 1) throw new InvalidOperationException(TextTable.TextEntry1019());
									var row = new Dictionary<string, object>();
									for (int index = 0; index < reader.FieldCount; index++) { string name = reader.GetName(index); if (name == TextTable.TextEntry1018() || reader.IsDBNull(index)) continue; object value = reader[index]; row[name] = value is decimal ? ((decimal)value).ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture) : value; }
									// A second status row or a second status set is treated as an
									// error.
									if (reader.Read() || status != null) throw new InvalidOperationException(TextTable.TextEntry1020());
									status = row;
								}
							}
						} while (reader.NextResult());
						if (status != null)
						{
							// catalogRows turns true on seeing the catalog columns even when no
							// rows follow, so the three lists may be attached empty.
							if (catalogRows)
							{
								status[TextTable.TextEntry1021()] = new Dictionary<string, object>()
								{
									{ TextTable.TextEntry971(), DateTime.UtcNow.ToString(TextTable.TextEntry296()) },
									{ TextTable.TextEntry1022(), firstGroup },
									{ TextTable.TextEntry1023(), secondGroup },
									{ TextTable.TextEntry1024(), thirdGroup }
								};
							}
							return status;
						}
					}
					// Reached when no status set came back; catalog rows alone do not count as
					// success.
					throw new InvalidOperationException(TextTable.TextEntry1025());
				}
			}
		}

		/// <summary>
		/// Thin wrapper that discards the OptionKind result.
		/// </summary>
		public static void Synchronize(AgentConfig config, Action<string> log) { RunSynchronization(config, log); }

		/// <summary>
		/// Returns NotConfigured, Failed, NothingPending or Completed. State is saved after
		/// fetching and again after executing, so a crash resumes from the saved offer instead of
		/// fetching a new one. A stored result or error is never recomputed, and the file is
		/// removed only once the cloud accepts the proof.
		/// </summary>
		public static OptionKind RunSynchronization(AgentConfig config, Action<string> log)
		{
			// Configuration is checked before the mutex is taken, so an unconfigured agent never
			// contends for it.
			if (config == null || !config.CanSyncToCloud() || config.GetMissingSettingMessage().Length != 0) return OptionKind.NotConfigured;
			using (Mutex mutex = SecurityHelpers.CreateMutex(TextTable.TextEntry1026()))
			{
				bool owned = false;
				try
				{
					// WaitOne(0) does not block, so a concurrent run gets Failed immediately. An
					// AbandonedMutexException still hands over ownership, so it is counted as
					// owned.
					try { owned = mutex.WaitOne(0, false); } catch (AbandonedMutexException) { owned = true; }
					if (!owned) return OptionKind.Failed;
					string path = GetStatePath(config); Dictionary<string, object> cached;
					// An existing state file always wins; no new request is fetched until it has
					// been posted back and deleted.
					if (File.Exists(path)) cached = LoadState(path);
					else
					{
						Dictionary<string, object> response;
						string failure; if (!ApiClient.PostJson(TextTable.TextEntry1027(), config.CloudToken, new EmailWaitConnector<string, int, string>(config.CustomerEmail, 20000, typeof(LicenseSync).Assembly.GetName().Version.ToString()), out response, out failure)) return OptionKind.Failed;
						var pending = response.ContainsKey(TextTable.TextEntry1028()) ? response[TextTable.TextEntry1028()] as Dictionary<string, object> : null;
						// With nothing pending, no state file is written.
						if (pending == null) return OptionKind.NothingPending;
						// Saving before execution means an interrupted run is later resumed
						// through the retry branch below, not fetched again.
						cached = new Dictionary<string, object> { { TextTable.TextEntry1028(), pending } }; SaveState(path, cached); log.Invoke(TextTable.TextEntry1029() + GetValue(pending, TextTable.TextEntry933()) + TextTable.TextEntry1030());
						// An invalid request is never executed; it is recorded with the
						// TextEntry1032 code and still reported back.
						if (!ValidateRequest(pending)) cached[TextTable.TextEntry1031()] = TextTable.TextEntry1032();
						else
						{
							try
							{
								var clock = Stopwatch.StartNew(); Dictionary<string, object> result;
								// Resource TextEntry888 goes to the snapshot path. TextEntry934
								// tries the stored procedure and falls back to QueryPricing on SQL
								// error 2812 or 229, rethrowing any other SQL error. Every other
								// kind is passed to PersistRecord under its own name.
								if (GetValue(pending, TextTable.TextEntry933()) == TextTable.TextEntry888()) result = DataSnapshots.ExecuteSnapshot(config, pending);
								else if (GetValue(pending, TextTable.TextEntry933()) == TextTable.TextEntry934()) { try { result = PersistRecord(config, pending, TextTable.TextEntry934()); } catch (SqlException ex) { if (ex.Number != 2812 && ex.Number != 229) throw; result = QueryPricing(config, pending); } }
								else result = PersistRecord(config, pending, GetValue(pending, TextTable.TextEntry933()));
								// The elapsed milliseconds are measured around execution alone,
								// excluding the fetch.
								cached[TextTable.TextEntry1033()] = result; log.Invoke(string.Concat(TextTable.TextEntry1029(), GetValue(pending, TextTable.TextEntry933()), TextTable.TextEntry1034(), clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture), TextTable.TextEntry1035()));
							}
							catch (Exception ex) { cached[TextTable.TextEntry1031()] = GetValue(pending, TextTable.TextEntry933()) == TextTable.TextEntry934() || GetValue(pending, TextTable.TextEntry933()) == TextTable.TextEntry888() ? TextTable.TextEntry1037() : TextTable.TextEntry1036(); var sql = ex as SqlException; log.Invoke(TextTable.TextEntry1038() + (sql == null ? ex.GetType().Name : sql.Number.ToString(CultureInfo.InvariantCulture)) + TextTable.TextEntry1039()); }
						}
						SaveState(path, cached);
					}
					// On the resume path this is the offer read back from the file.
					var offer = (Dictionary<string, object>)cached[TextTable.TextEntry1028()];
					// Neither key present means the earlier run stopped between the first save and
					// finishing execution. The retry revalidates, then uses the snapshot path for
					// TextEntry888 and otherwise PersistRecord under resource TextEntry986,
					// whatever the offer's own kind.
					if (!cached.ContainsKey(TextTable.TextEntry1033()) && !cached.ContainsKey(TextTable.TextEntry1031()))
					{
						try { if (!ValidateRequest(offer)) throw new InvalidOperationException(); cached[TextTable.TextEntry1033()] = GetValue(offer, TextTable.TextEntry933()) == TextTable.TextEntry888() ? DataSnapshots.ExecuteSnapshot(config, offer) : PersistRecord(config, offer, TextTable.TextEntry986()); }
						catch { cached[TextTable.TextEntry1031()] = GetValue(offer, TextTable.TextEntry933()) == TextTable.TextEntry934() || GetValue(offer, TextTable.TextEntry933()) == TextTable.TextEntry888() ? TextTable.TextEntry1037() : TextTable.TextEntry1036(); }
						SaveState(path, cached);
					}
					// The proof always carries the customer email and the offer's TextEntry928
					// value, plus either the result or the error code.
					var proof = new Dictionary<string, object> { { TextTable.TextEntry1040(), config.CustomerEmail }, { TextTable.TextEntry928(), GetValue(offer, TextTable.TextEntry928()) } };
					if (cached.ContainsKey(TextTable.TextEntry1033())) proof[TextTable.TextEntry1033()] = cached[TextTable.TextEntry1033()]; else proof[TextTable.TextEntry1031()] = cached[TextTable.TextEntry1031()];
					Dictionary<string, object> reply; string replyError;
					// The post goes to a URL built around the offer's TextEntry926 id. On success
					// the state file is deleted; on failure it stays, and the next run resends the
					// same stored proof without executing again.
					if (ApiClient.PostJson(TextTable.TextEntry787() + GetValue(offer, TextTable.TextEntry926()) + TextTable.TextEntry1041(), config.CloudToken, proof, out reply, out replyError)) { File.Delete(path); log.Invoke(TextTable.TextEntry1042()); return OptionKind.Completed; }
					log.Invoke(TextTable.TextEntry1043());
					return OptionKind.Failed;
				}
				catch { log.Invoke(TextTable.TextEntry1044()); return OptionKind.Failed; }
				finally { if (owned) mutex.ReleaseMutex(); }
			}
		}
	}
}
