/*
 * Constructs the modal page without arguments, building its content through InitializeComponent.
 */
using SolreTor.Services;
namespace SolreTor.View.Controls;

public partial class ChartMenuModal: ContentPage
{
	public ChartMenuModal()
	{
		InitializeComponent();
	}
}
