/*
 * Shows one location as a card with a title, a subtitle and a Leaflet map, rendered in a web view
 * from an HTML template. Callers supply data through UpdateLocationData, SetMapLocation or
 * AddLocationMarker, and each stores coordinates and text in the fields. UpdateMap then rebuilds
 * the whole page from those fields plus the chosen map type. The four map-type buttons change only
 * the type and re-render, so the last coordinates and text are kept. Failures either replace the
 * map with an in-page error message, or are logged and shown in a popup with a per-call operation
 * ID.
 */
using System;
using System.Globalization;
using System.Net;
using System.Web;
using SolreTor.Model;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.Logging;

namespace SolreTor.View.Controls;

public partial class GpsLocationView : ContentView
{
	/// <summary>
	/// Coordinates start at 0,0, so a map-type button pressed before any location is set renders
	/// the map centred at 0,0 with empty popup text.
	/// </summary>
	private double currentLatitude;
	private double currentLongitude;
	/// <summary>
	/// The chosen type persists across location updates, so a new location is drawn with whichever
	/// type was last picked. Values other than the three named cases fall through to the roadmap
	/// tile layer in the template's switch.
	/// </summary>
	private string currentMapType = "roadmap";
	private string currentTitle = "";
	private string currentSubtitle = "";
	private readonly ILogger<GpsLocationView> logger;
	
	/// <summary>
	/// Composite format string for string.Format: {0} and {1} are latitude and longitude, {2} is
	/// the map type, and {3} and {4} are the encoded title and subtitle. Every doubled brace
	/// becomes a literal brace for the CSS, the JavaScript and the tile URL patterns, so a single
	/// brace added here would be read as a placeholder and make Format throw.
	/// </summary>
	private string htmlTemplate = @"
    <!DOCTYPE html>
    <html>
    <head>
        <meta name='viewport' content='width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no' />
        <link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css' />
        <style>
            body, html, #map {{ height: 100%; margin: 0; padding: 0; }}
        </style>
        <script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>
        <script>
            var map;
            var marker;
            var tileLayer;
            function initMap() {{
                var location = [{0}, {1}];
                
                map = L.map('map').setView(location, 15);
                
                // Set map type based on parameter
                updateMapType('{2}');
                
                // Add marker
                marker = L.marker(location).addTo(map)
                    .bindPopup('<b>{3}</b><br>{4}');
            }}
            
            function updateMapType(type) {{
                if (tileLayer) {{
                    map.removeLayer(tileLayer);
                }}
                switch(type) {{
                    case 'satellite':
                        tileLayer = L.tileLayer('https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{{z}}/{{y}}/{{x}}', {{
                            attribution: 'Tiles &copy; Esri'
                        }});
                        break;
                    case 'hybrid':
                        // Base satellite layer
                        tileLayer = L.tileLayer('https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{{z}}/{{y}}/{{x}}', {{
                            attribution: 'Tiles &copy; Esri'
                        }});
                        
                        var labelsLayer = L.tileLayer('https://{{s}}.basemaps.cartocdn.com/light_only_labels/{{z}}/{{x}}/{{y}}{{r}}.png', {{
                            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors &copy; <a href=""https://carto.com/attributions"">CARTO</a>',
                            subdomains: 'abcd',
                            maxZoom: 20
                        }});
    
                        tileLayer.addTo(map);
                        labelsLayer.addTo(map);
                        return; // Exit early since all layers are added
                    case 'terrain':
                        tileLayer = L.tileLayer('https://{{s}}.tile.opentopomap.org/{{z}}/{{x}}/{{y}}.png', {{
                            attribution: 'Map data: &copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""http://viewfinderpanoramas.org"">SRTM</a> | Map style: &copy; <a href=""https://opentopomap.org"">OpenTopoMap</a> (<a href=""https://creativecommons.org/licenses/by-sa/3.0/"">CC-BY-SA</a>)',
                            maxZoom: 17
                        }});
                        break;
                    case 'roadmap':
                    default:
                        tileLayer = L.tileLayer('https://{{s}}.tile.openstreetmap.org/{{z}}/{{x}}/{{y}}.png', {{
                            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors'
                        }});
                        break;
                }}
                tileLayer.addTo(map);
            }}
        </script>
    </head>
    <body onload='initMap()'>
        <div id='map'></div>
    </body>
    </html>";

	public GpsLocationView()
	{
		InitializeComponent();
		// The constructor takes no arguments, so the logger is pulled from the service container
		// through ServiceHelper instead of being injected.
		this.logger = ServiceHelper.GetService<ILogger<GpsLocationView>>();
	}

	public void UpdateLocationData(LocationDetails locationDetails)
	{
		// A fresh GUID per call ties the log line and the error popup in HandleError to this one
		// operation.
		var operation_id = Guid.NewGuid().ToString();
		try
		{
			// A null argument leaves the stored coordinates and text unchanged and shows only the
			// error card.
			if (locationDetails == null)
			{
				ShowError("Location details are unavailable.");
				return;
			}

			// Store title and subtitle
			this.currentTitle = locationDetails.Title ?? "";
			this.currentSubtitle = locationDetails.SubTitle ?? "";

			// Update title and subtitle
			TitleLabel.Text = currentTitle;
			SubTitleLabel.Text = currentSubtitle;

			// Update coordinates
			if (locationDetails.Location != null)
			{
				currentLatitude = locationDetails.Location.Latitude;
				currentLongitude = locationDetails.Location.Longitude;
				
				// Map failures are shown inside the card. The outer catch handles anything else,
				// such as a failure while setting the labels, with logging and a popup.
				try
				{
					UpdateMap();
				}
				catch (Exception ex)
				{
					ShowError($"Error displaying map data: {ex.Message}");
				}
			}
			else
			{
				// ShowError overwrites the title and subtitle just set, so the card shows "Error"
				// and this message instead.
				ShowError("Location data is missing or invalid.");
			}
		}
		catch (Exception ex)
		{
			HandleError(operation_id, ex);
		}
	}

	private void UpdateMap()
	{
		// The text goes into the popup's HTML inside a script string: encode it for both
		string escapedTitle = HttpUtility.JavaScriptStringEncode(WebUtility.HtmlEncode(currentTitle));
		string escapedSubtitle = HttpUtility.JavaScriptStringEncode(WebUtility.HtmlEncode(currentSubtitle));
		
		// Invariant culture keeps the decimal point, so the JavaScript array stays two numbers.
		// Under a culture that uses a comma, 52.5 and 13.4 would print as [52,5, 13,4], which is
		// four elements.
		string html = string.Format(CultureInfo.InvariantCulture, htmlTemplate, currentLatitude, currentLongitude, currentMapType, 
			escapedTitle, escapedSubtitle);
		// A new source reloads the whole page, so any pan or zoom the user made is lost and the
		// view returns to zoom 15 with the marker.
		LocationMap.Source = new HtmlWebViewSource { Html = html };
	}

	/// <summary>
	/// Only angle brackets in the message are escaped before it goes into the HTML, so exception
	/// text such as "&lt;null&gt;" is shown rather than read as a tag.
	/// </summary>
	private void ShowError(string message)
	{
		TitleLabel.Text = "Error";
		SubTitleLabel.Text = message;
		LocationMap.Source = new HtmlWebViewSource 
		{ 
			Html = $"<html><body style='display:flex;justify-content:center;align-items:center;height:100%;font-family:sans-serif;'>" +
				  $"<div style='text-align:center;color:#666;'>" +
				  $"<h3>Map Error</h3>" +
				  $"<p>{message.Replace("<", "&lt;").Replace(">", "&gt;")}</p></div></body></html>" 
		};
	}

	private void RoadMap_Clicked(object sender, EventArgs e)
	{
		var operation_id = Guid.NewGuid().ToString();
		try
		{
			// The type is stored before UpdateMap runs, so if rendering throws, the type stays
			// changed but the button colours are not updated.
			currentMapType = "roadmap";
			UpdateMap();
			// The chosen button gets the dark background and white text, and the other three are
			// reset to grey with black text. The other three handlers repeat this pattern for
			// their own button.
			RoadButton.BackgroundColor = Color.FromHex("#2E5984");
			RoadButton.TextColor = Colors.White;
			SatelliteButton.BackgroundColor = Color.FromHex("#DDDDDD");
			HybridButton.BackgroundColor = Color.FromHex("#DDDDDD");
			TerrainButton.BackgroundColor = Color.FromHex("#DDDDDD");
			SatelliteButton.TextColor = Colors.Black;
			HybridButton.TextColor = Colors.Black;
			TerrainButton.TextColor = Colors.Black;
		}
		catch(Exception ex)
		{
			HandleError(operation_id, ex);
		}
	}

	private void SatelliteMap_Clicked(object sender, EventArgs e)
	{
		var operation_id = Guid.NewGuid().ToString();
		try
		{
			currentMapType = "satellite";
			UpdateMap();
			RoadButton.BackgroundColor = Color.FromHex("#DDDDDD");
			SatelliteButton.BackgroundColor = Color.FromHex("#2E5984");
			SatelliteButton.TextColor = Colors.White;
			HybridButton.BackgroundColor = Color.FromHex("#DDDDDD");
			TerrainButton.BackgroundColor = Color.FromHex("#DDDDDD");
			RoadButton.TextColor = Colors.Black;
			HybridButton.TextColor = Colors.Black;
			TerrainButton.TextColor = Colors.Black;
		}
		catch(Exception ex)
		{
			HandleError(operation_id, ex);
		}
	}

	private void HybridMap_Clicked(object sender, EventArgs e)
	{
		var operation_id = Guid.NewGuid().ToString();
		try
		{
			currentMapType = "hybrid";
			UpdateMap();
			RoadButton.BackgroundColor = Color.FromHex("#DDDDDD");
			SatelliteButton.BackgroundColor = Color.FromHex("#DDDDDD");
			HybridButton.BackgroundColor = Color.FromHex("#2E5984");
			HybridButton.TextColor = Colors.White;
			TerrainButton.BackgroundColor = Color.FromHex("#DDDDDD");
			RoadButton.TextColor = Colors.Black;
			SatelliteButton.TextColor = Colors.Black;
			TerrainButton.TextColor = Colors.Black;
		}
		catch(Exception ex)
		{
			HandleError(operation_id, ex);
		}
	}

	private void TerrainMap_Clicked(object sender, EventArgs e)
	{
		var operation_id = Guid.NewGuid().ToString();
		try
		{
			currentMapType = "terrain";
			UpdateMap();
			RoadButton.BackgroundColor = Color.FromHex("#DDDDDD");
			SatelliteButton.BackgroundColor = Color.FromHex("#DDDDDD");
			HybridButton.BackgroundColor = Color.FromHex("#DDDDDD");
			TerrainButton.BackgroundColor = Color.FromHex("#2E5984");
			TerrainButton.TextColor = Colors.White;
			RoadButton.TextColor = Colors.Black;
			SatelliteButton.TextColor = Colors.Black;
			HybridButton.TextColor = Colors.Black;
		}
		catch (Exception ex)
		{
			HandleError(operation_id, ex);
		}
	}
	/// <summary>
	/// Logs the message with the operation ID and shows the same text in an error popup over the
	/// app's main page.
	/// </summary>
	private void HandleError(string operation_id, Exception ex)
	{
		this.logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
		var operationsPopup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
		// The popup task is discarded rather than awaited, so this method returns at once and the
		// click handlers stay synchronous.
		_ = Application.Current.MainPage.ShowPopupAsync(operationsPopup);
	}

	/// <summary>The map's markers (the last one is drawn) and its other elements.</summary>
	public MapItems Map { get; } = new MapItems();

	/// <summary>
	/// Pins grows by one on each AddLocationMarker call, and nothing in this class removes entries.
	/// </summary>
	public class MapItems
	{
		public List<LocationDetails> Pins { get; } = new List<LocationDetails>();
		public List<object> MapElements { get; } = new List<object>();
	}

	/// <summary>Centres the map on the coordinates.</summary>
	public void SetMapLocation(double? latitude, double? longitude)
	{
		// Both arguments must have values, because Value on a null coordinate throws
		// InvalidOperationException before anything changes. The title, subtitle and map type from
		// earlier calls are reused.
		currentLatitude = latitude.Value;
		currentLongitude = longitude.Value;
		UpdateMap();
	}

	/// <summary>Puts a marker with its label at the coordinates and titles the card with the label.</summary>
	public void AddLocationMarker(double? latitude, double? longitude, string label)
	{
		// A null coordinate throws here, before the pin is recorded or the title changes. The
		// subtitle is kept from earlier calls.
		Map.Pins.Add(new LocationDetails { Title = label, Location = new GeoPoint { Latitude = latitude.Value, Longitude = longitude.Value } });
		currentTitle = label ?? "";
		TitleLabel.Text = currentTitle;
		// Called last so that the re-rendered popup already shows the new label.
		SetMapLocation(latitude, longitude);
	}
}
