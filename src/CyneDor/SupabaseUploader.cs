/*
 * Builds one JSON record from a finished job's per-part strings, ten thicknesses, scale and piece
 * count, and inserts it with a single POST to the drawings table's REST path. Both settings are
 * read from the environment on every call, and when either is missing the method returns false
 * without sending. An exception while building or sending the request is printed through
 * RhinoApp.WriteLine and gives false, as does a status outside 2xx, whose code is printed; true
 * means the server accepted the row.
 */
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Sends a finished job's drawing data to the project's backend table, in Supabase's REST form.
        /// Reads LASERFISH_SUPABASE_URL and LASERFISH_SUPABASE_KEY; without them nothing is sent.
        /// </summary>
        public static class SupabaseUploader
        {
            /// <summary>
            /// Becomes the last segment of the REST path, so each record is one row of this table.
            /// </summary>
            private const string Table = "drawings";
            /// <summary>
            /// One client shared by all calls; a request running past 30 seconds fails with an
            /// exception that the catch below reports.
            /// </summary>
            private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            public static async Task<bool> Upload(
                string wall1Srf, string wall1Crv, string wall1SrfCrv, string wall1CrvCrv, string wall1Height,
                string wall2Srf, string wall2Crv, string wall2SrfCrv, string wall2CrvCrv, string wall2Height,
                string wall3Srf, string wall3Crv, string wall3SrfCrv, string wall3CrvCrv, string wall3Height,
                string wall4Srf, string wall4Crv, string wall4SrfCrv, string wall4CrvCrv, string wall4Height,
                string wall5Srf, string wall5Crv, string wall5SrfCrv, string wall5CrvCrv, string wall5Height,
                string windowSrf, string windowCrv, string windowSrfCrv, string windowCrvCrv, string windowHeight,
                string slab1, string slab2, string slab3, string roof,
                double wall1Thickness, double wall2Thickness, double wall3Thickness,
                double wall4Thickness, double wall5Thickness, double windowThickness,
                double slab1Thickness, double slab2Thickness, double slab3Thickness,
                double roofThickness, double scale, int pieceCount)
            {
                // A trailing slash is trimmed so that appending /rest/v1/ does not leave a double
                // slash.
                string url = Environment.GetEnvironmentVariable("LASERFISH_SUPABASE_URL")?.TrimEnd('/');
                string key = Environment.GetEnvironmentVariable("LASERFISH_SUPABASE_KEY");
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
                    return false;

                var record = new JObject();
                string[] parts = { "wall1", "wall2", "wall3", "wall4", "wall5", "window" };
                // Rows must follow the order of parts and each row the order of fields:
                // walls[i][j] becomes column parts[i]_fields[j], so wall3SrfCrv lands in
                // wall3_srf_crv, 30 columns in all.
                string[][] walls =
                {
                    new[] { wall1Srf, wall1Crv, wall1SrfCrv, wall1CrvCrv, wall1Height },
                    new[] { wall2Srf, wall2Crv, wall2SrfCrv, wall2CrvCrv, wall2Height },
                    new[] { wall3Srf, wall3Crv, wall3SrfCrv, wall3CrvCrv, wall3Height },
                    new[] { wall4Srf, wall4Crv, wall4SrfCrv, wall4CrvCrv, wall4Height },
                    new[] { wall5Srf, wall5Crv, wall5SrfCrv, wall5CrvCrv, wall5Height },
                    new[] { windowSrf, windowCrv, windowSrfCrv, windowCrvCrv, windowHeight },
                };
                string[] fields = { "srf", "crv", "srf_crv", "crv_crv", "height" };
                for (int i = 0; i < parts.Length; i++)
                    for (int j = 0; j < fields.Length; j++)
                        record[parts[i] + "_" + fields[j]] = walls[i][j];
                record["slab1"] = slab1;
                record["slab2"] = slab2;
                record["slab3"] = slab3;
                record["roof"] = roof;
                // The two arrays are matched by index, so slab2Thickness lands in slab2_thickness;
                // reordering one without the other files values under the wrong column.
                double[] thicknesses = { wall1Thickness, wall2Thickness, wall3Thickness, wall4Thickness, wall5Thickness, windowThickness, slab1Thickness, slab2Thickness, slab3Thickness, roofThickness };
                string[] thicknessNames = { "wall1", "wall2", "wall3", "wall4", "wall5", "window", "slab1", "slab2", "slab3", "roof" };
                for (int i = 0; i < thicknesses.Length; i++)
                    record[thicknessNames[i] + "_thickness"] = thicknesses[i];
                record["scale"] = scale;
                record["piece_count"] = pieceCount;

                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url + "/rest/v1/" + Table)
                    {
                        Content = new StringContent(record.ToString(), Encoding.UTF8, "application/json")
                    };
                    // Supabase expects the key both as apikey and as a bearer token;
                    // return=minimal asks the server not to send the inserted row back.
                    request.Headers.Add("apikey", key);
                    request.Headers.Add("Authorization", "Bearer " + key);
                    request.Headers.Add("Prefer", "return=minimal");
                    // ConfigureAwait(false) resumes away from the caller's context, so a caller
                    // that blocks on this task from Rhino's UI thread does not deadlock.
                    var response = await Client.SendAsync(request).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        RhinoApp.WriteLine("Upload failed: " + (int)response.StatusCode);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Upload failed: " + ex.Message);
                    return false;
                }
            }
        }
    }
}
