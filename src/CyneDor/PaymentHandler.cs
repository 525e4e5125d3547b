using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Asks the project's payment service whether a job is paid before it is baked.
        /// The service is read from the setting LASERFISH_PAYMENT_URL; no setting or no answer counts as unpaid.
        /// </summary>
        public class PaymentHandler
        {
            private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
            private string _jobId;

            private static string ServiceUrl => Environment.GetEnvironmentVariable("LASERFISH_PAYMENT_URL")?.TrimEnd('/');

            /// <summary>Opens a job of this many pieces; true when it is paid, else tells the user where to pay.</summary>
            public bool Handle(int pieces)
            {
                _jobId = null;
                if (string.IsNullOrEmpty(ServiceUrl))
                {
                    RhinoApp.WriteLine("Payment service is not set (LASERFISH_PAYMENT_URL); the job cannot be baked.");
                    return false;
                }
                try
                {
                    var body = new JObject { ["pieces"] = pieces }.ToString();
                    var response = Client.PostAsync(ServiceUrl + "/jobs", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                    var job = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                    _jobId = (string)job["id"];
                    if ((bool?)job["paid"] == true) return true;
                    RhinoApp.WriteLine($"Payment required for {pieces} pieces: {(string)job["url"]}");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Payment service did not answer: " + ex.Message);
                }
                return false;
            }

            /// <summary>Asks again every few seconds until the job is paid (true) or the token is cancelled (false).</summary>
            public bool WaitForVerification(CancellationToken token)
            {
                while (!token.IsCancellationRequested)
                {
                    if (_jobId != null && IsPaid()) return true;
                    token.WaitHandle.WaitOne(PollInterval);
                }
                return false;
            }

            private bool IsPaid()
            {
                try
                {
                    var job = JObject.Parse(Client.GetStringAsync(ServiceUrl + "/jobs/" + Uri.EscapeDataString(_jobId)).Result);
                    return (bool?)job["paid"] == true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
