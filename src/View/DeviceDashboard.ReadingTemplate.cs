/*
 * Builds the tile for one reading on the device dashboard: a bold value with its unit beside it,
 * and a smaller name centred underneath, all inside a rounded grey frame. The template produced
 * here creates a fresh tile for each item, and the tile's labels read `Value`, `Unit` and `Name`
 * from that item through bindings.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SolreTor.View
{
	public partial class DeviceDashboard : global::Microsoft.Maui.Controls.ContentPage {

		private static readonly Color ReadingTextColor = Color.FromArgb("#004377");

		private static DataTemplate CreateReadingTemplate()
		{
			// The factory form runs `CreateReadingTile` once per realised item, so no two items
			// share controls.
			return new DataTemplate(CreateReadingTile);
		}

		private static object CreateReadingTile()
		{
			var valueLabel = new Label
			{
				TextColor = ReadingTextColor,
				FontSize = 20d,
				FontAttributes = FontAttributes.Bold
			};
			valueLabel.SetBinding(Label.TextProperty, "Value");

			var unitLabel = new Label
			{
				TextColor = ReadingTextColor,
				FontSize = 16d,
				VerticalOptions = LayoutOptions.End,
				Margin = new Thickness(0d, 0d, 0d, 2d)
			};
			unitLabel.SetBinding(Label.TextProperty, "Unit");

			var nameLabel = new Label
			{
				TextColor = Colors.Black,
				FontSize = 12d,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center
			};
			nameLabel.SetBinding(Label.TextProperty, "Name");

			var valueRow = new HorizontalStackLayout
			{
				Spacing = 3d,
				HorizontalOptions = LayoutOptions.Center
			};
			valueRow.Children.Add(valueLabel);
			valueRow.Children.Add(unitLabel);

			var content = new VerticalStackLayout
			{
				Spacing = 5d,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			content.Children.Add(valueRow);
			content.Children.Add(nameLabel);

			// The height is fixed at 70, so all tiles match; with 10 padding on each side, the
			// content has 50 units of height.
			return new Frame
			{
				BackgroundColor = Color.FromArgb("#F5F5F5"),
				BorderColor = Color.FromArgb("#D3D3D3"),
				CornerRadius = 10f,
				Padding = new Thickness(10d),
				HasShadow = false,
				HeightRequest = 70d,
				Content = content
			};
		}
	}
}
