/*
 * Guards a QR scanning page behind three checks: a stored access token, a connected Bluetooth
 * device whose Id matches the stored DEVICE_ID, and camera permission. Once they pass, the user
 * turns camera detection on and off with one button. A detected code is cut down to a UID and
 * compared with the connected device, and a match stores preferences and opens UnMappedDeviceList.
 * _disposed is read and written only under _disposeLock, _scanLock lets one detection run at a
 * time, and _device must be set by CheckInitialPermissions before detection results are compared.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Graphics.Converters;

namespace SolreTor.View
{
    public partial class scanPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Read once when the page is built, so later changes to this preference are not seen by
        /// this instance.
        /// </summary>
        private string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);
        private IAdapter _adapter;
        /// <summary>
        /// Stays null until CheckInitialPermissions finds a matching connected device;
        /// GetUidFromDeviceName and LogDeviceInfo both accept null.
        /// </summary>
        private IDevice _device;
        private readonly ILogger<scanPage> logger;
        /// <summary>
        /// Dispose cancels and disposes this source only if one is set; null is skipped by the
        /// null-conditional calls.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Checked both before and after taking _scanLock, and cleared in BarcodesDetected's
        /// finally block, so a burst of detection events handles one code at a time.
        /// </summary>
        private bool _isProcessingBarcode = false;
        private bool _disposed = false;
        /// <summary>
        /// Changed only by StartScanning and StopScanning; the button handler reads it to decide
        /// whether to start or stop.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Holds one permit, so at most one BarcodesDetected call processes a code, with later
        /// calls waiting up to three seconds.
        /// </summary>
        private readonly SemaphoreSlim _scanLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _disposed wherever it is read or written: OnAppearing, IsPageActive, IsDisposed
        /// and Dispose.
        /// </summary>
        private readonly object _disposeLock = new object();

        public scanPage()
        {
            InitializeComponent();
            logger = ServiceHelper.GetService<ILogger<scanPage>>();
            logger.LogInformation("Initializing scanPage");

            // Taken once here; CheckInitialPermissions treats a null adapter as an error and stops
            // its checks.
            _adapter = CrossBluetoothLE.Current.Adapter;

            // Configure barcode reader options
            cameraBarcodeReaderView.Options = new ZXing.Net.Maui.BarcodeReaderOptions
            {
                Formats = ZXing.Net.Maui.BarcodeFormat.QrCode,
                AutoRotate = true,
                Multiple = false
            };
        }

        /// <summary>
        /// The method is async void, so CheckInitialPermissions catches its own exceptions rather
        /// than letting them escape here.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            lock (_disposeLock)
            {
                // Clears the flag so a page disposed and then shown again works; otherwise
                // IsPageActive would stay false and StartScanning would return at once.
                _disposed = false;
            }
            await CheckInitialPermissions();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Turns detection off while another page, such as the one pushed after a match, covers
            // this one.
            StopScanning();
        }

        /// <summary>
        /// Checks run in order (login, adapter, connected device, camera), and each failure returns
        /// early, so the ready message appears only when every check passes or the camera request
        /// is not flatly denied.
        /// </summary>
        private async Task CheckInitialPermissions()
        {
            // A fresh value on each call, used only to tag the error log entry from the catch
            // block.
            string operation_id = Guid.NewGuid().ToString();
            try
            {
                // A missing key and a null or empty token both count as logged out.
                if (!Preferences.ContainsKey("accessToken") || string.IsNullOrEmpty(Preferences.Get("accessToken", null)))
                {
                    logger.LogWarning("User is not logged in. Navigating to LoginPage.");
                    // Alerts and navigation are skipped when the page is disposed or no longer in
                    // the navigation stack.
                    if (IsPageActive)
                    {
                        await Navigation.PushAsync(new LoginPage());
                    }
                    return;
                }

                var deviceId = Preferences.Get("DEVICE_ID", string.Empty);
                if (_adapter == null)
                {
                    logger.LogError("_adapter is not initialized.");
                    if (IsPageActive)
                    {
                        await DisplayAlert("Error", "Bluetooth adapter not initialized.", "OK");
                    }
                    return;
                }

                // An empty DEVICE_ID matches no device here, because a Guid's string form is never
                // empty.
                _device = _adapter.ConnectedDevices.FirstOrDefault(d => d.Id.ToString() == deviceId);
                if (_device == null)
                {
                    logger.LogWarning("Bluetooth not connected");
                    if (IsPageActive)
                    {
                        await DisplayAlert("Warning", "Bluetooth Not connected. Please connect to a device first.", "OK");
                        await Navigation.PushAsync(new BluetoothPage());
                    }
                    return;
                }

                // Check and request camera permissions
                var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                // Any status but Granted, such as Unknown on a first launch, leads to a request.
                if (cameraStatus != PermissionStatus.Granted)
                {
                    logger.LogWarning("Camera permission not granted. Requesting permission.");
                    var result = await Permissions.RequestAsync<Permissions.Camera>();
                    // Only Denied leaves the page; any other result after the request falls
                    // through to the ready message.
                    if (result == PermissionStatus.Denied)
                    {
                        logger.LogError("Camera permission denied by user.");
                        if (IsPageActive)
                        {
                            await DisplayAlert("Permission Denied", "Camera permission is required to scan QR codes. Please enable camera permission in your device settings.", "OK");
                            await Navigation.PopAsync();
                        }
                        return;
                    }
                }

                StatusLabel.Text = "Ready to scan - Click 'Start Scanning' button";
                logger.LogInformation("All permissions checked successfully");
            }
            catch (Exception ex)
            {
                logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
                if (IsPageActive)
                {
                    await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
                }
            }
        }

        private async void OnScanButtonClicked(object sender, EventArgs e)
        {
            if (_isScanning)
            {
                StopScanning();
            }
            else
            {
                await StartScanning();
            }
        }

        private async Task StartScanning()
        {
            // Stops a second start while detection is already on, and any start after Dispose.
            if (IsDisposed || _isScanning)
            {
                return;
            }

            try
            {
                logger.LogInformation("Starting camera scanner");

                // Show the camera view and hide QR icon
                QrCodeIcon.IsVisible = false;
                cameraBarcodeReaderView.IsVisible = true;
                // From here the view raises detection events, which BarcodesDetected handles.
                cameraBarcodeReaderView.IsDetecting = true;  // Start detection

                // Update UI
                ScanButton.Text = "Stop Scanning";
                ScanButton.BackgroundColor = Colors.Red;
                TitleLabel.Text = "Scanning...";
                DescriptionLabel.Text = "Point your camera at the QR code";
                StatusLabel.Text = "Scanner is active";

                // Set last, so if an earlier step throws the flag stays false and ResetUI restores
                // the idle layout.
                _isScanning = true;
                logger.LogInformation("Camera scanner started successfully");
            }
            catch (Exception ex)
            {
                logger.LogError($"Error starting scanner: {ex.Message}");
                await DisplayAlert("Error", $"Failed to start scanner: {ex.Message}", "OK");
                ResetUI();
            }
        }

        private void StopScanning()
        {
            // The early return lets OnDisappearing, Dispose and BarcodesDetected call this freely,
            // including twice in a row.
            if (!_isScanning)
            {
                return;
            }

            try
            {
                logger.LogInformation("Stopping camera scanner");
                cameraBarcodeReaderView.IsDetecting = false;
                ResetUI();
                _isScanning = false;
                logger.LogInformation("Camera scanner stopped");
            }
            catch (Exception ex)
            {
                logger.LogError($"Error stopping scanner: {ex.Message}");
            }
        }

        private void ResetUI()
        {
            // Posts the changes without waiting, so this can be called from the detection path,
            // which may not be on the main thread; the layout changes happen after the method
            // returns.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                cameraBarcodeReaderView.IsVisible = false;
                QrCodeIcon.IsVisible = true;

                // Reset button
                ScanButton.Text = "Start Scanning";
                ScanButton.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#39B84C");

                // Reset labels
                TitleLabel.Text = "Scan QR Code";
                DescriptionLabel.Text = "Point your camera at a QR code to scan device information";
                StatusLabel.Text = "Ready to scan";
            });
        }

        /// <summary>
        /// Runs for each detection event; the first code that gets through the guards stops
        /// scanning, then is parsed and matched on the main thread.
        /// </summary>
        private async void BarcodesDetected(object sender, BarcodeDetectionEventArgs e)
        {
            // Cheap exit before waiting on the lock, dropping events that arrive while a code is
            // already in progress.
            if (IsDisposed || _isProcessingBarcode || e.Results == null || !e.Results.Any())
            {
                return;
            }

            bool lockAcquired = false;

            try
            {
                // If the previous code is still showing an alert, later events give up after three
                // seconds rather than queueing.
                lockAcquired = await _scanLock.WaitAsync(TimeSpan.FromSeconds(3));

                // Re-checked after the wait, since the page may have been disposed while this call
                // was waiting.
                if (!lockAcquired || IsDisposed || _isProcessingBarcode)
                {
                    return;
                }

                _isProcessingBarcode = true;

                // Only the first result is used; the reader options set Multiple to false.
                var barcode = e.Results.First();
                logger.LogInformation("Barcode detected: " + barcode.Value);

                // Stop scanning immediately after detection
                StopScanning();

                // The inner lambda is awaited, so the lock stays held until its alert is dismissed
                // or navigation finishes.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    try
                    {
                        StatusLabel.Text = "Processing QR code...";

                        // Returns null only for empty input, but a whitespace-only value trims to
                        // an empty string, and both are rejected below.
                        var uid = ParseQrCode(barcode.Value);

                        if (string.IsNullOrEmpty(uid))
                        {
                            await DisplayAlert("Error", "Invalid QR code format.", "OK");
                            StatusLabel.Text = "Invalid QR code - Ready to scan again";
                            return;
                        }

                        // Saved before matching, so it is written even when the code turns out to
                        // be a mismatch.
                        Preferences.Set("deviceUid", uid);

                        // Empty when there is no device or its name has no usable delimiter; an
                        // empty value never equals the non-empty QR UID.
                        var deviceNameUid = GetUidFromDeviceName();
                        var connectedDeviceId = Preferences.Get("DEVICE_ID", string.Empty);

                        LogDeviceInfo();

                        // Three tests, any one of which is a match, all ignoring case: the QR UID
                        // equals the stored DEVICE_ID, the QR UID equals the UID taken from the
                        // device name, or the QR UID is the whole address part that DEVICE_ID ends
                        // with. Only whole UIDs match, so a part of one matches nothing. For
                        // example, a name "Unit-AB12" with QR "AB12" matches through the name UID.
                        bool isMatch = uid.Equals(connectedDeviceId, StringComparison.OrdinalIgnoreCase) ||
                                      uid.Equals(deviceNameUid, StringComparison.OrdinalIgnoreCase) ||
                                      connectedDeviceId.EndsWith("-" + uid, StringComparison.OrdinalIgnoreCase);

                        logger.LogInformation($"Matching - QR: {uid}, Connected ID: {connectedDeviceId}, Device Name UID: {deviceNameUid}, Match: {isMatch}");

                        if (!isMatch)
                        {
                            await DisplayAlert("Device Mismatch",
                                $"Scanned UID: {uid}\nConnected Device ID: {connectedDeviceId}\nDevice Name UID: {deviceNameUid}\n\nPlease ensure you're scanning the QR code for the connected device.",
                                "OK");
                            StatusLabel.Text = "Device mismatch - Ready to scan again";
                            return;
                        }

                        // Stores the UID taken from the device name, not the QR UID; after a match
                        // through DEVICE_ID alone this can be an empty string.
                        Preferences.Set("deviceConnected", deviceNameUid);
                        StatusLabel.Text = "QR code matched! Navigating...";
                        await Navigation.PushAsync(new UnMappedDeviceList());
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Error processing barcode: " + ex.Message);
                        await DisplayAlert("Error", "Error processing QR code: " + ex.Message, "OK");
                        StatusLabel.Text = "Error processing QR code - Ready to scan again";
                    }
                });
            }
            catch (ObjectDisposedException)
            {
                // Ignore - page is being disposed
            }
            finally
            {
                // Runs on every path, including early returns, so a failed or skipped code does
                // not block later detections.
                _isProcessingBarcode = false;

                // Releases only a permit this call took; releasing one it never took would exceed
                // the semaphore's maximum of one and throw.
                if (lockAcquired)
                {
                    _scanLock.Release();
                }
            }
        }

        /// <summary>
        /// Tries delimiters in fixed order and takes the last segment for the first one present
        /// that gives a non-empty segment. For "SN-1234_AB" the hyphen wins and gives "1234_AB".
        /// For "AB-" the last segment is empty and no other delimiter is present, so the whole
        /// trimmed value "AB-" is returned.
        /// </summary>
        private string ParseQrCode(string qrValue)
        {
            if (string.IsNullOrEmpty(qrValue))
            {
                logger.LogWarning("QR code value is null or empty");
                return null;
            }

            logger.LogInformation("Parsing QR code: " + qrValue);
            char[] delimiters = new[] { '-', '_', ':', ' ' };

            foreach (var delimiter in delimiters)
            {
                if (qrValue.Contains(delimiter))
                {
                    var parts = qrValue.Split(delimiter);
                    if (parts.Length > 1)
                    {
                        var uid = parts.Last().Trim();
                        if (!string.IsNullOrEmpty(uid))
                        {
                            logger.LogInformation($"Extracted UID '{uid}' from QR code using delimiter '{delimiter}'");
                            return uid;
                        }
                    }
                }
            }

            var fullUid = qrValue.Trim();
            logger.LogInformation("No delimiter found in QR code. Returning full value: '" + fullUid + "'");
            return fullUid;
        }

        /// <summary>
        /// Uses the same delimiter rule as ParseQrCode but has no fallback: "Unit-AB12" gives
        /// "AB12", while "Unit" gives an empty string.
        /// </summary>
        private string GetUidFromDeviceName()
        {
            if (_device == null || string.IsNullOrEmpty(_device.Name))
            {
                logger.LogWarning("Device or device name is null/empty");
                return string.Empty;
            }

            var deviceName = _device.Name;
            char[] delimiters = new[] { '-', '_', ':', ' ' };

            foreach (var delimiter in delimiters)
            {
                if (deviceName.Contains(delimiter))
                {
                    var parts = deviceName.Split(delimiter);
                    if (parts.Length > 1)
                    {
                        var uid = parts.Last().Trim();
                        if (!string.IsNullOrEmpty(uid))
                        {
                            logger.LogInformation($"Extracted UID '{uid}' from device name '{deviceName}' using delimiter '{delimiter}'");
                            return uid;
                        }
                    }
                }
            }

            logger.LogInformation("No delimiter found in device name '" + deviceName + "'. Returning empty.");
            return string.Empty;
        }

        private void LogDeviceInfo()
        {
            if (_device != null)
            {
                logger.LogInformation($"Device Info - Name: {_device.Name}, ID: {_device.Id}, State: {_device.State}, RSSI: {_device.Rssi}");
            }
            else
            {
                logger.LogWarning("Device is null");
            }
        }

        /// <summary>
        /// True only when the page is not disposed and is in the navigation stack; a null
        /// Navigation or stack makes the comparison false.
        /// </summary>
        private bool IsPageActive
        {
            get
            {
                lock (_disposeLock)
                {
                    return !_disposed && Navigation?.NavigationStack?.Contains(this) == true;
                }
            }
        }

        private bool IsDisposed
        {
            get
            {
                lock (_disposeLock)
                {
                    return _disposed;
                }
            }
        }

        /// <summary>
        /// The flag is set under the lock and the cleanup runs outside it, so a repeated call
        /// returns early. Because OnAppearing clears the flag, the cleanup can run again after the
        /// page reappears.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }

            StopScanning();
            // Cancelled before it is disposed further down.
            _cancellationTokenSource?.Cancel();

            if (cameraBarcodeReaderView != null)
            {
                // Detaching the handler stops events that are already queued from reaching a
                // disposed page, alongside the IsDisposed checks in BarcodesDetected.
                cameraBarcodeReaderView.BarcodesDetected -= BarcodesDetected;
                cameraBarcodeReaderView.IsDetecting = false;
                cameraBarcodeReaderView.Handler?.DisconnectHandler();
            }

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            logger.LogInformation("scanPage disposed");
        }
    }
}
