namespace SolreTor.ViewModel
{
    /// <summary>The real-time cycle: its cancellation source, replaced by each new cycle.</summary>
    public class RealTimeViewModel
    {
        public static RealTimeViewModel Instance { get; } = new RealTimeViewModel();

        public CancellationTokenSource RealTimeCancellationTokenSource { get; private set; }

        public void Initialize() => RealTimeCancellationTokenSource = new CancellationTokenSource();
    }
}
