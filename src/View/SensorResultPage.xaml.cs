using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using SolreTor.Model;
using System.Linq;
using Microsoft.Maui.Platform;
using System.Runtime.CompilerServices;
#if ANDROID
using Android.Bluetooth;
#endif

namespace SolreTor.View;

public partial class SensorResultPage : ContentPage
{
    #region Constructor and Fields
    private CancellationTokenSource? _cancellationTokenSource;
    private IAdapter? _adapter;
    private IDevice? _device;
    private IService? _service;
    private IReadOnlyList<IService>? _services;
    private readonly ILogger<SensorResultPage> _logger;
    private bool isLoading;
    private string _phoneUniqueId = Preferences.Get("UniqueIdKey", string.Empty);
    private bool _isInitialLoad = true;
    private Action? _loadTab; // the tab on show, built again when new results arrive

    public SensorResultPage(IDevice device, string sensorDetails, string readData, CancellationTokenSource cancellationTokenSource)
    {
        InitializeComponent();
        _device = device;
        _logger = ServiceHelper.GetService<ILogger<SensorResultPage>>();
        _adapter = CrossBluetoothLE.Current.Adapter;
        _cancellationTokenSource = cancellationTokenSource;

        // Initialize ObservableCollections
        SensorItems = new ObservableCollection<SensorModel>();
        ReadDataItems = new ObservableCollection<ReadDataModel>();
        BindingContext = this;

        // Parse the sensor details and read data
        ParseSensorDetails(sensorDetails);
        ParseReadData(readData);
        Init();
    }
    #endregion

    #region Sensor Details
    public ObservableCollection<SensorModel> SensorItems { get; set; }
    public ObservableCollection<ReadDataModel> ReadDataItems { get; set; }

    private void ParseSensorDetails(string sensorDetails)
    {
        SensorItems.Clear();
        if (string.IsNullOrEmpty(sensorDetails))
        {
            Console.WriteLine("No sensor details provided");
            return;
        }

        var lines = sensorDetails.Split(new[] {'\n'}, StringSplitOptions.None);
        foreach (var line in lines)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                var values = line.Split(new[] {','}, StringSplitOptions.None);
                if (values.Length >= 4)
                {
                    SensorItems.Add(new SensorModel
                    {
                        Name = values[0].Trim(),
                        SlaveId = values[1].Trim(),
                        BaudRate = values[2].Trim(),
                        Delay = values[3].Trim()
                    });
                }
            }
        }
        
       
        Console.WriteLine($"Parsed {SensorItems.Count} sensors");
    }

    private void ParseReadData(string readData)
    {
        Console.WriteLine("readData===="+ readData);
        var lines = readData.Split(new[] {'\n'}, StringSplitOptions.None);
        foreach (var line in lines)
        {
            Console.WriteLine("line===="+ line);
            if (!string.IsNullOrWhiteSpace(line))
            {
                var parts = line.Split(new[] {':'});
                if (parts.Length == 2)
                {
                    var paramName = parts[0].Trim();
                    var sensorName = parts[1].Trim();
                    bool isFailed = sensorName.StartsWith("!");
                    
                    Console.WriteLine("sensorName===="+ sensorName);
                    ReadDataItems.Add(new ReadDataModel
                    {
                        Name = paramName,
                        Status = isFailed ? "Failed" : sensorName,
                        StatusColor = isFailed ? "Red" : "Green"
                    });
                }
            }
        }
    }
    #endregion

    #region initialize
    private async void Init()
    {
        try
        {
            _logger.LogInformation("SensorResultPage initialized.");
            string deviceId = Preferences.Get("DEVICE_ID", string.Empty);
            _device = _adapter.ConnectedDevices.FirstOrDefault(d => d.Id.ToString() == deviceId);
            if (_device == null)
            {
                 await DisplayAlert("Error", "Device not connected", "OK");
                 await Navigation.PushAsync(new BluetoothPage());
                return;
            }
            _logger.LogInformation($"Connected to device: {_device.Name}");
           
        }
        catch (Exception ex)
        {
            _logger.LogError($"Initialization error: {ex.Message}");
            await DisplayErrorPopup(ex.Message);
            await Navigation.PopAsync();
        }
    }
    #endregion
    #region Update sensor results
   public void UpdateSensorResults(string sensorDetails, string readData)
    {
        try
        {
            Dispatcher.Dispatch(() =>
            {
                // Update sensor details
                var sensorLines = sensorDetails.Split('\n');
                foreach (var line in sensorLines)
                {
                    var values = line.Split(',');
                    if (values.Length >= 3)
                    {
                        var existingSensor = SensorItems.FirstOrDefault(s => s.Name == values[0]);
                        if (existingSensor != null)
                        {
                            existingSensor.SlaveId = values[1];
                            existingSensor.BaudRate = values[2];
                        }
                        else
                        {
                            SensorItems.Add(new SensorModel
                            {
                                Name = values[0],
                                SlaveId = values[1],
                                BaudRate = values[2]
                            });
                        }
                    }
                }

                // Update read data with sequential parameter processing
                var readLines = readData.Split('\n');
                var parameterReadings = new Dictionary<string, List<string>>();

                foreach (var line in readLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var parts = line.Contains(',') ? line.Split(',') : new[] { line };
                        string currentParameter = null;
                        var currentReadings = new List<string>();

                        foreach (var part in parts)
                        {
                            var values = part.Split(':');
                            if (values.Length == 2)
                            {
                                var paramName = values[0].Trim();
                                var value = values[1].Trim();

                                if (currentParameter == null)
                                {
                                    currentParameter = paramName.ToUpper();
                                    if (value != "S")
                                    {
                                        currentReadings.Add($"{paramName}: {value}");
                                    }
                                }
                                else
                                {
                                    currentReadings.Add($"{paramName}: {value}");
                                }
                                Console.WriteLine($"key={paramName},value={value}");
                            }
                        }

                        // Store accumulated readings for this parameter
                        if (currentParameter != null)
                        {
                            if (!parameterReadings.ContainsKey(currentParameter))
                            {
                                parameterReadings[currentParameter] = new List<string>();
                            }
                            parameterReadings[currentParameter].AddRange(currentReadings);
                        }
                    }
                }

                // Update UI with grouped readings
                ReadDataItems.Clear();
                foreach (var group in parameterReadings)
                {
                    string paramName = group.Key;
                    var readings = group.Value;

                    // Mark as not detected only if there are readings and all values are zero
                    bool allZero = readings.All(reading =>
                    {
                        var valuePart = reading.Split(':')[1].Trim();
                        return decimal.TryParse(valuePart, out var val) && val == 0m;
                    });

                    if (allZero && readings.Count > 0)
                    { 
                        ReadDataItems.Add(new ReadDataModel
                        {
                            Name = paramName,
                            Status = "sensor not detected",
                            StatusColor = "Red",
                            ReadingsText = "" // All values are zero, set readings empty
                        });
                        continue;
                    }

                    // Otherwise, show all readings
                    string displayText = string.Join("\n", readings);
                    ReadDataItems.Add(new ReadDataModel
                    {
                        Name = paramName,
                        Status = "Active",
                        StatusColor = "Green",
                        ReadingsText = displayText
                    });
                }

            IsLoading = false;
            OnPropertyChanged(nameof(ReadDataItems));
            _loadTab?.Invoke();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error updating sensor results: {ex.Message}");
        }
    }
    #endregion

    #region TabButton
    void OnBackButtonClicked(object sender, EventArgs e)
    {
        Navigation.PopAsync();
    }
    private void OnConfigurationTabClicked(object sender, EventArgs e)
    {
        ConfigurationTab.BackgroundColor = Color.FromArgb("#004377");
        ConfigurationTab.TextColor = Colors.White;
        ReadingsTab.BackgroundColor = Colors.White;
        ReadingsTab.TextColor = Colors.Black;
        _loadTab = LoadConfigurationUI;
        LoadConfigurationUI();
    }

    private void OnReadingsTabClicked(object sender, EventArgs e)
    {
        ReadingsTab.BackgroundColor = Color.FromArgb("#004377");
        ReadingsTab.TextColor = Colors.White;
        ConfigurationTab.BackgroundColor = Colors.White;
        ConfigurationTab.TextColor = Colors.Black;
        _loadTab = LoadReadingsUI;
        LoadReadingsUI();
    }
   private async void OnCancelButtonClicked(object sender, EventArgs e)
    {
        try
        {
            Dispatcher.Dispatch(async () =>
            {
                _cancellationTokenSource?.Cancel();
                await Navigation.PushAsync(new ConfigurePage());
            });
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error during cancellation: {ex.Message}");
            await DisplayErrorPopup(ex.Message);
        }
    }
    #endregion

    #region Bindable Property
    public bool IsLoading
    {
        get => isLoading;
        set
        {
            isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
        }
    }
    #endregion

    #region Error Popup
    async Task DisplayErrorPopup(string message)
    {
        var opt = new CustomPopup(message, true);

        await Microsoft.Maui.Controls.Application.Current.MainPage.ShowPopupAsync(opt);
    }
    #endregion

    #region Back Button
    protected override bool OnBackButtonPressed()
    {
         Dispatcher.Dispatch(async () =>
        {
            var result = await DisplayAlert("Notice", "Are you sure you want to exit?", "Yes", "No");

            if (result)
            {
                _cancellationTokenSource?.Cancel();
                await Navigation.PopToRootAsync(); // MainPage is the root
            }
        });
        return true; // Prevent default back behavior
       
    }
    #endregion

    #region  Load Tab UI
    void LoadConfigurationUI()
    {
        ContentStack.Children.Clear();
        
        if (SensorItems == null || SensorItems.Count == 0)
        {
            ContentStack.Children.Add(new Label
            {
                Text = "Please wait... (loading configuration data)",
                FontSize = 16,
                FontAttributes = FontAttributes.Italic,
                TextColor = Colors.Gray,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            });
            return;
        }

        foreach (var sensor in SensorItems)
        {
            var sensorFrame = new Frame
            {
                CornerRadius = 10,
                Padding = 15,
                BackgroundColor = Colors.White,
                HasShadow = true,
                Content = new VerticalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        new Label
                        {
                            Text = sensor.Name,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 16,
                            TextColor = Colors.Black
                        },
                        new Label
                        {
                            Text = $"Slave ID: {sensor.SlaveId}",
                            FontSize = 14,
                            TextColor = Colors.Gray
                        },
                        new Label
                        {
                            Text = $"Baud Rate: {sensor.BaudRate}",
                            FontSize = 14,
                            TextColor = Colors.Black
                        },
                        new Label
                        {
                            Text = $"Delay: {sensor.Delay}",
                            FontSize = 14,
                            TextColor = Colors.Black
                        }
                    }
                }
            };

            ContentStack.Children.Add(sensorFrame);
        }
    }
    void LoadReadingsUI()
    {
        ContentStack.Children.Clear();
        
        if (ReadDataItems == null || ReadDataItems.Count == 0)
        {
            ContentStack.Children.Add(new Label
            {
                Text = "Please wait... (loading sensor readings)",
                FontSize = 16,
                FontAttributes = FontAttributes.Italic,
                TextColor = Colors.Gray,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            });
            return;
        }

        foreach (var data in ReadDataItems)
        {
            var dataLayout = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label
                    {
                        Text = data.Name,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 16,
                        TextColor = Colors.Black
                    }
                }
            };

            if (!string.IsNullOrEmpty(data.ReadingsText))
            {
                dataLayout.Children.Add(new Label
                {
                    Text = data.ReadingsText,
                    FontSize = 14,
                    TextColor = data.StatusColor == "Red" ? Colors.Red : Colors.Green,
                    LineBreakMode = LineBreakMode.WordWrap
                });
            }
            else
            {
                // For failed readings or single status messages
                dataLayout.Children.Add(new Label
                {
                    Text = data.Status,
                    FontSize = 14,
                    TextColor = data.StatusColor == "Red" ? Colors.Red : Colors.Green
                });
            }

            var dataFrame = new Frame
            {
                CornerRadius = 10,
                Padding = 15,
                BackgroundColor = Colors.White,
                HasShadow = true,
                Margin = new Thickness(0, 5),
                Content = dataLayout
            };

            ContentStack.Children.Add(dataFrame);
        }
    }
    #endregion


    #region OnApperaing
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Only run on the very first appearance
        if (_isInitialLoad)
        {
            // Show loading and disable main content on UI thread
            Dispatcher.Dispatch(() =>
            {
                LoadingOverlay.IsVisible = true;
                MainContent.IsEnabled = false;
            });

            // Wait for 1.5 seconds
            await Task.Delay(1500);

            // Hide loading, enable main content, and reset flag on UI thread
           Dispatcher.Dispatch(() =>
            {
                LoadingOverlay.IsVisible = false;
                MainContent.IsEnabled = true;
                _isInitialLoad = false;
            });
        }
    }
    #endregion
}
