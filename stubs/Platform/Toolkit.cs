// Working replacement for the parts of CommunityToolkit.Maui the app calls (the package is not
// served here): a Popup shown modally over the page until it closes.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Core
{
    public class PopupOptions
    {
        public static PopupOptions Empty { get; } = new();
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        internal readonly TaskCompletionSource<object> Closed = new();
        internal ContentPage Host;

        public void Close() => _ = CloseAsync();

        public async Task CloseAsync()
        {
            if (Host?.Navigation.ModalStack.Contains(Host) == true)
                await Host.Navigation.PopModalAsync();
            Closed.TrySetResult(null);
        }
    }

    public static class PopupExtensions
    {
        /// <summary>
        /// Unlike the toolkit, which overlays the popup on the page, this ignores the options and
        /// pushes the popup as a whole modal page; the task ends when the popup closes.
        /// </summary>
        public static async Task<object> ShowPopupAsync<T>(this Page page, T popup, Core.PopupOptions options = null) where T : Popup
        {
            popup.Host = new ContentPage { Content = popup };
            await page.Navigation.PushModalAsync(popup.Host);
            return await popup.Closed.Task;
        }

        public static void ShowPopup<T>(this Page page, T popup) where T : Popup => _ = page.ShowPopupAsync(popup);

        public static Task ClosePopupAsync(this Page page) =>
            page.Navigation.ModalStack.LastOrDefault() is ContentPage { Content: Popup popup } ? popup.CloseAsync() : Task.CompletedTask;
    }
}

namespace CommunityToolkit.Maui.Extensions
{
}
