/*
 * Exposes the report over HTTP under api/report. It returns the activation list and the full
 * report as JSON, and also offers the full report as a CSV download built in memory. Each action
 * delegates to the injected IMysqlService, which owns the database connection.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UsageReport.Modeli;
using UsageReport.Servisi;

namespace UsageReport.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ReportController : ControllerBase
    {
        private IMysqlService _service;

        public ReportController(IMysqlService service)
        {
            _service = service;
        }

        [HttpGet("licenses", Name = "GetAllLicenses")]
        public IActionResult Get()
        {
            // Waits synchronously for the service call; GetResult rethrows the original exception
            // rather than wrapping it.
            var data = _service.SveAktivacije().GetAwaiter().GetResult();
            return Ok(data);
        }

        [HttpGet("fullreport", Name = "CreateFullReport")]
        public async Task<IActionResult> GetReport()
        {
            List<Report> report = await _service.KreirajReport();

            return Ok(report);
        }

        [HttpGet("fullreport/download", Name = "DownloadFullReport")]
        public async Task<FileStreamResult> DownloadReport()
        {
            List<Report> report = await _service.KreirajReport();
            // The date in the file name uses the server's local time in day-month-year order.
            string fileName = "UsageReport_" + DateTime.Now.ToString("dd-MM-yyyy") + ".csv";

            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the writer is disposed; disposing the
            // writer flushes its buffered text into the stream, which File then reads.
            using (StreamWriter writer = new StreamWriter(stream, leaveOpen: true))
            {
                // The header's eleven columns match the eleven fields written per row below; the
                // Product name column receives LabelName.
                writer.WriteLine("License number,Device,Activation date,Number of devices,Duration of license,Last usage,Device activation count,Product name,Number of months used,Expiration date, License status");

                foreach (var rep in report)
                {
                    // DateTime.MinValue means no usage row was found and is printed as -.
                    // ExpirationDate is printed as a date even when it holds MinValue.
                    string lastUsage = "-";
                    if (rep.LastUsage != DateTime.MinValue)
                        lastUsage = rep.LastUsage.ToShortDateString();

                    // Only the free-text fields go through CsvField. Dates use the server
                    // culture's short date format, and the status is written as the enum name,
                    // such as ACTIVATED.
                    writer.WriteLine(CsvField(rep.Lic) + "," + CsvField(rep.Mac) + "," + rep.ActivationDate.ToShortDateString() + "," 
                        + string.Format("{0},", rep.NumOfDevices) 
                        + string.Format("{0},", rep.LicDuration) 
                        + lastUsage + "," 
                        + string.Format("{0},", rep.ActivationCount) 
                        + CsvField(rep.LabelName) + "," 
                        + string.Format("{0},", rep.MonthsUsed) 
                        + rep.ExpirationDate.ToShortDateString() + "," 
                        + rep.Status.ToString());
                }
            }

            // Rewinds to the start so the response sends the bytes just written.
            stream.Position = 0;
            return File(stream, "application/octet-stream", fileName);
        }

        /// <summary>
        /// Quotes a value only when it contains a comma, a quote or a line break, and doubles any
        /// inner quotes, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string CsvField(string value) =>
            value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

        // POST api/<ReportController>
        [HttpPost]
        public void Post([FromBody] string value)
        {
        }

        // PUT api/<ReportController>/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody] string value)
        {
        }

        // DELETE api/<ReportController>/5
        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
