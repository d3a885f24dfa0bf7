/*
 * Shows a device's network report, read over a Bluetooth LE characteristic. PerformNetworkCheck
 * waits, reads one report with a timeout, splits it into lines and shows each line as a metric, a
 * pass row or a fail row, while UpdateProgress drives a percentage and then a final tick or cross.
 * If a line says the SIM is ready, ReadDynamicValuesAsync keeps polling the same characteristic
 * and shows each reply. Retry and restart write commands to that characteristic and stop the
 * polling through _isReading, _checkNumber lets an older check notice a newer one and quit, and
 * _dataReceived gates the back button.
 */
using Plugin.BLE.Abstractions.Contracts;
using System.Text;
using ZXing.Net.Maui;
using Plugin.BLE;


namespace SolreTor.View;

public partial class NetworkCheckPage : ContentPage
{
    /// <summary>
    /// One characteristic serves every exchange: the report read, the GET_RSSI polling, and the
    /// NETWORK_CHECK and RESTART writes.
    /// </summary>
    private readonly ICharacteristic _readCharacteristic;
    /// <summary>
    /// Keeps the polling loop alive; clearing it ends the loop at its next check.
    /// </summary>
    private bool _isReading = false;
    /// <summary>
    /// While false, OnBackButtonPressed blocks leaving the page. It turns true once report text
    /// arrives, or when the check's finally block runs.
    /// </summary>
    private bool _dataReceived = false;
    private int _currentProgress = 0;
    /// <summary>
    /// Number of non-empty report lines; it is the divisor for the per-line percentage.
    /// </summary>
    private int _totalSteps = 0;
    /// <summary>
    /// Any fail row sets this, and the final icon then becomes a cross instead of a tick.
    /// </summary>
    private bool _hasAnyFailures = false;
    private int _checkNumber = 0; // the running check's; Retry starts a newer one, and the older stops
    public NetworkCheckPage (ICharacteristic readCharacteristic)
	{
		// The check starts without being awaited, so the constructor returns while the 80-second
		// wait is still running.
		InitializeComponent();
        _readCharacteristic = readCharacteristic;
        PerformNetworkCheck();
    }
    /// <summary>
    /// This is async void, so nothing above can catch its errors; the outer catch turns any failure
    /// into a red row and a cross.
    /// </summary>
    private async void PerformNetworkCheck()
    {
        // The number is taken before the first await. Every later comparison asks whether a newer
        // check has started since then.
        var check = ++_checkNumber;
        try
        {

            // Reset so a retry starts with the back button blocked and no failure carried over
            // from the previous run.
            _dataReceived = false;
            _currentProgress = 0;
            _hasAnyFailures = false;


            // A value of 0 only sets the text. UpdateProgress leaves visibility alone at 0, so the
            // spinner set up below stays visible.
            UpdateProgress(0, false, false);
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            ProgressIcon.IsVisible = false;
            // Earlier results are removed before the waiting message is added.
            ResultContainer.Children.Clear();
            LiveDataFrame.IsVisible = false; // Hide live data section

            // This call runs directly rather than through MainThread, because it happens before
            // the first await, while still on the calling thread.
            AddInitialStatusMessage("Please wait... Checking network status.");

            await Task.Delay(TimeSpan.FromSeconds(80)); 
            // A retry during the wait has started a newer check; this one leaves the page to it.
            if (check != _checkNumber) return;

            int verificationTimeout = 20000;


            LoadingIndicator.IsRunning = true;
            LoadingIndicator.IsVisible = true;






            try
            {
                // The read is raced against a 20-second delay. Whichever finishes first decides
                // the branch.
                var readTask = _readCharacteristic.ReadAsync();
                var timeoutTask = Task.Delay(verificationTimeout);

                var completedTask = await Task.WhenAny(readTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    await DisplayAlert("Timeout", "Reading from the characteristic timed out.", "OK");
                    // The return still passes through the finally below, so the spinner stops and
                    // the back button is released.
                    _hasAnyFailures = true;
                    UpdateProgress(100, true, false);
                    return;
                }
                

                // readTask has already finished, so this await returns at once; if the read
                // failed, its exception is thrown here and the catch below handles it.
                var (readArray, readBytes) = await readTask;
                // ASCII decoding turns any byte above 127 into '?'.
                var receivedData = Encoding.ASCII.GetString(readArray);
                

                if (!string.IsNullOrEmpty(receivedData))
                {
                    _dataReceived = true;


                    // Lines containing these markers are shown as plain black metric text, with no
                    // icon and no effect on the result.
                    string[] noMarkKeywords = new[] { "PCellid:", "RSRP:", "RSRQ:", "RSSI:", "SNR:" };

                    // Splitting on both characters with RemoveEmptyEntries keeps CRLF from
                    // producing blank steps. If the text holds only line breaks, the loop is
                    // skipped and the check ends as a success.
                    var lines = receivedData.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    _totalSteps = lines.Length;


                    // Removes the waiting message before the report rows are added.
                    ResultContainer.Children.Clear();


                    bool hasSIMReady = false;

                    int processedLines = 0;
                    foreach (var line in lines)
                    {
                        var trimmedLine = line.Trim();
                        processedLines++;


                        // Progress is the share of lines processed so far, truncated. With 3 lines
                        // the steps are 33, 66, then 100.
                        int progressPercentage = (int)((processedLines / (double)_totalSteps) * 100);
                        UpdateProgress(progressPercentage, false, false);


                        // Paces the rows at 300 ms each; the check-number test after the delay
                        // stops an older check partway through its lines.
                        await Task.Delay(300);
                        if (check != _checkNumber) return;


                        // Tested before the failure list, so a metric line that contains "failed"
                        // still shows as black and does not count as a failure.
                        if (noMarkKeywords.Any(keyword => trimmedLine.Contains(keyword)))
                        {
                            AddResultToUI(trimmedLine, "#000000", true, isMetric: true);
                            continue;
                        }


                        // Checking SIM status
                        if (trimmedLine.Contains("SIM is ready."))
                        {
                            // A SIM-ready line sets the flag even if the same line also matches
                            // the failure list below.
                            hasSIMReady = true;
                        }


                        // Matching is case-sensitive substring search, which is why both
                        // capitalizations are listed.
                        if (trimmedLine.Contains("not available") ||
                            trimmedLine.Contains("Not Available") ||
                            trimmedLine.Contains("failed") ||
                            trimmedLine.Contains("Failed") ||
                            trimmedLine.Contains("No SIM card detected") ||
                            trimmedLine.Contains("requires PIN") ||
                            trimmedLine.Contains("requires PUK") ||
                            trimmedLine.Contains("Unknown SIM status") ||
                            trimmedLine.Contains("Signal quality is poor") ||
                            trimmedLine.Contains("Failed to query signal quality.") ||
                            trimmedLine.Contains("Signal quality measurement not available") ||
                            trimmedLine.Contains("Modem is not registered on the network.") ||
                            trimmedLine.Contains("Failed to Enter CMUX Mode!") ||
                            trimmedLine.Contains("Cellular initialization failed.")
                            || trimmedLine.Contains("Failed to query network registration status.")
                            )
                        {
                            AddResultToUI(trimmedLine, "#DC3545", false);
                            if (trimmedLine.Contains("Cellular initialization failed."))
                            {
                                // Only a later "SIM is ready." line can set the flag again, so
                                // line order decides whether live data starts.
                                hasSIMReady = false;
                            }
                            _hasAnyFailures = true;
                        }
                        else
                        {
                            AddResultToUI(trimmedLine, "#006E10", true);
                        }
                    }


                    // The tick appears only if no line matched the failure list.
                    UpdateProgress(100, true, !_hasAnyFailures);

                    // SIM is ready, initialize live data
                    if (hasSIMReady)
                    {
                        // The polling below is awaited, so this check's finally block runs only
                        // after polling stops.
                        LiveDataFrame.IsVisible = true;
                        // dynamic values reading from the device
                        await ReadDynamicValuesAsync();
                    }
                }
                else
                {
                    // An empty read ends the check as a failure with a single red row.
                    AddResultToUI("No response received from the device.", "#DC3545", false);
                    _hasAnyFailures = true;
                    UpdateProgress(100, true, false);
                }
            }
            catch (Exception ex)
            {
                _hasAnyFailures = true;
                UpdateProgress(100, true, false);
                AddResultToUI($"Error: {ex.Message}", "#DC3545", false);
            }
            finally
            {
                // This runs after every outcome, including a timeout, so the back button is
                // released once the check ends, unless a newer check has taken the page over.
                if (check == _checkNumber)
                {
                    // The finally block is skipped when a newer check owns the page, so it does
                    // not hide that check's spinner or release the back button early.
                    LoadingIndicator.IsRunning = false;
                    LoadingIndicator.IsVisible = false;
                    _dataReceived = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Catches errors outside the inner try, such as those from the setup steps or the
            // first wait.
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
            _hasAnyFailures = true;
            UpdateProgress(100, true, false);
            AddResultToUI($"Error: {ex.Message}", "#DC3545", false);
        }
    }

    private void UpdateProgress(int percentage, bool isComplete, bool isSuccess)
    {
        // Posted to the main thread, so calls made after an await still touch the controls safely;
        // the update runs later, not at the time of the call.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressPercentage.Text = $"{percentage}%";

            // A value of 100 without isComplete takes the branch below and shows the number
            // instead of an icon.
            if (isComplete && percentage == 100)
            {
                LoadingIndicator.IsVisible = false;
                ProgressIcon.IsVisible = true;
                ProgressPercentage.IsVisible = false;

                if (isSuccess)
                {
                    ProgressIcon.Text = "✓";
                    ProgressIcon.TextColor = Color.FromArgb("#39B84C");
                }
                else
                {
                    ProgressIcon.Text = "✗";
                    ProgressIcon.TextColor = Color.FromArgb("#DC3545");
                }
            }
            else if (percentage > 0)
            {
                // The percentage hidden by the last completed check is shown again here, at the
                // first nonzero step.
                LoadingIndicator.IsVisible = false;
                ProgressPercentage.IsVisible = true;
            }
        });
    }

    private void AddInitialStatusMessage(string message)
    {
        // Built the same way as the result rows, so the waiting message matches their look.
        var frame = new Frame
        {
            BackgroundColor = Colors.White,
            CornerRadius = 8,
            HasShadow = false,
            Padding = new Thickness(15, 10),
            Margin = new Thickness(0, 5)
        };

        var label = new Label
        {
            Text = message,
            TextColor = Colors.Black,
            FontFamily = "Poppins",
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap
        };

        frame.Content = label;
        ResultContainer.Children.Add(frame);
    }

    private void AddResultToUI(string message, string colorHex, bool isSuccess, bool isMetric = false)
    {
        // Report rows are added in call order, because each one is posted to the main thread in
        // turn.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var frame = new Frame
            {
                BackgroundColor = Colors.White,
                CornerRadius = 8,
                HasShadow = false,
                Padding = new Thickness(15, 12),
                Margin = new Thickness(0, 2)
            };

            // Metric rows are a single label in a slightly smaller font; other rows get an icon
            // column.
            if (isMetric)
            {
                var label = new Label
                {
                    Text = message,
                    TextColor = Color.FromArgb(colorHex),
                    FontFamily = "Poppins",
                    FontSize = 13,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                frame.Content = label;
            }
            else
            {
                // A fixed 25-unit column keeps the icons aligned, and the message takes the rest
                // of the width.
                var grid = new Grid
                {
                    ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 25 },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                    ColumnSpacing = 10
                };

                var icon = new Label
                {
                    Text = isSuccess ? "✓" : "✗",
                    TextColor = isSuccess ? Color.FromArgb("#39B84C") : Color.FromArgb("#DC3545"),
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                };

                var label = new Label
                {
                    Text = message,
                    TextColor = Color.FromArgb(colorHex),
                    FontFamily = "Poppins",
                    FontSize = 14,
                    LineBreakMode = LineBreakMode.WordWrap,
                    VerticalOptions = LayoutOptions.Center
                };

                Grid.SetColumn(icon, 0);
                Grid.SetColumn(label, 1);

                grid.Children.Add(icon);
                grid.Children.Add(label);

                frame.Content = grid;
            }

            ResultContainer.Children.Add(frame);
        });
    }
    /// <summary>
    /// This loop sends GET_RSSI, waits 3 seconds, then reads the reply from the same
    /// characteristic. It stops when _isReading is cleared, either by leaving the page, by a retry
    /// or by a restart, or on the first exception.
    /// </summary>
    private async Task ReadDynamicValuesAsync()
    {
        _isReading = true;
        while (_isReading)
        {
            try
            {
                // Hidden on every pass, because the calling check's finally block, which also
                // hides the spinner, waits for this loop to end.
                LoadingIndicator.IsRunning = false;
                LoadingIndicator.IsVisible = false;

                string writeData = "GET_RSSI";

                var write = Encoding.ASCII.GetBytes(writeData);

                await _readCharacteristic.WriteAsync(write);
                // Gives the device 3 seconds to prepare its reply before the read.
                await Task.Delay(TimeSpan.FromSeconds(3));
                if (!_isReading) break; // stopped meanwhile: the reply is no longer GET_RSSI's


                var (readArray, readBytes) = await _readCharacteristic.ReadAsync();
                
                // Data received
                if (readArray != null && readArray.Length > 0)
                {
                    var responseText = Encoding.ASCII.GetString(readArray);

                    // Update UI with metrics
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        RssLabel.Text = $"{responseText}";
                    });

                    // Debug output
                    Console.WriteLine($"Updated Response: {responseText}");
                }
                else
                {
                    // No data received
                    Console.WriteLine("No data received.");
                }
                

            }
            catch (Exception )
            {
                // Any write or read error ends polling without a message; the caller's finally
                // block then runs.
                break;
            }
        }
    }

    protected override bool OnBackButtonPressed()
    {
        if (!_dataReceived)
        {
            // The alert is posted, not awaited, because this override must return its answer at
            // once.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert("Please Wait", "Network check is in progress. Please wait...", "OK");
            });
            // Returning true consumes the back press, keeping the user on the page.
            return true;
        }
        return false;
    }


    private async void OnRetryClicked(object sender, EventArgs e)
    {
        // The live readings stop and the device is asked for a new report, as ConfigurePage does
        // before it opens this page.
        _isReading = false;
        try
        {
            // If the write fails, the old report stays on screen and no new check starts.
            await _readCharacteristic.WriteAsync(Encoding.ASCII.GetBytes("NETWORK_CHECK"));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to send network check command: " + ex.Message, "OK");
            return;
        }
        // Starts a new check number, so an older check still waiting or pacing its rows stops at
        // its next test.
        PerformNetworkCheck();
    }

    private async void restart(object sender, EventArgs e)
    {
        // Polling is stopped before RESTART is written. The loop ends after the wait it is in,
        // without reading.
        _isReading = false;
        var responseData = "RESTART";
        var cwrite = Encoding.ASCII.GetBytes(responseData);
        try
        {
            await _readCharacteristic.WriteAsync(cwrite);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to send restart command: " + ex.Message, "OK");
            return;
        }

        // Opens the Android Bluetooth settings screen, so this handler runs only on Android.
        var intent = new Android.Content.Intent(Android.Provider.Settings.ActionBluetoothSettings);
        Platform.CurrentActivity.StartActivity(intent);
        // Both stored values are removed before MainPage is pushed.
        Preferences.Remove("primaryKey");
        Preferences.Remove("Device");

        await Navigation.PushAsync(new MainPage());
        
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops polling when the page leaves view, including when restart pushes MainPage.
        _isReading =false;
    }
}
