/*
 * Wraps one shared HttpClient around the backend REST API for tenant lookup, login, logout, device
 * queries, file lists, telemetry and device locations. Most methods tag the call with a fresh GUID
 * operation id. They take the bearer token stored under "accessToken" in Preferences and turn the
 * JSON reply into a model with Newtonsoft. On success they log the current GC memory together with
 * the phone's unique id. Failures come back as null rather than as exceptions, and many catch
 * blocks route through HandleException, which logs the error and shows a popup. The client's
 * default headers are shared state: a header set by one method (tenant, Accept, Authorization)
 * stays on the client for later calls until Logout replaces the client or GetUnMapedDeviceAsync
 * clears the headers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SolreTor.View;
using CommunityToolkit.Maui.Views;
using SolreTor.Model;
using Application = Microsoft.Maui.Controls.Application;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using Microsoft.Maui.Platform;

namespace SolreTor.Data
{
    public class RestService
    {
        /// <summary>
        /// Shared by every method except GetAllFilesAsync, so the DefaultRequestHeaders that one
        /// call sets stay in force for the next call on this instance. Logout is the only place it
        /// is replaced.
        /// </summary>
        private HttpClient client;
        private HttpRequestMessage request;
        private String myContent;
        private String TenantId;
        /// <summary>
        /// Scratch fields overwritten by GetDeviceByIdentityAsync, GetDeviceByIdAsync,
        /// GetDeviceAuthToken, GetURIforUpdate and GetAllDeviceAsync. The other methods declare
        /// locals with the same names, which hide these fields.
        /// </summary>
        private String url;
        private String json;
        private StringContent httpContent;
        /// <summary>
        /// Read once, when the instance is created, from the "UniqueIdKey" preference, and empty if
        /// that key is absent. It goes into the log lines and popups so that a report can be
        /// matched to a device.
        /// </summary>
        String phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);
        private readonly ILogger<RestService> logger;

        public RestService()
        {
            client = new HttpClient();
            request = new HttpRequestMessage();
            // The logger comes from the ServiceHelper locator instead of a constructor parameter,
            // so the service must be registered before the first RestService is created.
            logger = ServiceHelper.GetService<ILogger<RestService>>();
        }
        /// <summary>
        /// Looks up the organisation by name. A successful lookup stores its TenantId under
        /// "tenantId" for later login and mapping calls. Any failure returns null, and exceptions
        /// are logged without a popup.
        /// </summary>
        public async Task<Tenant> FindTenantAsync(string tenancyName)
        {
            // The GUID only labels this call's log lines. It is not sent to the server.
            string operation_id = Guid.NewGuid().ToString();
            try
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Serialize the request body
                var jsonContent = new StringContent(JsonConvert.SerializeObject(new IsTenant()
                {
                    TenancyName = tenancyName
                }), Encoding.UTF8, "application/json");

                // Send POST request
                var response = await client.PostAsync(Tenant.GetIsTenantAvailableUrl(), jsonContent);

                // Read the response
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Deserialize response to Tenant object
                    var tenant = JsonConvert.DeserializeObject<Tenant>(content);
                    // The null-conditional also covers DeserializeObject returning null, for
                    // example when the body is the literal "null".
                    if (tenant?.result != null)
                    {
                        // Stored as a string under "tenantId". LoginUser and CreateMapping read it
                        // back and send it as the Abp.TenantId header.
                        Preferences.Set("tenantId", tenant.result.TenantId.ToString());
                        return tenant;
                    }
                    else
                    {
                        Console.WriteLine("Tenant response is null or doesn't contain Result.");
                        return null;
                    }
                }
                else
                {
                    // A non-success status logs only memory, phone id and operation id. The status
                    // code itself is not recorded.
                    long totalMemory = GC.GetTotalMemory(false);
                    logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// The caller supplies memory already formatted as a string. The popup is started but not
        /// awaited (its task is discarded), so the caller carries on and returns null at once while
        /// the popup is still on screen.
        /// </summary>
        private void HandleException(string operationId, Exception ex, string memory)
        {
            logger.LogError("Operation ID: " + operationId + ", Error: " + ex.Message);
            var customPopup = new CustomPopup($"Error: {ex.Message},\nPhone Unique ID: {phone_uniqueId},\nOperation ID: {operationId},\nTotal memory allocated now: {memory}", true);
            _ = Application.Current.MainPage.ShowPopupAsync(customPopup);
        }
        /// <summary>
        /// Sends the credentials with the stored tenant id, if there is one, and returns the parsed
        /// Authorization only on status 200 exactly. Any other status gives null, with a generic
        /// credentials popup when the error body can be parsed.
        /// </summary>
        public async Task<Authorization> LoginUser(string userNameOrEmailOfUser, string passwordOfUser)
        {
            string operation_id = Guid.NewGuid().ToString();
            try
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var tenantId = Preferences.Get("tenantId", string.Empty);
                if (!string.IsNullOrEmpty(tenantId))
                {
                    // HttpHeaders.Add appends a value rather than replacing it, so removing first
                    // keeps a single Abp.TenantId value on the shared client even after repeated
                    // logins.
                    client.DefaultRequestHeaders.Remove("Abp.TenantId");
                    client.DefaultRequestHeaders.Add("Abp.TenantId", tenantId);
                }

                var content = new StringContent(JsonConvert.SerializeObject(new Login()
                {
                    userNameOrEmailAddress = userNameOrEmailOfUser,
                    password = passwordOfUser
                }), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(Authorization.GetauthUrl(), content);
                // Only 200 counts as success here. Other 2xx codes go to the error branch.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var result = JsonConvert.DeserializeObject<Authorization>(await response.Content.ReadAsStringAsync());

                    // Get current memory usage
                    long totalMemory = GC.GetTotalMemory(false);
                    logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                    return result;
                }
                else
                {
                    // The error body is parsed into the same Authorization type, which carries the
                    // server's message in Error. An empty body gives null, so no popup is shown
                    // and only the memory line is logged.
                    var result = JsonConvert.DeserializeObject<Authorization>(await response.Content.ReadAsStringAsync());
                    if (result != null)
                    {
                        logger.LogError("Operation ID: " + operation_id + ", Error: " + result.Error?.Message);

                        // The popup text is the same for every non-200 status, whether the cause
                        // is bad credentials or not.
                        var customPopup = new CustomPopup("Invalid username or password. Please try again.", true);
                        _ = Application.Current.MainPage.ShowPopupAsync(customPopup);

                        Console.WriteLine(result.Error?.Message);
                    }
                    var totalMemory = GC.GetTotalMemory(false);
                    logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }
        /// <summary>
        /// Clears the stored token and rebuilds the client, which drops every default header
        /// (Authorization, Abp.TenantId, Accept). The "tenantId" preference is kept, so the next
        /// login still sends it.
        /// </summary>
        public async Task Logout()
        {
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                Preferences.Remove("accessToken");

                client.Dispose();
                client = new HttpClient();

                // Pushes LoginPage on top of the current navigation stack.
                await Application.Current.MainPage.Navigation.PushAsync(new LoginPage());
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
            }
        }
        /// <summary>
        /// Fills {0} of the model's URL template with the device identity. It sets no Authorization
        /// header and relies on whatever an earlier call left on the shared client.
        /// </summary>
        public async Task<GetDeviceByDeviceIdentity> GetDeviceByIdentityAsync(string deviceidentity)
        {
            var operation_id = Guid.NewGuid().ToString();

            url = string.Format(SolreTor.Model.GetDevice_ByDeviceIdentity.GetgetDeviceByIdentityAsync(), deviceidentity);

            try
            {
                // GetStringAsync throws HttpRequestException on any non-success status, so server
                // errors reach the catch block and show the popup.
                json = await client.GetStringAsync(url);

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var result = JsonConvert.DeserializeObject<GetDeviceByDeviceIdentity>(json);
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                return result;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }
        /// <summary>
        /// Returns the device's desired properties as a name-to-token map, with string values that
        /// look like JSON objects expanded into real JSON. A response without desired properties
        /// gives an empty dictionary rather than null.
        /// </summary>
        public async Task<Dictionary<string, JToken>> GetDeviceByDeviceIdentity(string deviceIdentity)
        {
            var operation_id = Guid.NewGuid().ToString();
            string url = SolreTor.Model.GetDeviceByDeviceIdentityAsync.GetDeviceByIdentityUrl(deviceIdentity);
            string AccessToken = Preferences.Get("accessToken", string.Empty);
            Console.WriteLine("api call--------------------------------------");
            try
            {
                // Sets the bearer token on the shared client, where it stays in force for later
                // methods that do not set their own.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                var response = await client.GetStringAsync(url);

                if (string.IsNullOrWhiteSpace(response))
                    return null;

                // It is parsed as dynamic, so json.result.desiredProperties below is resolved at
                // runtime against the JObject and its members are JProperty items with Name and
                // Value.
                var json = JsonConvert.DeserializeObject<dynamic>(response);
                if (json == null) return null;

                var desiredProperties = json.result.desiredProperties;
                Console.WriteLine($"desiredProperties===={desiredProperties}");
                var updatedProperties = new Dictionary<string, JToken>();

                if (desiredProperties != null)
                {
                    foreach (var prop in desiredProperties)
                    {
                        var desiredPropertyValue = prop.Value;
                        var desiredPropertyName = prop.Name;

                        if (desiredPropertyValue.Type == JTokenType.String)
                        {
                            var valueStr = desiredPropertyValue.ToString();
                            // Only strings wrapped in braces after trimming are tried. For
                            // example, the string "{\"interval\":30}" becomes an object with
                            // interval 30, while "30" or "[1,2]" stay plain strings.
                            if (!string.IsNullOrEmpty(valueStr) && valueStr.Trim().StartsWith("{") && valueStr.Trim().EndsWith("}"))
                            {
                                try
                                {
                                    desiredPropertyValue = JToken.Parse(valueStr);
                                    Console.WriteLine($"Parsed JSON string for {desiredPropertyName}: {desiredPropertyValue}");
                                }
                                catch (Exception ex)
                                {
                                    // A brace-wrapped string that fails to parse, such as "{bad}",
                                    // is kept as its original string token, and the remaining
                                    // properties are still processed.
                                    Console.WriteLine($"Failed to parse JSON for {desiredPropertyName}: {ex.Message}");
                                }
                            }
                        }
                        updatedProperties[desiredPropertyName] = desiredPropertyValue;
                        Console.WriteLine($"sensor===={desiredPropertyName}: {desiredPropertyValue}");
                    }
                }

                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                return updatedProperties;
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                logger.LogWarning("Unauthorized access. Access token may have expired.");
                return null;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }
        public async Task<GetDeviceById> GetDeviceByIdAsync(Int64 id)
        {
            var operation_id = Guid.NewGuid().ToString();
            // The numeric id fills {0} of the template. As with GetDeviceByIdentityAsync,
            // authorization comes from headers set by earlier calls.
            url = string.Format(SolreTor.Model.GetDeviceById.GetgetDeviceByIdAsync(), id);

            try
            {
                json = await client.GetStringAsync(url);

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var result = JsonConvert.DeserializeObject<GetDeviceById>(json);
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                return result;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }
        public async Task<string> GetDeviceAuthToken(string deviceIdentity, int expiryInSeconds)
        {
            var operation_id = Guid.NewGuid().ToString();

            // The device identity fills {0} and the expiry in seconds fills {1}. The returned
            // string is the Result field of the response.
            url = string.Format(SolreTor.Model.DeviceAuthToken.GetDeviceAuthTokenUrl(), deviceIdentity, expiryInSeconds);
            try
            {
                json = await client.GetStringAsync(url);

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var result = JsonConvert.DeserializeObject<DeviceAuthToken>(json);
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                return result.Result.ToString(); ;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }
        public async Task<string> GetURIforUpdate(long fileId, string expiryDate)
        {
            var operation_id = Guid.NewGuid().ToString();
            // Reuses the DeviceAuthToken response shape: fileId fills {0}, expiryDate is inserted
            // as given into {1}, and Result comes back as a string.
            url = string.Format(SolreTor.Model.DeviceAuthToken.GetURIforUpdate(), fileId, expiryDate);
            System.Console.WriteLine("\n OTA url: "+url);
            try
            {
                json = await client.GetStringAsync(url);

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var result = JsonConvert.DeserializeObject<DeviceAuthToken>(json);
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                return result.Result.ToString(); ;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }

        //Get UnAssigned Devices
        public async Task<GetUnMappedDevice> GetUnMapedDeviceAsync()
        {
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                // Removes every default header, including Abp.TenantId and Accept added by the
                // login and mapping calls. Later methods on this instance lack them until those
                // methods run again.
                client.DefaultRequestHeaders.Clear();
                var accessToken = Preferences.Get("accessToken", string.Empty);

                // With no stored token the request is skipped entirely and null is returned with a
                // warning, without a popup.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    // Send the GET request to the API
                    var response = await client.GetAsync(GetUnMappedDevice.GetgetUnMappedDevice());

                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonConvert.DeserializeObject<GetUnMappedDevice>(await response.Content.ReadAsStringAsync());

                        // Get current memory usage
                        long totalMemory = GC.GetTotalMemory(false);
                        logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                        return result;
                    }
                    else
                    {
                        logger.LogWarning($"Error: {response.StatusCode} - {response.ReasonPhrase},\n Phone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                        return null;
                    }

                }
                else
                {
                    logger.LogWarning($"Access token is missing.\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }

        //Create Mapping 
        public async Task<ResponseMapping> CreateMapping(string deviceIdentity, string serialKey)
        {
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                // Follows the same tenant-header pattern as LoginUser. It sets no Authorization,
                // so it uses the token left on the shared client by an earlier call.
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var tenantId = Preferences.Get("tenantId", string.Empty);

                if (!string.IsNullOrEmpty(tenantId))
                {
                    client.DefaultRequestHeaders.Remove("Abp.TenantId");
                    client.DefaultRequestHeaders.Add("Abp.TenantId", tenantId);
                }

                var content = new StringContent(JsonConvert.SerializeObject(new CreateDevicesAdapterMapping()
                {
                    DeviceIdentity = deviceIdentity,
                    SerialKey = serialKey
                }), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(CreateDevicesAdapterMapping.GetcreateDevicesAdapterMappingUrl(), content);
                // Only 200 is treated as success. Any other status is logged as a warning and
                // returns null, with no popup.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var result = JsonConvert.DeserializeObject<ResponseMapping>(await response.Content.ReadAsStringAsync());
                    // Get current memory usage
                    long totalMemory = GC.GetTotalMemory(false);
                    logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                    return result;
                }
                else
                {
                    logger.LogWarning($"Error: {response.StatusCode} - {response.ReasonPhrase},\nUnique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }

        //get all files
        public async Task<GetAllFiles> GetAllFilesAsync(int deviceId, long skip, long maxcount)
        {
            var operation_id = Guid.NewGuid().ToString();
            string accessToken = Preferences.Get("accessToken", string.Empty);
            // A local client hides the shared field, so the token set here does not leak into
            // other calls, and this client is disposed when the method ends.
            var client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // Turns a page index into a record offset with a fixed page size of 5, whatever
                // maxcount is. For example, skip 2 with maxcount 5 gives SkipCount 10. The
                // template takes deviceId, offset and maxcount as {0}, {1} and {2}.
                skip = skip * 5;
                var url = string.Format(SolreTor.Model.GetAllFiles.GetgetAllFiles(), deviceId, skip.ToString(), maxcount.ToString());
                try
                {
                    var json = await client.GetStringAsync(url);
                    Console.WriteLine("json===>" + json);

                    if (string.IsNullOrWhiteSpace(json))
                        return null;

                    var result = JsonConvert.DeserializeObject<GetAllFiles>(json);
                    Console.WriteLine($"result===>{result}");
                    var memory = GC.GetTotalMemory(false);
                    logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                    return result;
                }
                catch (Exception ex)
                {
                    var memory = GC.GetTotalMemory(false).ToString();
                    HandleException(operation_id, ex, memory);
                    return null;
                }

            }
            finally
            {
                // The finally block runs after the inner returns too, so the local client is
                // disposed on success, on empty reply and on error.
                client?.Dispose(); // Dispose manually
            }
        }

        //Telemetry

        public async Task<TelemetryData> GetTelemetryDataAsync(string deviceIdentity)
        {
            var operation_id = Guid.NewGuid().ToString();
            string accessToken = Preferences.Get("accessToken", string.Empty);
            // The token is set before the try, on the shared client, and stays there for later
            // calls.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var url = string.Format(SolreTor.Model.TelemetryData.GetTelemetryUrl(deviceIdentity));
            try
            {
                var json = await client.GetStringAsync(url);
                if (string.IsNullOrWhiteSpace(json))
                    return null;
                Console.WriteLine("json1====" + json);
                var result = JsonConvert.DeserializeObject<TelemetryData>(json);
                Console.WriteLine($"TelemetryData===={result}");
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID: {operation_id}");
                return result;
            }

            catch (Exception ex)
            {
                Console.WriteLine($"aaaaaa===={ex}");
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }

        /// <summary>
        /// Posts any caller-built body to the "api" base URL plus a fixed path. It sets no
        /// Authorization header, and it has no operation id or popup, so failures are only logged.
        /// </summary>
        public async Task<TelemetryResponse> FetchTelemetryDataAsync(object requestBody)
        {
            try
            {
                string path= "/api/services/app/Telemetry/PullTelemetryDetails";
                // If "api" is empty, only a relative path is left, and this client (which has no
                // BaseAddress) rejects it with an exception, which the catch turns into null.
                string fullUrl = Preferences.Get("api", string.Empty) + path;
                var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(fullUrl, content);
                Console.WriteLine($"Response=== {response}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();

                    Console.WriteLine("Raw API Response: " + json);
                    return JsonConvert.DeserializeObject<TelemetryResponse>(json);
                }
                else
                {
                    logger.LogError($"API request failed: {response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Exception in FetchTelemetryDataAsync: " + ex.Message);
                return null;
            }
        }
        public async Task<TelemetrySeriesData> PullTelemetrySeriesDataAsync(object requestBody)
        {
            try
            {
                string path = "/api/services/app/Telemetry/PullTelemetrySeriesData";
                // Built the same way as in FetchTelemetryDataAsync and relies on the same shared
                // headers. The request body is serialized once so that the exact JSON sent can be
                // logged.
                string fullUrl = Preferences.Get("api", string.Empty) + path;

                // Serialize and log the request
                var jsonRequestBody = JsonConvert.SerializeObject(requestBody);
                Console.WriteLine("Request JSON===: " + jsonRequestBody);

                var content = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(fullUrl, content);

                Console.WriteLine($"PullTelemetrySeriesDataAsync=== {response}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("Raw API Responses: " + json);
                    // The null-conditional guards the logger here, but the error branches below
                    // call it directly.
                    logger?.LogInformation("Raw API Responses= " + json);
                    return JsonConvert.DeserializeObject<TelemetrySeriesData>(json);
                }
                else
                {
                    logger.LogError($"API request failed: {response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Exception in FetchTelemetryDataAsync: " + ex.Message);
                return null;
            }
        }

  


        //Get all devices
        public async Task<GetAllDevice> GetAllDeviceAsync(long pageNumber, int pageSize)
        {
            var operation_id = Guid.NewGuid().ToString();
            string accessToken = Preferences.Get("accessToken", string.Empty);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The page number starts at 0 and is turned into an offset. For example, page 3 with
            // size 10 gives SkipCount 30 and MaxResultCount 10, placed in {0} and {1}.
            url = string.Format(SolreTor.Model.GetAllDevice.GetgetAllDevice(), pageNumber * pageSize, pageSize);
            try
            {
                json = await client.GetStringAsync(url);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var result = JsonConvert.DeserializeObject<GetAllDevice>(json);
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                return result;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                return null;
            }
        }

        //Device connection: Result.Telemetry is 1 WiFi, 2 GSM, 3 LoRa
        public async Task<DeviceConnection> FetchSingleConnectionAsync(string url, string deviceName)
        {
            try
            {
                string accessToken = Preferences.Get("accessToken", string.Empty);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // The caller passes the full endpoint URL. The device name is percent-escaped and
                // null becomes empty, so "Pump A" becomes ?deviceName=Pump%20A.
                var json = await client.GetStringAsync(url + "?deviceName=" + Uri.EscapeDataString(deviceName ?? string.Empty));
                // An empty body makes DeserializeObject return null, so the caller gets null
                // without any error being logged.
                return JsonConvert.DeserializeObject<DeviceConnection>(json);
            }
            catch (Exception ex)
            {
                logger.LogError("Exception in FetchSingleConnectionAsync: " + ex.Message);
                return null;
            }
        }

        public async Task<GetAllDevicesByLocation> GetAllDevicesByLocationAsync(string location, long skip, long maxcount)
        {
            var operation_id = Guid.NewGuid().ToString();
            string accessToken = Preferences.Get("accessToken", string.Empty);
            string baseUrl = Preferences.Get("api", string.Empty);

            // Both the token and the base URL must be set. If either is missing, the method
            // returns before any request, even though the warning mentions only the token.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(baseUrl))
            {
                logger.LogWarning("AccessToken is missing. Prompting login.");
                return null;
            }

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Converts a page index into an offset using maxcount as the page size. For example,
            // page 2 with maxcount 20 gives SkipCount 40.
            skip = skip * maxcount;
            // The location must not be null: Uri.EscapeDataString would throw, and this line sits
            // outside the try, so the exception would reach the caller.
            string url = $"{baseUrl}{SolreTor.Model.GetAllDevicesByLocation.pathDevicesByLocation}?Location={Uri.EscapeDataString(location)}&SkipCount={skip}&MaxResultCount={maxcount}";
            try
            {
                var json = await client.GetStringAsync(url);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var result = JsonConvert.DeserializeObject<GetAllDevicesByLocation>(json);
                var memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {memory} bytes,\nOperation ID: {operation_id}");

                return result;
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                logger.LogWarning("Unauthorized access. Access token may have expired.");
                return null;
            }
            catch (Exception ex)
            {
                var memory = GC.GetTotalMemory(false).ToString();
                HandleException(operation_id, ex, memory);
                Console.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Checks location permission and asks for it if needed, then fetches the device's location
        /// data and returns the Result inside the ApiResponse wrapper.
        /// </summary>
        public async Task<LocationData> GetLocationDataAsync(int deviceId)
        {
            var operationId = Guid.NewGuid().ToString();
            string accessToken = Preferences.Get("accessToken", string.Empty);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var status = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>();
            if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
            {
                status = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>();
            }

            // A refusal only shows an alert. The method then carries on and still makes the
            // request.
            if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
            {
                await Application.Current.MainPage.DisplayAlert("Permission Denied", "Location permission is required to fetch map data.", "OK");
            }

            string url = LocationData.GetLocationUrl(deviceId);
            Console.WriteLine($"ID===: {deviceId}");
            Console.WriteLine("Generated URL: " + url);

            try
            {
                var response = await client.GetAsync(url);
                string json = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Response Status Code: {response.StatusCode}");
                Console.WriteLine("Response Body: " + json);

                // Any non-success status returns null without a popup. Exceptions are logged, but
                // unlike the other methods they show no popup either.
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Server responded with an error.");
                    return null;
                }

                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(json);
                // A body that parses to null gives null here instead of an exception.
                return apiResponse?.Result;
            }
            catch (Exception ex)
            {
                logger.LogError("Operation ID: " + operationId + ", Error: " + ex.Message);
            }

            // Reached only after an exception, because every path through the try returns.
            return null;
        }

    }
}
