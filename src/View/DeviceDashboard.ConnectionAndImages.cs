/*
 * Gives the device dashboard its connection status, image gallery and site location. The two
 * status methods query telemetry for the properties in NetStatArray, take a reading from the
 * series named "NET_Stat", and pass UpdateConnectionStatus a code of 1 to 3, or 4 on every empty,
 * unmatched or failing path. DownloadImages pages through the device's files, decodes each image
 * from base64 and adds it to imagesCollection on the main thread, falling back to a placeholder
 * picture. UpdateLocationDataAsync loads the selected device's site location and hands it to
 * GpsLocationView.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel; // MainThread
using Microsoft.Maui.Storage;
using SolreTor.Model;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http;
using SolreTor.View.Controls;

namespace SolreTor.View
{
    public partial class DeviceDashboard : ContentPage
    {
        void ClearImagesCollection()
        {
            imagesCollection.Clear();
        }
        /// <summary>
        /// Adds the same placeholder picture that DownloadImages uses when no images are found.
        /// </summary>
        void AddImagesCollection()
        {
            imagesCollection.Add(ImageSource.FromFile("imagenotfound.jpg"));
        }
        /// <summary>
        /// Looks at the last hour of averaged telemetry and reports the most recent reading that is
        /// neither null nor zero.
        /// </summary>
        async Task UpdateConnectionStatusAsync()
        {
            if (!NetStatArray.Any())
            {
                _logger?.LogWarning("NetStatArray is empty");
                UpdateConnectionStatus(4);
                return;
            }

            try
            {
                _logger?.LogInformation("Fetching connection data...");

                // Unlike RefreshDataAsync, this request sends an empty NodeId rather than Node =
                // NodeAtTele, and spans one hour rather than one minute.
                var request = new
                {
                    StartDate = DateTime.UtcNow.AddHours(-1).ToString("o"),
                    EndDate = DateTime.UtcNow.ToString("o"),
                    DeviceName = _selectedDevice.DeviceName,
                    Aggregation = "AVG",
                    Properties = NetStatArray,
                    NodeId = "",
                    Interval = 1
                };

                var response = await _restService.PullTelemetrySeriesDataAsync(request);

                int status = 4;
                Console.WriteLine($"TelemetrySeriesData====>> {response}");

                // A missing result and an empty property list are both logged and reported as 4
                // before any lookup is tried.
                if (response?.Result?.Properties == null || !response.Result.Properties.Any())
                {
                    _logger?.LogWarning("Empty properties in response");
                    UpdateConnectionStatus(4);
                    return;
                }

                // Null and zero readings are skipped, so for values [1, 3, 0, null] the pick is 3;
                // if the "NET_Stat" series is absent or holds only nulls and zeros, netStat is
                // null.
                var netStat = response.Result.Properties
                    .FirstOrDefault(p => p.Name == "NET_Stat")?.Values
                    ?.LastOrDefault(v => v != null && v != 0);

                // Only 1, 2 and 3 pass through, so null or any other reading, such as 5, becomes
                // 4.
                status = netStat switch
                {
                    1 => 1,
                    2 => 2,
                    3 => 3,
                    _ => 4
                };

                UpdateConnectionStatus(status);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fetch error");
                UpdateConnectionStatus(4);
            }
        }

        /// <summary>
        /// Auto-refresh variant that queries the last minute for node NodeAtTele. Its filter keeps
        /// any non-null reading, zero included, so values [2, 0] give 0 and status 4, where
        /// UpdateConnectionStatusAsync would report 2.
        /// </summary>
        async Task RefreshDataAsync()
        {
            if (!NetStatArray.Any())
            {
                UpdateConnectionStatus(4);
                return;
            }

            try
            {
                string startDate = DateTime.UtcNow.AddMinutes(-1).ToString("o");
                string endDate = DateTime.UtcNow.ToString("o");

                var request = new
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    DeviceName = _selectedDevice.DeviceName,
                    Aggregation = "AVG",
                    Properties = NetStatArray,
                    Node = NodeAtTele,
                    Interval = 1
                };
                var response = await _restService.PullTelemetrySeriesDataAsync(request);

                int status = 4;
                // A null property list is not logged here; status simply stays at 4.
                if (response?.Result?.Properties != null)
                {
                    var netStat = response.Result.Properties
                        .FirstOrDefault(p => p.Name == "NET_Stat")?.Values
                        ?.LastOrDefault(v => v.HasValue);

                    status = netStat switch
                    {
                        1 => 1,
                        2 => 2,
                        3 => 3,
                        _ => 4
                    };
                }
                UpdateConnectionStatus(status);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Auto-refresh error");
                UpdateConnectionStatus(4);
            }
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it; every exception is caught below and
        /// logged under a fresh call id.
        /// </summary>
        async void DownloadImages()
        {
            string apicallID = Guid.NewGuid().ToString();
            try
            {
                int idInt = (int)(_selectedDevice.Id);
                Console.WriteLine($"Id==={idInt}");
                long skipCount = 0;
                bool hasMoreItems = true;

                // clear the collection
                MainThread.BeginInvokeOnMainThread(() => imagesCollection.Clear());

                // Fetches pages of up to 50 files and stops on the first null or empty page.
                do
                {
                    GetAllFiles result = await App.RestService.GetAllFilesAsync(idInt, skipCount, 50);
                    Console.WriteLine($"result===>{result}");

                    if (result?.result?.Items?.Any() == true)
                    {
                        // Only items whose FileType is "image" are downloaded; other items are
                        // skipped but still counted for paging.
                        foreach (var item in result.result.Items.Where(f => f.FileType == "image"))
                        {
                            var fileName = item.FileName ?? string.Empty;
                            string escapedFileName = Uri.EscapeDataString(fileName);
                            Console.WriteLine($"Downloading image: {escapedFileName}");

                            // The file name is escaped so spaces or '&' in it cannot break the
                            // query string.
                            string apiUrl = $"{GetAllFiles.GetApiHostname()}/api/services/app/File/DownloadFileAsync" +
                                   $"?fileId={item.Id}&fileName={escapedFileName}&fileType=image&containerName=device";

                            // A new client is created for each image and disposed when the
                            // iteration ends.
                            using var httpClient = new HttpClient();
                            // Attach token if available
                            var accessToken = Preferences.Get("accessToken", string.Empty);
                            if (!string.IsNullOrEmpty(accessToken))
                            {
                                // The bearer header is set only when a non-empty access token is
                                // stored in Preferences.
                                httpClient.DefaultRequestHeaders.Authorization =
                                   new AuthenticationHeaderValue("Bearer", accessToken);
                            }
                            // Use POST request
                            HttpResponseMessage response = await httpClient.PostAsync(apiUrl, null);

                            if (response.IsSuccessStatusCode)
                            {
                                try
                                {
                                    string jsonResponse = await response.Content.ReadAsStringAsync();
                                    // The body is JSON whose "result" field holds the image as
                                    // base64. If the field is missing, FromBase64String throws on
                                    // null, and the inner catch logs it and skips only that image.
                                    var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                                    var base64String = jsonObject["result"]?.ToString();
                                    byte[] imageBytes = Convert.FromBase64String(base64String);
                                    // The stream factory builds a new MemoryStream over the same
                                    // captured bytes each time the image source asks for one.
                                    var imageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                                    MainThread.BeginInvokeOnMainThread(() => imagesCollection.Add(imageSource));

                                }
                                catch (Exception e1)
                                {
                                    Console.WriteLine($"Error parsing JSON: {e1.Message}");
                                }
                            }
                            else
                            {
                                // A failed status is logged with its body, and the loop moves on
                                // to the next file.
                                string errorContent = await response.Content.ReadAsStringAsync();
                                Console.WriteLine($"Failed to download image {escapedFileName}. Error: {errorContent}");
                            }
                        }

                        // Advances by the full page size, not the image count, so a page of 50
                        // files with 30 images moves the offset to 50.
                        skipCount += result.result.Items.Count();
                    }
                    else
                    {
                        hasMoreItems = false;
                        // check if imagesCollection is empty then add "image_not_found" image 
                        if (imagesCollection.Count == 0)
                        {
                            MainThread.BeginInvokeOnMainThread(() => imagesCollection.Add(ImageSource.FromFile("imagenotfound.jpg")));
                        }
                    }
                } while (hasMoreItems);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to retrieve DownloadImages: {e.Message}");
                LogError(apicallID, "Failed to retrieve DownloadImages", e);
            }
        }

        /// <summary>
        /// Also async void; a missing device shows an alert, and other failures are caught and
        /// logged.
        /// </summary>
        async void UpdateLocationDataAsync()
        {
            string apicallID = Guid.NewGuid().ToString();
            try
            {
                if (_selectedDevice == null)
                {
                    Console.WriteLine("Error: _selectedDevice is null.");
                    await DisplayAlert("Error", "Device information is missing.", "OK");
                    return;
                }

                // The location is looked up by the device's SiteLocationId, cast to int.
                int locationId = (int)_selectedDevice.SiteLocationId;

                // Retrieve location data from API
                var locationData = await App.RestService.GetLocationDataAsync(locationId);
                if (locationData != null)
                {

                    // Logs every public property of the response by reflection. The view update
                    // sits inside this loop, so it runs once per property with the same
                    // SiteLocationDetails.
                    foreach (var prop in locationData.GetType().GetProperties())
                    {
                        var value = prop.GetValue(locationData);
                        Console.WriteLine($"locationData: {prop.Name}: {value}");
                        GpsLocationView.UpdateLocationData(locationData.SiteLocationDetails);
                    }


                }
                else
                {
                    // A null response from the service is reported to the user instead of updating
                    // the view.
                    await DisplayAlert("Error", "Failed to retrieve location data.", "OK");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to retrieve location data1: {e.Message}");
                LogError(apicallID, "Failed to retrieve location data.", e);
            }
        }
    }
}
