/*
 * Reads license activations from per-label MySQL schemas and turns them into usage report rows.
 * SviLabeli lists labels from the labels table in toolkit0. AktivacijePoLabelu then switches the
 * shared connection's current database to that label's schema and reads single-use and
 * multi-activation keys. KreirajReport adds last usage, cancellation date and latest history
 * status to each key, using queries against the stats schema. All methods run one after another on
 * a single connection supplied by the caller, and AktivacijePoLabelu leaves that connection
 * pointing at the last label's schema.
 */
using MySql.Data.MySqlClient;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using UsageReport.Modeli;

namespace UsageReport
{
    /// <summary>
    /// Static helpers with no state of their own; every query runs on the connection passed in,
    /// which must already be open.
    /// </summary>
    public class Adapter
    {
        /// <summary>
        /// Joins every database name the server reports into one string of single-quoted names
        /// separated by commas, so a and b give 'a','b'. TrimEnd drops the comma left after the
        /// last name, and a server with no databases yields an empty string.
        /// </summary>
        private static async Task<string> SveBaze(MySqlConnection connection)
        {
            string query = "SHOW DATABASES";
            string databases = string.Empty;

            using (var command = new MySqlCommand(query, connection))
            {
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    databases += "'" + reader.GetString(0) + "',";
                }
            }

            databases = databases.TrimEnd(',');

            return databases;
        }

        /// <summary>
        /// Finds the schemas that contain a vpncreds table. TRIM removes the literal toolkit from
        /// both ends of each schema name, so toolkit12 leaves 12, and that remainder is read as an
        /// integer label id.
        /// </summary>
        public static async Task<List<int>> SviLabelsSaVpn(MySqlConnection connection)
        {
            string query = "SELECT TRIM('toolkit' FROM TABLE_SCHEMA) FROM information_schema.TABLES WHERE TABLE_NAME = 'vpncreds'";
            List<int> baze = new List<int>();

            using (var command = new MySqlCommand(query, connection))
            {
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    baze.Add(reader.GetInt32(0));
                }
            }

            return baze;
        }

        public static async Task<List<Label>> SviLabeli(MySqlConnection connection)
        {
            // The label list comes from the fixed toolkit0 schema, so this query works whatever
            // the connection's current database is; mainlabelid is stored as Type. Ordering by
            // labelid sets the order in which SveAktivacije and KreirajReport process labels.
            string query = "SELECT labelid, label_name, mainlabelid FROM toolkit0.labels ORDER BY labelid";
            List<Label> labeli = new List<Label>();

            using (var command = new MySqlCommand(query, connection))
            {
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    labeli.Add(new Label() 
                    { 
                        Id = reader.GetInt32(0), 
                        Name = reader.GetString(1), 
                        Type = reader.GetInt32(2)
                    });
                }
            }

            return labeli;
        }

        /// <summary>
        /// Returns the current activations for one label from two sources. Single-use keys come
        /// from softkeys, with CanBeUsed fixed at 1. Multi-activation rows are joined to softkeys
        /// by key, with CanBeUsed taken from the key's maxuses. A row counts if it was activated
        /// and expires on or after the first day of the current month, so a key that expired
        /// earlier this month is still included.
        /// </summary>
        public static async Task<List<License>> AktivacijePoLabelu(MySqlConnection connection, int labelid, string labelName)
        {
            // Switches the connection's current database to the label's own schema (label 7
            // becomes toolkit7), so the unqualified softkeys and multipleactivationkeys names
            // below resolve there. The change stays on the connection after this method returns.
            await connection.ChangeDataBaseAsync(string.Format("toolkit{0}", labelid));

            string query = @"SELECT id, `key`, enabled, mac, activated_at, expiration, will_last_for FROM softkeys 
                WHERE activated_at IS NOT NULL 
                AND expiration >= CAST(DATE_FORMAT(NOW(), '%Y-%m-01') as DATE)
                AND maxuses = 1";

            string sqlMultiple = @"SELECT m.id, m.`key`, m.enabled, m.mac, m.activated_at, m.expiration, m.will_last_for, s.maxuses FROM multipleactivationkeys m 
                JOIN softkeys s ON m.`key` = s.`key`
                WHERE m.activated_at IS NOT NULL 
                AND m.expiration >= CAST(DATE_FORMAT(NOW(), '%Y-%m-01') as DATE)";

            List<License> licenses = new List<License>();

            using (var command = new MySqlCommand(query, connection))
            {
                // CommandTimeout is in seconds, so a query running longer than 100 s throws.
                command.CommandTimeout = 100;
                command.Parameters.AddWithValue("pocetak", new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
                command.Parameters.AddWithValue("kraj", DateTime.Now);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Created before the try so the catch can log whatever Key and Id were read
                    // before a failure; if the first column already fails, both still hold their
                    // defaults, null and 0.
                    var license = new License();
                    try
                    {
                        license.Id = reader.GetInt32(0);
                        license.LabelId = labelid;
                        license.LabelName = labelName;
                        license.Key = reader.GetString(1);
                        license.Enabled = reader.GetBoolean(2);
                        // A null mac becomes UNKNOWN, which is what the CSV Device column then
                        // shows.
                        license.Mac = reader.IsDBNull(3) ? "UNKNOWN" : reader.GetString(3);
                        license.ActivatedAt = reader.GetDateTime(4);
                        license.Expiration = reader.GetDateTime(5);
                        license.WillLastFor = reader.GetInt32(6);
                        license.CanBeUsed = 1;

                        licenses.Add(license);
                    }
                    catch (Exception e)
                    {
                        // A row that fails to convert, such as a null in a column read without an
                        // IsDBNull check, is logged and skipped, so one bad key does not drop the
                        // label's other licenses.
                        Serilog.Log.Error(e, string.Format("Nesto fali: LABELID: {0} - KEY:{1} - KEYID: {2}", labelid, license.Key, license.Id));
                    }
                }
            }

            using (var command = new MySqlCommand(sqlMultiple, connection))
            {
                command.CommandTimeout = 100;
                command.Parameters.AddWithValue("pocetak", new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
                command.Parameters.AddWithValue("kraj", DateTime.Now);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var license = new License();
                    try
                    {
                        license.Id = reader.GetInt32(0);
                        license.LabelId = labelid;
                        license.LabelName = labelName;
                        license.Key = reader.GetString(1);
                        license.Enabled = reader.GetBoolean(2);
                        license.Mac = reader.IsDBNull(3) ? "UNKNOWN" : reader.GetString(3);
                        license.ActivatedAt = reader.GetDateTime(4);
                        license.Expiration = reader.GetDateTime(5);
                        license.WillLastFor = reader.GetInt32(6);
                        // For multi-activation rows this is the key's maxuses, which KreirajReport
                        // uses to tell single-use keys from shared ones.
                        license.CanBeUsed = reader.GetInt32(7);

                        licenses.Add(license);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Error(e, string.Format("Nesto fali MULTI: LABELID: {0} - KEY:{1} - KEYID: {2}", labelid, license.Key, license.Id));
                    }
                }
            }

            return licenses;
        }

        /// <summary>
        /// Concatenates the AktivacijePoLabelu results for every label in labelid order, one label
        /// at a time on the same connection; an exception from any label's query aborts the whole
        /// call.
        /// </summary>
        public static async Task<List<License>> SveAktivacije(MySqlConnection connection)
        {
            List<Label> Labeli = await SviLabeli(connection);
            List<License> licenses = new List<License>();

            foreach (var label in Labeli)
            {
                Serilog.Log.Information(string.Format("Radim: {0} - {1}", label.Id, label.Name));
                licenses.AddRange(await AktivacijePoLabelu(connection, label.Id, label.Name));
            }
            return licenses;
        }

        /// <summary>
        /// Builds one report row per activation for each label. Each row costs up to three more
        /// queries (last usage, cancellation date for disabled keys, latest status), run one after
        /// another on the shared connection, so the total query count grows with the number of
        /// activations.
        /// </summary>
        public static async Task<List<Report>> KreirajReport(MySqlConnection connection)
        {
            List<Label> Labeli = await SviLabeli(connection);
            List<Report> report = new List<Report>();

            foreach (var label in Labeli)
            {
                Serilog.Log.Information(string.Format("Radim: {0} - {1}", label.Id, label.Name));
                List<License> aktivacije = await AktivacijePoLabelu(connection, label.Id, label.Name);

                foreach (var lic in aktivacije)
                {
                    // Gives DateTime.MinValue when stats.labelusage has no row for the key; the
                    // CSV export prints that as -.
                    DateTime LastUsage = await GetLastUsage(connection, label.Id, lic.Key);

                    // Enabled keys report their stored expiration. Disabled keys report the date
                    // they were last disabled (history action 5, DISABLED in LicStatus), or
                    // DateTime.MinValue if the history has no such entry.
                    DateTime cancelationDate = lic.Enabled ?
                        lic.Expiration :
                        await GetCancelationDate(connection, label.Id, lic.Key);

                    // ActivationCount is 1 for single-use keys. For a shared key it counts this
                    // label's activations with the same key: a key with maxuses 5 used on three
                    // devices yields three rows, each showing 3.
                    report.Add(new Report
                    {
                        LabelId = label.Id,
                        Lic = lic.Key,
                        Mac = lic.Mac,
                        ActivationDate = lic.ActivatedAt,
                        NumOfDevices = lic.CanBeUsed,
                        LicDuration = lic.WillLastFor,
                        LastUsage = LastUsage,
                        ActivationCount = (lic.CanBeUsed == 1) ? 1 : CountLicenceActivations(aktivacije, lic), 
                        LabelName = label.Name,
                        MonthsUsed = GetUsageDurationInMonths(lic),
                        ExpirationDate = cancelationDate,
                        Status = await GetStatusFromHistory(connection, label.Id, lic.Key)
                    });
                }
            }

            return report;
        }

        /// <summary>
        /// Takes the key's latest history action, chosen by highest id, and casts it straight to
        /// LicStatus. An action value the enum does not name still casts, and its ToString is then
        /// the bare number. A key with no history gives NOTFOUND.
        /// </summary>
        private static async Task<LicStatus> GetStatusFromHistory(MySqlConnection connection, int labelid, string key)
        {
            string sql = "SELECT action FROM stats.keyshistory WHERE labelid = @labelid AND `key` = @key ORDER BY id DESC LIMIT 1";
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("labelid", labelid);
                command.Parameters.AddWithValue("key", key);

                using var reader = await command.ExecuteReaderAsync();
                if (!reader.HasRows)
                    return LicStatus.NOTFOUND;

                while (await reader.ReadAsync())
                {
                    return (LicStatus)reader.GetInt32(0);
                }
            }
            return LicStatus.NOTFOUND;
        }

        /// <summary>
        /// Returns the date of the most recent history entry with action 5 for this key, or
        /// DateTime.MinValue if there is none.
        /// </summary>
        private static async Task<DateTime> GetCancelationDate(MySqlConnection connection, int labelid, string key)
        {
            string sql = "SELECT datechanged FROM stats.keyshistory WHERE labelid = @labelid AND `key` = @key AND action = 5 ORDER BY id DESC LIMIT 1";
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("labelid", labelid);
                command.Parameters.AddWithValue("key", key);

                using var reader = await command.ExecuteReaderAsync();
                if (!reader.HasRows)
                    return DateTime.MinValue;

                while (await reader.ReadAsync())
                {
                    return reader.GetDateTime(0);
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Divides the whole days since activation by 30.4375, the average month length (365.25 /
        /// 12). Convert.ToInt32 rounds to the nearest integer, with halves going to even. So 100
        /// days gives 3.29, which becomes 3, and 46 days gives 1.51, which becomes 2.
        /// </summary>
        private static int GetUsageDurationInMonths(License lic)
        {
            return Convert.ToInt32(DateTime.Now.Subtract(lic.ActivatedAt).Days / 30.4375);
        }

        /// <summary>
        /// Counts, one by one, the entries whose key is equal to lic's key (ordinal string
        /// comparison), including lic itself, so the result is at least 1 when lic comes from the
        /// same list.
        /// </summary>
        private static int CountLicenceActivations(List<License> aktivacije, License lic)
        {
            int aktivacija = 0;
            foreach (var a in aktivacije)
            {
                if (a.Key == lic.Key)
                    aktivacija++;
            }
            return aktivacija;
        }

        /// <summary>
        /// Reads lastusage from the first matching stats.labelusage row for the label and key; no
        /// row gives DateTime.MinValue.
        /// </summary>
        private static async Task<DateTime> GetLastUsage(MySqlConnection connection, int labelid, string key)
        {
            string sql = "SELECT lastusage FROM stats.labelusage WHERE labelid = @labelid AND `key` = @key";
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("labelid", labelid);
                command.Parameters.AddWithValue("key", key);

                using var reader = await command.ExecuteReaderAsync();
                if (!reader.HasRows)
                    return DateTime.MinValue;

                while (await reader.ReadAsync())
                {
                    return reader.GetDateTime(0);
                }
            }
            return DateTime.MinValue;
        }
    }
}
