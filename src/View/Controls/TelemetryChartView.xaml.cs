/*
 * Draws telemetry readings as a line, area or bar chart by placing BoxView, Label and GraphicsView
 * children at computed translations inside ChartContainer. New data comes in through UpdateData
 * (or the ChartData setter), which stores the collection, syncs the per-property colour map and
 * legend, and then calls UpdateChartDisplay. UpdateChartDisplay picks one of three draw routines
 * by the _currentChartType string, which the three chart buttons set. Each routine clears the
 * container and groups points by PropertyName. It then snaps the value range to multiples of
 * GridLineCount, maps each timestamp to x by its index among the distinct timestamps and each
 * value to an inverted y, and adds axes, labels and the legend. The telemetryColors map is shared
 * state that keeps one random colour per property across redraws, and every resize triggers a full
 * redraw because all positions come from ChartContainer's size.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using SolreTor.View.Models;
using System.Timers;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using SolreTor.Pages;

namespace SolreTor.View.Controls
{
    public partial class TelemetryChartView : ContentView
    {
        public event EventHandler ChartMenuRequested;
        public string KeyValue { get; set; }
        /// <summary>
        /// Passed to ChartMenuModal when the menu button is clicked; the drawing code does not read
        /// it.
        /// </summary>
        public DeviceListModel Device { get; set; }
        /// <summary>
        /// The source for every draw routine, which re-reads it on each redraw; UpdateData replaces
        /// the instance instead of editing it, and ChartData's getter returns this same instance.
        /// </summary>
        public ObservableCollection<TelemetryDataPoint> TelemetryData { get; set; } = new ObservableCollection<TelemetryDataPoint>();
        /// <summary>The points charted; setting them redraws the chart.</summary>
        public ObservableCollection<TelemetryDataPoint> ChartData { get => TelemetryData; set => UpdateData(value); }

        /// <summary>
        /// Chooses the draw routine in UpdateChartDisplay and the highlighted button; only "line",
        /// "area" and "bar" match a case, and any other value leaves just the grid and all three
        /// buttons unhighlighted.
        /// </summary>
        private string _currentChartType = "line";
        private double _zoomLevel = 1.0;
        private double _scrollPosition = 0;
        /// <summary>
        /// One colour per property name. GetTelemetryColor and SynchronizeTelemetryColors fill it,
        /// SynchronizeTelemetryColors prunes it, and UpdateData clears it on empty input;
        /// UpdateLegend enumerates it, so the legend shows exactly these entries.
        /// </summary>
        private Dictionary<string, Color> telemetryColors = new Dictionary<string, Color>();
        private Color lastColor = Colors.Transparent;
        /// <summary>
        /// Serves twice: as the number of bands in DrawGridLines (five interior lines at sixths of
        /// the height), and as the step that all three charts round their y-axis bounds to.
        /// </summary>
        private const int GridLineCount = 6;
        private readonly ILogger<TelemetryChartView> logger;
        /// <summary>
        /// Read once per instance when the control is created; Preferences.Get returns the given
        /// empty string when the key has not been stored.
        /// </summary>
        private string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);

        public TelemetryChartView()
        {
            // InitializeComponent must come first because the following calls touch the XAML-named
            // buttons and containers. With no data yet, UpdateChartDisplay returns after clearing,
            // so construction leaves only grid lines; real charts appear after UpdateData or a
            // size allocation.
            InitializeComponent();
            UpdateChartTypeSelection();
            InitializeChart();
        }

        /// <summary>
        /// Draws the background grid and then runs the normal display path; it is called only from
        /// the constructor.
        /// </summary>
        private void InitializeChart()
        {
            DrawGridLines();
            UpdateChartDisplay();
        }

        /// <summary>
        /// Returns the cached colour for a property and creates one on the first request. Each
        /// channel is drawn from 100 to 255, so no channel is darker than 100. Creating a colour
        /// also rebuilds the legend at once. On an exception it logs and returns gray, so the
        /// calling draw loop continues with that colour.
        /// </summary>
        private Color GetTelemetryColor(string propertyName)
        {
            // The id exists only to tie the console and log lines of a failure together in
            // HandleError.
            string operationId = Guid.NewGuid().ToString();

            try
            {
                if (!telemetryColors.ContainsKey(propertyName))
                {
                    Random random = new Random();
                    Color color = Color.FromRgb(
                        (byte)random.Next(100, 256),
                        (byte)random.Next(100, 256),
                        (byte)random.Next(100, 256));

                    // Stored before the legend rebuild so the new entry is included in it.
                    telemetryColors[propertyName] = color;

                    // إعادة رسم المفتاح
                    UpdateLegend();
                }

                return telemetryColors[propertyName];
            }
            catch (Exception ex)
            {
                HandleError(operationId, ex);
                return Colors.Gray;
            }
        }

        private void DrawGridLines()
        {
            string operationId = Guid.NewGuid().ToString();

            try
            {
                // Every BoxView is removed, not only earlier grid lines, so any bars, markers or
                // axes already in the container go as well; ToList copies the selection so the
                // collection is not changed while it is being enumerated.
                foreach (var child in ChartContainer.Children.Where(c => c is BoxView).ToList())
                {
                    ChartContainer.Children.Remove(child);
                }

                // إعادة رسم خطوط الشبكة
                for (int i = 1; i < GridLineCount; i++)
                {
                    // i runs 1 to 5, so the lines fall at sixths of the height: with Height 300,
                    // yPos is 50, 100, 150, 200 and 250. The position is set through the top
                    // margin, not through translation.
                    var yPos = i * (ChartContainer.Height / GridLineCount);
                    var horizontalLine = new BoxView
                    {
                        HeightRequest = 1,
                        BackgroundColor = Color.FromArgb("#E0E0E0"),
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Start,
                        Margin = new Thickness(30, yPos, 10, 0)
                    };
                    ChartContainer.Children.Add(horizontalLine);
                }

                // رسم خطوط الشبكة العمودية
                int verticalLines = 24; // 24 ساعة
                // 24 lines split the width into 25 equal gaps: with Width 500 the gap is 20,
                // giving xPos 20 to 480, and the left margin moves each line a further 30 to the
                // right.
                for (int i = 0; i < verticalLines; i++)
                {
                    var xPos = (i + 1) * (ChartContainer.Width / (verticalLines + 1));
                    var verticalLine = new BoxView
                    {
                        WidthRequest = 1,
                        BackgroundColor = Color.FromArgb("#E0E0E0"),
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Fill,
                        Margin = new Thickness(xPos + 30, 10, 0, 30)
                    };
                    ChartContainer.Children.Add(verticalLine);
                }
            }
            catch (Exception ex)
            {
                HandleError(operationId, ex);
            }
        }

        /// <summary>
        /// Rebuilds the legend from nothing out of telemetryColors, starting a new horizontal row
        /// after every six entries; it is called after each draw and whenever a colour is added or
        /// the map is synced.
        /// </summary>
        private void UpdateLegend()
        {
            // Clear existing legend items
            LegendContainer.Children.Clear();

            // Get all telemetry properties
            var properties = telemetryColors.ToList();

            // Determine how many items per row (e.g., 6 items per row)
            int itemsPerRow = 6;
            // Ceiling division: 13 entries give 3 rows holding 6, 6 and 1; an empty map gives 0
            // rows and an empty legend.
            int totalRows = (int)Math.Ceiling(properties.Count / (double)itemsPerRow);

            // Create rows of legend items
            for (int row = 0; row < totalRows; row++)
            {
                var rowLayout = new HorizontalStackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Spacing = 10,
                    Margin = new Thickness(0, 0, 0, 5)
                };

                // Calculate how many items to add in this row
                int startIndex = row * itemsPerRow;
                // Min keeps the last row short instead of indexing past the end: with 13 entries,
                // row 2 covers indexes 12 to 12.
                int endIndex = Math.Min(startIndex + itemsPerRow, properties.Count);

                // Add items to the row
                for (int i = startIndex; i < endIndex; i++)
                {
                    var property = properties[i];

                    // Create a legend item with color and text
                    var legendItem = new HorizontalStackLayout
                    {
                        Spacing = 5
                    };

                    // Color square
                    legendItem.Children.Add(new BoxView
                    {
                        Color = property.Value,
                        WidthRequest = 15,
                        HeightRequest = 15,
                        CornerRadius = 3,
                        Margin = new Thickness(5, 0, 5, 0)
                    });

                    // Text
                    legendItem.Children.Add(new Label
                    {
                        Text = property.Key,
                        TextColor = Colors.Black,
                        FontSize = 12
                    });

                    rowLayout.Children.Add(legendItem);
                }

                LegendContainer.Children.Add(rowLayout);
            }
        }
        /// <summary>
        /// Labels only a subset of a series' points to limit clutter. A point is a candidate only
        /// when its absolute value exceeds 5% of the axis range, measured from zero and not from
        /// yAxisMin. A candidate gets a label when it differs from the point before it by at least
        /// 0.5 or is the last point. The point before it is also labelled when points were skipped
        /// since the last labelled change.
        /// </summary>
        private void AddOptimizedValueLabels(List<Point> points, List<double> values, Color color, double yAxisMin, double yAxisMax)
        {
            // Lists of different lengths or empty lists return with no labels, which also protects
            // the values[0] read below.
            if (points.Count != values.Count || points.Count == 0)
                return;

            // تحديد مجموعة أقل من النقاط المهمة لعرض التسميات
            List<int> significantPoints = new List<int>();

            // إضافة النقطة الأولى إذا كانت قيمتها مهمة
            double range = yAxisMax - yAxisMin;
            // Example: an axis of 0 to 18 gives range 18 and a threshold of 0.9, so a first value
            // of 0.5 gets no label and 2 does.
            if (Math.Abs(values[0]) > range * 0.05)
            {
                significantPoints.Add(0);
            }

            // إضافة النقاط المهمة (القمم والوديان والتغييرات الكبيرة)
            int lastSignificantIndex = 0;

            // Trace with range 18 and values 0.5, 2, 2.2, 5. Index 1 changes by 1.5 and is
            // labelled. Index 2 changes by only 0.2 and is skipped for now. Index 3 changes by
            // 2.8, so index 2 is added as the point before it and index 3 is added too. Labels end
            // up at indexes 1, 2 and 3.
            for (int i = 1; i < values.Count; i++)
            {
                if (Math.Abs(values[i]) > range * 0.05) // تجاوز الحد الأدنى من الأهمية
                {
                    bool isSignificantChange = Math.Abs(values[i] - values[i - 1]) >= 0.5; // تغيير كبير
                    bool isLastPoint = i == values.Count - 1; // آخر نقطة

                    // إضافة مؤشر إذا كان هناك عدد كافٍ من النقاط المهملة
                    if ((isSignificantChange || isLastPoint) && lastSignificantIndex < i - 1 && lastSignificantIndex != 0)
                    {
                        // lastSignificantIndex starts at 0 and this test needs it to be non-zero,
                        // so this back-fill can only happen after some later point has been
                        // labelled as a change.
                        significantPoints.Add(i - 1); // إضافة النقطة السابقة
                    }

                    if (isSignificantChange)
                    {
                        significantPoints.Add(i);
                        // Updated only for changes, not for the last point; each index is added at
                        // most once and the list stays in ascending order.
                        lastSignificantIndex = i;
                    }
                    else if (isLastPoint)
                    {
                        // التأكد من إضافة آخر نقطة
                        significantPoints.Add(i);
                    }
                }
            }
            // عرض التسميات للنقاط المهمة
            foreach (int i in significantPoints)
            {
                // The offsets of -10 and -15 put the text above and slightly left of the marker
                // centre; the label uses gray rather than the series colour.
                var label = new Label
                {
                    Text = values[i].ToString("0.0"),
                    TextColor = Colors.Gray,
                    FontSize = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    TranslationX = points[i].X - 10,
                    TranslationY = points[i].Y - 15
                };
                ChartContainer.Children.Add(label);
            }
        }

        /// <summary>
        /// Draws each property as 6-pixel dots joined by rotated 2-pixel BoxView segments. It stops
        /// with a centred message when there is no data, no named points or no numeric values.
        /// Otherwise it computes the axis range, draws the axes, draws each series, and then adds
        /// the axis labels and the legend. An exception is logged and leaves whatever was already
        /// added.
        /// </summary>
        private void DrawLineChart()
        {
            string operationId = Guid.NewGuid().ToString();

            try
            {
                Console.WriteLine($"Drawing line chart with {TelemetryData.Count} points");

                // مسح المحتوى الحالي
                ChartContainer.Children.Clear();
                // The time labels live in a separate container, so they are cleared here as well
                // as in AddXAxisLabels.
                TimeLabelsContainer.Children.Clear();

                // التحقق من وجود بيانات
                if (TelemetryData == null || !TelemetryData.Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No telemetry data available",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // تجميع البيانات حسب نوع الخاصية
                var groupedData = TelemetryData
                    .Where(p => !string.IsNullOrEmpty(p.PropertyName))
                    .GroupBy(p => p.PropertyName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderBy(p => p.Timestamp).ToList()
                    );

                // Points with a null or empty PropertyName are dropped by the grouping, so data
                // made only of unnamed points ends at this message.
                if (!groupedData.Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No valid telemetry data points",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // فلترة البيانات لإزالة القيم غير الصالحة
                var filteredData = groupedData.ToDictionary(
                    g => g.Key,
                    g => g.Value.Where(p => !double.IsNaN(p.Value)).ToList()
                );

                // Reached when every named point is NaN; min and max below would otherwise have
                // nothing to work on.
                if (!filteredData.SelectMany(g => g.Value).Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No valid numeric data points",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // تحديد القيم الدنيا والقصوى مع هامش
                double minValue = filteredData.SelectMany(g => g.Value).Min(p => p.Value);
                // NaN points are excluded here, so one bad reading does not turn the axis bounds
                // into NaN.
                double maxValue = filteredData.SelectMany(g => g.Value).Max(p => p.Value);

                // تقريب للعدد الصحيح لتحسين تسميات المحور
                double yAxisMin = Math.Floor(minValue / GridLineCount) * GridLineCount;
                // Both bounds snap outward to multiples of GridLineCount (6). For values 3.2 to
                // 17.5 the axis runs 0 to 18. If every value is a multiple of 6 and all are equal,
                // say all 12, min and max both stay 12; the axis then runs 12 to 18, so the later
                // division by (yAxisMax - yAxisMin) never divides by zero.
                double yAxisMax = Math.Ceiling(maxValue / GridLineCount) * GridLineCount;
                if (yAxisMax == yAxisMin) yAxisMax += GridLineCount;

                // تحديد الوقت الدنيا والقصوى
                var allTimestamps = TelemetryData.Select(p => p.Timestamp).Distinct().OrderBy(t => t).ToList();
                // The timestamps come from all of TelemetryData, including unnamed and NaN points,
                // so those still take x slots and can widen the time span.
                DateTime minTime = allTimestamps.First();
                DateTime maxTime = allTimestamps.Last();

                // The data area runs from x = 20 to Width - 20 and from y = 0 (yAxisMax) down to
                // containerHeight (yAxisMin); every draw routine uses the same margins.
                double containerWidth = ChartContainer.Width - 40;  // 40 للهوامش
                double containerHeight = ChartContainer.Height - 20; // 20 للهوامش

                // رسم خطوط المحاور والشبكة
                DrawYAxisGridLines(yAxisMin, yAxisMax, containerWidth, containerHeight);
                // The grid is added before the series, so the dots and lines come later in the
                // child list than the grid.
                DrawXAxisGridLines(minTime, maxTime, containerWidth, containerHeight);

                // رسم البيانات لكل خاصية
                foreach (var kvp in groupedData)
                {
                    string propertyName = kvp.Key;
                    Console.WriteLine($"Processing property: {propertyName}");

                    // These lists come from groupedData, not filteredData, so NaN points still
                    // arrive here; the loop skips them and breaks the line at them.
                    var points = kvp.Value;
                    // Colours were usually synced already in UpdateData, so this normally reads
                    // the map without rebuilding the legend.
                    Color color = GetTelemetryColor(propertyName);
                    Console.WriteLine($"Property color: {color}");

                    // حساب المواقع
                    Point? lastPoint = null;
                    List<Point> dataPoints = new List<Point>();
                    List<double> dataValues = new List<double>();

                    // Points are in timestamp order, so each segment joins a point to the valid
                    // point just before it in time.
                    for (int i = 0; i < points.Count; i++)
                    {
                        Console.WriteLine($"Point value: {points[i].Value}, IsNaN: {double.IsNaN(points[i].Value)}");
                        var point = points[i];
                        // A NaN clears lastPoint, so the next valid point starts a new run with no
                        // connecting segment.
                        if (double.IsNaN(point.Value))
                        {
                            lastPoint = null;
                            continue;
                        }

                        // حساب الموقع على محور X
                        double x = 20 + (allTimestamps.IndexOf(point.Timestamp) * containerWidth / Math.Max(allTimestamps.Count - 1, 1));

                        // حساب الموقع على محور Y (معكوس)
                        double y = containerHeight - ((point.Value - yAxisMin) / (yAxisMax - yAxisMin) * containerHeight);
                        // x is the timestamp's index times an even step: with 5 distinct
                        // timestamps and containerWidth 400 the step is 100, giving 20, 120 up to
                        // 420, and a single timestamp sits at 20. y is inverted: on an axis of 0
                        // to 18 with containerHeight 270, a value of 9 maps to 135.
                        dataPoints.Add(new Point(x, y));
                        dataValues.Add(point.Value);

                        // Despite the name, this is true whenever any later point in the series is
                        // non-NaN. The connecting line does not depend on it: NaN points were
                        // already skipped and reset lastPoint, so each valid point is joined to
                        // the valid point just before it, the final point included.
                        bool isPeakOrValley = false;

                        // تحقق من النقاط التالية
                        for (int j = i + 1; j < points.Count; j++)
                        {
                            if (!double.IsNaN(points[j].Value))
                            {
                                isPeakOrValley = true; // وجدنا قيمة صالحة بعدها
                                break;
                            }
                        }

                        // رسم نقطة على الرسم البياني
                        var dot = new BoxView
                        {
                            Color = color,
                            WidthRequest = 6,
                            HeightRequest = 6,
                            CornerRadius = 3,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Start,
                            TranslationX = x - 3,
                            TranslationY = y - 3
                        };
                        // The translation offsets of -3 centre the 6-pixel marker on (x, y).
                        Console.WriteLine($"Adding marker at X: {dot.TranslationX}, Y: {dot.TranslationY}");
                        ChartContainer.Children.Add(dot);
                        Console.WriteLine($"Marker added to container. Children count: {ChartContainer.Children.Count}");

                        // رسم خط بين النقاط
                        if (lastPoint.HasValue)
                        {
                            // حساب المسافة والزاوية بين النقطتين
                            double distance = Math.Sqrt(Math.Pow(x - lastPoint.Value.X, 2) +
                                                     Math.Pow(y - lastPoint.Value.Y, 2));
                            // Atan2 gives the slope in degrees, and AnchorX 0 makes the bar rotate
                            // about its left edge, which the translation puts at the previous
                            // point. From (20,140) to (120,40) the distance is about 141.4 and the
                            // angle -45, so the bar tilts up to the right.
                            double angle = Math.Atan2(y - lastPoint.Value.Y,
                                                     x - lastPoint.Value.X) * 180 / Math.PI;

                            // رسم خط باستخدام BoxView
                            var line = new BoxView
                            {
                                Color = color,
                                WidthRequest = distance,
                                HeightRequest = 2,
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Start,
                                TranslationX = lastPoint.Value.X,
                                TranslationY = lastPoint.Value.Y,
                                Rotation = angle,
                                AnchorX = 0, // نقطة التدوير من اليسار
                                AnchorY = 0.5 // نقطة التدوير من المنتصف عموديًا
                            };
                            ChartContainer.Children.Add(line);
                        }

                        // Set after the segment is drawn so the next valid point connects back to
                        // this one.
                        lastPoint = new Point(x, y);
                    }

                    // إضافة تسميات القيم على النقاط
                    if (dataPoints.Count > 0)
                    {
                        // The labels are added after the series' dots and lines, so they come
                        // later in the child list.
                        AddOptimizedValueLabels(dataPoints, dataValues, color, yAxisMin, yAxisMax);
                    }
                }

                // إضافة تسميات محور Y
                AddYAxisLabels(yAxisMin, yAxisMax);

                // إضافة تسميات محور X
                AddXAxisLabels(minTime, maxTime);

                // Rebuilt after drawing so it shows any colour created during this pass.
                UpdateLegend();
            }
            catch (Exception ex)
            {
                HandleError(operationId, ex);
            }
        }
        /// <summary>
        /// Follows the same pipeline as DrawLineChart with three differences. The axis always
        /// includes zero, each series is cut into segments at NaN values and at gaps in x, and each
        /// segment of two or more points gets lines, labels and a translucent polygon filled down
        /// to the zero line.
        /// </summary>
        private void DrawAreaChart()
        {
            string operationId = Guid.NewGuid().ToString();

            try
            {
                // مسح المحتوى الحالي
                ChartContainer.Children.Clear();
                TimeLabelsContainer.Children.Clear();

                // التحقق من وجود بيانات
                if (TelemetryData == null || !TelemetryData.Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No telemetry data available",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // تجميع البيانات حسب نوع الخاصية
                var groupedData = TelemetryData
                    .Where(p => !string.IsNullOrEmpty(p.PropertyName))
                    .GroupBy(p => p.PropertyName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderBy(p => p.Timestamp).ToList()
                    );

                if (!groupedData.Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No valid telemetry data points",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // فلترة البيانات لإزالة القيم غير الصالحة
                var filteredData = groupedData.ToDictionary(
                    g => g.Key,
                    g => g.Value.Where(p => !double.IsNaN(p.Value)).ToList()
                );

                if (!filteredData.SelectMany(g => g.Value).Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No valid numeric data points",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // تحديد القيم الدنيا والقصوى مع هامش
                double minValue = filteredData.SelectMany(g => g.Value).Min(p => p.Value);
                double maxValue = filteredData.SelectMany(g => g.Value).Max(p => p.Value);

                // للمخطط المساحي، نبدأ دائماً من الصفر على الأقل للحصول على مساحة صحيحة
                if (minValue > 0) minValue = 0;
                // Together with the line above, this keeps zero inside the value range so the fill
                // has a baseline.
                if (maxValue < 0) maxValue = 0; // للتعامل مع القيم السالبة الكبيرة

                // تقريب للعدد الصحيح لتحسين تسميات المحور
                double yAxisMin = Math.Floor(minValue / GridLineCount) * GridLineCount;
                // Examples: values 3 to 17 give an axis of 0 to 18; values -8 to -2 give -12 to 0,
                // because floor(-8/6) is -2.
                double yAxisMax = Math.Ceiling(maxValue / GridLineCount) * GridLineCount;
                if (yAxisMax == yAxisMin) yAxisMax += GridLineCount; // all readings zero

                // تحديد الوقت الدنيا والقصوى
                var allTimestamps = TelemetryData.Select(p => p.Timestamp).Distinct().OrderBy(t => t).ToList();
                DateTime minTime = allTimestamps.First();
                DateTime maxTime = allTimestamps.Last();

                double containerWidth = ChartContainer.Width - 40;  // 40 للهوامش
                double containerHeight = ChartContainer.Height - 20; // 20 للهوامش

                // حساب موضع خط الصفر إذا كان داخل النطاق
                double zeroLineY = containerHeight - ((0 - yAxisMin) / (yAxisMax - yAxisMin) * containerHeight);
                // zeroLineY is always computed because the fill uses it as its base, and with zero
                // forced into range it lies between 0 and containerHeight. For example, an axis of
                // -12 to 6 with height 270 gives 90. The gray line is drawn only when zero lies
                // strictly between the bounds.
                if (yAxisMin < 0 && yAxisMax > 0)
                {
                    var zeroLine = new BoxView
                    {
                        Color = Colors.Gray,
                        HeightRequest = 1,
                        WidthRequest = containerWidth,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Start,
                        TranslationX = 20,
                        TranslationY = zeroLineY
                    };
                    ChartContainer.Children.Add(zeroLine);
                }

                // رسم خطوط المحاور والشبكة
                DrawYAxisGridLines(yAxisMin, yAxisMax, containerWidth, containerHeight);
                DrawXAxisGridLines(minTime, maxTime, containerWidth, containerHeight);

                // رسم البيانات لكل خاصية
                foreach (var kvp in groupedData)
                {
                    string propertyName = kvp.Key;
                    var points = kvp.Value.OrderBy(p => p.Timestamp).ToList();
                    Color color = GetTelemetryColor(propertyName);

                    // إنشاء لون شفاف للمنطقة المساحية
                    Color areaColor = color.WithAlpha(0.3f);


                    // These two lists run in parallel: entry k of validSegmentValues holds the
                    // values of the points in entry k of validSegments.
                    var validSegments = new List<List<Point>>();
                    var validSegmentValues = new List<List<double>>();
                    List<Point> currentSegment = null;
                    List<double> currentValues = null;
                    Point? lastDataPoint = null;

                    // فصل البيانات إلى مقاطع متصلة
                    foreach (var point in points)
                    {
                        // A NaN closes the open segment and clears lastDataPoint, so the next
                        // valid point always starts a new one.
                        if (double.IsNaN(point.Value))
                        {
                            // نقطة غير صالحة، إنهاء المقطع الحالي
                            if (currentSegment != null && currentSegment.Count > 0)
                            {
                                validSegments.Add(currentSegment);
                                validSegmentValues.Add(currentValues);
                                currentSegment = null;
                                currentValues = null;
                            }

                            lastDataPoint = null;
                            continue;
                        }

                        // حساب الإحداثيات
                        double x = 20 + (allTimestamps.IndexOf(point.Timestamp) * containerWidth / Math.Max(allTimestamps.Count - 1, 1));
                        double y = containerHeight - ((point.Value - yAxisMin) / (yAxisMax - yAxisMin) * containerHeight);

                        // إذا لم يكن لدينا مقطع حالي أو كان هناك فجوة كبيرة في الوقت
                        if (currentSegment == null || lastDataPoint == null ||
                            (lastDataPoint.HasValue &&
                             Math.Abs(x - lastDataPoint.Value.X) > (containerWidth / (allTimestamps.Count - 1) * 1.5)))
                        {
                            // إنهاء المقطع السابق إذا كان موجودًا
                            if (currentSegment != null && currentSegment.Count > 0)
                            {
                                // Reached when a segment begins: at the first valid point, after a
                                // NaN, or when x jumps by more than 1.5 timestamp steps. With 5
                                // timestamps over a width of 400 the step is 100, so two
                                // consecutive points of this series 200 apart split the area.
                                validSegments.Add(currentSegment);
                                validSegmentValues.Add(currentValues);
                            }

                            // إنشاء مقطع جديد
                            currentSegment = new List<Point>();
                            currentValues = new List<double>();
                        }

                        // إضافة النقطة الحالية للمقطع
                        currentSegment.Add(new Point(x, y));
                        currentValues.Add(point.Value);
                        // Remembered only to measure the gap to this series' next point.
                        lastDataPoint = new Point(x, y);

                        // رسم نقطة على الرسم البياني
                        var dot = new BoxView
                        {
                            Color = color,
                            WidthRequest = 6,
                            HeightRequest = 6,
                            CornerRadius = 3,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Start,
                            TranslationX = x - 3,
                            TranslationY = y - 3
                        };
                        // Every valid point gets a dot, even when its segment is later too short
                        // for a line or a fill.
                        ChartContainer.Children.Add(dot);
                    }

                    // إنهاء المقطع الحالي إذا كان موجودًا
                    if (currentSegment != null && currentSegment.Count > 0)
                    {
                        // Flushes the last open segment, which no NaN or gap has closed.
                        validSegments.Add(currentSegment);
                        validSegmentValues.Add(currentValues);
                    }

                    // رسم كل مقطع منفصلة
                    for (int segmentIdx = 0; segmentIdx < validSegments.Count; segmentIdx++)
                    {
                        var segment = validSegments[segmentIdx];
                        var segmentValues = validSegmentValues[segmentIdx];

                        // A single-point segment keeps its dot but gets no line, value label or
                        // fill.
                        if (segment.Count < 2) continue; // نحتاج إلى نقطتين على الأقل

                        // رسم خطوط بين النقاط
                        for (int i = 0; i < segment.Count - 1; i++)
                        {
                            var currentPoint = segment[i];
                            var nextPoint = segment[i + 1];

                            // حساب المسافة والزاوية بين النقطتين
                            double lineDistance = Math.Sqrt(Math.Pow(nextPoint.X - currentPoint.X, 2) +
                                                         Math.Pow(nextPoint.Y - currentPoint.Y, 2));
                            double lineAngle = Math.Atan2(nextPoint.Y - currentPoint.Y,
                                                        nextPoint.X - currentPoint.X) * 180 / Math.PI;

                            // رسم خط باستخدام BoxView
                            var line = new BoxView
                            {
                                Color = color,
                                WidthRequest = lineDistance,
                                HeightRequest = 2,
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Start,
                                TranslationX = currentPoint.X,
                                TranslationY = currentPoint.Y,
                                Rotation = lineAngle,
                                AnchorX = 0, // نقطة التدوير من اليسار
                                AnchorY = 0.5 // نقطة التدوير من المنتصف عموديًا
                            };
                            ChartContainer.Children.Add(line);
                        }

                        // إضافة تسميات القيم على النقاط (ستُعرض فقط للنقاط المهمة)
                        AddOptimizedValueLabels(segment, segmentValues, color, yAxisMin, yAxisMax);

                        // رسم منطقة المساحة تحت الخط
                        var areaPoints = new List<Point>();

                        // إضافة نقاط المقطع الفعلية أولاً
                        foreach (var point in segment)
                        {
                            areaPoints.Add(point);
                        }

                        // ثم إضافة النقاط السفلية بترتيب معاكس
                        for (int i = segment.Count - 1; i >= 0; i--)
                        {
                            // The polygon goes left to right along the data and then back right to
                            // left along zero, closing the shape between the curve and the
                            // baseline; a two-point segment gives four vertices.
                            areaPoints.Add(new Point(segment[i].X, zeroLineY));
                        }

                        // Every segment that reaches this point has at least two points, so
                        // areaPoints has at least four and this test holds.
                        if (areaPoints.Count >= 3)
                        {
                            // رسم المنطقة المساحية
                            var graphicsView = new GraphicsView
                            {
                                Drawable = new AreaDrawable
                                {
                                    Points = areaPoints.ToArray(),
                                    FillColor = areaColor
                                },
                                HorizontalOptions = LayoutOptions.Fill,
                                VerticalOptions = LayoutOptions.Fill
                            };
                            // Each segment adds its own container-sized GraphicsView after its
                            // lines and labels, and its polygon uses the same container
                            // coordinates as the dots.
                            ChartContainer.Children.Add(graphicsView);
                        }
                    }
                }

                // إضافة تسميات محور Y
                AddYAxisLabels(yAxisMin, yAxisMax);

                // إضافة تسميات محور X
                AddXAxisLabels(minTime, maxTime);

                UpdateLegend();
            }
            catch (Exception ex)
            {
                HandleError(operationId, ex);
            }
        }

        /// <summary>
        /// Draws one bar per value, grouping the properties side by side at each timestamp. It uses
        /// the same empty-data messages and axis rounding as the area chart and the same
        /// zero-inclusive range. Bars grow up or down from the zero baseline.
        /// </summary>
        private void DrawBarChart()
        {
            string operationId = Guid.NewGuid().ToString();

            try
            {
                // مسح المحتوى الحالي
                ChartContainer.Children.Clear();
                TimeLabelsContainer.Children.Clear();


                // التحقق من وجود بيانات
                if (TelemetryData == null || !TelemetryData.Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No telemetry data available",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // تجميع البيانات حسب نوع الخاصية
                var groupedData = TelemetryData
                    .Where(p => !string.IsNullOrEmpty(p.PropertyName))
                    .GroupBy(p => p.PropertyName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderBy(p => p.Timestamp).ToList()
                    );

                if (!groupedData.Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No valid telemetry data points",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // فلترة البيانات لإزالة القيم غير الصالحة
                var filteredData = groupedData.ToDictionary(
                    g => g.Key,
                    g => g.Value.Where(p => !double.IsNaN(p.Value)).ToList()
                );

                if (!filteredData.SelectMany(g => g.Value).Any())
                {
                    ChartContainer.Children.Add(new Label
                    {
                        Text = "No valid numeric data points",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Colors.Gray,
                        FontSize = 16
                    });
                    return;
                }

                // تحديد القيم الدنيا والقصوى مع هامش
                double minValue = filteredData.SelectMany(g => g.Value).Min(p => p.Value);
                double maxValue = filteredData.SelectMany(g => g.Value).Max(p => p.Value);

                // للمخطط العمودي، نبدأ دائماً من الصفر على الأقل للحصول على أعمدة صحيحة
                if (minValue > 0) minValue = 0;
                // Zero is kept in range so every bar has a baseline inside the axis.
                if (maxValue < 0) maxValue = 0;

                // تقريب للعدد الصحيح لتحسين تسميات المحور
                double yAxisMin = Math.Floor(minValue / GridLineCount) * GridLineCount;
                double yAxisMax = Math.Ceiling(maxValue / GridLineCount) * GridLineCount;
                if (yAxisMax == yAxisMin) yAxisMax += GridLineCount; // all readings zero

                // تحديد الوقت الدنيا والقصوى
                var allTimestamps = TelemetryData.Select(p => p.Timestamp).Distinct().OrderBy(t => t).ToList();
                DateTime minTime = allTimestamps.First();
                DateTime maxTime = allTimestamps.Last();

                double containerWidth = ChartContainer.Width - 40;  // 40 للهوامش
                double containerHeight = ChartContainer.Height - 20; // 20 للهوامش

                // حساب موضع خط الصفر
                double zeroLineY = containerHeight;
                // zeroLineY stays at the bottom of the data area unless zero lies strictly between
                // the bounds, in which case it moves up and the gray zero line is drawn.
                if (yAxisMin < 0 && yAxisMax > 0)
                {
                    zeroLineY = containerHeight - ((0 - yAxisMin) / (yAxisMax - yAxisMin) * containerHeight);
                    var zeroLine = new BoxView
                    {
                        Color = Colors.Gray,
                        HeightRequest = 1,
                        WidthRequest = containerWidth,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Start,
                        TranslationX = 20,
                        TranslationY = zeroLineY
                    };
                    ChartContainer.Children.Add(zeroLine);
                }

                // رسم خطوط المحاور والشبكة
                DrawYAxisGridLines(yAxisMin, yAxisMax, containerWidth, containerHeight);
                DrawXAxisGridLines(minTime, maxTime, containerWidth, containerHeight);

                // حساب المسافة بين الأعمدة
                int propertyCount = groupedData.Count;
                int timestampCount = allTimestamps.Count;

                // Each timestamp's group takes 80% of containerWidth / timestampCount, capped at
                // 30. With width 400 and 10 timestamps, 32 is capped to 30; two properties then
                // get barWidth 15 and spacing 3.
                double totalWidth = Math.Min(containerWidth / timestampCount * 0.8, 30);  // تحديد عرض الأعمدة (لا يتجاوز 30 بكسل)
                // The 5-pixel floor means that many properties can make a group wider than
                // totalWidth: 8 properties give 5-pixel bars, with the group overrunning the 30
                // reserved for it.
                double barWidth = Math.Max(totalWidth / propertyCount, 5);  // عرض العمود الواحد (لا يقل عن 5 بكسل)
                double spacing = barWidth * 0.2;

                Console.WriteLine($"Drawing bar chart with {propertyCount} properties, {timestampCount} timestamps");
                Console.WriteLine($"Total bar width: {totalWidth}, Individual bar width: {barWidth}");

                // رسم الأعمدة لكل خاصية
                int propertyIndex = 0;
                foreach (var kvp in groupedData)
                {
                    string propertyName = kvp.Key;
                    var points = kvp.Value;
                    // Colours follow the property, so bars match the legend and the other chart
                    // types.
                    Color color = GetTelemetryColor(propertyName);

                    // تخزين نقاط الأعمدة لإضافة التسميات لاحقًا
                    List<Point> barPositions = new List<Point>();
                    List<double> barValues = new List<double>();
                    List<Point> labelPositions = new List<Point>();

                    // رسم الأعمدة
                    foreach (var point in points)
                    {
                        if (double.IsNaN(point.Value)) continue;

                        // حساب الموقع على محور X
                        int timestampIndex = allTimestamps.IndexOf(point.Timestamp);
                        if (timestampIndex < 0) continue;  // تجاوز إذا لم نجد الطابع الزمني

                        // The group starts half a group width to the left of the timestamp's x,
                        // and each property moves right by barWidth + spacing. With x at 120,
                        // totalWidth 30, barWidth 15 and spacing 3, property 0 starts at 105 and
                        // property 1 at 123.
                        double x = 20 + (timestampIndex * containerWidth / Math.Max(allTimestamps.Count - 1, 1))
                                  - (totalWidth / 2) + (propertyIndex * (barWidth + spacing));

                        // حساب ارتفاع العمود والموقع
                        double barHeight = Math.Abs((point.Value - 0) / (yAxisMax - yAxisMin) * containerHeight);
                        // The height is the absolute value scaled by the axis span: 9 on an axis
                        // of 0 to 18 with height 270 gives 135. Positive bars have their top at
                        // the baseline minus the height, and negative bars hang from the baseline.
                        double y = point.Value >= 0 ? zeroLineY - barHeight : zeroLineY;

                        // رسم العمود
                        var bar = new BoxView
                        {
                            Color = color,
                            WidthRequest = barWidth,
                            HeightRequest = Math.Max(barHeight, 1),  // تأكد من أن الارتفاع يعرض حتى القيم الصغيرة جدًا
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Start,
                            TranslationX = x,
                            TranslationY = y,
                            CornerRadius = 2
                        };
                        // The height request has a floor of 1 pixel, so a value near zero still
                        // shows a sliver.
                        ChartContainer.Children.Add(bar);

                        // تخزين معلومات العمود والتسمية
                        barPositions.Add(new Point(x + barWidth / 2, y));
                        barValues.Add(point.Value);
                        // Labels sit 5 pixels above the top of a positive bar or 5 pixels below
                        // the bottom of a negative one.
                        labelPositions.Add(new Point(x + barWidth / 2, point.Value >= 0 ? y - 5 : y + barHeight + 5));
                    }

                    // إضافة تسميات القيم على الأعمدة (فقط للقيم المهمة)
                    if (barPositions.Count > 0)
                    {
                        // Only labelPositions and barValues are passed on; barPositions serves
                        // here just as the non-empty check.
                        AddOptimizedBarLabels(labelPositions, barValues, color, yAxisMin, yAxisMax);
                    }

                    // The slot index follows groupedData's order, so a property keeps the same
                    // slot in every group and leaves a gap at timestamps where it has no value.
                    propertyIndex++;
                }

                // إضافة تسميات محور Y
                AddYAxisLabels(yAxisMin, yAxisMax);

                // إضافة تسميات محور X
                AddXAxisLabels(minTime, maxTime);

                UpdateLegend();
            }
            catch (Exception ex)
            {
                HandleError(operationId, ex);
            }
        }

        /// <summary>
        /// Uses the same selection rules as AddOptimizedValueLabels but with a threshold of 10% of
        /// the axis range: an axis of -12 to 6 gives a range of 18 and a threshold of 1.8. The
        /// positions arrive already offset above or below each bar.
        /// </summary>
        private void AddOptimizedBarLabels(List<Point> positions, List<double> values, Color color, double yAxisMin, double yAxisMax)
        {
            // Lists of different lengths or empty lists produce no labels and protect the
            // values[0] read.
            if (positions.Count != values.Count || positions.Count == 0)
                return;

            // تحديد عدد أقل من النقاط للعرض (أهم النقاط: البداية، النهاية، القمم، والتغييرات الكبيرة)
            List<int> significantBars = new List<int>();

            // إضافة العمود الأول إذا كان مهم
            double range = yAxisMax - yAxisMin;
            if (Math.Abs(values[0]) > range * 0.1) // تجاوز حد أهمية أكبر للمخطط العمودي
            {
                significantBars.Add(0);
            }

            // إضافة أعمدة مهمة
            int lastSignificantIndex = 0;
            for (int i = 1; i < values.Count; i++)
            {
                if (Math.Abs(values[i]) > range * 0.1) // تجاوز حد أهمية أكبر للمخطط العمودي
                {
                    bool isSignificantChange = Math.Abs(values[i] - values[i - 1]) >= 0.5; // تغيير كبير
                    bool isLastBar = i == values.Count - 1; // آخر عمود

                    // إضافة مؤشر إذا كان هناك عدد كافٍ من الأعمدة غير المهمة
                    if ((isSignificantChange || isLastBar) && lastSignificantIndex < i - 1 && lastSignificantIndex != 0)
                    {
                        // As in the line version, this back-fill needs a non-zero
                        // lastSignificantIndex, so it waits until some later bar has been labelled
                        // as a change.
                        significantBars.Add(i - 1); // إضافة العمود السابق
                    }

                    if (isSignificantChange)
                    {
                        significantBars.Add(i);
                        lastSignificantIndex = i;
                    }
                    else if (isLastBar)
                    {
                        // التأكد من إضافة آخر عمود
                        significantBars.Add(i);
                    }
                }
            }

            // عرض التسميات للأعمدة المهمة فقط
            foreach (int i in significantBars)
            {
                // No extra vertical offset is applied here because DrawBarChart already moved each
                // position 5 pixels clear of the bar.
                var label = new Label
                {
                    Text = values[i].ToString("0.0"),
                    TextColor = Colors.Gray,
                    FontSize = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    TranslationX = positions[i].X - 10,
                    TranslationY = positions[i].Y
                };
                ChartContainer.Children.Add(label);
            }
        }
        /// <summary>
        /// Draws seven evenly spaced horizontal lines between y = 10 and chartHeight - 10, at i/7
        /// of that band, so the lowest line sits above the bottom edge. With chartHeight 280 the
        /// lines fall at 10, about 47.1, and so on up to about 232.9. A 3-pixel black axis is added
        /// at x = 20.
        /// </summary>
        private void DrawYAxisGridLines(double minValue, double maxValue, double chartWidth, double chartHeight)
        {
            // تحديد العدد المناسب لخطوط الشبكة
            int numberOfGridLines = 7;

            // خطوط شبكة المحور Y متساوية الأبعاد
            for (int i = 0; i < numberOfGridLines; i++)
            {
                double yPos = 10 + ((chartHeight - 20) * (i / (double)numberOfGridLines));
                var verticalLine = new BoxView
                {
                    Color = Colors.LightGray,
                    HeightRequest = 1,
                    WidthRequest = chartWidth,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    TranslationX = 20,
                    TranslationY = yPos
                };
                ChartContainer.Children.Add(verticalLine);
            }

            // رسم خط المحور Y الرئيسي
            var yAxis = new BoxView
            {
                Color = Colors.Black,
                WidthRequest = 3,
                HeightRequest = chartHeight - 10,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TranslationX = 20,
                TranslationY = 10
            };
            // The axis spans from y = 10 to chartHeight, matching the range covered by the grid.
            ChartContainer.Children.Add(yAxis);
        }

        /// <summary>
        /// Draws nine vertical lines evenly spaced from x = 20 to chartWidth - 20, whatever the
        /// timestamps are. With chartWidth 460 the spacing is 52.5, giving 20 up to 440. A 2-pixel
        /// black baseline is then added.
        /// </summary>
        private void DrawXAxisGridLines(DateTime startTime, DateTime endTime, double chartWidth, double chartHeight)
        {
            // تحديد عدد خطوط الشبكة بناءً على المدة الزمنية
            int numberOfGridLines = 9;
            TimeSpan timeSpan = endTime - startTime;

            // خطوط شبكة المحور X
            double gridSpacing = (chartWidth - 40) / (numberOfGridLines - 1);
            for (int i = 0; i < numberOfGridLines; i++)
            {
                double xPos = 20 + (i * gridSpacing);
                var vertLine = new BoxView
                {
                    Color = Colors.LightGray,
                    WidthRequest = 1,
                    HeightRequest = chartHeight - 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    TranslationX = xPos,
                    TranslationY = 10
                };
                ChartContainer.Children.Add(vertLine);
            }

            // رسم خط المحور X الرئيسي
            var xAxis = new BoxView
            {
                Color = Colors.Black,
                HeightRequest = 2,
                WidthRequest = chartWidth,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TranslationX = 20,
                TranslationY = chartHeight - 2
            };
            // The 2-pixel axis is placed at chartHeight - 2, so its bottom edge meets the bottom
            // of the data area.
            ChartContainer.Children.Add(xAxis);
        }

        /// <summary>
        /// Adds eight value labels evenly spread from minValue to maxValue, at x 5 inside
        /// ChartContainer. It clears TimeLabelsContainer, which holds only time labels, so the
        /// value labels in ChartContainer are unaffected.
        /// </summary>
        private void AddYAxisLabels(double minValue, double maxValue)
        {
            int numberOfLabels = 8; // عدد تسميات محور Y

            // مسح التسميات القديمة
            TimeLabelsContainer.Children.Clear();

            // إضافة تسميات جديدة
            for (int i = 0; i < numberOfLabels; i++)
            {
                // For an axis of 0 to 18 the step is 18/7, giving the texts 0.0, 2.6, 5.1, 7.7,
                // 10.3, 12.9, 15.4 and 18.0.
                double value = minValue + (i * (maxValue - minValue) / (numberOfLabels - 1));
                // The position is inverted over the container height minus 20: with Height 300,
                // minValue sits at 290 and maxValue at 10, and the -5 in the margin roughly
                // centres the text on that y.
                double yPosition = 10 + ((ChartContainer.Height - 20) * (1 - (value - minValue) / (maxValue - minValue)));

                var label = new Label
                {
                    Text = value.ToString("0.0"),
                    TextColor = Colors.Gray,
                    FontSize = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(5, yPosition - 5, 5, 0)
                };

                ChartContainer.Children.Add(label);
            }
        }

        /// <summary>
        /// The loop runs i from 0 to 7, giving eight labels at i/7 of the span, so for a 7-hour
        /// span there is one per hour from start to end. The labels go into TimeLabelsContainer
        /// rotated -45 degrees and formatted with the current culture.
        /// </summary>
        private void AddXAxisLabels(DateTime startTime, DateTime endTime)
        {
            // عدد التسميات على محور X
            int numberOfLabels = 7;

            // المدة الزمنية الإجمالية
            TimeSpan timeSpan = endTime - startTime;

            // المسافة بين التسميات
            double spacing = (ChartContainer.Width - 40) / (numberOfLabels - 1);

            // مسح التسميات القديمة
            TimeLabelsContainer.Children.Clear();

            // إضافة تسميات جديدة
            for (int i = 0; i <= numberOfLabels; i++)
            {
                // Multiplying the ticks before dividing keeps full precision; a zero span from a
                // single timestamp gives eight identical labels.
                DateTime labelTime = startTime.AddTicks(timeSpan.Ticks * i / numberOfLabels);
                var label = new Label
                {
                    Text = labelTime.ToString("MMM dd, h:mm tt"), // تاريخ قصير ووقت
                    TextColor = Colors.Gray,
                    FontSize = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Rotation = -45,
                    Margin = new Thickness(10, 0)
                };

                TimeLabelsContainer.Children.Add(label);
            }
        }
        /// <summary>
        /// Resets all three buttons to gray on black and then highlights the one matching
        /// _currentChartType. It ends with a redraw, so callers only need to set the field and call
        /// this method.
        /// </summary>
        private void UpdateChartTypeSelection()
        {
            // إعادة تعيين جميع الأزرار
            LineChartButton.BackgroundColor = Color.FromArgb("#EEEEEE");
            LineChartButton.TextColor = Colors.Black;

            AreaChartButton.BackgroundColor = Color.FromArgb("#EEEEEE");
            AreaChartButton.TextColor = Colors.Black;

            BarChartButton.BackgroundColor = Color.FromArgb("#EEEEEE");
            BarChartButton.TextColor = Colors.Black;

            // تحديد الزر النشط
            switch (_currentChartType)
            {
                case "line":
                    LineChartButton.BackgroundColor = Colors.White;
                    LineChartButton.TextColor = Color.FromArgb("#0066CC");
                    break;
                case "area":
                    AreaChartButton.BackgroundColor = Colors.White;
                    AreaChartButton.TextColor = Color.FromArgb("#0066CC");
                    break;
                case "bar":
                    BarChartButton.BackgroundColor = Colors.White;
                    BarChartButton.TextColor = Color.FromArgb("#0066CC");
                    break;
            }

            // تحديث المخطط
            UpdateChartDisplay();
        }

        /// <summary>
        /// First removes every child except BoxViews whose BackgroundColor is the grid gray, which
        /// keeps the lines from DrawGridLines; chart elements set Color instead, so they are
        /// removed. DrawGridLines then redraws the grid, and the selected routine clears the
        /// container again before drawing.
        /// </summary>
        private void UpdateChartDisplay()
        {
            // مسح المحتوى الحالي باستثناء خطوط الشبكة
            foreach (var child in ChartContainer.Children.Where(c => !(c is BoxView) ||
                                                              (c is BoxView && ((BoxView)c).BackgroundColor != Color.FromArgb("#E0E0E0"))).ToList())
            {
                // Removal happens over a ToList copy, so the live collection is not changed while
                // it is being enumerated.
                ChartContainer.Children.Remove(child);
            }

            // With no data the grid is all that remains; the "no data" messages come only from the
            // draw routines, so none is shown here.
            if (TelemetryData == null || !TelemetryData.Any())
                return;

            // رسم المخطط حسب النوع المحدد
            DrawGridLines();

            switch (_currentChartType)
            {
                case "line":
                    DrawLineChart();
                    break;
                case "area":
                    DrawAreaChart();
                    break;
                case "bar":
                    DrawBarChart();
                    break;
            }
        }

        private void OnLineChartClicked(object sender, EventArgs e)
        {
            // Each chart button only sets the type; UpdateChartTypeSelection restyles the buttons
            // and redraws.
            _currentChartType = "line";
            UpdateChartTypeSelection();
        }

        private void OnAreaChartClicked(object sender, EventArgs e)
        {
            _currentChartType = "area";
            UpdateChartTypeSelection();
        }

        private void OnBarChartClicked(object sender, EventArgs e)
        {
            _currentChartType = "bar";
            UpdateChartTypeSelection();
        }
        private void OnChartMenuClicked(object sender, EventArgs e)
        {
            Console.WriteLine($"telemetry data grid==={Device}");

            // The push is not awaited, so the handler returns before navigation finishes; Device
            // is handed over as it is, even when null.
            Navigation.PushAsync(new ChartMenuModal(Device,SourcePage.TelemetryChartView));
        }

        private void OnRulesPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // Redraws with the same data and chart type.
            UpdateChartDisplay();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Every coordinate comes from the current size, so each positive allocation triggers a
            // full redraw; non-positive sizes skip drawing.
            if (width > 0 && height > 0)
            {
                DrawGridLines();
                UpdateChartDisplay();
            }
        }

        // طريقة لتحديث بيانات المخطط بشكل صحيح
        public void UpdateData(ObservableCollection<TelemetryDataPoint> data)
        {
            // التحقق من سلامة البيانات
            if (data == null || !data.Any())
            {
                Console.WriteLine("No data available for update.");
                // A fresh empty collection is stored instead of the argument, so TelemetryData is
                // not null after this call even when null was passed.
                TelemetryData = new ObservableCollection<TelemetryDataPoint>();
                telemetryColors.Clear();
                UpdateLegend();
                UpdateChartDisplay();
                return;
            }

            // تحليل البيانات وإظهارها في وحدة التحكم
            Console.WriteLine($"Updating chart with {data.Count} points");
            // First() is safe here because the empty case returned above.
            Console.WriteLine($"First point: {data.First().Timestamp} - {data.First().Value}");

            // تحديث البيانات
            TelemetryData = data;

            // إعادة ضبط حالة العرض
            _zoomLevel = 1.0;
            _scrollPosition = 0;

            // مزامنة الألوان أولاً
            SynchronizeTelemetryColors();

            // تحديث المخطط
            DrawGridLines();
            // Colours were synced just above, so every named property already has one and
            // GetTelemetryColor only reads the map while drawing.
            UpdateChartDisplay();
        }
        /// <summary>
        /// Makes the colour map match the property names now in TelemetryData: names that are gone
        /// lose their colour, existing names keep theirs, and new names get a random one. For
        /// example, a map of A and B with new data for B and C drops A, keeps B's colour and adds
        /// C.
        /// </summary>
        private void SynchronizeTelemetryColors()
        {
            // الحصول على القائمة الحالية للخصائص
            var currentPropertyNames = TelemetryData
                .Select(p => p.PropertyName)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .ToList();

            // إزالة الخصائص التي لم تعد موجودة في البيانات
            var keysToRemove = telemetryColors.Keys
                .Where(key => !currentPropertyNames.Contains(key))
                .ToList();

            // Keys are gathered into a list first because a dictionary cannot be changed while it
            // is being enumerated.
            foreach (var key in keysToRemove)
            {
                telemetryColors.Remove(key);
            }

            // إضافة ألوان للخصائص الجديدة
            foreach (var name in currentPropertyNames)
            {
                // The colour range here matches GetTelemetryColor, so colours made on either path
                // look alike.
                if (!telemetryColors.ContainsKey(name))
                {
                    // إنشاء لون عشوائي للخاصية الجديدة
                    Random random = new Random();
                    Color color = Color.FromRgb(
                        (byte)random.Next(100, 256),
                        (byte)random.Next(100, 256),
                        (byte)random.Next(100, 256));

                    telemetryColors[name] = color;
                }
            }

            // تحديث المفتاح لتوفير تناسق
            UpdateLegend();
        }

        private void HandleError(string operationId, Exception ex)
        {
            // The null-conditional call skips the log entry when no logger is set; the console
            // line below is written in every case, and the exception is not rethrown.
            logger?.LogError(ex, "Error in operation " + operationId);
            Console.WriteLine("Error in operation " + operationId + ": " + ex.Message);
        }
    }
}
