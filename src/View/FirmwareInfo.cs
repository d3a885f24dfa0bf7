/*
 * Shows firmware text in a label, first the stored "firmwareinfo" preference and then the text of
 * each FirmwareUpdatedMessage sent through the default weak-reference messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Storage;
using SolreTor.Model;

namespace SolreTor.View;

public partial class FirmwareInfo : ContentPage
{
    
    public FirmwareInfo()
    {
        InitializeComponent();
        LoadFirmwareInfo();
        // Registered after the preference load, so any later message overwrites the stored text.
        WeakReferenceMessenger.Default.Register<FirmwareInfo, FirmwareUpdatedMessage>(this, (page, message) => page.responseLabel.Text = message.FirmwareInfo);
    }
    
    private void LoadFirmwareInfo()
    {
        // load data from prefs
        var firmwareInfo = Preferences.Get("firmwareinfo", "No firmware info available");
        responseLabel.Text = firmwareInfo;
    }
}
