/*
 * Checks the rows of a grouped data reader against a JSON report and, when everything agrees,
 * returns the report bytes with the aggregated data appended. BuildReportFile reads the rows in
 * order and collects consecutive rows that share a (region, sgcode) key. It checks the header
 * columns those rows repeat and hands each finished group to AddImportedRow. AddImportedRow uses
 * the Allocate methods to split the group's header balances across its rows and adds them into
 * ReportGroup totals for each of nine balance types; it turns off types whose values do not add up
 * and marks pairs of types whose rows disagree. BuildReportFile then requires every surviving type
 * to match one reference type, checks per-(region, period) sums and the group count against the
 * supplied report, and writes the description maps and sorted groups after a patched copy of the
 * report bytes. Any failed check throws ReportException.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using App;

namespace App.Reporting {

   public static class ReportBuilder {
      public static readonly string ReportQuery = TextTable.TextEntry602();

      /// <summary>
      /// One flag per balance type, indexed like ReportRow.Values and ReportGroup.Buckets. Types 1,
      /// 4 and 6 take their amount from AlternateAmount and every other type from BaseAmount, both
      /// in bucket slot 0 and in the pairwise row comparison.
      /// </summary>
      private static readonly bool[] UsesAlternateAmount = new bool[9] {
         false, true, false, false, true, false, true, false, false
      };

      /// <summary>
      /// Thrown by every validation in this class. Callers can show SafeDiagnostic in place of the
      /// raw internal message.
      /// </summary>
      internal sealed class ReportException : InvalidOperationException
      {
         internal ReportException(string message) : base(message)
         {
         }

         /// <summary>
         /// Maps each known internal message to a fixed diagnostic text by exact string comparison.
         /// Some messages share one text, for example both type-mismatch messages. A null message,
         /// or any message not listed, gets the default text at the end.
         /// </summary>
         internal string SafeDiagnostic
         {
            get
            {
               string message = Message;
               if (message != null)
               {
                  if (message == TextTable.TextEntry583()) return TextTable.TextEntry1440();
                  if (message == TextTable.TextEntry592() || message == TextTable.TextEntry593())
                     return TextTable.TextEntry1441();
                  if (message == TextTable.TextEntry586()) return TextTable.TextEntry1442();
                  if (message == TextTable.TextEntry587()) return TextTable.TextEntry1443();
                  if (message == TextTable.TextEntry578()) return TextTable.TextEntry1444();
                  if (message == TextTable.TextEntry580()) return TextTable.TextEntry1445();
                  if (message == TextTable.TextEntry581()) return TextTable.TextEntry1446();
                  if (message == TextTable.TextEntry582()) return TextTable.TextEntry1447();
                  if (message == TextTable.TextEntry584()) return TextTable.TextEntry1448();
                  if (message == TextTable.TextEntry594()) return TextTable.TextEntry1449();
                  if (message == TextTable.TextEntry595()) return TextTable.TextEntry1450();
                  if (message == TextTable.TextEntry585() || message == TextTable.TextEntry599() ||
                     message == TextTable.TextEntry517())
                     return TextTable.TextEntry1451();
               }
               return TextTable.TextEntry1452();
            }
         }
      }

      /// <summary>
      /// One imported reader row. The string fields identify its group, and the decimals are its
      /// amounts.
      /// </summary>
      private class ReportRow
      {
         public string Region;
         public string Period;
         public string Category;
         public string Subcategory;
         public string Hour;
         /// <summary>
         /// Read from column 7. AlternateAmount is read from column 8.
         /// </summary>
         public decimal BaseAmount;
         public decimal AlternateAmount;
         /// <summary>
         /// ExtraA, ExtraB and ExtraC are read from columns 26, 28 and 29, and only when the reader
         /// has at least 31 columns. Otherwise they stay 0.
         /// </summary>
         public decimal ExtraA;
         public decimal ExtraB;
         public decimal ExtraC;
         /// <summary>
         /// Nine balance values from columns 9 to 17, one per balance type. When the extra columns
         /// exist, AddImportedRow overwrites Values[0] with an allocated balance.
         /// </summary>
         public decimal[] Values = new decimal[9];
      }

      /// <summary>
      /// Running totals for one output line, keyed by region, period, category and subcategory,
      /// plus hour for the per-hour dictionary. The constructor allocates every bucket up front, so
      /// AddToGroup can add to any type index without null checks.
      /// </summary>
      private class ReportGroup
      {
         public string Region;
         public string Period;
         public string Category;
         public string Subcategory;
         public string Hour;
         /// <summary>
         /// Buckets[type] holds four sums for that balance type; AddToGroup explains what each slot
         /// holds.
         /// </summary>
         public decimal[][] Buckets = new decimal[9][];

         public ReportGroup()
         {
            for (int i = 0; i < 9; ++i)
            {
               Buckets[i] = new decimal[4];
            }
         }
      }

      /// <summary>
      /// Every numeric column goes through here, so a NULL in any required column rejects the whole
      /// import rather than counting as zero.
      /// </summary>
      private static decimal GetRequiredDecimal(IDataRecord record, int index)
      {
         if (record.IsDBNull(index))
         {
            throw new ReportException(TextTable.TextEntry578());
         }
         return Convert.ToDecimal(record[index], CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// NULL text columns become the fixed default entry, so the length checks made later never
      /// see null.
      /// </summary>
      private static string GetStringOrDefault(IDataRecord record, int index)
      {
         if (!record.IsDBNull(index))
         {
            return Convert.ToString(record[index], CultureInfo.InvariantCulture);
         }
         return TextTable.TextEntry4();
      }

      /// <summary>
      /// Serializes the parts as a JSON array. Parts that contain separators therefore cannot run
      /// together into the same key, and the key can be deserialized back into its parts, as the
      /// output code does.
      /// </summary>
      private static string MakeKey(params string[] parts)
      {
         return new JavaScriptSerializer().Serialize(parts);
      }

      /// <summary>
      /// Formats the decimal with a fixed invariant-culture format from TextTable and passes the
      /// text through AgentConfig.ToJsonString.
      /// </summary>
      private static string GetDecimalJson(decimal value)
      {
         return AgentConfig.ToJsonString(value.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture));
      }

      /// <summary>
      /// A key may be seen many times, but each time it must carry the same description. The arrays
      /// are compared by their serialized content because two separate arrays are never equal by
      /// reference.
      /// </summary>
      private static void SetDescription(Dictionary<string, string[]> map, string key, string[] value)
      {
         string[] existing;
         // On the first sighting of a key TryGetValue fails and the value is simply stored. Later
         // sightings throw only if the content differs.
         if (map.TryGetValue(key, out existing) && MakeKey(existing) != MakeKey(value))
         {
            throw new ReportException(TextTable.TextEntry580());
         }
         map[key] = value;
      }

      /// <summary>
      /// Splits two amounts across the rows in proportion to their weights
      /// </summary>
      /// <param name="amount">the total of the weights</param>
      /// <param name="weights">the weight of each row</param>
      /// <returns>the two split amounts of each row</returns>
      public static decimal[][] AllocatePairs(
         decimal amount, decimal outgo, decimal income, decimal[] weights)
      {
         // One pass finds both the total of the weights and the index of the largest weight by
         // absolute value. On ties the earlier index is kept, because the comparison is strict.
         decimal sum = 0;
         int maxIndex = 0;
         for (int i = 0; i < weights.Length; ++i)
         {
            sum += weights[i];
            if (Math.Abs(weights[i]) > Math.Abs(weights[maxIndex])) maxIndex = i;
         }

         // sum must be equal to amount and must not be all zero
         if (sum != amount || weights.Length == 0 ||
            (amount == 0 && (outgo != 0 || income != 0)))
         {
            throw new ReportException(TextTable.TextEntry581());
         }

         decimal[][] result = new decimal[weights.Length][];
         decimal sumOutgo = 0;
         decimal sumIncome = 0;
         for (int i = 0; i < weights.Length; ++i)
         {
            // ratio is the row's fraction of amount. It is forced to 0 when amount is 0, which the
            // check above allows only when outgo and income are also 0, so every share is then 0.
            decimal ratio = (amount == 0 ? 0 : weights[i] / amount);
            result[i] = new decimal[2] {
               Math.Round(outgo * ratio, 4, MidpointRounding.AwayFromZero),
               Math.Round(income * ratio, 4, MidpointRounding.AwayFromZero),
            };
            sumOutgo += result[i][0];
            sumIncome += result[i][1];
         }
         // The leftover from rounding to 4 places goes onto the largest weight, so each column
         // adds up exactly to outgo or income. For example, outgo 1 over weights [1,1,1] gives
         // 0.3333 three times, with a sum of 0.9999, and index 0 becomes 0.3334.
         result[maxIndex][0] += (outgo - sumOutgo); // fix any rounding error
         result[maxIndex][1] += (income - sumIncome);
         return result;
      }

      // without allowHalf
      public static decimal[] AllocateAmounts(
         decimal amount, decimal outgo, decimal[] baseValues, decimal[] weights)
      {
         return AllocateAmounts(amount, outgo, baseValues, weights, false);
      }

      /// <summary>
      /// True when value rounds half away from zero to expected, so 2.5 matches 3 and -0.5 matches
      /// -1. With allowHalf set, 0.5 also matches 0, although it would round to 1.
      /// </summary>
      private static bool IsEqualRound(decimal value, decimal expected, bool allowHalf)
      {
         return Math.Round(value, 0, MidpointRounding.AwayFromZero) == expected ||
            (allowHalf && expected == 0 && value == 0.5m);
      }

      /// <summary>
      /// Gives each row its base value plus a share of outgo in proportion to its weight. The
      /// results add up exactly to amount.
      /// </summary>
      private static decimal[] AllocateAmounts(
         decimal amount, decimal outgo, decimal[] baseValues, decimal[] weights, bool allowHalf)
      {
         // Base values and weights are paired by index, so the lengths must match, and there must
         // be at least one row.
         if (baseValues.Length == 0 || baseValues.Length != weights.Length)
         {
            throw new ReportException(TextTable.TextEntry582());
         }

         decimal sumBase = 0;
         decimal sumWeights = 0;
         for (int i = 0; i < baseValues.Length; ++i)
         {
            sumBase += baseValues[i];
            sumWeights += weights[i];
         }

         // The weights must add up to outgo, either exactly or after rounding to a whole number.
         // For example, weights [0.4, 1.2] add up to 1.6, which rounds to 2 and is accepted for
         // outgo 2.
         if (sumWeights != outgo && Math.Round(sumWeights, 0, MidpointRounding.AwayFromZero) != outgo)
         {
            throw new ReportException(TextTable.TextEntry582());
         }

         // The bases plus outgo must round to amount. The allowHalf case from IsEqualRound lets a
         // 0.5 total pass for an amount of 0.
         if (!IsEqualRound(sumBase + outgo, amount, allowHalf))
         {
            throw new ReportException(TextTable.TextEntry583());
         }

         // rate scales the weights so that together they cover outgo. Traced: bases [10,20],
         // weights [0.4,1.2], outgo 2 and amount 32 give rate 1.25 and results 10.5 and 21.5. When
         // the weights add up to zero, rate 1 leaves them as they are.
         decimal rate = (sumWeights == 0 ? 1 : outgo / sumWeights);
         decimal[] result = new decimal[baseValues.Length];
         decimal sum = 0;
         int maxIndex = 0;
         for (int i = 0; i < result.Length; ++i)
         {
            result[i] = Math.Round(baseValues[i] + weights[i] * rate,
               4, MidpointRounding.AwayFromZero);
            if (Math.Abs(result[i]) > Math.Abs(result[maxIndex])) maxIndex = i;
            sum += result[i];
         }
         // As in AllocatePairs, the rounding leftover, and any gap the rounded checks above let
         // through, goes to the entry with the largest magnitude. The results therefore always add
         // up to amount.
         result[maxIndex] += (amount - sum); // fix any rounding error
         return result;
      }

      /// <summary>
      /// Splits total in proportion to weights. When the weights add up to zero, it is only
      /// allowed with total zero, and the weights come back unchanged. Example: 10 over [1,2]
      /// gives 3.3333 and 6.6667.
      /// </summary>
      public static decimal[] AllocateByWeight(decimal total, decimal[] weights)
      {
         // The total and the largest-magnitude index are found as in AllocatePairs. Negative
         // weights are allowed and count by their absolute value.
         decimal sum = 0;
         int maxIndex = 0;
         for (int i = 0; i < weights.Length; ++i)
         {
            sum += weights[i];
            if (Math.Abs(weights[i]) > Math.Abs(weights[maxIndex])) maxIndex = i;
         }

         // Rejects an empty weight list, and a nonzero total that would have to be split over
         // weights adding up to zero.
         if (weights.Length == 0 || (sum == 0 && total != 0))
         {
            throw new ReportException(TextTable.TextEntry584());
         }

         decimal[] result = new decimal[weights.Length];
         decimal distributed = 0;
         for (int i = 0; i < result.Length; ++i)
         {
            // When sum is 0, total is also 0 here, so the weights are copied and distributed
            // becomes 0. The correction below then adds nothing.
            result[i] = (sum == 0 ? weights[i] :
               Math.Round(total * (weights[i] / sum), 4, MidpointRounding.AwayFromZero));
            distributed += result[i];
         }
         result[maxIndex] += total - distributed; // fix any rounding error
         return result;
      }

      /// <summary>
      /// Adds one row's contribution for balance type index into the group for key, creating the
      /// group the first time the key is seen. The new group copies its identifying fields from the
      /// row.
      /// </summary>
      static void AddToGroup(
         Dictionary<string, ReportGroup> dictLdg, string key,
         ReportRow importedRow, int index,
         decimal rowValue, decimal[] shares)
      {
         ReportGroup ldg;
         if (!dictLdg.TryGetValue(key, out ldg))
         {
            // Caps each group dictionary at one million entries. The import fails instead of
            // growing without bound.
            if (dictLdg.Count >= 1000000) {
               throw new ReportException(TextTable.TextEntry585());
            }
            ldg = new ReportGroup {
               Region = importedRow.Region,
               Period = importedRow.Period,
               Hour = importedRow.Hour,
               Category = importedRow.Category,
               Subcategory = importedRow.Subcategory,
            };
            dictLdg.Add(key, ldg);
         }

         // Bucket slots 2 and 3 come from AllocatePairs, which splits endBlnc and bgn across the
         // group's rows.
         decimal[] buckets = ldg.Buckets[index];
         // Bucket slots: 0 is the row amount chosen by UsesAlternateAmount, 1 is this type's row
         // value, and 2–3 are the row's shares of endBlnc and bgn.
         buckets[0] += (UsesAlternateAmount[index] ? importedRow.AlternateAmount : importedRow.BaseAmount);
         buckets[1] += rowValue;
         buckets[2] += shares[0];
         buckets[3] += shares[1];
      }

      /// <summary>
      /// Processes one finished (region, sgcode) group. Every row in groupRows shares the header
      /// values passed in. balanceFlags and mismatchedPairs are shared across all groups of the
      /// file, so whatever this call sets stays in force for later groups.
      /// </summary>
      static void AddImportedRow(
         List<ReportRow> groupRows,
         decimal ac, decimal endBlnc, decimal bgn,
         decimal chcBgn, decimal sr, decimal endChc,
         bool hasSL, bool[] balanceFlags, bool[,] mismatchedPairs,
         Dictionary<string, ReportGroup> dictLdg,
         Dictionary<string, ReportGroup> hourGroups)
      {
         // With the extra columns, Values[0] is rebuilt from the group's ac by AllocateAmounts.
         // BuildReportFile has already turned off types 1 to 8 in this case, so type 0 is the only
         // type the loops below can process.
         if (hasSL)
         {
            decimal[] distAmounts = new decimal[groupRows.Count];
            decimal[] weights = new decimal[groupRows.Count];
            decimal[] extraBs = new decimal[groupRows.Count];
            decimal sumThird = 0;
            decimal sumExtraB = 0;
            decimal sumExtraC = 0;
            decimal sumFifth = 0;
            for (int i = 0; i < groupRows.Count; ++i)
            {
               sumThird += groupRows[i].Values[3];
               sumFifth += groupRows[i].Values[5];
               sumExtraB += groupRows[i].ExtraB;
               weights[i] = groupRows[i].ExtraA;
               extraBs[i] = groupRows[i].ExtraB;
               sumExtraC += groupRows[i].ExtraC;
            }

            // Lets AllocateAmounts accept a 0.5 total against an ac of 0, but only when ac is 0,
            // endChc is -1 and chcBgn is 0.
            bool allowZero = (ac == 0 && endChc == -1 && chcBgn == 0);

            // The per-row base amounts come from the first candidate whose total plus chcBgn
            // rounds to ac. The candidates are tried in this order: Values[3]; Values[5] plus
            // ExtraC; Values[5] plus ExtraB; and Values[5] plus sr split by ExtraB weights. If
            // none matches, the group is rejected.
            if (IsEqualRound(sumThird + chcBgn, ac, allowZero))
            {
               for (int i = 0; i < groupRows.Count; ++i)
               {
                  distAmounts[i] = groupRows[i].Values[3];
               }
            }
            else if (IsEqualRound(sumFifth + sumExtraC + chcBgn, ac, allowZero))
            {
               for (int i = 0; i < groupRows.Count; ++i)
               {
                  distAmounts[i] = groupRows[i].Values[5] + groupRows[i].ExtraC;
               }
            }
            else if (IsEqualRound(sumFifth + sumExtraB + chcBgn, ac, allowZero))
            {
               for (int i = 0; i < groupRows.Count; ++i)
               {
                  distAmounts[i] = groupRows[i].Values[5] + extraBs[i];
               }
            }
            else if (Math.Round(sumFifth + sr + chcBgn, 0, MidpointRounding.AwayFromZero) == ac)
            {
               // AllocateByWeight throws if the ExtraB weights add up to zero while sr is nonzero.
               decimal[] distExtraBs = AllocateByWeight(sr, extraBs);
               for (int i = 0; i < groupRows.Count; ++i)
               {
                  distAmounts[i] = groupRows[i].Values[5] + distExtraBs[i];
               }
            }
            else
            {
               throw new ReportException(TextTable.TextEntry583());
            }

            // ExtraA is the weight for spreading chcBgn, and the result adds up exactly to ac. It
            // replaces each row's Values[0] before type 0 is checked below.
            decimal[] distBlncs = AllocateAmounts(ac, chcBgn, distAmounts, weights, allowZero);
            for (int i = 0; i < groupRows.Count; ++i)
            {
               groupRows[i].Values[0] = distBlncs[i];
            }
         }

         // For each type still enabled, the rows' values for that type must add up exactly to the
         // group's ac, with no rounding allowed.
         for (int i = 0; i < 9; ++i)
         {
            if (!balanceFlags[i]) continue;

            decimal[] weights = new decimal[groupRows.Count];
            decimal sum = 0;
            for (int j = 0; j < groupRows.Count; ++j)
            {
               weights[j] = groupRows[j].Values[i];
               sum += weights[j];
            }

            // if the sum does not match, this type should be skipped
            if (sum != ac || ac == 0 && (endBlnc != 0 || bgn != 0))
            {
               // The type is turned off for the whole file rather than the import failing. Buckets
               // it filled from earlier groups stay in place but are never compared or written,
               // because only enabled types are used later.
               balanceFlags[i] = false;
            }
            else
            {
               // This check is reached only when sum equals ac and ac is not 0 without balances,
               // the same conditions AllocatePairs requires, so the call does not throw. Each row
               // gets its share of endBlnc and bgn in proportion to its value for this type.
               decimal[][] result = AllocatePairs(ac, endBlnc, bgn, weights);
               for (int j = 0; j < groupRows.Count; ++j)
               {
                  ReportRow row = groupRows[j];
                  AddToGroup(dictLdg, MakeKey(row.Region, row.Period, row.Category, row.Subcategory),
                     row, i, weights[j], result[j]);
                  if (hourGroups != null)
                  {
                     AddToGroup(hourGroups, MakeKey(row.Region, row.Period, row.Hour,
                        row.Category, row.Subcategory),
                        row, i, weights[j], result[j]);
                  }
               }
            }
         }

         // Compares every pair of currently enabled types row by row. A pair is marked when any
         // row has different values for the two types, or different chosen amounts. The mark is
         // never cleared.
         for (int i = 0; i < 9; ++i)
         {
            if (!balanceFlags[i]) continue;

            for (int j = i + 1; j < 9; ++j)
            {
               if (!balanceFlags[j]) continue;

               foreach (ReportRow row in groupRows)
               {
                  if (row.Values[i] == row.Values[j]) // compare the balances
                  {
                     if ((UsesAlternateAmount[i] ? row.AlternateAmount : row.BaseAmount) ==
                        (UsesAlternateAmount[j] ? row.AlternateAmount : row.BaseAmount)) // compare the amounts
                        continue;
                  }
                  // Reached whenever the values differ, or the values match but the amounts
                  // differ.
                  mismatchedPairs[i, j] = true;
               }
            }
         }
      }

      /// <summary>
      /// reportBytes must be UTF-8 JSON in which the TextEntry6 key holds a list of rows. Each row
      /// gives a region and period at positions 0 and 1, followed by the totals that are checked
      /// below. The reader must supply 25, 31 or 33 columns, with rows for each (region, sgcode)
      /// next to each other.
      /// </summary>
      public static byte[] BuildReportFile(byte[] reportBytes, IDataReader reader)
      {
         // The column count selects the layout. 31 columns add the columns from 25 to 30 used with
         // hasSL. 33 columns also add the hour (31) and a per-group value (32).
         if (reader.FieldCount != 25 && reader.FieldCount != 31 && reader.FieldCount != 33) {
            throw new ReportException(TextTable.TextEntry578());
         }

         bool hasSL = (reader.FieldCount >= 31);
         bool has33 = (reader.FieldCount == 33);

         // Category key to [category, code or fallback]. Only the values are written out, in
         // dictionary order.
         Dictionary<string, string[]> mapAccDesc = // category -> desc
            new Dictionary<string, string[]>();
         Dictionary<string, string[]> mapSLDesc = // subcategory -> desc, category
            new Dictionary<string, string[]>();
         Dictionary<string, ReportGroup> dictLdg =
            new Dictionary<string, ReportGroup>();
         // Per-hour group totals. These exist only with 33 columns and are keyed like dictLdg,
         // with the hour added.
         Dictionary<string, ReportGroup> hourGroups = // per hour
            (has33 ? new Dictionary<string, ReportGroup>() : null);
         // Keyed by (region, period, hour), holding a group count plus header totals. It is filled
         // only with 33 columns.
         Dictionary<string, decimal[]> mapImportLdg =
            new Dictionary<string, decimal[]>();

         // marks which balanceType should be included for validation
         bool[] balanceFlags = new bool[9] { true, true, true, true, true, true, true, true, true };
         // With the extra columns only type 0 is considered, since AddImportedRow recomputes
         // Values[0] from ac.
         if (hasSL)
         {
            for (int i = 1; i < balanceFlags.Length; ++i)
            {
               balanceFlags[i] = false;
            }
         }
         
         // try to detect any breach of consistency between 2 balanceTypes
         bool[,] mismatchedPairs = new bool[9, 9];

         // Rows of the group currently being read. The header values below belong to that group
         // and are reloaded from the first row of each new group.
         List<ReportRow> groupRows = new List<ReportRow>();
         string currentGroupKey = TextTable.TextEntry4();
         decimal ac = 0;
         decimal endBlnc = 0;
         decimal bgn = 0;
         decimal chcBgn = 0;
         decimal sr = 0;
         decimal endChc = 0;
         decimal chc = 0;
         decimal inc = 0;
         decimal chcInc = 0;
         // The number of groups read. At the end it must equal the sum of the report's count
         // column.
         int groupCount = 0;

         // Rows for one (region, sgcode) key must come one after another. If a key shows up again
         // later, it starts a second group and groupCount counts it twice, so the count check
         // against the report fails.
         while (reader.Read())
         {
            string region = GetStringOrDefault(reader, 0);
            string period = GetStringOrDefault(reader, 1);
            string sgcode = GetStringOrDefault(reader, 2);
            string groupKey = MakeKey(region, sgcode);

            // A new key closes the previous group. Its header and allocation checks run before the
            // new row is added.
            if (groupKey != currentGroupKey && groupRows.Count > 0)
            {
               // The column 23 values of the group's rows must add up to the group's inc, which is
               // column 22 of its first row.
               if (chcInc != inc) throw new ReportException(TextTable.TextEntry586());

               AddImportedRow(groupRows,
                  ac, endBlnc, bgn, chcBgn, sr, endChc,
                  hasSL, balanceFlags, mismatchedPairs, dictLdg, hourGroups);

               groupRows.Clear();
               // Only chcInc needs resetting. The other header values are overwritten from the
               // next row.
               chcInc = 0;
            }

            if (groupKey != currentGroupKey)
            {
               currentGroupKey = groupKey;
               ++groupCount;
               
               // Header columns are taken from the first row of each group. Every later row must
               // repeat them exactly, as checked below.
               ac = GetRequiredDecimal(reader, 18);
               endBlnc = GetRequiredDecimal(reader, 19);
               bgn = GetRequiredDecimal(reader, 20);
               inc = GetRequiredDecimal(reader, 22);
               if (hasSL)
               {
                  chcBgn = GetRequiredDecimal(reader, 25);
                  sr = GetRequiredDecimal(reader, 27);
                  endChc = GetRequiredDecimal(reader, 30);
               }
            }

            // Checks every row: region and sgcode must be present, period must be exactly 10
            // characters, column 21 must be 1 and column 24 must be 0, and the header columns must
            // equal the group's values.
            if (region.Length == 0 || period.Length != 10 || sgcode.Length == 0 ||
               GetRequiredDecimal(reader, 21) != 1 ||
               GetRequiredDecimal(reader, 24) != 0 ||
               GetRequiredDecimal(reader, 18) != ac ||
               GetRequiredDecimal(reader, 19) != endBlnc ||
               GetRequiredDecimal(reader, 20) != bgn)
            {
               throw new ReportException(TextTable.TextEntry587());
            }

            if (hasSL)
            {
               // The extra header columns must also repeat the first row's values on every row of
               // the group.
               if (GetRequiredDecimal(reader, 25) != chcBgn ||
                  GetRequiredDecimal(reader, 27) != sr ||
                  GetRequiredDecimal(reader, 30) != endChc)
               {
                  throw new ReportException(TextTable.TextEntry587());
               }
            }

            // Hour is empty when the reader has fewer than 33 columns or the value is NULL.
            // Otherwise it must parse as an integer from 0 to 23, which is then kept in plain form.
            string hour = (has33 && !reader.IsDBNull(31))
               ? GetStringOrDefault(reader, 31) : TextTable.TextEntry4();

            if (hour.Length > 0)
            {
               int iHour;
               if (!int.TryParse(hour, out iHour) || iHour < 0 || iHour > 23)
               {
                  throw new ReportException(TextTable.TextEntry587());
               }
               // Normalizes the parsed hour, so that for example "07" is stored as "7" and rows
               // with either spelling group together.
               hour = iHour.ToString(CultureInfo.InvariantCulture);
            }

            // With 33 columns, all rows of a group must share the first row's hour, period and
            // column 32 value. Without them, period may differ within a group.
            if (has33)
            {
               decimal decChc = GetRequiredDecimal(reader, 32);
               if (groupRows.Count > 0)
               {
                  if (groupRows[0].Hour != hour ||
                     groupRows[0].Period != period ||
                     chc != decChc)
                  {
                     throw new ReportException(TextTable.TextEntry587());
                  }
               }
               // Adds each group once to its (region, period, hour) detail. Slot 0 counts groups
               // and slots 1–5 add up the group header totals.
               if (groupRows.Count == 0)
               {
                  // Runs once per group, on its first row, so slot 0 counts groups rather than
                  // rows.
                  chc = decChc;
                  string detailKey = MakeKey(region, period, hour);
                  decimal[] importedLdg;
                  if (!mapImportLdg.TryGetValue(detailKey, out importedLdg))
                  {
                     if (mapImportLdg.Count >= 1000000) {
                        throw new ReportException(TextTable.TextEntry585());
                     }
                     importedLdg = new decimal[6];
                     mapImportLdg[detailKey] = importedLdg;
                  }
                  ++importedLdg[0];
                  importedLdg[1] += endChc;
                  importedLdg[2] += ac;
                  importedLdg[3] += endBlnc;
                  importedLdg[4] += bgn;
                  importedLdg[5] += decChc;
               }
            }

            // Accumulates column 23 per group for the chcInc check made when the group closes.
            chcInc += GetRequiredDecimal(reader, 23);

            string category = GetStringOrDefault(reader, 3);
            // The subcategory key joins the category, a fixed separator and column 5. The same
            // column 5 value under two categories therefore gives two separate keys and
            // descriptions.
            string subcategory = category + TextTable.TextEntry557() + GetStringOrDefault(reader, 5);
            string code = GetStringOrDefault(reader, 4);
            string dlDescription = GetStringOrDefault(reader, 6);

            // collect description
            SetDescription(mapAccDesc, category, new string[2] {
               category,
               code.Length > 0 ? code :
                  (category == TextTable.TextEntry588())
                  ? TextTable.TextEntry590() : TextTable.TextEntry589() + category
            });

            // The fallback text is built from column 5 alone when column 6 is missing. Entries
            // whose keys repeat must agree, or SetDescription throws.
            SetDescription(mapSLDesc, subcategory, new string[3] { subcategory, 
               dlDescription.Length > 0 ? dlDescription :
                  (GetStringOrDefault(reader, 5) == TextTable.TextEntry588())
                  ? TextTable.TextEntry590()
                  : TextTable.TextEntry591() + GetStringOrDefault(reader, 5),
               category
            });

            ReportRow importedRow = new ReportRow {
               Region = region,
               Period = period,
               Hour = hour,
               Category = category,
               Subcategory = subcategory,
               BaseAmount = GetRequiredDecimal(reader, 7),
               AlternateAmount = GetRequiredDecimal(reader, 8),
            };

            // Values[i] comes from column 9 + i, so types 0 to 8 map to columns 9 to 17.
            for (int i = 0; i < 9; ++i)
            {
               importedRow.Values[i] = GetRequiredDecimal(reader, 9 + i);
            }

            if (hasSL)
            {
               importedRow.ExtraA = GetRequiredDecimal(reader, 26);
               importedRow.ExtraB = GetRequiredDecimal(reader, 28);
               importedRow.ExtraC = GetRequiredDecimal(reader, 29);
            }
            groupRows.Add(importedRow);
         }

         // The last group has no following key change, so it is closed here with the same checks.
         if (groupRows.Count > 0)
         {
            if (chcInc != inc) throw new ReportException(TextTable.TextEntry586());

            AddImportedRow(groupRows,
               ac, endBlnc, bgn, chcBgn, sr, endChc,
               hasSL, balanceFlags, mismatchedPairs, dictLdg, hourGroups);
         }

         // The first type still enabled becomes the reference (checkIndex). Every other enabled
         // type must agree with it, both row by row (mismatchedPairs) and in all four bucket sums
         // of every group. Otherwise the data is rejected.
         int checkIndex = -1;
         for (int i = 0; i < 9; ++i)
         {
            if (balanceFlags[i])
            {
               if (checkIndex < 0) checkIndex = i;
               else
               {
                  if (mismatchedPairs[checkIndex, i])
                  {
                     throw new ReportException(TextTable.TextEntry592());
                  }
                  foreach (ReportGroup ldg in dictLdg.Values)
                  {
                     for (int j = 0; j < 4; ++j)
                     {
                        if (ldg.Buckets[checkIndex][j] != ldg.Buckets[i][j])
                        {
                           throw new ReportException(TextTable.TextEntry593());
                        }
                     }
                  }
               }
            }
         }

         // At least one type must survive across all groups. Otherwise nothing consistent is left
         // to write.
         if (checkIndex < 0)
         {
            throw new ReportException(TextTable.TextEntry583());
         }

         // write the results
         JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 100000000 };

         // MaxJsonLength is raised so that large reports and serialized maps do not exceed the
         // serializer's limit.
         Dictionary<string, object> validRpt = serializer.Deserialize<Dictionary<string, object>>(
            Encoding.UTF8.GetString(reportBytes));

         decimal countForValidReport = 0;

         // Both maps are keyed by (region, period). bucketSumsByKey adds up slots 1 to 3 of the
         // reference type over all groups; detailSumsByKey adds up all six slots of mapImportLdg
         // over all hours.
         Dictionary<string, decimal[]> bucketSumsByKey = new Dictionary<string, decimal[]>();
         Dictionary<string, decimal[]> detailSumsByKey = new Dictionary<string, decimal[]>();
         foreach (KeyValuePair<string, decimal[]> kvp in mapImportLdg)
         {
            string[] keyParts = serializer.Deserialize<string[]>(kvp.Key);
            string subKey = MakeKey(keyParts[0], keyParts[1]);

            decimal[] sums;
            if (!detailSumsByKey.TryGetValue(subKey, out sums))
            {
               sums = new decimal[6];
               detailSumsByKey[subKey] = sums;
            }
            for (int i = 0; i < 6; ++i)
            {
               sums[i] += kvp.Value[i];
            }
         }
         foreach (ReportGroup group in dictLdg.Values)
         {
            string subKey = MakeKey(group.Region, group.Period);
            decimal[] sums;
            if (!bucketSumsByKey.TryGetValue(subKey, out sums))
            {
               sums = new decimal[3];
               bucketSumsByKey[subKey] = sums;
            }
            for (int i = 0; i < 3; ++i)
            {
               sums[i] += group.Buckets[checkIndex][i + 1];
            }
         }
         // Each report row must carry exactly the data totals for its (region, period). A key with
         // no data is compared against zeros.
         foreach (object rowObj in ((IEnumerable)validRpt[TextTable.TextEntry6()]))
         {
            IList rowList = (IList)rowObj;
            countForValidReport += Convert.ToDecimal(rowList[2]);

            decimal[] bucketSums;
            if (!bucketSumsByKey.TryGetValue(MakeKey(Convert.ToString(rowList[0]), Convert.ToString(rowList[1])), out bucketSums))
            {
               bucketSums = new decimal[3];
            }

            for (int i = 0; i < 3; ++i)
            {
               // Report positions 4 to 6 must equal the summed row values and the shares of
               // endBlnc and bgn, compared as invariant-culture decimals.
               if (bucketSums[i] != decimal.Parse(Convert.ToString(rowList[i + 4], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
               {
                  throw new ReportException(TextTable.TextEntry594());
               }
            }

            // With 33 columns, report positions 2 to 7 must also equal the six hour-summed slots,
            // so the report's count at position 2 must match the data group count for that key.
            if (has33)
            {
               decimal[] detailSums;
               if (!detailSumsByKey.TryGetValue(MakeKey(Convert.ToString(rowList[0]), Convert.ToString(rowList[1])), out detailSums))
               {
                  detailSums = new decimal[6];
               }

               for (int i = 0; i < 6; ++i)
               {
                  if (detailSums[i] != decimal.Parse(Convert.ToString(rowList[i + 2], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                  {
                     throw new ReportException(TextTable.TextEntry594());
                  }
               }
            }
         }
         // The report's counts over all rows must add up to the number of groups read.
         if (countForValidReport != groupCount) { throw new ReportException(TextTable.TextEntry595()); }

         using (MemoryStream ms = new MemoryStream())
         {
            // Copies the first 11 bytes, writes 52 in place of the twelfth byte with 33 columns or
            // 51 otherwise, and then copies the rest except the last byte. The text written next
            // takes the place of that final byte.
            ms.Write(reportBytes, 0, 11);
            ms.WriteByte(has33 ? (byte)52 : (byte)51);
            ms.Write(reportBytes, 12, reportBytes.Length - 13);

            using (StreamWriter sw = new StreamWriter(ms, new UTF8Encoding(false)))
            {
               // Writes both description lists before the group array is opened. The StreamWriter
               // skips the byte order mark, so nothing extra lands in the middle of the copied
               // bytes.
               sw.Write(TextTable.TextEntry596()
                  + serializer.Serialize(new List<string[]>(mapAccDesc.Values))
                  + TextTable.TextEntry597()
                  + serializer.Serialize(new List<string[]>(mapSLDesc.Values))
                  + TextTable.TextEntry598());

               // Groups are written in ordinal key order, so the output does not depend on
               // dictionary enumeration order.
               List<string> keys = new List<string>(dictLdg.Keys);
               keys.Sort(StringComparer.Ordinal);

               int count = 0;
               foreach (string key in keys)
               {
                  ReportGroup info = dictLdg[key];
                  decimal[] buckets = info.Buckets[checkIndex];

                  // The post-increment writes a comma before every element except the first.
                  if (count++ > 0) sw.Write(',');

                  sw.Write('[');
                  sw.Write(AgentConfig.ToJsonString(info.Region) + TextTable.TextEntry36()
                     + AgentConfig.ToJsonString(info.Period) + TextTable.TextEntry36()
                     + AgentConfig.ToJsonString(info.Category) + TextTable.TextEntry36()
                     + AgentConfig.ToJsonString(info.Subcategory));
                  for (int i = 0; i < 4; ++i)
                  {
                     sw.Write(TextTable.TextEntry36() + GetDecimalJson(buckets[i]));
                  }
                  sw.Write(']');
                  sw.Flush();

                  // Flushing before this check is needed because the StreamWriter buffers, and
                  // ms.Length counts only flushed bytes. The output is checked after every
                  // element.
                  if (ms.Length > 99999998) {
                     throw new ReportException(TextTable.TextEntry599());
                  }
               }

               sw.Write(']');

               // The per-hour sections exist only with 33 columns, which is also the only case in
               // which hourGroups was created.
               if (has33)
               {
                  sw.Write(TextTable.TextEntry600());
                  count = 0;
                  // Keys are deserialized back into region, period and hour. The hour is written
                  // raw because it is a validated integer; when it is missing, a fixed TextTable
                  // entry is written instead.
                  List<string> SLkeys = new List<string>(mapImportLdg.Keys);
                  SLkeys.Sort(StringComparer.Ordinal);

                  foreach (string key in SLkeys)
                  {
                     string[] arrayKeys = serializer.Deserialize<string[]>(key);
                     decimal[] value = mapImportLdg[key];
                     if (count++ > 0) sw.Write(',');

                     sw.Write(TextTable.TextEntry497() + AgentConfig.ToJsonString(arrayKeys[0])
                        + TextTable.TextEntry36() + AgentConfig.ToJsonString(arrayKeys[1])
                        + TextTable.TextEntry36() + (arrayKeys[2].Length == 0 ? TextTable.TextEntry63() : arrayKeys[2])
                        + TextTable.TextEntry36() + value[0].ToString(CultureInfo.InvariantCulture));
                     for (int i = 1; i < 6; ++i)
                     {
                        sw.Write(TextTable.TextEntry36() + GetDecimalJson(value[i]));
                     }
                     sw.Write(']');
                     sw.Flush();

                     if (ms.Length > 99999998) {
                        throw new ReportException(TextTable.TextEntry599());
                     }
                  }

                  sw.Write(TextTable.TextEntry601());
                  count = 0;
                  // Per-hour groups use the same reference type and bucket layout as dictLdg, with
                  // the hour written between period and category.
                  List<string> hourGroupKeys = new List<string>(hourGroups.Keys);
                  hourGroupKeys.Sort(StringComparer.Ordinal);
                  foreach (string key in hourGroupKeys)
                  {
                     ReportGroup info = hourGroups[key];
                     decimal[] buckets = info.Buckets[checkIndex];
                     if (count++ > 0) sw.Write(',');

                     sw.Write(TextTable.TextEntry497() + AgentConfig.ToJsonString(info.Region)
                        + TextTable.TextEntry36() + AgentConfig.ToJsonString(info.Period)
                        + TextTable.TextEntry36() + (info.Hour.Length == 0 ? TextTable.TextEntry63() : info.Hour)
                        + TextTable.TextEntry36() + AgentConfig.ToJsonString(info.Category)
                        + TextTable.TextEntry36() + AgentConfig.ToJsonString(info.Subcategory));
                     for (int i = 0; i < 4; ++i)
                     {
                        sw.Write(TextTable.TextEntry36() + GetDecimalJson(buckets[i]));
                     }
                     sw.Write(']');
                     sw.Flush();

                     if (ms.Length > 99999998) {
                        throw new ReportException(TextTable.TextEntry599());
                     }
                  }
                  sw.Write(']');
               }

               // Closes the output and flushes it so that the final length check sees every byte.
               sw.Write('}');
               sw.Flush();
               // A final limit from CloudExporter.MaxOutputBytes applies to the whole output, in
               // addition to the per-element check.
               if (ms.Length > CloudExporter.MaxOutputBytes) {
                  throw new ReportException(TextTable.TextEntry517());
               }

               return ms.ToArray();
            }
         }
      }
   }
}
