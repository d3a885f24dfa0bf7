using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SolreTor.View.Controls {
    
    
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute(@"View\ChartMenuModal.xaml")]
    public partial class ChartMenuModal : global::Microsoft.Maui.Controls.ContentPage {

        private object LoadPropertyItemTemplate()
        {
            var itemGrid = new Grid
            {
                Padding = new Thickness(8),
                HeightRequest = 44
            };
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var itemTap = new TapGestureRecognizer();
            itemTap.Tapped += OnPropertyItemTapped;
            itemGrid.GestureRecognizers.Add(itemTap);

            var selectedCheckBox = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(5)
            };
            selectedCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.TwoWay));
            Grid.SetColumn(selectedCheckBox, 0);
            selectedCheckBox.CheckedChanged += OnPropertyCheckboxChanged;

            var checkBoxStyle = new Style(typeof(CheckBox));
            checkBoxStyle.Setters.Add(new Setter { Property = CheckBox.ColorProperty, Value = Colors.DarkBlue });
            selectedCheckBox.Resources.Add(checkBoxStyle);
            itemGrid.Children.Add(selectedCheckBox);

            var nameLabel = new Label
            {
                FontSize = 14,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Colors.Black
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            Grid.SetColumn(nameLabel, 1);
            itemGrid.Children.Add(nameLabel);

            return itemGrid;
        }
    }
}
