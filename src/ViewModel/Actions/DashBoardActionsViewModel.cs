using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreTor.ViewModel.Actions
{
    /// <summary>The dashboard's send-command button: whether a command is on its way.</summary>
    public partial class DashBoardActionsViewModel : ObservableObject
    {
        public static DashBoardActionsViewModel Instance { get; } = new DashBoardActionsViewModel();

        [ObservableProperty]
        public partial bool IsSendingCommand { get; set; }
    }
}
