/*
 * Shows a device's files five at a time and lets the user step through them page by page. Init
 * reads the stored DeviceId and fetches a page from App.RestService. It then works out the last
 * page index, and FileDataAsync copies the response items into the collection bound to fv. Back
 * and Next reuse the saved deviceId and overwrite the shared result field before calling
 * FileDataAsync again. Selecting a file requests an update URI for it and stores that URI in
 * preferences under "OTA_url".
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using SolreTor.Model;
namespace SolreTor.View;

public partial class FileList : ContentPage
{
    
    GetAllFiles result;

    public class filelist
    {
        public long Id { get; set; }
        public string? FileType { get; set; }
        public string? FileName { get; set; }
       
    }
    
    filelist selectedFile;
    
    ObservableCollection<filelist> fileList;
    long total_items, current_page, total_page;
    int deviceId;
    
    

    public FileList ()
	{
		InitializeComponent ();
		BindingContext = this;
		NavigationPage.SetHasNavigationBar (this, false);
		
		fileList = new ObservableCollection<filelist> ();
		
        // The list is bound once to this collection, so later loads clear and refill this same
        // instance rather than replacing it.
        fv.ItemsSource = fileList;
		Init (0);


	}
	async private void Init(long pageNumber)
	{
		try
		{
           
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("File List Page Called");
            IsBusy = true;
            deviceId = Convert.ToInt32(Preferences.Get("DeviceId", 0L));
            result = await App.RestService.GetAllFilesAsync(deviceId,pageNumber,5);
            total_items = result.result.TotalCount;
            current_page = pageNumber;
            // Gives the last zero-based page index. For example, 12 items gives 12/5 = 2 (pages 0
            // to 2), and 10 items gives 10/5-1 = 1.
            total_page = total_items % 5 == 0 ? total_items / 5 - 1 : total_items / 5;
            FileDataAsync();

        }
		catch (Exception ex)
		{
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(ex.Message.ToString());
            // Clears every stored preference, including DeviceId, before returning to the root
            // page.
            Preferences.Clear();
            await DisplayAlert("Error", result.Error.Message, "OK");
            await Navigation.PopToRootAsync();

        }
    }
	public ObservableCollection<filelist> Files
	{
        get
        {
            // Each read of Files rebuilds the collection from the current result.
            return FileDataAsync();
        }
    }

    private ObservableCollection<filelist> FileDataAsync()
    {
        try
        {
            
            fileList.Clear();
            
            foreach (var item in result.result.Items)
            {
                    fileList.Add(new filelist { Id = item.Id,
                        FileType = item.FileType.ToString(),
                        FileName = item.FileName.ToString(),
                      
                    });
            }
            IsBusy = false;
            return fileList;
            }
        catch (Exception ex)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(ex.Message.ToString());
            Console.WriteLine(ex);

            
            // On failure the list may be left partly filled, and IsBusy stays as it was.
            return null;
        }
       
    }
    
    async void fv_ItemSelected(object sender, SelectedItemChangedEventArgs e)
	{
        try
        {
            if (fv.SelectedItem == null)
                return;
            IsBusy = true;
            selectedFile = (fv.SelectedItem as filelist);


            // The date is built without zero padding, so month 5 and day 9 give "5/9/" followed by
            // the current year plus three.
            var year = DateTime.Now.Year + 3;
            string dateString = DateTime.Now.Month + "/" + DateTime.Now.Day + "/" + year;

            var OTA_url = await App.RestService.GetURIforUpdate(selectedFile.Id, dateString);
            IsBusy = false;
            await DisplayAlert("OTA detail", "OTA url Copied", "Ok");
            Preferences.Set("OTA_url", OTA_url);

        }
        catch
        {
            IsBusy= false;
            await DisplayAlert("File List", "Couldn't Load The OTA URL, Please Try Again", "OK");
        }
    }

    async void ImageButton_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopToRootAsync();
    }

    void Refresh_Clicked(object sender, EventArgs e)
	{
		IsBusy = true;
        fileList.Clear();
        Init(current_page);
    }

    async void Back_Clicked(object sender, EventArgs e)
	{
        // Steps back first and undoes the step if it went below zero, so current_page stays at 0
        // on the first page.
        current_page--; ;

        if (current_page < 0)
        {
            await DisplayAlert("Pagination Error", "Cannot Go back", "Ok");
            current_page++;
        }
        else
        {
             fileList.Clear();
            IsBusy=true;
            result = await App.RestService.GetAllFilesAsync(deviceId, current_page, 5);
            FileDataAsync();
        }
	}

    async void Next_Clicked(object sender, EventArgs e)
    {

        current_page++; ;
        
        // total_page itself is a valid page, so only values past it are rejected and rolled back.
        if(current_page > total_page)
        {
            await DisplayAlert("Pagination Error", "No more items", "Ok");
            current_page--;
        }
        else
        {
            IsBusy= true;
            fileList.Clear();
            result = await App.RestService.GetAllFilesAsync(deviceId,current_page, 5);
            FileDataAsync();
      
         }
        
       
    }
}
