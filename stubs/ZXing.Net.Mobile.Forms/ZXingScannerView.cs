// Stand-in for ZXing.Net.Mobile.Forms (not served): the scanner view with the members the UI uses.
// The camera is a device: the host hands the view the text a code would read as (RaiseScanResult).
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        /// <summary>The view that is scanning now, for the host that plays the camera.</summary>
        public static ZXingScannerView Current { get; private set; }

        public MobileBarcodeScanningOptions Options { get; set; } = new MobileBarcodeScanningOptions();

        public bool IsAnalyzing { get; set; } = true;

        public bool IsTorchOn { get; set; }

        public bool HasTorch { get; } = false;

        bool isScanning;

        public bool IsScanning
        {
            get => isScanning;
            set
            {
                isScanning = value;
                if (value)
                    Current = this;
                else if (Current == this)
                    Current = null;
            }
        }

        /// <summary>The camera read a code with this text.</summary>
        public void RaiseScanResult(string text)
        {
            if (IsScanning && IsAnalyzing)
                OnScanResult?.Invoke(new Result(text, null, null, BarcodeFormat.QR_CODE));
        }
    }
}
