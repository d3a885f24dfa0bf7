/*
 * Checks that the device id saved in preferences matches a Bluetooth LE device that is already
 * connected, and returns to the previous page if it does not. It then handles the page's buttons:
 * one fetches a device token from the REST service, one opens a file list, and two write a
 * one-byte ASCII command to the device before opening the configure or sensor details page. Init
 * sets _device, and the two command handlers depend on it. While _device is null, their calls
 * throw, and the catch shows the error as an alert. Values pass to other pages through preference
 * keys.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json.Linq;
using SolreTor.Model;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


#nullable disable

namespace SolreTor.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class NavigatePage : ContentPage
{
    /// <summary>
    /// The BLE plugin's shared adapter, used here only to search devices that are already
    /// connected.
    /// </summary>
    IAdapter _adapter;
    IDevice _device;
    IService _service;
    /// <summary>
    /// _services and _service are replaced on every command write and hold only the latest lookup.
    /// </summary>
    IReadOnlyList<IService> _services;
    string _check = "B";

    public NavigatePage()
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, true);

        _adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter;

        BindingContext = this;
        IsBusy = false;
        // Init is async void and is not awaited, so the constructor returns before the lookup and
        // its alerts finish.
        Init();
    }

    private async void Init()
    {

        try
        {
            Analytics.TrackEvent("Configure Device Page Called");

            // The comparison is against d.Id.ToString(), so the saved string must match that
            // format exactly. An unset key gives an empty string, which matches no device and
            // leads to the not-connected branch.
            var deviceId = Preferences.Get("DEVICE_ID", string.Empty);
            await DisplayAlert("DEVICE_ID", deviceId, "OK");

            _device = _adapter.ConnectedDevices.FirstOrDefault(d => d.Id.ToString() == deviceId);

            await DisplayAlert("Device Connected = ", $"{_device}", "OK");

            Console.WriteLine("Device Connected = " + _device?.ToString());

            if (_device == null || !_adapter.ConnectedDevices.Contains(_device))
            {
                await DisplayAlert("Device", "Device Not Connected", "OK");
                // Popping the page means it is never left open without a device.
                await Navigation.PopAsync();
                return;
            }

        }
        catch (Exception ex)
        {
            // Any failure during lookup or the alerts also pops the page after it is reported.
            Analytics.TrackEvent(ex.Message.ToString());
            Console.WriteLine(ex);
            await DisplayAlert("Device", $"{ex}", "OK");
            await Navigation.PopAsync();
            return;
        }

    }

    private async void SAS_Clicked(object sender, EventArgs e)
    {
        try
        {
            // The PrimaryKey control is disabled here and is not re-enabled in this method.
            PrimaryKey.IsEnabled = false;

            // "DeviceId" is stored as a long. Convert.ToInt32 throws OverflowException above the
            // int range, and the catch below reports it.
            int selectedDeviceID = Convert.ToInt32(Preferences.Get("DeviceId", 0L));
            GetDeviceById response = await App.RestService.GetDeviceByIdAsync(selectedDeviceID);
            IsBusy = false;
            string SAS_token = await App.RestService.GetDeviceAuthToken(response.result.DeviceIdentity, 94608000);
            // With token "abc" and identity "dev1", this gives "abc,dev1", which is stored under
            // "SAS".
            string SAS_token_deviceId = SAS_token + "," + response.result.DeviceIdentity;

            Preferences.Set("SAStoken", SAS_token);
            Preferences.Set("Device", response.result.DeviceIdentity);

            await DisplayAlert("SAS token", SAS_token, "OK");
            await DisplayAlert("device detail", "SAS token Copied", "Ok");
            Preferences.Set("SAS", SAS_token_deviceId);

        }


        catch (Exception ex)
        {
            Analytics.TrackEvent(ex.Message);

            IsBusy = false;
            await DisplayAlert("Navigation", ex.Message, "OK");
        }
    }

    private async void OTA_Clicked(object sender, EventArgs e)
    {
        try
        {
            // IsBusy stays true after a successful push and is reset only on failure.
            IsBusy = true;
            await Navigation.PushAsync(new FileList());
        }
        catch (Exception ex)
        {
            Analytics.TrackEvent(ex.Message);

            IsBusy = false;
            await DisplayAlert("Navigation", ex.Message, "OK");
        }
    }
    private async void Configure_Clicked(object sender, EventArgs e)
    {
        try
        {
            IsBusy = true;
            // The last service and its last characteristic are taken as the command channel; an
            // empty list throws here, and the catch reports it as an alert.
            _services = await _device.GetServicesAsync();
            Console.WriteLine("service1===" + _services[_services.Count - 1].Id.ToString());
            _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
            IReadOnlyList<ICharacteristic> characteristics = await _service.GetCharacteristicsAsync();
            Console.WriteLine("service2====" + characteristics[characteristics.Count - 1].Id.ToString());

            ICharacteristic characteristic = await _service.GetCharacteristicAsync(characteristics[characteristics.Count - 1].Id);
            // ASCII "2" becomes the single byte 0x32. Sensor_Details sends "1" on the same
            // channel.
            byte[] val = Encoding.ASCII.GetBytes("2");

            await characteristic.WriteAsync(val);
            // PK_Clicked is not awaited, so the key fetch runs while ConfigurePage is pushed. It
            // handles its own errors.
            PK_Clicked();

            await Navigation.PushAsync(new ConfigurePage());
        }
        catch (Exception ex)
        {
            Analytics.TrackEvent(ex.Message);

            IsBusy = false;
            await DisplayAlert("Navigation", ex.Message, "OK");
        }
    }
    private async void Sensor_Details(object sender, EventArgs e)
    {
        try
        {
            IsBusy = true;

            // Uses the same last-service, last-characteristic lookup as Configure_Clicked.
            _services = await _device.GetServicesAsync();

            Console.WriteLine("service1===" + _services[_services.Count - 1].Id.ToString());
            _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
            IReadOnlyList<ICharacteristic> characteristics = await _service.GetCharacteristicsAsync();
            Console.WriteLine("service2====" + characteristics[characteristics.Count - 1].Id.ToString());

            ICharacteristic characteristic = await _service.GetCharacteristicAsync(characteristics[characteristics.Count - 1].Id);
            byte[] val = Encoding.ASCII.GetBytes("1");

            await characteristic.WriteAsync(val);


            // Reads "DeviceIdentity", which is a different key from "Device" that the SAS and key
            // fetches set.
            string deviceId = Preferences.Get("DeviceIdentity", string.Empty);

            Dictionary<string, JToken> response = await App.RestService.GetDeviceByDeviceIdentity(deviceId);

            Console.WriteLine("Accessing dynamic properties"+response?.ToString());
            // A null response returns without an alert, and the finally block still clears IsBusy.
            if (response == null)
            {
                Console.WriteLine("No response received.");
                return;
            }
            else
            {
                // The push is started without awaiting, so PK_Clicked begins at once.
                _ = Navigation.PushAsync(new SensorDetailsPage(response));
                PK_Clicked();
                Console.WriteLine("Accessing dynamic properties");
                Console.WriteLine("Device Identity: " + response?.ToString());
            }



        }
        catch (Exception ex)
        {
            Console.WriteLine("Error in Sensor_Details: " + ex.Message);
            await DisplayAlert("Navigation", ex.Message, "OK");
        }
        finally
        {
            // Runs on every path, including the early return, so IsBusy is always cleared.
            IsBusy = false;
        }
    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Applied again each time the page reappears, for example when returning from a pushed
        // page.
        NavigationPage.SetHasNavigationBar(this, true);
        
    }
    /// <summary>
    /// Looks up the device record by the stored numeric id, then saves its primary key and identity
    /// to preferences. Callers do not await it, so it reports its own errors.
    /// </summary>
    private async void PK_Clicked()
    {
        try
        {
            long selectedDeviceID = Preferences.Get("DeviceId", 0L);

            Console.WriteLine(selectedDeviceID);

            GetDeviceById response = await App.RestService.GetDeviceByIdAsync(Convert.ToInt32(selectedDeviceID));
            IsBusy = false;
            // A null anywhere in this chain throws, and the catch below turns it into an alert.
            string primaryKey = response.result.Authentication.PrimaryKey.ToString();
            Preferences.Set("primaryKey", primaryKey);
            Preferences.Set("Device", response.result.DeviceIdentity);
            await DisplayAlert("Primary Key details", "Primary Key Copied", "Ok");
        }
        catch (Exception ex)
        {
            Analytics.TrackEvent(ex.Message);
            IsBusy = false;
            Console.WriteLine(ex.Message);
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }
}
