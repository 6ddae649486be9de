/*
 * Integration tests that start the web app in memory through WebApplicationFactory, reseed the
 * databases before each test, and then call the report endpoints over HTTP. The constructor uses
 * the registered MySqlService's connection to wipe and refill toolkit0, the stats tables and the
 * per-label databases toolkit1 and toolkit2. Every seeded date is computed from Danas. Each test
 * compares the returned JSON or CSV with values that follow from that seed. Parallel test runs are
 * switched off for the assembly because every test rewrites the same databases.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using UsageReport.Modeli;
using UsageReport.Servisi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsageReport.Tests
{
    // Runs the program as Program and Startup join it, against the local MariaDB of db/start.sh.
    public class ReportTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private static readonly DateTime Danas = DateTime.Today;

        private readonly WebApplicationFactory<Program> _factory;
        private readonly MySqlService _service;

        public ReportTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // The cast to the concrete MySqlService gives access to its Connection for seeding and
            // for the Adapter test; it throws if IMysqlService is registered as another type.
            _service = (MySqlService)factory.Services.CreateScope().ServiceProvider.GetRequiredService<IMysqlService>();

            // Label 1: S1 and S2 single keys, M1 used on two devices, S3 never activated,
            // S4 expired before this month, S5 without will_last_for; label 2 (with VPN): T1.
            string label = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "label.sql"));
            // xUnit builds a new class instance for every test, so this script resets all data
            // before each one; keys of label N are put into the database toolkitN.
            string sql = @"
                DELETE FROM toolkit0.labels; DELETE FROM stats.keyshistory; DELETE FROM stats.labelusage;
                INSERT INTO toolkit0.labels VALUES (1, 'Alpha', 0), (2, 'Beta', 1);
                DROP DATABASE IF EXISTS toolkit1; CREATE DATABASE toolkit1; USE toolkit1; " + label + @"
                INSERT INTO softkeys (`key`, enabled, mac, activated_at, expiration, will_last_for, maxuses) VALUES
                    ('S1', 1, 'AA', @d - INTERVAL 40 DAY, @d + INTERVAL 1 YEAR, 12, 1),
                    ('S2', 0, NULL, @d - INTERVAL 100 DAY, @d + INTERVAL 1 YEAR, 12, 1),
                    ('M1', 1, NULL, @d - INTERVAL 10 DAY, @d + INTERVAL 1 YEAR, 12, 3),
                    ('S3', 1, NULL, NULL, @d + INTERVAL 1 YEAR, 12, 1),
                    ('S4', 1, 'DD', @d - INTERVAL 2 YEAR, @d - INTERVAL 2 MONTH, 12, 1),
                    ('S5', 1, 'EE', @d - INTERVAL 5 DAY, @d + INTERVAL 1 YEAR, NULL, 1);
                INSERT INTO multipleactivationkeys (`key`, enabled, mac, activated_at, expiration, will_last_for) VALUES
                    ('M1', 1, 'B1', @d - INTERVAL 10 DAY, @d + INTERVAL 1 YEAR, 12),
                    ('M1', 1, 'B2', @d - INTERVAL 3 DAY, @d + INTERVAL 1 YEAR, 12);
                DROP DATABASE IF EXISTS toolkit2; CREATE DATABASE toolkit2; USE toolkit2; " + label + @"
                CREATE TABLE vpncreds (id INT PRIMARY KEY);
                INSERT INTO softkeys (`key`, enabled, mac, activated_at, expiration, will_last_for, maxuses) VALUES
                    ('T1', 1, 'CC', @d - INTERVAL 1 DAY, @d + INTERVAL 1 MONTH, 1, 1);
                INSERT INTO stats.keyshistory (labelid, `key`, action, datechanged) VALUES
                    (1, 'S1', 1, @d - INTERVAL 40 DAY), (1, 'S1', 6, @d - INTERVAL 2 DAY),
                    (1, 'S2', 5, @d - INTERVAL 20 DAY), (1, 'S2', 5, @d - INTERVAL 10 DAY), (1, 'S2', 3, @d - INTERVAL 5 DAY),
                    (2, 'S1', 2, @d);
                INSERT INTO stats.labelusage VALUES (1, 'S1', @d - INTERVAL 1 DAY), (2, 'S1', @d);";
            using var command = new MySqlCommand(sql, _service.Connection);
            // Binds every @d in the script to today's date, so intervals such as @d - INTERVAL 40
            // DAY stay relative to the day the tests run.
            command.Parameters.AddWithValue("d", Danas);
            command.ExecuteNonQuery();
        }

        [Fact]
        public async Task LicensesListsEveryCurrentActivationOfEveryLabel()
        {
            var licenses = await _factory.CreateClient().GetFromJsonAsync<List<License>>("api/report/licenses");

            // S3, S4 and S5 are expected to be absent. M1 yields one row per device with maxuses
            // 3, and S2's NULL mac appears as UNKNOWN; sorting makes the check independent of
            // response order.
            Assert.Equal(
                new[] { "1 Alpha M1 B1 3", "1 Alpha M1 B2 3", "1 Alpha S1 AA 1", "1 Alpha S2 UNKNOWN 1", "2 Beta T1 CC 1" },
                licenses.Select(l => $"{l.LabelId} {l.LabelName} {l.Key} {l.Mac} {l.CanBeUsed}").OrderBy(s => s));
        }

        [Fact]
        public async Task FullReportTakesStatusExpirationAndUsageFromHistory()
        {
            var client = _factory.CreateClient();
            string json = await client.GetStringAsync("api/report/fullreport");
            var report = JsonSerializer.Deserialize<List<Report>>(json, JsonSerializerOptions.Web);

            // Five rows are expected: S1, S2 and T1, plus one per M1 device.
            Assert.Equal(5, report.Count);
            Report s1 = report.Single(r => r.Lic == "S1");
            Assert.Equal((LicStatus.RENEWED, Danas.AddYears(1), Danas.AddDays(-1), 1), (s1.Status, s1.ExpirationDate, s1.LastUsage, s1.ActivationCount));
            Report s2 = report.Single(r => r.Lic == "S2");
            // S2's expected expiration is the later of its two action-5 history entries (-10
            // days), even though an action-3 entry follows. Because S2 has no labelusage row,
            // LastUsage stays DateTime.MinValue.
            Assert.Equal((LicStatus.SOFTRESET, Danas.AddDays(-10), DateTime.MinValue), (s2.Status, s2.ExpirationDate, s2.LastUsage));
            Assert.All(report.Where(r => r.Lic == "M1"), m => Assert.Equal((2, 3), (m.ActivationCount, m.NumOfDevices)));
            Report t1 = report.Single(r => r.Lic == "T1");
            // T1 has no history under label 2, since that label's only entry belongs to S1, so
            // NOTFOUND is expected.
            Assert.Equal((2, "Beta", LicStatus.NOTFOUND), (t1.LabelId, t1.LabelName, t1.Status));

            // A second request must return byte-identical JSON, so repeating the report must leave
            // no changed state behind.
            Assert.Equal(json, await client.GetStringAsync("api/report/fullreport"));

            // Requests at the same time: the test server runs each on a thread of the pool.
            ThreadPool.SetMinThreads(8, 8);
            // Eight simultaneous requests must each match the first response exactly.
            string[] istovremeno = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => client.GetStringAsync("api/report/fullreport")));
            Assert.All(istovremeno, j => Assert.Equal(json, j));
        }

        [Fact]
        public async Task DownloadWritesTheReportAsCsv()
        {
            var response = await _factory.CreateClient().GetAsync("api/report/fullreport/download");
            response.EnsureSuccessStatusCode();

            // The file name takes the current local date as dd-MM-yyyy.
            Assert.Equal("UsageReport_" + DateTime.Now.ToString("dd-MM-yyyy") + ".csv", response.Content.Headers.ContentDisposition.FileName);
            // TrimEnd drops the trailing line break, so no empty final element follows the split.
            string[] lines = (await response.Content.ReadAsStringAsync()).TrimEnd().Split(Environment.NewLine);
            Assert.StartsWith("License number,Device,Activation date,", lines[0]);
            // One header line plus the five report rows.
            Assert.Equal(6, lines.Length);
            string t1 = lines.Single(l => l.StartsWith("T1,"));
            // Index 2, the activation date by the header, and index 9 are skipped; the remaining
            // nine fields must match exactly.
            Assert.Equal(new[] { "T1", "CC", "1", "1", "-", "1", "Beta", "0", "NOTFOUND" },
                t1.Split(',').Where((_, i) => i != 2 && i != 9));
        }

        [Fact]
        public async Task WeatherForecastGivesFiveForecasts()
        {
            var forecasts = await _factory.CreateClient().GetFromJsonAsync<JsonElement[]>("WeatherForecast");

            Assert.Equal(5, forecasts.Length);
            // Each Fahrenheit value must equal 32 plus Celsius / 0.5556 truncated, e.g. 20 °C
            // gives 32 + 35 = 67.
            Assert.All(forecasts, f => Assert.Equal(
                32 + (int)(f.GetProperty("temperatureC").GetInt32() / 0.5556),
                f.GetProperty("temperatureF").GetInt32()));
        }

        [Fact]
        public async Task SviLabelsSaVpnFindsLabelsWithVpncreds()
        {
            // Only toolkit2 got a vpncreds table in the seed, so label 2 is the single expected
            // result.
            Assert.Equal(new List<int> { 2 }, await Adapter.SviLabelsSaVpn(_service.Connection));
        }
    }
}
