/*
 * Declares the async callback type that hands the chosen chart settings (range, aggregation,
 * interval, telemetry type and property) back as strings.
 */
using CommunityToolkit.Maui.Views;
using Newtonsoft.Json;
using SolreTor.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.Amqp;
using Microsoft.Azure.Amqp.Encoding;

namespace SolreTor.View.Controls;

public partial class ChartMenuModal : ContentPage
{
	public delegate Task ChartSettingsAppliedCallback(string range, string aggregation,string interval, string telemetryType, string property);
}
