/*
 * Shows one device's dashboard, built entirely in code: a header card, connection status, a
 * telemetry carousel with a chart menu, a chart, a data grid, a map and an image carousel. The
 * constructor builds the layout, sets the connection indicators from the shared Bluetooth manager,
 * and registers a messenger handler. That handler reacts to BLE messages by copying values from
 * TelemetryDataStore into singleton view models or the map, or by opening popups and posting
 * notifications. BindBluetoothCards assigns the view model fields that several handler cases write
 * to. The OnProcessCenter message triggers OnclickProcess, which schedules a delayed refresh of
 * real-time data and charts.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SolreTor.ViewModel;
using SolreTor.Model;
using SolreTor.ViewModel.Actions;
using SolreTor.Services;
using SolreTor.View.Controls;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using SolreTor.ViewModel.Settings;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Extensions;
using System.Threading;



namespace SolreTor.View;

public partial class DeviceDashboard : ContentPage
{
    /// <summary>
    /// Shared manager instance; Disconnected reads its connection and network flags to choose which
    /// indicators to show.
    /// </summary>
    private BluetoothManager _bluetoothManager = BluetoothManager.GetInstance();
    public event EventHandler<string> OnTelemetryDataReceived;
    public event EventHandler<string> OnImageConfirm;
    public event EventHandler<string> OnImageReject;
    public event EventHandler<string> OnImageSize;
    public event EventHandler<string> OnPayload;

    bool _isLedSettingsSuccess = false;
    private string _visibleDeviceName;
    /// <summary>
    /// Replaced on every OnclickProcess call; each delayed refresh captures and disposes its own
    /// source.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();


    #region Properties

    /// <summary>
    /// Acts only on a change: going to true posts a passed notification and sends the final LED
    /// success message once; setting true again does nothing, and going to false only stores the
    /// value.
    /// </summary>
    public bool IsLedSettingsSuccess
    {
        get => _isLedSettingsSuccess;
        set
        {
            if (_isLedSettingsSuccess != value)
            {
                _isLedSettingsSuccess = value;
                if (_isLedSettingsSuccess)
                {
                    Debug.WriteLine("💡 LED settings success detected in onpage appearing, posting delayed LED message...");
                    PostNotification.AddPassed("All LED's have worked"); // meaning led setting is successfull
                    WeakReferenceMessenger.Default.Send(new AddMessage(AppConstants.Messages.BLELedSettingSuccessFinal, AppConstants.Devices.Obmedor));
                }
            }
        }
    }
    /// <summary>
    /// InitProcess copies this name into Text, and OnclickProcess decides from it whether to adopt
    /// the selected device's name.
    /// </summary>
    public string visibleDeviceName
    {
        get => _visibleDeviceName;
        set
        {
            if (_visibleDeviceName != value)
            {
                _visibleDeviceName = value;

            }
        }
    }
    public Models.DeviceListModel Device { get; set; }
    public bool IsBTconnected { get; set; }
    public string MessageText { get; set; }
    public string Text { get; set; }
    public int PageIndex { get; set; }

    /// <summary>
    /// These stay null until BindBluetoothCards assigns the singleton instances; the battery,
    /// telemetry, state and send-command cases of the message handler dereference them.
    /// </summary>
    private DeviceInfoViewModel deviceInfoViewModel;
    private TempSensordataViewModel tempSensordataViewModel;
    private BatteryViewModel batteryViewModel;
    private DriverViewModel driverViewModel;
    private FluidPressureViewModel fluidPressureViewModel;
    private MCUViewModel mcuViewModel;
    private DashBoardActionsViewModel dashBoardActionsViewModel;
    #endregion

    #region Constructor

    public DeviceDashboard()
	{
		InitializeComponent();
        Disconnected();
        SetupNotificationSelection();

        // The page is registered as the recipient, so WeakReferenceMessenger keeps it only weakly.
        // A message is handled only when its value's Device equals the message's Device. Several
        // cases are empty and ignore their message.
        WeakReferenceMessenger.Default.Register<DeviceDashboard, AddMessage>(this, (r, m) =>
        {
            if (m.Value.Device == m.Device)
            {
                switch (m.Value.MessageText)
                {
                    case AppConstants.Messages.BLELocationChanged:
                        // The map is rebuilt only when both coordinates are present; clearing pins
                        // and map elements first leaves a single marker for the selected device.
                        if (TelemetryDataStore.GpsLocationLatitude != null  && TelemetryDataStore.GpsLocationLongitude != null)
                        {
                            GpsLocationView.Map.Pins.Clear();
                            GpsLocationView.Map.MapElements.Clear();
                            GpsLocationView.SetMapLocation(TelemetryDataStore.GpsLocationLatitude, TelemetryDataStore.GpsLocationLongitude);
                            GpsLocationView.AddLocationMarker(TelemetryDataStore.GpsLocationLatitude, TelemetryDataStore.GpsLocationLongitude, TelemetryDataStore.SelectedDevice.DeviceName);
                        }
                        break;
                    case AppConstants.Messages.BLEBatteryLever:
                        // A new ObservableCollection is built from the store's voltages, so the
                        // view model gets a fresh collection. A battery temperature message is
                        // then sent on to other listeners.
                        batteryViewModel.CellVoltages = new ObservableCollection<string>(TelemetryDataStore.CellVoltages);
                        WeakReferenceMessenger.Default.Send(new AddMessage(AppConstants.Messages.BLESpy1BatteryTemperatureData, AppConstants.Devices.Obmedor));
                        break;
                    case AppConstants.Messages.BLESensorptr:
                        break;
                    case AppConstants.Messages.BLESensortemp:
                        break;
                    case AppConstants.Messages.BLESpy1HomeTemperatureData:
                        TempSensordataViewModel.ExternalTemperature = $"{Math.Round(TelemetryDataStore.ExternalTemperature, AppConstants.System.DefaultDecimal)}{AppConstants.Units.Celsius}";
                        TempSensordataViewModel.InternalTemperature = $"{Math.Round(TelemetryDataStore.InternalTemperature, AppConstants.System.DefaultDecimal)}{AppConstants.Units.Celsius}";
                        break;
                    case AppConstants.Messages.BLEAccelerometer:
                        break;
                    case AppConstants.Messages.BLETelemetry:
                        // View model updates are marshalled to the UI dispatcher because bound
                        // controls change as a result.
                        _ = Dispatcher.DispatchAsync(() =>
                        {
                            fluidPressureViewModel.PressureCounts = TelemetryDataStore.FluidPressureCount;
                            fluidPressureViewModel.MaxPressureCounts = TelemetryDataStore.FluidMaxPressureCount;
                            fluidPressureViewModel.MinPressureCounts = TelemetryDataStore.FluidMinPressureCount;
                            driverViewModel.DriverCharge = TelemetryDataStore.DriverCharge;
                            driverViewModel.DriverEnergy = TelemetryDataStore.DriverEnergy;
                            driverViewModel.DriverCurrent = TelemetryDataStore.DriverCurrent;
                            mcuViewModel.AvailableMemory = TelemetryDataStore.McuAvailableMemory;
                            mcuViewModel.ResetCount = TelemetryDataStore.McuResetCount;
                            // A heater reading equal to DefaultHeaterTemperature is shown as
                            // NotAvailable; any other reading is rounded to DefaultDecimal places
                            // plus the Celsius unit, e.g. with DefaultDecimal at 1, 23.46 becomes
                            // 23.5 followed by the unit.
                            TempSensordataViewModel.PrimaryHeaterTemperature = (TelemetryDataStore.HeaterTemperature1 != AppConstants.System.DefaultHeaterTemperature) ? $"{Math.Round(TelemetryDataStore.HeaterTemperature1, AppConstants.System.DefaultDecimal)}{AppConstants.Units.Celsius}" : AppConstants.EmptyValues.NotAvailable;
                            TempSensordataViewModel.SecondaryHeaterTemperature = (TelemetryDataStore.HeaterTemperature2 != AppConstants.System.DefaultHeaterTemperature) ? $"{Math.Round(TelemetryDataStore.HeaterTemperature2, AppConstants.System.DefaultDecimal)}{AppConstants.Units.Celsius}" : AppConstants.EmptyValues.NotAvailable;
                        });

                        break;
                    case AppConstants.Messages.BLEBatteryPresent:
                        batteryViewModel.BatteryPresent = TelemetryDataStore.BatteryPresent;
                        break;
                    case AppConstants.Messages.BLEFluidPressure:
                        // The two checks are independent, so a state flagged both low and high
                        // posts both alerts.
                        if (TelemetryDataStore.IsPressureLow)
                        {
                            PostNotification.AddEvent(AppConstants.Alerts.FLUID_LOW);
                        }
                        if (TelemetryDataStore.IsPressureHigh)
                        {
                            PostNotification.AddEvent(AppConstants.Alerts.FLUID_HIGH);
                        }
                        break;
                    case AppConstants.Messages.BLELed:
                        _ = Dispatcher.DispatchAsync(() =>
                        {
                            // The popup content depends on device type: IsObmedor selects the
                            // lollipop parameter set, any other name the gumdrop set.
                            App.Current.MainPage.ShowPopupAsync(new ReadSettingsPopup(MainPage.BluetoothManager.GetInstance().IsObmedor(TelemetryDataStore.SelectedDevice.DeviceName) ? TelemetryDataStore.PrepareLollipopParametersForDisplay() : TelemetryDataStore.PrepareGumdropParametersForDisplay()), CommunityToolkit.Maui.Core.PopupOptions.Empty);
                        });

                        break;
                    case AppConstants.Messages.BLELedDefault:
                        // The open popup is closed and awaited before a new settings popup opens,
                        // so the LED-default message replaces the current popup instead of
                        // stacking another.
                        _ = Dispatcher.DispatchAsync(async () =>
                        {
                            await App.Current.MainPage.ClosePopupAsync();
                            App.Current.MainPage.ShowPopupAsync(new ReadSettingsPopup(MainPage.BluetoothManager.GetInstance().IsObmedor(TelemetryDataStore.SelectedDevice.DeviceName) ? TelemetryDataStore.PrepareLollipopParametersForDisplay() : TelemetryDataStore.PrepareGumdropParametersForDisplay()), CommunityToolkit.Maui.Core.PopupOptions.Empty);
                        });
                        break;
                    case AppConstants.Messages.BLEBoxChecked:
                        break;
                    case AppConstants.Messages.BLESite:
                        break;

                    case AppConstants.Messages.BLERefresh:
                        break;

                    case AppConstants.Messages.BLEConnected:
                        break;

                    case AppConstants.Messages.BLEBatteryConnect:
                        break;

                    case AppConstants.Messages.BLEConnectedName:

                        break;
                    case AppConstants.Messages.BLESendCommand:
                        _ = Dispatcher.DispatchAsync(() =>
                        {
                            // The sending flag is cleared whatever the outcome. A failure while
                            // BLEStatus is CheckingForBLEStatus posts the retry-expired fault; any
                            // other failure posts the generic command failure.
                            dashBoardActionsViewModel.IsSendingCommand = false;
                            if (m.Value.Arg)
                            {
                                PostNotification.AddPassed(AppConstants.Messages.BLECommandSuccess);
                            }
                            else
                            {
                                PostNotification.AddFault((TelemetryDataStore.BLEStatus == MainPage.BLEPresentStatus.CheckingForBLEStatus) ? AppConstants.Messages.FirmwareBleRetryExpired : AppConstants.Messages.BLECommandfailed);
                            }
                        });
                        break;
                    case AppConstants.Messages.OnProcessCenter:
                        _ = Dispatcher.DispatchAsync(() =>
                        {
                            // Picker selections are restored from the store before OnclickProcess
                            // runs, and the refresh it schedules sets the same indices again.
                            RangePicker.SelectedIndex = TelemetryDataStore.SelectedRangeIndex;
                            AggregationPicker.SelectedIndex = TelemetryDataStore.SelectedAggregationIndex;
                            dashBoardActionsViewModel.IsSendingCommand = false;
                            OnclickProcess();
                        });
                        break;
                    case AppConstants.Messages.BLEState:
                        // A null state leaves DataMode unchanged; any state containing the
                        // DataCollection key shows "Data Collection", and every other state shows
                        // "Sleep".
                        var status = TelemetryDataStore.State;
                        if (status != null)
                        {
                            if (status.Contains(AppConstants.DataModeKeys.DataCollection))
                            {
                                deviceInfoViewModel.DataMode = "Data Collection";

                            }
                            else
                            {
                                deviceInfoViewModel.DataMode = "Sleep";
                            }
                        }
                        break;

                    case AppConstants.Messages.BLEDataMode:
                        break;
                    case AppConstants.Messages.ReceivedPayload:
                        break;

                }
            }
        });
    }
    #endregion

    #region OnAppearing
    /// <summary>
    /// Swaps each card's BindingContext to its singleton view model, so the view model fields used
    /// by the message handler are set once this runs.
    /// </summary>
    private void BindBluetoothCards()
    {
        Init();
        // Init first binds DeviceInfoCard to the initials model, and that binding is then replaced
        // by the device info view model.
        deviceInfoViewModel = DeviceInfoViewModel.Instance;
        DeviceInfoCard.BindingContext = deviceInfoViewModel;
        tempSensordataViewModel = TempSensordataViewModel.Instance;
        TempSensordataCard.BindingContext = tempSensordataViewModel;
        batteryViewModel = BatteryViewModel.Instance;
        BatteryCard.BindingContext = batteryViewModel;
        driverViewModel = DriverViewModel.Instance;
        DriverCard.BindingContext = driverViewModel;
        fluidPressureViewModel = FluidPressureViewModel.Instance;
        FluidPressureCard.BindingContext = fluidPressureViewModel;

        mcuViewModel = MCUViewModel.Instance;
        McuCard.BindingContext = mcuViewModel;

        dashBoardActionsViewModel = DashBoardActionsViewModel.Instance;
        SendCommandBtn.BindingContext = dashBoardActionsViewModel;
        bottomEmptyView.IsVisible = true;
    }
    #endregion

    #region Button
    /// <summary>
    /// Asks listeners to prompt for Bluetooth, passing the page's Device, which is null until
    /// OnclickProcess or another caller sets it.
    /// </summary>
    private void onBleTurnOnClicked(object sender, TappedEventArgs e)
    {
        WeakReferenceMessenger.Default.Send(new AddMessage(AppConstants.MessageTypes.PromptBluetoothTurnOn, Device));
    }
    #endregion

    #region Process
    private void InitProcess()
    {
        MessageText = "Toggle Pages";
        Text = visibleDeviceName;
    }

    /// <summary>
    /// With no visible name yet, the name and Device are taken from the selection even when it is
    /// null; once a name exists, they change only when a device is selected, so a known name
    /// survives an empty selection.
    /// </summary>
    private void OnclickProcess()
    {
        if (string.IsNullOrWhiteSpace(visibleDeviceName))
        {
            visibleDeviceName = TelemetryDataStore.SelectedDevice?.DeviceName;
            Device = TelemetryDataStore.SelectedDevice;
        }
        else
        {
            if (TelemetryDataStore.SelectedDevice != null)
            {
                visibleDeviceName = TelemetryDataStore.SelectedDevice.DeviceName;
                Device = TelemetryDataStore.SelectedDevice;
            }
        }
        MessageText = AppConstants.Messages.BleRebootMessageText;
        PageIndex = Convert.ToInt32(AppConstants.TabIndexes.DASHBOARD);
        // Each call replaces _cts without cancelling the previous source, so a refresh already
        // waiting keeps its own token (cts) and still runs when its delay ends.
        var cts = _cts = new CancellationTokenSource(TimeSpan.FromSeconds(AppConstants.Timings.SyncTimeDelaySeconds));
        // Runs without being awaited, so the caller returns at once; all control updates inside go
        // through the dispatcher.
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(AppConstants.Timings.ProcessTimeoutMilliseconds, cts.Token);
                if (cts.Token.IsCancellationRequested)
                    return;
                await Dispatcher.DispatchAsync(async () =>
                {
                    // The previous real-time token source is cancelled and disposed before
                    // Initialize, so work tied to it stops first.
                    if (RealTimeViewModel.Instance.RealTimeCancellationTokenSource != null)
                    {
                        RealTimeViewModel.Instance.RealTimeCancellationTokenSource.Cancel();
                        RealTimeViewModel.Instance.RealTimeCancellationTokenSource.Dispose();
                    }
                    RealTimeViewModel.Instance.Initialize();
                    // While connected, the state, LED-default and sensor messages are sent in that
                    // order, separated by the two configured delays.
                    if (BluetoothManager.GetInstance().IsBTconnected)
                    {
                        WeakReferenceMessenger.Default.Send(new AddMessage(AppConstants.DataModeKeys.State, AppConstants.Devices.Obmedor) { Value = TelemetryDataStore.State });
                        await Task.Delay(AppConstants.Timings.MessageDelayMilliseconds);
                        WeakReferenceMessenger.Default.Send(new AddMessage(AppConstants.Messages.BLELedDefault, AppConstants.Devices.Obmedor));
                        await Task.Delay(AppConstants.Timings.MessageDelayMilliseconds2);
                        WeakReferenceMessenger.Default.Send(new AddMessage(AppConstants.Messages.BLESensorptr, AppConstants.Devices.Obmedor));
                        // The chart menu button stays disabled while pickers and charts reload and
                        // is enabled again after either branch.
                        ChartMenuButton.IsEnabled = false;
                        AggregationPicker.SelectedIndex = TelemetryDataStore.SelectedAggregationIndex;
                        RangePicker.SelectedIndex = TelemetryDataStore.SelectedRangeIndex;
                        CloseChartMenu();
                        // With no selected telemetry item, several values are fetched; otherwise
                        // only the selected chart is updated.
                        if (string.IsNullOrWhiteSpace(TelemetryDataStore.SelectedTelemetryItem))
                            await TelemetryDataStore.GetMultipleTelemetryValues();
                        else
                            await TelemetryDataStore.UpdateSelectedChart(true);
                        if (TelemetryDataStore.TelemetryCharts != null && TelemetryDataStore.TelemetryCharts.Any())
                        {
                            // IndexOf returns -1 when SelectedTelemetryItem is not among the chart
                            // keys; the first chart is shown then.
                            TelemetryCarousel.Position = Math.Max(TelemetryDataStore.TelemetryCharts.Keys.ToList().IndexOf(TelemetryDataStore.SelectedTelemetryItem), 0);
                            // The chart shown is the one at the carousel position set on the
                            // previous line.
                            TelemetryChart.ChartData = TelemetryDataStore.TelemetryCharts[TelemetryCarousel.Position];
                        }
                        else
                        {
                            TelemetryCarousel.Position = 0;
                        }
                    }
                    else
                    {
                        Debug.WriteLine($"IsBTconnected: {BluetoothManager.GetInstance().IsBTconnected} - cancelled.");
                    }
                    ChartMenuButton.IsEnabled = true;
                });
            }
            catch (TaskCanceledException)
            {
                Debug.WriteLine("BLE task was cancelled.");
            }
            finally
            {
                // The finally block disposes this refresh's own source, never a newer one created by
                // a later call.
                cts.Dispose();
            }
        });
    }

    #endregion

    #region Functions
    /// <summary>
    /// Hides only the popup; PopupOverlay visibility is left as it is.
    /// </summary>
    private void CloseChartMenu() => ChartMenuPopup.IsVisible = false;

    /// <summary>Nothing to choose: the notifications stay in PostNotification's list.</summary>
    private void SetupNotificationSelection()
    {
    }

    /// <summary>
    /// Runs only when a device is selected; it binds the header card to a model built from that
    /// device and the API response, then sets the page text.
    /// </summary>
    private void Init()
    {
        var item = TelemetryDataStore.SelectedDevice;
        if (item != null)
        {
            DeviceInfoCard.BindingContext = DeviceNameToInitialsConverter.DeviceInfoModelWithInitals(item, TelemetryDataStore.ApiDeviceResponse);
            InitProcess();
        }
    }
    /// <summary>
    /// IsBTconnected mirrors the manager. When connected, the connection label turns blue and the
    /// image and text reflect UseCellularNetwork (Wifi image when set, Bluetooth otherwise). When
    /// not connected, the image is hidden, the text shows the Sync value in red, and
    /// bottomEmptyView is shown.
    /// </summary>
    private void Disconnected()
    {
        IsBTconnected = false;
        if (_bluetoothManager.IsBTconnected)
        {
            ConnectionTypeImage.IsVisible = true;
            Connection.TextColor = Colors.Blue;
            bottomEmptyView.IsVisible = false;
            IsBTconnected = true;
            if (_bluetoothManager.UseCellularNetwork)
            {
                ConnectionTypeImage.Source = ImageSource.FromFile(AppConstants.FilePaths.WifiActionImage);
                ConnectionType.Text = AppConstants.ConnectionTypes.Wifi;
            }
            else
            {
                ConnectionTypeImage.Source = ImageSource.FromFile(AppConstants.FilePaths.BluetoothActionImage);
                ConnectionType.Text = AppConstants.ConnectionTypes.Bluetooth;
            }
        }
        else
        {
            ConnectionTypeImage.IsVisible = false;
            ConnectionType.Text = AppConstants.EmptyValues.Sync;
            Connection.TextColor = Colors.Red;
            bottomEmptyView.IsVisible = true;
        }
    }
    #endregion

    #region Layout
    /// <summary>
    /// Assigned in InitializeComponent; the handlers and refresh code in this class use them
    /// afterwards.
    /// </summary>
    private Frame DeviceInfoCard;
    private Label ConnectionLabel;
    private Frame ChartMenuButton;
    private BoxView PopupOverlay;
    private CarouselView TelemetryCarousel;
    private Frame ChartMenuPopup;
    private Picker RangePicker;
    private Picker AggregationPicker;
    private TelemetryChartView TelemetryChart;
    private TelemetryDataGrid TelemetryGrid;
    private GpsLocationView GpsLocationView;
    private CarouselView ImageCarousel;
    private IndicatorView indicator;
    private LoadingOverlay MyOverlay;
    // Named elements of the Bluetooth cards; the layout above does not place them.
    private Frame TempSensordataCard = new Frame();
    private Frame BatteryCard = new Frame();
    private Frame DriverCard = new Frame();
    private Frame FluidPressureCard = new Frame();
    private Frame McuCard = new Frame();
    private Button SendCommandBtn = new Button();
    private BoxView bottomEmptyView = new BoxView();
    private Image ConnectionTypeImage = new Image();
    private Label Connection = new Label();
    private Label ConnectionType = new Label();

    /// <summary>
    /// Builds the whole visual tree and stores the named elements in fields. Bindings without an
    /// explicit source resolve against each element's inherited BindingContext; the header card's
    /// DeviceName and Location come from whatever Init or BindBluetoothCards assigned. The
    /// DeviceNameToInitialsConverter and ModalButton keys must exist in application resources. In
    /// the aggregation grid, PopupOverlay spans both rows and columns so tapping outside closes the
    /// menu, and ChartMenuPopup is added last so it draws above the other children. Picker indices
    /// map to the listed ranges and the AVG, MAX and MIN entries.
    /// </summary>
    private void InitializeComponent()
    {
        var primaryColor = Color.FromArgb("#004377");
        var cardBorderColor = Color.FromArgb("#DDDDDD");

        Title = "Device Dashboard";
        BackgroundColor = Color.FromArgb("#F5F5F5");

        // Device header card
        var initialsLabel = new Label
        {
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        initialsLabel.SetBinding(Label.TextProperty, new Binding("DeviceName", converter: (IValueConverter)Application.Current.Resources["DeviceNameToInitialsConverter"]));
        var initialsGrid = new Grid { VerticalOptions = LayoutOptions.Center };
        initialsGrid.Add(new Ellipse { Fill = new SolidColorBrush(primaryColor), WidthRequest = 43, HeightRequest = 43 });
        initialsGrid.Add(initialsLabel);

        var deviceNameLabel = new Label { TextColor = primaryColor, FontAttributes = FontAttributes.Bold, FontSize = 18 };
        deviceNameLabel.SetBinding(Label.TextProperty, "DeviceName");
        var deviceNameStack = new VerticalStackLayout { Spacing = 2, Margin = new Thickness(15, 0, 0, 0), VerticalOptions = LayoutOptions.Center };
        deviceNameStack.Add(deviceNameLabel);

        var locationLabel = new Label { TextColor = Colors.Black, FontSize = 14, TextDecorations = TextDecorations.Underline };
        locationLabel.SetBinding(Label.TextProperty, "Location");
        var locationStack = new HorizontalStackLayout { Spacing = 5, VerticalOptions = LayoutOptions.Center };
        locationStack.Add(new Image { Source = "location.png", HeightRequest = 24, WidthRequest = 24 });
        locationStack.Add(locationLabel);

        var headerGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            RowDefinitions = { new RowDefinition(GridLength.Auto) }
        };
        headerGrid.Add(initialsGrid, 0);
        headerGrid.Add(deviceNameStack, 1);
        headerGrid.Add(locationStack, 2);

        DeviceInfoCard = new Frame { BackgroundColor = Colors.White, CornerRadius = 10, Padding = new Thickness(15), HasShadow = true, Content = headerGrid };

        // Status and Bluetooth action cards
        var lastActivityLabel = new Label { TextColor = Colors.Black, FontSize = 14 };
        lastActivityLabel.SetBinding(Label.TextProperty, new Binding("LastActivityTime", stringFormat: "{0:MMM dd, yyyy - hh:mm tt}") { TargetNullValue = "No Activity" });
        var lastActivityStack = new HorizontalStackLayout { Spacing = 3 };
        lastActivityStack.Add(new Image { Source = "calendar.png", HeightRequest = 30, WidthRequest = 30 });
        lastActivityStack.Add(lastActivityLabel);

        var connectedImage = new Image { HeightRequest = 19, WidthRequest = 19, Source = "disconnected1.png" };
        var connectedImageTrigger = new DataTrigger(typeof(Image)) { Binding = new Binding("DeviceConnectedStatus"), Value = "1" };
        connectedImageTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("connected1.png") });
        connectedImage.Triggers.Add(connectedImageTrigger);
        var connectedLabel = new Label { Text = "Not Connected", TextColor = Colors.Black, FontSize = 14 };
        var connectedLabelTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("DeviceConnectedStatus"), Value = "1" };
        connectedLabelTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "Connected" });
        connectedLabel.Triggers.Add(connectedLabelTrigger);
        var connectedStack = new HorizontalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        connectedStack.Add(connectedImage);
        connectedStack.Add(connectedLabel);

        ConnectionLabel = new Label { TextColor = Colors.Black, FontSize = 14 };
        ConnectionLabel.SetBinding(Label.TextProperty, "ConnectionTypeText");
        var connectionTypeStack = new HorizontalStackLayout { Spacing = 5 };
        connectionTypeStack.Add(new Image { Source = "antenna1.png", HeightRequest = 16, WidthRequest = 16 });
        connectionTypeStack.Add(ConnectionLabel);

        var statusStack = new VerticalStackLayout { Spacing = 8 };
        statusStack.Add(lastActivityStack);
        statusStack.Add(connectedStack);
        statusStack.Add(connectionTypeStack);
        var statusCard = new Frame { BackgroundColor = Colors.White, CornerRadius = 10, Padding = new Thickness(5), HasShadow = true, HeightRequest = 97, Content = statusStack };

        var bleActionStack = new VerticalStackLayout { Spacing = 7, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        bleActionStack.Add(new Image { Source = "bluetoothaction.png", HeightRequest = 28, WidthRequest = 28, HorizontalOptions = LayoutOptions.Center });
        bleActionStack.Add(new Label { Text = "Bluetooth Action", TextColor = Colors.White, FontAttributes = FontAttributes.Bold, FontSize = 12, HorizontalOptions = LayoutOptions.Center });
        var bleActionCard = new Frame { BackgroundColor = primaryColor, CornerRadius = 10, Padding = new Thickness(15), HasShadow = true, HeightRequest = 97, WidthRequest = 100, Content = bleActionStack };
        var bleTurnOnTap = new TapGestureRecognizer();
        bleTurnOnTap.Tapped += (sender, e) => onBleTurnOnClicked(sender, (EventArgs)e);
        bleActionCard.GestureRecognizers.Add(bleTurnOnTap);

        var statusGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(225)), new ColumnDefinition(new GridLength(110)) },
            ColumnSpacing = 5
        };
        statusGrid.Add(statusCard, 0);
        statusGrid.Add(bleActionCard, 1);

        // Data aggregation card
        var chartMenuButtonStack = new HorizontalStackLayout { Spacing = 8 };
        chartMenuButtonStack.Add(new Image { Source = "filter1.png", HeightRequest = 20, WidthRequest = 20 });
        chartMenuButtonStack.Add(new Label { Text = "Chart Menu", TextColor = primaryColor, FontSize = 14, FontAttributes = FontAttributes.Bold });
        ChartMenuButton = new Frame
        {
            BackgroundColor = Color.FromArgb("#E9F5FF"),
            BorderColor = primaryColor,
            CornerRadius = 5,
            Padding = new Thickness(12, 8),
            HasShadow = false,
            Content = chartMenuButtonStack
        };
        var chartMenuTap = new TapGestureRecognizer();
        chartMenuTap.Tapped += OnChartMenuClicked;
        ChartMenuButton.GestureRecognizers.Add(chartMenuTap);

        PopupOverlay = new BoxView { BackgroundColor = Colors.Transparent, IsVisible = false };
        var overlayTap = new TapGestureRecognizer();
        overlayTap.Tapped += OnCloseChartMenuClicked;
        PopupOverlay.GestureRecognizers.Add(overlayTap);

        var previousButton = new ImageButton
        {
            Source = "arrow_back.png",
            HeightRequest = 40,
            WidthRequest = 40,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(2)
        };
        previousButton.Clicked += OnLeftButtonClicked;

        TelemetryCarousel = new CarouselView
        {
            HeightRequest = 70,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(48, 0, 48, 0),
            EmptyView = new Frame
            {
                Margin = new Thickness(10),
                BackgroundColor = Color.FromArgb("#F5F5F5"),
                BorderColor = Color.FromArgb("#D3D3D3"),
                Padding = new Thickness(15),
                CornerRadius = 10,
                HeightRequest = 70,
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = "No telemetry items available",
                    TextColor = Color.FromArgb("#666666"),
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            }
        };
        TelemetryCarousel.SetBinding(ItemsView.ItemsSourceProperty, "TelemetryItems");
        TelemetryCarousel.ItemTemplate = CreateReadingTemplate();

        var nextButton = new ImageButton
        {
            Source = "arrow_next.png",
            HeightRequest = 40,
            WidthRequest = 40,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(2)
        };
        nextButton.Clicked += OnRightButtonClicked;

        var telemetryCarouselGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        telemetryCarouselGrid.Add(previousButton);
        telemetryCarouselGrid.Add(TelemetryCarousel);
        telemetryCarouselGrid.Add(nextButton);

        // Chart menu popup
        var closeChartMenuButton = new Button
        {
            Text = "✕",
            BackgroundColor = Colors.Transparent,
            FontSize = 18,
            WidthRequest = 32,
            HeightRequest = 32,
            Padding = new Thickness(0)
        };
        closeChartMenuButton.Clicked += OnCloseChartMenuClicked;
        var chartMenuHeaderGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        chartMenuHeaderGrid.Add(new Label { Text = "Chart Menus", FontSize = 18, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, 0);
        chartMenuHeaderGrid.Add(closeChartMenuButton, 1);

        RangePicker = new Picker
        {
            Title = "Select Range",
            FontSize = 14,
            TextColor = Color.FromArgb("#333333"),
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(5, 0),
            ItemsSource = new[] { "Last 5 minutes", "Last 10 minutes", "Last 15 minutes", "Last 1 hour", "Last 3 hours" },
            SelectedIndex = 0
        };
        var rangeStack = new VerticalStackLayout { Spacing = 8 };
        rangeStack.Add(new Label { Text = "Range Selection", FontSize = 14, TextColor = Color.FromArgb("#555555") });
        rangeStack.Add(new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#CCCCCC")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
            Content = RangePicker
        });

        AggregationPicker = new Picker
        {
            Title = "Select Aggregation",
            FontSize = 14,
            TextColor = Color.FromArgb("#333333"),
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(5, 0),
            ItemsSource = new[] { "AVG", "MAX", "MIN" },
            SelectedIndex = 0
        };
        var aggregationStack = new VerticalStackLayout { Spacing = 8 };
        aggregationStack.Add(new Label { Text = "Aggregation", FontSize = 14, TextColor = Color.FromArgb("#555555") });
        aggregationStack.Add(new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#CCCCCC")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
            Content = AggregationPicker
        });

        var resetButton = new Button
        {
            Text = "Reset",
            BackgroundColor = Color.FromArgb("#6C757D"),
            TextColor = Colors.White,
            CornerRadius = 5,
            Padding = new Thickness(12)
        };
        resetButton.Clicked += OnResetChartSettingsClicked;
        var applyButton = new Button
        {
            BackgroundColor = Colors.DarkBlue,
            Text = "Apply",
            Style = (Style)Application.Current.Resources["ModalButton"]
        };
        applyButton.Clicked += OnApplyChartSettingsClicked;
        var chartMenuButtonsGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 6, 0, 0)
        };
        chartMenuButtonsGrid.Add(resetButton, 0);
        chartMenuButtonsGrid.Add(applyButton, 1);

        var chartMenuStack = new VerticalStackLayout { Spacing = 12 };
        chartMenuStack.Add(chartMenuHeaderGrid);
        chartMenuStack.Add(rangeStack);
        chartMenuStack.Add(aggregationStack);
        chartMenuStack.Add(chartMenuButtonsGrid);

        ChartMenuPopup = new Frame
        {
            IsVisible = false,
            BackgroundColor = Colors.White,
            BorderColor = cardBorderColor,
            CornerRadius = 6,
            HasShadow = true,
            Padding = new Thickness(12),
            WidthRequest = 280,
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 44, 0, 0),
            Content = chartMenuStack
        };

        var aggregationGrid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        aggregationGrid.Add(new Label
        {
            Text = "Data Aggregation",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        aggregationGrid.Add(ChartMenuButton, 1, 0);
        aggregationGrid.Add(PopupOverlay, 0, 0);
        Grid.SetRowSpan(PopupOverlay, 2);
        Grid.SetColumnSpan(PopupOverlay, 2);
        aggregationGrid.Add(telemetryCarouselGrid, 0, 1);
        Grid.SetColumnSpan(telemetryCarouselGrid, 2);
        aggregationGrid.Add(ChartMenuPopup, 1, 0);

        var aggregationCard = new Frame { BackgroundColor = Colors.White, CornerRadius = 10, Padding = new Thickness(15), HasShadow = true, Content = aggregationGrid };
        aggregationCard.SetBinding(VisualElement.IsVisibleProperty, "HasTelemetryItems");

        // Telemetry chart and grid
        TelemetryChart = new TelemetryChartView { Margin = new Thickness(0, 10, 0, 10) };
        TelemetryChart.SetBinding(VisualElement.IsVisibleProperty, "HasTelemetryItems");
        TelemetryChart.ChartMenuRequested += OnTelemetryChartMenuRequested;

        TelemetryGrid = new TelemetryDataGrid();
        var telemetryGridCard = new Frame { BackgroundColor = Colors.White, BorderColor = cardBorderColor, HasShadow = true, CornerRadius = 10, Padding = new Thickness(0), Content = TelemetryGrid };
        telemetryGridCard.SetBinding(VisualElement.IsVisibleProperty, "HasTelemetryItems");

        // Location map
        GpsLocationView = new GpsLocationView();
        var gpsLocationCard = new Frame { BackgroundColor = Colors.White, BorderColor = cardBorderColor, HasShadow = true, CornerRadius = 10, Padding = new Thickness(0), Content = GpsLocationView };

        // Images
        indicator = new IndicatorView
        {
            IndicatorColor = Colors.Gray,
            SelectedIndicatorColor = Colors.Blue,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End
        };
        ImageCarousel = new CarouselView
        {
            HeightRequest = 300,
            IndicatorView = indicator,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        ImageCarousel.SetBinding(ItemsView.ItemsSourceProperty, "imagesCollection");
        ImageCarousel.ItemTemplate = new DataTemplate(new ImageItemTemplate().LoadDataTemplate);
        var imageStack = new StackLayout();
        imageStack.Add(new Label
        {
            Text = "Image",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#333333"),
            VerticalOptions = LayoutOptions.Center
        });
        imageStack.Add(ImageCarousel);
        imageStack.Add(indicator);
        var imageCard = new Frame { BackgroundColor = Colors.White, BorderColor = cardBorderColor, HasShadow = true, CornerRadius = 10, Padding = new Thickness(0), Content = imageStack };

        MyOverlay = new LoadingOverlay();

        var contentStack = new VerticalStackLayout { Spacing = 15, Padding = new Thickness(15) };
        contentStack.Add(DeviceInfoCard);
        contentStack.Add(statusGrid);
        contentStack.Add(aggregationCard);
        contentStack.Add(TelemetryChart);
        contentStack.Add(telemetryGridCard);
        contentStack.Add(gpsLocationCard);
        contentStack.Add(imageCard);
        contentStack.Add(MyOverlay);

        var rootGrid = new Grid();
        rootGrid.Add(new ScrollView { Orientation = ScrollOrientation.Vertical, Content = contentStack });
        Content = rootGrid;
    }
    #endregion
}
