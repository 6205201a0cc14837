using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DORMEVEL.WinForms.Helper
{
    /// <summary>
    /// Posts one detection to api/client/save-scan, in the shape the other save-scan calls use.
    /// </summary>
    public static class ThreatReporter
    {
        public static async Task ReportThreatAsync(string scanType, string file, string threat, string action)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var payload = new
                    {
                        clientId = Program.ClientId,
                        eventId = "RT_" + DateTime.Now.Ticks.ToString(),
                        scanType,
                        totalItems = 1,
                        issuesFound = 1,
                        status = "completed",
                        scanTime = DateTime.Now,
                        threats = new List<string> { file },
                        scanResults = new List<object>
                        {
                            new
                            {
                                fullPath = file,
                                fileName = Path.GetFileName(file),
                                threatName = threat,
                                threatType = "Virus",
                                risk = "High",
                                action,
                                status = "Detected",
                                scannerUser = Environment.UserName,
                                time = DateTime.Now
                            }
                        }
                    };

                    var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    await client.PostAsync($"{Program.GetApiHost()}api/client/save-scan", content);
                }
            }
            catch { }
        }
    }
}
