// Stand-in for ZXing.Net.MAUI's camera barcode reader (the package is not served here). There is
// no camera: once IsDetecting turns true, the view "sees" the code held in the environment
// variable SOLRETOR_QR_CODE (if set) and raises BarcodesDetected once, after the current UI work,
// as a camera frame would arrive.
using System;
using Microsoft.Maui.Controls;

namespace ZXing.Net.Maui
{
    public enum BarcodeFormat
    {
        QrCode,
    }

    public class BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; set; }
        public bool AutoRotate { get; set; }
        public bool Multiple { get; set; }
    }

    public class BarcodeResult
    {
        public string Value { get; init; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : Microsoft.Maui.Controls.View
    {
        public const string CodeVariable = "SOLRETOR_QR_CODE";

        public static readonly BindableProperty IsDetectingProperty = BindableProperty.Create(
            nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), false,
            propertyChanged: (view, _, detecting) => { if ((bool)detecting) ((CameraBarcodeReaderView)view).Look(); });

        public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

        public BarcodeReaderOptions Options { get; set; }

        public bool IsDetecting
        {
            get => (bool)GetValue(IsDetectingProperty);
            set => SetValue(IsDetectingProperty, value);
        }

        void Look()
        {
            var code = Environment.GetEnvironmentVariable(CodeVariable);
            if (string.IsNullOrEmpty(code))
                return;
            Dispatcher.Dispatch(() =>
            {
                if (IsDetecting)
                    BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(new[] { new BarcodeResult { Value = code } }));
            });
        }
    }
}
