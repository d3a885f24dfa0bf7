/*
 * Shows the sensor configuration of a connected Bluetooth LE device and runs live sensor tests
 * against it. The constructor first looks up the device stored under DEVICE_ID in Init, which
 * falls back to BluetoothPage. It then turns the given property dictionary into cards: each key
 * whose value holds an enabled entry gets a card with its fields, and a Test Sensors button
 * follows. That button pushes SensorResultPage and starts a loop. Each cycle writes one
 * comma-separated line per enabled sensor to the device through sensor_send, reads the reply and
 * passes both texts to the results page, until that page cancels the token it was given. Refresh
 * and Retry fetch the properties again from App.RestService and redraw the same layout.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Maui.Views;
using SolreTor.Model;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Collections.Generic;

namespace SolreTor.View
{
    public partial class SensorDetailsPage : ContentPage
    {
        /// <summary>
        /// The Bluetooth adapter from the plugin's shared instance; Init searches its connected
        /// devices for the stored device id.
        /// </summary>
        private IAdapter _adapter;
        /// <summary>
        /// The connected device matched in Init. sensor_send reads its services on every write, so
        /// it has to be set before a test run starts.
        /// </summary>
        private IDevice _device;
        /// <summary>
        /// Both service fields are fetched again on each sensor_send call, so they only hold what
        /// the latest write used.
        /// </summary>
        private IService _service;
        private IReadOnlyList<IService> _services;
        private readonly ILogger<SensorDetailsPage> logger;
        private bool _disposed = false;
        /// <summary>
        /// Read once in the constructor; RefreshSensorDetails sends it to the REST service to fetch
        /// the device's current properties.
        /// </summary>
        private string _deviceIdentity;
        /// <summary>
        /// This field initializer runs when the page is constructed, before the constructor body;
        /// the value only appears in log lines.
        /// </summary>
        string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);

        public SensorDetailsPage(IDictionary<string, JToken> additionalProperties)
        {
            // The markup has to load first, because DisplaySensorProperties fills
            // SensorDetailsLayout and looks up styles by key in Resources.
            InitializeComponent(); // Initialize InitializeComponent
            BindingContext = this;
            _deviceIdentity = Preferences.Get("DeviceIdentity", string.Empty);
            // The logger has to be resolved before Init and DisplaySensorProperties run, because
            // both log without a null check.
            logger = ServiceHelper.GetService<ILogger<SensorDetailsPage>>();
            _adapter = CrossBluetoothLE.Current.Adapter;

            // Init is async void and runs synchronously up to its first await. When the device is
            // connected it never awaits, so _device is already set when the cards are drawn.
            // Otherwise its alert is still pending while the constructor carries on and draws the
            // cards.
            Init();

            // Display sensor details
            DisplaySensorProperties(additionalProperties);
            logger.LogInformation("SensorDetailsPage Page Called");
        }

        /// <summary>
        /// Looks for the connected device whose Id string equals the DEVICE_ID preference and
        /// stores it in _device. With no match it shows an alert and swaps this page for
        /// BluetoothPage.
        /// </summary>
        private async void Init()
        {
            // A fresh id for each call ties this call's log lines and error popup together.
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                logger.LogInformation("Configure Device Page Called");
                var deviceId = Preferences.Get("DEVICE_ID", string.Empty);
                _device = _adapter.ConnectedDevices.FirstOrDefault(d => d.Id.ToString() == deviceId);

                // Without the device the page cannot work: BluetoothPage takes its place.
                if (_device == null || !_adapter.ConnectedDevices.Contains(_device))
                {
                    logger.LogWarning("Device not connected");
                    await DisplayAlert("Device", "Device Not Connected", "OK");
                    // BluetoothPage is pushed first and this page is then removed from the stack,
                    // so Back from BluetoothPage does not return here.
                    await Navigation.PushAsync(new BluetoothPage());
                    Navigation.RemovePage(this);
                    return;
                }
                long bytesAllocated = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {bytesAllocated} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

            }
            catch (Exception ex)
            {
                logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
                var popup = new CustomPopup($"Error: {ex.Message}\nOperation ID: {operation_id}", true);
                // The popup is started without being awaited, so the page is popped while the
                // popup is still showing.
                Application.Current.MainPage.ShowPopupAsync(popup);
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Rebuilds SensorDetailsLayout from the property dictionary in two passes. The first pass
        /// finds the keys whose value marks an enabled sensor; the second draws a card for each of
        /// them and then adds the Test Sensors button. With no active sensor it shows a placeholder
        /// and stops. Any exception outside the per-property handlers replaces everything with an
        /// error panel that has a Retry button.
        /// </summary>
        private void DisplaySensorProperties(IDictionary<string, JToken> additionalProperties)
        {
            string operation_id = Guid.NewGuid().ToString();
            try
            {
                // Clear existing content
                SensorDetailsLayout.Children.Clear();

                // The null-conditional only guards this log line. A null dictionary throws in the
                // loop below and ends in the outer error panel.
                logger.LogInformation($"DisplaySensorProperties called with {additionalProperties?.Count ?? 0} properties");
                logger.LogInformation($"Operation ID: {operation_id}");

                // Log all property keys and their types for debugging
                foreach (var prop in additionalProperties)
                {
                    // Logs at most the first 100 characters of each value.
                    logger.LogDebug($"Property: {prop.Key}, Type: {prop.Value?.Type}, Value: {prop.Value?.ToString()?.Substring(0, Math.Min(100, prop.Value.ToString().Length))}");
                }

                // Check if any sensor is active
                bool hasActiveSensor = false;
                List<string> activeSensors = new List<string>();

                // First pass: it only records which keys are active and builds no UI yet.
                foreach (var property in additionalProperties)
                {
                    // Per-property handler: a failing entry is logged and skipped, and the
                    // remaining entries are still checked.
                    try
                    {
                        // Skip metadata properties
                        if (IsMetadata(property.Key))
                        {
                            logger.LogDebug($"Skipping metadata property: {property.Key}");
                            continue;
                        }

                        // Parse the JToken if it's a string containing JSON
                        JToken sensorValue = ParseJsonIfNeeded(property.Value);

                        logger.LogDebug($"Processing property: {property.Key}, Parsed Type: {sensorValue.Type}");

                        // First check if it's a direct object
                        bool isActive = false;

                        // An object is active when any of its entries passes IsEnabledEntry. For
                        // example, {"Flag":"1","Slave_ID":"2"} turns active at flag = "1", and the
                        // scan stops at that first match.
                        if (sensorValue.Type == JTokenType.Object)
                        {
                            // Check if the sensor is enabled
                            foreach (var nestedProp in (JObject)sensorValue)
                            {
                                // Per-entry guard, so one unreadable nested value only logs a
                                // warning and the other entries are still tested.
                                try
                                {
                                    string propName = nestedProp.Key.ToLower();
                                    // Both sides are lowercased here because IsEnabledEntry
                                    // compares against lowercase words only; a null value becomes
                                    // "".
                                    string propValue = nestedProp.Value?.ToString()?.ToLower() ?? "";

                                    logger.LogDebug($"Nested property: {propName} = {propValue}");

                                    if (IsEnabledEntry(propName, propValue))
                                    {
                                        isActive = true;
                                        logger.LogInformation($"Active sensor found: {property.Key} (flag: {propName}={propValue})");
                                        break;
                                    }
                                }
                                catch (Exception nestedEx)
                                {
                                    logger.LogWarning($"Error processing nested property {nestedProp.Key} in {property.Key}: {nestedEx.Message}");
                                }
                            }
                        }
                        else if (sensorValue.Type == JTokenType.String)
                        {
                            // Check string content
                            string stringContent = sensorValue.ToString().ToLower();
                            // Reached only for strings that ParseJsonIfNeeded left as text. &&
                            // binds tighter than ||, so each line is a pair of quoted words that
                            // must both appear anywhere in the text. For example, a text holding
                            // "status" and "active" in quotes counts as active.
                            if (stringContent.Contains("\"flag\"") && stringContent.Contains("\"1\"") ||
                                stringContent.Contains("\"active\"") && stringContent.Contains("\"true\"") ||
                                stringContent.Contains("\"enabled\"") && stringContent.Contains("\"true\"") ||
                                stringContent.Contains("\"status\"") && stringContent.Contains("\"active\""))
                            {
                                isActive = true;
                                logger.LogInformation($"Active sensor found in string: {property.Key}");
                            }
                        }

                        // hasActiveSensor and activeSensors are set together, so the flag is true
                        // exactly when the list is non-empty.
                        if (isActive)
                        {
                            hasActiveSensor = true;
                            activeSensors.Add(property.Key);
                            logger.LogInformation($"Added to active sensors: {property.Key}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"Operation ID: {operation_id}, Error processing property {property.Key}: {ex.Message}");
                    }
                }

                logger.LogInformation($"Active sensors count: {activeSensors.Count}");
                logger.LogInformation($"Active sensors: {string.Join(", ", activeSensors)}");

                // With nothing active, the placeholder is shown and the method returns, so no Test
                // Sensors button is added.
                if (!hasActiveSensor)
                {
                    var noSensorsLayout = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Margin = new Thickness(20),
                        Spacing = 15
                    };

                    var icon = new Label
                    {
                        Text = "🔍",
                        FontSize = 32,
                        HorizontalOptions = LayoutOptions.Center
                    };

                    var message = new Label
                    {
                        Text = "No active sensors found",
                        TextColor = Colors.Gray,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold
                    };

                    var subMessage = new Label
                    {
                        Text = "Check if any sensors are enabled in your device configuration",
                        TextColor = Colors.LightGray,
                        HorizontalOptions = LayoutOptions.Center,
                        FontSize = 12,
                        LineBreakMode = LineBreakMode.WordWrap
                    };

                    noSensorsLayout.Children.Add(icon);
                    noSensorsLayout.Children.Add(message);
                    noSensorsLayout.Children.Add(subMessage);

                    SensorDetailsLayout.Children.Add(noSensorsLayout);
                    return;
                }

                // Display sensor details for active sensors
                int displayedSensors = 0;
                // Second pass: it walks the dictionary again rather than activeSensors, so cards
                // follow dictionary order, and the membership test drops every key the first pass
                // did not mark.
                foreach (var property in additionalProperties)
                {
                    try
                    {
                        // Skip metadata properties
                        if (IsMetadata(property.Key))
                            continue;

                        // Check if this sensor was marked as active
                        if (!activeSensors.Contains(property.Key))
                            continue;

                        logger.LogInformation("Creating UI for sensor: " + property.Key);

                        // Create sensor card for this sensor
                        CreateSensorCard(property.Key, ParseJsonIfNeeded(property.Value));
                        // Counted only when the card was built without an exception; the Test
                        // Sensors button depends on this count.
                        displayedSensors++;
                    }
                    catch (Exception ex)
                    {
                        // A failing sensor gets an error card in its place, and the other sensors
                        // still get their cards.
                        logger.LogError($"Operation ID: {operation_id}, Error processing sensor {property.Key}: {ex}");

                        // Add error card for this sensor
                        CreateErrorCard(property.Key, "Failed to create sensor UI: " + ex.Message);
                    }
                }

                logger.LogInformation($"Successfully created UI for {displayedSensors} sensors");

                // Add a "Test Sensor" button at the bottom if there are sensors to display
                if (displayedSensors > 0)
                {
                    // The button captures this dictionary, so after a refresh the newly added
                    // button tests the refreshed properties.
                    CreateTestSensorsButton(additionalProperties);
                }

                long memory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated: {memory} bytes, Phone Unique ID: {phone_uniqueId}, Operation ID: {operation_id}");
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-property handlers throws, for example a
                // null dictionary; partly built cards are cleared first.
                logger.LogError($"Operation ID: {operation_id}, Unexpected Error in DisplaySensorProperties: {ex}");

                // Display error message
                SensorDetailsLayout.Children.Clear();

                // Error panel, stacked top to bottom: icon, title, message, operation id and Retry
                // button.
                var errorLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(20),
                    Spacing = 15
                };

                var errorIcon = new Label
                {
                    Text = "❌",
                    FontSize = 32,
                    HorizontalOptions = LayoutOptions.Center
                };

                var errorTitle = new Label
                {
                    Text = "Failed to Load Sensors",
                    TextColor = Colors.Red,
                    HorizontalOptions = LayoutOptions.Center,
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold
                };

                var errorMessage = new Label
                {
                    Text = $"An error occurred while loading sensor configurations.\n\nError: {ex.Message}",
                    TextColor = Colors.DarkGray,
                    HorizontalOptions = LayoutOptions.Center,
                    FontSize = 14,
                    LineBreakMode = LineBreakMode.WordWrap
                };

                var operationIdLabel = new Label
                {
                    Text = $"Operation ID: {operation_id}",
                    TextColor = Colors.Gray,
                    HorizontalOptions = LayoutOptions.Center,
                    FontSize = 12
                };

                var retryButton = new Button
                {
                    Text = "Retry",
                    Style = (Style)Resources["TestButtonStyle"],
                    Margin = new Thickness(0, 20, 0, 0)
                };

                // Retry fetches the device again through RefreshSensorDetails, which calls back
                // into this method on success.
                retryButton.Clicked += async (s, e) => await RefreshSensorDetails();

                errorLayout.Children.Add(errorIcon);
                errorLayout.Children.Add(errorTitle);
                errorLayout.Children.Add(errorMessage);
                errorLayout.Children.Add(operationIdLabel);
                errorLayout.Children.Add(retryButton);

                SensorDetailsLayout.Children.Add(errorLayout);
            }
        }

        /// <summary>
        /// A lowercased key containing flag, active, enabled or status, with a lowercased value of
        /// "1", "true", "active" or "enabled", marks its sensor as enabled.
        /// </summary>
        private static bool IsEnabledEntry(string key, string value) =>
            (key.Contains("flag") || key.Contains("active") || key.Contains("enabled") || key.Contains("status")) &&
            (value == "1" || value == "true" || value == "active" || value == "enabled");

        // Helper method to parse JSON strings into JToken
        private JToken ParseJsonIfNeeded(JToken token)
        {
            // Only string tokens are candidates; objects, arrays and other values come back
            // unchanged.
            if (token.Type == JTokenType.String)
            {
                string stringValue = token.ToString().Trim();
                // The trimmed text must open and close with a matching brace or bracket. For
                // example, "  {"flag":"1"}  " parses to an object, while "{abc" stays a string.
                if ((stringValue.StartsWith("{") && stringValue.EndsWith("}")) ||
                    (stringValue.StartsWith("[") && stringValue.EndsWith("]")))
                {
                    try
                    {
                        // On bad text JToken.Parse throws a JsonReaderException, which is a
                        // JsonException, and the catch then returns the original untrimmed token.
                        return JToken.Parse(stringValue);
                    }
                    catch (JsonException ex)
                    {
                        logger.LogWarning($"Failed to parse JSON string: {stringValue}. Error: {ex.Message}");
                        return token;
                    }
                }
            }
            return token;
        }

        /// <summary>
        /// Builds one card with a header of icon and formatted name, plus the fields when the value
        /// is an object, and appends it to SensorDetailsLayout.
        /// </summary>
        private void CreateSensorCard(string sensorKey, JToken sensorValue)
        {
            var frame = new Frame { Style = (Style)Resources["SensorCardStyle"] };

            var contentLayout = new StackLayout { Spacing = 15 };

            // Create header with title and icon
            var headerLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10
            };

            // Icon based on sensor type
            var sensorIcon = new Label
            {
                Text = GetSensorIcon(sensorKey),
                FontSize = 18,
                TextColor = Color.FromArgb("#004377"),
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "Segoe UI Symbol" // Use a font that supports emojis
            };

            // For example, the key "ph_sensor" gives the title "pH Configuration".
            var titleLabel = new Label
            {
                Text = FormatSensorName(sensorKey) + " Configuration",
                Style = (Style)Resources["SectionHeaderStyle"],
                VerticalOptions = LayoutOptions.Center
            };

            headerLayout.Children.Add(sensorIcon);
            headerLayout.Children.Add(titleLabel);
            contentLayout.Children.Add(headerLayout);

            // Only objects get fields. A string that was marked active by its text still gets a
            // card, but only the header.
            if (sensorValue.Type == JTokenType.Object)
            {
                var sensorObject = (JObject)sensorValue;
                CreateSensorFields(contentLayout, sensorObject, sensorKey);
            }

            frame.Content = contentLayout;
            SensorDetailsLayout.Children.Add(frame);
        }

        // Format sensor names to be more user-friendly
        private string FormatSensorName(string sensorKey)
        {
            // Checks run top to bottom and the first substring match wins, so order matters. For
            // example, "orp_ph_probe" becomes "ORP" because "orp" is tested before "ph", and
            // "sensor_1" matches nothing and becomes "sensor 1".
            var key = sensorKey.ToLower();

            // Handle common sensor naming patterns
            if (key.Contains("orp")) return "ORP";
            // A plain substring test, so any key containing these two letters gets "pH" unless
            // "orp" matched first.
            if (key.Contains("ph")) return "pH";
            if (key.Contains("vibration")) return "Vibration";
            if (key.Contains("weather")) return "Weather";
            if (key.Contains("solar")) return "Solar";
            if (key.Contains("turbidity")) return "Turbidity";
            if (key.Contains("l921")) return "L921";
            if (key.Contains("l922")) return "L922";
            if (key.Contains("conductivity")) return "Conductivity";
            if (key.Contains("sk002")) return "SK002";
            // "flow" alone already covers "flowmeter".
            if (key.Contains("flowmeter") || key.Contains("flow")) return "Flow Meter";
            if (key.Contains("tank") || key.Contains("level")) return "Tank Level";
            if (key.Contains("devicerunning") || key.Contains("parameter")) return "Device Parameter";
            if (key.Contains("sem227")) return "SEM227";
            if (key.Contains("radar")) return "Radar";
            if (key.Contains("sem1000")) return "SEM1000";
            if (key.Contains("temperature")) return "Temperature";

            // Default: replace underscores with spaces
            return sensorKey.Replace("_", " ");
        }

        // CreateSensorFields method for displaying sensor data
        private void CreateSensorFields(StackLayout parentLayout, JObject sensorObject, string sensorKey)
        {
            // Non-axis fields in the order of the object, laid out two per row further down.
            var properties = new List<KeyValuePair<string, string>>();

            // Check if this is a vibration sensor that needs special handling
            bool isVibrationSensor = sensorKey.ToLower().Contains("vibration");

            // Special handling for vibration sensor axis values
            Dictionary<string, string> axisValues = new Dictionary<string, string>();

            // For vibration sensors, entries whose key contains x-axis, y-axis or z-axis go to
            // axisValues for the Limit Values box, and all other non-metadata entries go to the
            // field list. Other sensors put every non-metadata entry in the field list.
            if (isVibrationSensor)
            {
                // Extract the axis values from the main object level first
                foreach (var property in sensorObject)
                {
                    if (!IsMetadata(property.Key))
                    {
                        var key = property.Key.ToLower();
                        // Values come from ToString, so a nested object or array shows as its JSON
                        // text.
                        var value = property.Value?.ToString() ?? "N/A";

                        // Direct axis properties
                        if (key.Contains("x-axis") || key.Contains("y-axis") || key.Contains("z-axis"))
                        {
                            axisValues[property.Key] = value;
                        }
                        else
                        {
                            properties.Add(new KeyValuePair<string, string>(property.Key, value));
                        }
                    }
                }
            }
            else
            {
                // Regular sensor processing
                foreach (var property in sensorObject)
                {
                    if (!IsMetadata(property.Key))
                    {
                        properties.Add(new KeyValuePair<string, string>(
                            property.Key,
                            property.Value?.ToString() ?? "N/A"
                        ));
                    }
                }
            }

            // First check if we have axis values for vibration sensor
            if (axisValues.Any())
            {
                // Create special "Limit Values" section for vibration
                var limitValuesContainer = new Frame
                {
                    Style = (Style)Resources["LimitValuesContainerStyle"]
                };

                var limitValuesLayout = new StackLayout
                {
                    Spacing = 10
                };

                var limitValuesTitle = new Label
                {
                    Text = "Limit Values",
                    Style = (Style)Resources["LimitValuesLabelStyle"]
                };

                limitValuesLayout.Children.Add(limitValuesTitle);

                // Create horizontal layout for the three axes directly
                var axesLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 10
                };

                // Add axes to the horizontal layout (ensure only X, Y, Z are displayed)
                int axesCount = 0;
                // At most three axis entries are drawn, in the order axisValues yields them. Each
                // becomes a column with a label and an Entry holding the value.
                foreach (var axis in axisValues.Take(3)) // Limit to 3 axes max
                {
                    var axisColumn = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Spacing = 5
                    };

                    // For example, "Vib_X-Axis_Limit" gives the label "X-Axis".
                    axisColumn.Children.Add(new Label
                    {
                        Text = GetAxisDisplayName(axis.Key),
                        Style = (Style)Resources["AxisLabelStyle"]

                    });

                    var valueFrame = new Frame
                    {
                        BackgroundColor = Color.FromArgb("#FFFFFF"),
                        BorderColor = Color.FromArgb("#D3D3D3"),
                        CornerRadius = 5,
                        Padding = new Thickness(8, 5),
                        HasShadow = false,
                        HeightRequest = 36,
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    };

                    valueFrame.Content = new Entry
                    {
                        Text = axis.Value,
                        FontFamily = "Poppins",
                        FontSize = 12,
                        TextColor = Colors.Black,
                        BackgroundColor = Colors.Transparent,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    };

                    axisColumn.Children.Add(valueFrame);
                    axesLayout.Children.Add(axisColumn);
                    axesCount++;
                }

                limitValuesLayout.Children.Add(axesLayout);
                limitValuesContainer.Content = limitValuesLayout;
                parentLayout.Children.Add(limitValuesContainer);
            }

            // Now process regular properties (non-axis properties)
            if (properties.Any())
            {
                // Two fields per row: with five fields, the rows hold indices 0–1, 2–3 and 4 on
                // its own.
                for (int i = 0; i < properties.Count; i += 2)
                {
                    var rowLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Spacing = 15
                    };

                    // First field in row
                    var column1 = CreateFieldColumn(properties[i].Key, properties[i].Value);
                    column1.HorizontalOptions = LayoutOptions.FillAndExpand;
                    rowLayout.Children.Add(column1);

                    // Second field in row (if exists)
                    if (i + 1 < properties.Count)
                    {
                        var column2 = CreateFieldColumn(properties[i + 1].Key, properties[i + 1].Value);
                        column2.HorizontalOptions = LayoutOptions.FillAndExpand;
                        rowLayout.Children.Add(column2);
                    }

                    parentLayout.Children.Add(rowLayout);
                }
            }
        }

        // Format the axis names to be more user-friendly
        private string GetAxisDisplayName(string key)
        {
            // Keys are compared in lowercase, so "X-AXIS_max" gives "X-Axis". Keys naming no axis
            // get underscores and hyphens turned into spaces, so "max_limit" gives "max limit".
            if (key.ToLower().Contains("x-axis")) return "X-Axis";
            if (key.ToLower().Contains("y-axis")) return "Y-Axis";
            if (key.ToLower().Contains("z-axis")) return "Z-Axis";
            return key.Replace("_", " ").Replace("-", " ");
        }

        // Create a column for a single field
        private StackLayout CreateFieldColumn(string key, string value)
        {
            // Returns a vertical pair, the formatted key as a label over an Entry showing the
            // value; the caller sets the horizontal options.
            var columnLayout = new StackLayout
            {
                Spacing = 5
            };

            var labelStyle = (Style)Resources["FieldLabelStyle"];

            var keyLabel = new Label
            {
                Text = FormatFieldName(key),
                Style = labelStyle
            };

            // An Entry rather than a Label, so the value shows in an editable box.
            var valueLabel = new Entry
            {
                Text = value,
                FontFamily = "Poppins",
                FontSize = 14,
                TextColor = Color.FromArgb("#000000"),
                BackgroundColor = Color.FromArgb("#FFFFFF"),
                HeightRequest = 36,
                Margin = new Thickness(5, 0, 5, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            columnLayout.Children.Add(keyLabel);
            columnLayout.Children.Add(valueLabel);

            return columnLayout;
        }

        // Format field names to be more user-friendly
        private string FormatFieldName(string key)
        {
            // Replace underscores and hyphens with spaces
            return key.Replace("_", " ").Replace("-", " ");
        }

        // Get an appropriate icon for each sensor type
        private string GetSensorIcon(string sensorKey)
        {
            // Uses the same first-match rule as FormatSensorName but a different order: "weather"
            // and "solar" are tested before "ph", and "vibration" comes near the end. Unmatched
            // keys get the gear, the same icon used for device parameters.
            var key = sensorKey.ToLower();

            if (key.Contains("weather")) return "🌤️";
            if (key.Contains("solar")) return "☀️";
            if (key.Contains("ph")) return "💧";
            if (key.Contains("orp")) return "⚡";
            if (key.Contains("turbidity")) return "🌊";
            if (key.Contains("l921")) return "📊";
            if (key.Contains("l922")) return "📈";
            if (key.Contains("conductivity")) return "🔌";
            if (key.Contains("sk002")) return "🔧";
            if (key.Contains("flowmeter") || key.Contains("flow")) return "🌀";
            if (key.Contains("tank") || key.Contains("level")) return "🛢️";
            if (key.Contains("devicerunning") || key.Contains("parameter")) return "⚙️";
            if (key.Contains("sem227")) return "📡";
            if (key.Contains("radar")) return "📶";
            if (key.Contains("sem1000")) return "🔋";
            if (key.Contains("vibration")) return "🔊";
            if (key.Contains("temperature")) return "🌡️";

            return "⚙️";
        }

        /// <summary>
        /// Appends a light-red card showing the key and the message, using the normal card style
        /// with only the background overridden.
        /// </summary>
        private void CreateErrorCard(string sensorKey, string errorMessage)
        {
            var frame = new Frame
            {
                Style = (Style)Resources["SensorCardStyle"],
                BackgroundColor = Color.FromArgb("#FFEBEE") // Light red background for error
            };

            var contentLayout = new StackLayout { Spacing = 5 };

            var headerLabel = new Label
            {
                Text = $"ERROR: {sensorKey}",
                Style = (Style)Resources["SectionHeaderStyle"],
                TextColor = Colors.Red
            };

            contentLayout.Children.Add(headerLabel);

            var errorLabel = new Label
            {
                Text = $"Failed to load sensor configuration: {errorMessage}",
                FontSize = 12,
                TextColor = Colors.Red
            };

            contentLayout.Children.Add(errorLabel);
            frame.Content = contentLayout;
            SensorDetailsLayout.Children.Add(frame);
        }

        /// <summary>
        /// Appends the Test Sensors button at the end of the layout; each click starts a new test
        /// run with the dictionary given here.
        /// </summary>
        private void CreateTestSensorsButton(IDictionary<string, JToken> additionalProperties)
        {
            var testButton = new Button
            {
                Text = "Test Sensors",
                Style = (Style)Resources["TestButtonStyle"]
            };

            testButton.Clicked += async (sender, e) => await OnSendButtonClicked(additionalProperties);
            SensorDetailsLayout.Children.Add(testButton);
        }

        /// <summary>
        /// Shows the message with its operation id, as a CustomPopup when a main page exists and as
        /// an alert otherwise. It pops this page once the popup or alert has been awaited.
        /// </summary>
        private async void DisplayErrorAlert(string errorMessage, string operationId)
        {
            string popupMessage = $"{errorMessage}\nOperation ID: {operationId}";

            if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
            {
                CustomPopup popup = new CustomPopup(popupMessage, true);
                await Microsoft.Maui.Controls.Application.Current.MainPage.ShowPopupAsync(popup);
            }
            else
            {
                // Fallback when no main page is available
                await DisplayAlert("Error", popupMessage, "OK");
            }

            await Navigation.PopAsync(); // Ensure the page navigates back
        }

        /// <summary>
        /// Starts a test run by pushing SensorResultPage, which receives the device and a
        /// cancellation source, and then queuing a polling loop on the dispatcher. Each cycle sends
        /// one line per enabled sensor over BLE, collects the replies, hands both texts to the
        /// results page and waits one second. The loop ends when the token is cancelled or a read
        /// fails.
        /// </summary>
        private async Task OnSendButtonClicked(IDictionary<string, JToken> sensorProperties)
        {
            var operation_id = Guid.NewGuid().ToString();
            // Cancelling this source, which only the results page receives, is what ends the loop.
            var cancellationTokenSource = new CancellationTokenSource();
            var sensorResultPage = new SensorResultPage(_device, string.Empty, string.Empty, cancellationTokenSource);

            // The push is awaited before the loop is queued, so UpdateSensorResults always has a
            // page to write to.
            await Navigation.PushAsync(sensorResultPage);

            // The polling loop runs on the UI thread, which its alerts, popups and navigation need;
            // it waits without blocking it. It keeps cycling until the results page cancels the
            // token it was given.
            _ = Dispatcher.DispatchAsync(async () =>
            {
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        var allSensorDetails = new StringBuilder();
                        var allReadData = new StringBuilder();

                        // Process each sensor individually
                        foreach (var property in sensorProperties)
                        {
                            // A sensor stored as a JSON string is parsed first, as the card view
                            // does.
                            var sensorValue = ParseJsonIfNeeded(property.Value);
                            // Non-object values are skipped. Unlike the card view, metadata keys
                            // are not filtered here; any object value that passes the enabled rule
                            // is sent.
                            if (sensorValue.Type == JTokenType.Object)
                            {
                                var sensorObject = (JObject)sensorValue;

                                // Check if sensor is enabled - Add null checks
                                bool isEnabled = false;
                                string baudrate = "N/A";
                                string slaveId = "N/A";
                                string sensor_h = "N/A", sensor_s = "N/A", vol = "N/A", vmin = "N/A", vmax = "N/A";

                                // Null safety check for sensor key
                                string sensorKeyLower = property.Key?.ToLower() ?? "";

                                // Check all properties to find enabled flag and other relevant values
                                foreach (var prop in sensorObject)
                                {
                                    // Null safety checks
                                    string propKeyLower = prop.Key?.ToLower() ?? "";
                                    // The parameters keep their raw text, while the enabled test
                                    // uses a lowercased copy. Tank sensors fill sensor_h,
                                    // sensor_s, vol, vmax and vmin from keys containing r1, r2,
                                    // volume, vmax and vmin. Other sensors take baud rate and
                                    // slave id, each under two spellings. Because of the else-if
                                    // chains, a key matching several names fills only the first,
                                    // and fields with no matching key stay "N/A".
                                    string propValue = prop.Value?.ToString(); // This can be null, so we handle it

                                    // Check for enabled flag, by the card view's rule
                                    if (IsEnabledEntry(propKeyLower, propValue?.ToLower() ?? ""))
                                    {
                                        // The scan does not stop here, because the same pass also
                                        // collects the connection parameters from the remaining
                                        // entries.
                                        isEnabled = true;
                                    }

                                    // Get sensor-specific parameters
                                    if (sensorKeyLower.Contains("tank"))
                                    {
                                        // Tank level specific parameters
                                        if (propKeyLower.Contains("r1")) sensor_h = propValue ?? "N/A";
                                        else if (propKeyLower.Contains("r2")) sensor_s = propValue ?? "N/A";
                                        else if (propKeyLower.Contains("volume")) vol = propValue ?? "N/A";
                                        else if (propKeyLower.Contains("vmax")) vmax = propValue ?? "N/A";
                                        else if (propKeyLower.Contains("vmin")) vmin = propValue ?? "N/A";
                                    }
                                    else
                                    {
                                        // Other sensors parameters
                                        if (propKeyLower.Contains("baud_rate") || propKeyLower.Contains("baudrate"))
                                            baudrate = propValue ?? "N/A";
                                        else if (propKeyLower.Contains("slave_id") || propKeyLower.Contains("slaveid"))
                                            slaveId = propValue ?? "N/A";
                                    }
                                }

                                // Lines are comma-separated. A tank gives
                                // key,r1,r2,volume,vmax,vmin, with vmax before vmin; other sensors
                                // give key,slave id,baud rate. For example, "ph_sensor" with slave
                                // id 3 and baud rate 9600 gives "ph_sensor,3,9600".
                                if (isEnabled)
                                {
                                    string sensorDetails;

                                    if (sensorKeyLower.Contains("tank"))
                                    {
                                        sensorDetails = $"{property.Key},{sensor_h},{sensor_s},{vol},{vmax},{vmin}";
                                    }
                                    else
                                    {
                                        sensorDetails = $"{property.Key},{slaveId},{baudrate}";
                                        System.Console.WriteLine("sensorDetails===>" + sensorDetails);
                                    }

                                    // Details and replies are appended in the same order, one line
                                    // each, so line n of one text pairs with line n of the other.
                                    allSensorDetails.AppendLine(sensorDetails);

                                    // Send and get response; null: the read failed and the results
                                    // page was closed, so the test ends
                                    string response = await sensor_send(sensorDetails);
                                    // Returning from the lambda stops the loop without updating
                                    // the results page for this cycle. The exception path of
                                    // sensor_send returns an empty string instead, so that sensor
                                    // just gets a blank reply line.
                                    if (response == null) return;
                                    System.Console.WriteLine("allReadData===" + response);

                                    allReadData.AppendLine(response);
                                }
                            }
                        }

                        // Update the UI with all results
                        sensorResultPage.UpdateSensorResults(
                        allSensorDetails.ToString(),
                        allReadData.ToString()
                        );

                        // Wait before the next write
                        await Task.Delay(1000);
                        long bytesAllocated = GC.GetTotalMemory(false);
                        logger.LogInformation($"Total memory allocated now: {bytesAllocated} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                    }
                    catch (Exception ex)
                    {
                        // An error in a cycle is shown in a popup that is not awaited, and the
                        // while condition then decides whether another cycle runs.
                        logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
                        var popup = new CustomPopup($"Error: {ex.Message}\nOperation ID: {operation_id}", true);
                        Application.Current.MainPage.ShowPopupAsync(popup);
                    }
                }

            });

        }

        /// <summary>
        /// Writes one detail line to the device as ASCII, waits a time chosen by sensor type, then
        /// reads the reply from the same characteristic and returns it as ASCII text. It returns
        /// null when the read reports a non-zero code, after an alert and a pop, and an empty
        /// string when an exception is caught. The caller treats null as the end of the test.
        /// </summary>
        private async Task<string> sensor_send(string sensorDetails)
        {
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                // IsBusy is the page's busy flag; the finally block clears it on every path out of
                // this method.
                IsBusy = true;
                logger.LogInformation("Sending sensor details...");

                // Get services and characteristics dynamically
                _services = await _device.GetServicesAsync();
                if (_services == null || _services.Count == 0)
                {
                    logger.LogError("No characteristics found");
                    await DisplayAlert("Error", "No services found on the device", "OK");
                    Navigation.PopAsync();
                }

                if (_services.Count < 1)
                {
                    logger.LogError("No services found");
                    await DisplayAlert("Error", "No services found", "OK");
                    Navigation.PopAsync();
                }

                // Uses the second-to-last service in the list the device reports.
                _service = await _device.GetServiceAsync(_services[_services.Count - 2].Id);
                var characteristics = await _service.GetCharacteristicsAsync();
                if (characteristics == null || characteristics.Count == 0)
                {
                    await DisplayAlert("Error", "No characteristics found for the service", "OK");
                    Navigation.PopAsync();
                }

                // The last characteristic of that service serves as both the read and the write
                // characteristic; both lookups use the same Id.
                var read_characteristic = await (_service.GetCharacteristicAsync(characteristics[characteristics.Count - 1].Id));
                System.Console.WriteLine($"read_characteristic===={read_characteristic.Id}");
                // Encoding.ASCII turns any non-ASCII character in a key or value into '?' in the
                // bytes sent.
                var sensorDetailsBytes = Encoding.ASCII.GetBytes(sensorDetails);
                var writecharacteristic = await _service.GetCharacteristicAsync(characteristics[characteristics.Count - 1].Id);
                System.Console.WriteLine($"writecharacteristic===={writecharacteristic.Id}");
                await writecharacteristic.WriteAsync(sensorDetailsBytes);

                int delayTime = 1500; // Default delay

                // Adjust delay based on sensor type
                var sensorKeyLower = sensorDetails.ToLower();
                // The match runs over the whole detail line, key and parameters included. For
                // example, "weather_station,1,9600" waits 5000 ms, "sem227,2,9600" waits 3000 ms,
                // and "ph_sensor,3,9600" keeps the default 1500 ms.
                if (sensorKeyLower.Contains("weather_station"))
                {
                    delayTime = 5000; // Longer wait for weather station
                }
                else if (sensorKeyLower.Contains("solar_control") ||
                         sensorKeyLower.Contains("sem1000") ||
                         sensorKeyLower.Contains("sem227"))
                {
                    delayTime = 3000; // Medium wait for other sensors
                }

                await Task.Delay(delayTime);

                // ReadAsync returns the bytes together with a result code, and only a code of 0
                // counts as success.
                var (read_data, result) = await read_characteristic.ReadAsync();
                // A non-zero result shows an alert and closes the results page.
                if (result != 0)
                {
                    await DisplayAlert("Error", $"Read failed with code: {result}", "OK");
                    await Navigation.PopAsync();
                    return null;
                }
                long bytesAllocated = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {bytesAllocated} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                // ASCII decoding turns any byte above 127 into '?'.
                var read_data_string = Encoding.ASCII.GetString(read_data);
                System.Console.WriteLine("read_data====" + read_data_string);
                return Encoding.ASCII.GetString(read_data);
            }
            catch (Exception ex)
            {
                logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
                var popup = new CustomPopup($"Error: {ex.Message}\nOperation ID: {operation_id}", true);
                Application.Current.MainPage.ShowPopupAsync(popup);
                // The empty string, unlike null, keeps the polling loop running.
                return string.Empty;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only awaits RefreshSensorDetails, which reports its own errors through alerts.
        /// </summary>
        private async void OnRefreshButtonClicked(object sender, EventArgs e)
        {
            await RefreshSensorDetails();
        }

        /// <summary>
        /// Fetches the device's properties by the stored device identity and redraws the cards. A
        /// null response, a failed HTTP request and any other exception each show their own alert
        /// and leave the current cards in place.
        /// </summary>
        private async Task RefreshSensorDetails()
        {
            try
            {
                // The logger calls here use the null-conditional operator, unlike the rest of the
                // page.
                logger?.LogInformation("Refreshing sensor details...");

                // Get the updated device properties from the API
                var response = await App.RestService.GetDeviceByDeviceIdentity(_deviceIdentity);

                if (response != null)
                {
                    logger?.LogInformation("Sensor details refreshed successfully.");

                    // Pass the updated response to the display method
                    DisplaySensorProperties(response);
                }
                else
                {
                    logger?.LogWarning("Failed to refresh sensor details: Response is null.");
                    await DisplayAlert("Error", "Failed to refresh sensor details. Please try again.", "OK");
                }
            }
            catch (HttpRequestException httpEx)
            {
                logger?.LogError(httpEx, "HTTP request failed during refresh.");
                await DisplayAlert("Network Error", "Failed to connect to the server. Please check your internet connection.", "OK");
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Unexpected error during refresh.");
                await DisplayAlert("Error", "An unexpected error occurred. Please try again.", "OK");
            }
        }

        // Helper method to check if a key is metadata
        private bool IsMetadata(string key)
        {
            // Case-insensitive prefix match: "$metadata" and "$MetaData_version" both count, while
            // a key with "$metadata" later in the name does not.
            return key.StartsWith("$metadata", StringComparison.OrdinalIgnoreCase);
        }
    }
}
