/*
 * Builds the entire chart menu page in code: it creates the shared styles, the controls, the
 * section frames and the final visual tree. It also subscribes the controls' Clicked,
 * CheckedChanged and TextChanged events to the page's handler methods. Controls that other members
 * need are stored in fields, while purely decorative pieces stay local to InitializeComponent. The
 * fields stay null until InitializeComponent has run, so it must come before any member touches
 * them. The finished tree is a ScrollView holding four styled frames, a properties list and a
 * Reset/Apply row, with a loading overlay layered on top in the same Grid.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SolreTor.View.Controls
{
    public partial class ChartMenuModal : ContentPage
    {
        /// <summary>
        /// Path markup parsed by PathGeometryConverter.ConvertFromInvariantString when the
        /// dashboard header is built, and filled white. The Path requests 14x14 inside an 18x18
        /// frame with padding 2, and 18 − 2·2 = 14, so the icon exactly fills the inner space.
        /// </summary>
        private const string DashboardIconData = "F1 M 17.372109084625983 3.5162928700447083 L 14.567448775156691 3.5162928700447083 C 14.220667529967937 3.5162928700447083 13.939557621365786 3.7974374257028103 13.939557621365786 4.14418351650238 L 13.939557621365786 16.74418330192566 L 12.432585378300661 16.74418330192566 L 12.432585378300661 8.539523184299469 C 12.432585378300661 8.192741923034191 12.15144137211799 7.9116330742836 11.804695297393312 7.9116330742836 L 8.999999582766666 7.9116330742836 C 8.653218337577911 7.9116330742836 8.372108965417539 8.192777093499899 8.372108965417539 8.539523184299469 L 8.372108965417539 16.74418330192566 L 6.823265295803856 16.74418330192566 L 6.823265295803856 12.976734280586243 C 6.823265295803856 12.629953019320965 6.542120753179408 12.348844170570374 6.19537467845473 12.348844170570374 L 3.3907146372063277 12.348844170570374 C 3.043933392017572 12.348844170570374 2.762824019857201 12.629988189786673 2.762824019857201 12.976734280586243 L 2.762824019857201 16.74418330192566 L 1.2558163716347197 16.74418330192566 L 1.2558163716347197 0.6278906464576721 C 1.2558163716347197 0.28114455565810204 0.9746718625378822 0 0.6278906173491268 0 C 0.28114454262444866 0 0 0.28114455565810204 0 0.6278906464576721 L 0 17.37210988998413 C 0 17.7188559807837 0.28114454262444866 18 0.6278906173491268 18 L 17.372073679468627 18 C 17.718854924657382 18 17.999963760375977 17.71889115124941 17.999963760375977 17.37210988998413 L 17.999963760375977 4.1442186534404755 C 17.999998916626016 3.7974022552371025 17.71885515935066 3.5162928700447083 17.372109084625983 3.5162928700447083 Z";

        /// <summary>
        /// Parsed the same way for the Time Range header. A corner radius of 10 on a 20x20 frame
        /// makes it a circle, and padding 2 leaves 16 units around the 15x15 Path request.
        /// </summary>
        private const string TimeRangeIconData = "F1 M 6.562502741813595 1.1102230447926021e-15 C 5.264562922187091 5.551115223963011e-16 3.9957707413722847 0.38488381310092734 2.9165731800961177 1.1059805951750667 C 1.8373756188199508 1.8270773772492062 0.9962435822347346 2.851999900888244 0.49954349222876976 4.051140024342107 C 0.002843402222804936 5.25028014779597 -0.12711595282076665 6.569780081642753 0.12609954465266088 7.842780494104625 C 0.3793150421260884 9.115780906566497 1.0043323420188197 10.285106562644705 1.9221144216314354 11.202888692272467 C 2.839896501244051 12.120670821900228 4.009222093599083 12.745688714647246 5.282222436687954 12.998904225919821 C 6.555222779776825 13.252119737192396 7.874722045670159 13.122159779020144 9.073862103776086 12.625459661946177 C 10.273002161882014 12.12875954487221 11.297924331644007 11.28762690365539 12.019021074421499 10.208429283567634 C 12.74011781719899 9.129231663479878 13.125001907348631 7.860440009567855 13.125001907348633 6.562500119209257 C 13.123181987561745 4.822575388535072 12.431193734579834 3.1544352150768877 11.200880597400522 1.924122010850842 C 9.97056746022121 0.693808806624796 8.302427377669428 0.001819919886065913 6.562502741813595 1.1102230447926021e-15 Z M 9.550003062429822 8.82500068482895 C 9.491829657674113 8.898693405619678 9.417785334043886 8.9583176371919 9.333381909792562 8.999437257211497 C 9.248978485541238 9.040556877231094 9.156388810662259 9.062112581738257 9.062502650987486 9.062500164622307 C 8.921190883953724 9.063629566941652 8.783996251728887 9.014948211456058 8.675002140544677 8.925000591278039 L 6.175002827417213 7.050000557218252 C 6.101344215673863 6.991796420303438 6.041743894400524 6.9177460809507885 6.000627657322592 6.83334959045315 C 5.9595114202446595 6.748953099955511 5.937935567312461 6.656378367758391 5.937502764520122 6.562500119209257 L 5.937502764520122 2.187500039736419 C 5.937502764520122 2.0217397244959514 6.003350909624411 1.8627686485022756 6.1205611389501575 1.7455584127890795 C 6.237771368275904 1.6283481770758834 6.396742435606345 1.5625000283831556 6.562502741813595 1.5625000283831563 C 6.728263048020844 1.5625000283831556 6.887234711397712 1.6283481770758834 7.004444940723459 1.7455584127890795 C 7.1216551700492055 1.8627686485022756 7.1875027191070675 2.0217397244959514 7.1875027191070675 2.187500039736419 L 7.1875027191070675 6.262500399861991 L 9.450003161430294 7.9499997152600494 C 9.515039509928686 8.000146170184856 9.569349975049745 8.062835682429043 9.609718569675003 8.13435330862047 C 9.650087164300261 8.205870934811898 9.67569218546237 8.284762912981474 9.685017114684126 8.36635604797279 C 9.69434204390588 8.447949182964106 9.687196821539775 8.530583741503726 9.664005286071273 8.60936538122927 C 9.64081375060277 8.688147020954816 9.602048136693174 8.761473494479809 9.550003062429822 8.82500068482895 Z";

        /// <summary>
        /// Icon geometry for the Data Processing header, drawn white with a 21x20 size request
        /// inside a 20x20 circular frame.
        /// </summary>
        private const string DataProcessingIconData = "F1 M 18.902501672317992 7.828333377838135 L 17.335834015945107 7.62916644414266 C 17.208102148139805 7.2356363882621135 17.04955557109607 6.852784852186839 16.861667115679946 6.484166781107585 L 17.829168181731514 5.238333145777385 C 18.018205566419272 4.999137570460638 18.112360622288566 4.6986134598652525 18.093601423540356 4.394314686457316 C 18.074842224792146 4.09001591304938 17.944487580155293 3.803332149982453 17.727501724766977 3.5891668001810713 L 16.41500100553408 2.276666760444641 C 16.20072971968831 2.058372671405474 15.9134212816768 1.926852036267519 15.60816228286815 1.907321612040202 C 15.3029032840595 1.8877911878128848 15.001176928594953 1.981625420351823 14.760833725067616 2.1708333492279053 L 13.516666953864352 3.138333360354106 C 13.147829489406027 2.950297258794308 12.764689641171799 2.7917467057704926 12.37083434240651 2.6641666889190674 L 12.171667396047816 1.100000043710073 C 12.135402999642578 0.7969697813193004 11.989385353875726 0.5177222688992819 11.761213891455519 0.3150396794080734 C 11.533042429035312 0.11235708991686502 11.238526298896065 0.00028258771635591984 10.933333933117456 0 L 9.066667338501253 6.938893903907228e-17 C 8.435833940819721 6.938893903907228e-17 7.903333883319697 0.4725000262260437 7.828333875570895 1.0975000262260437 L 7.629166929212199 2.6641666889190674 C 7.23517878658642 2.791385712722937 6.8520103032856134 2.94994796315829 6.483333920390034 3.138333360354106 L 5.238333478835506 2.1708333492279053 C 4.99899220461528 1.9821481903394063 4.69854506425002 1.8882157482827704 4.394349933912446 1.9069685538609824 C 4.0901548035748725 1.9257213594391944 3.8035202457859296 2.055845806996028 3.589167028383654 2.272499998410543 L 2.2766669051972435 3.5841667652130127 C 2.058145857579323 3.7984816481669745 1.92648192388313 4.0859562158584595 1.9069490055738003 4.3914079666137695 C 1.8874160872644705 4.69685971736908 1.9813905798537235 4.998763625820478 2.1708334872515205 5.2391668160756435 L 3.1383335598922764 6.484166781107585 C 2.9500955853004935 6.852623596787453 2.7915375343619098 7.2355032960573835 2.6641668583092777 7.62916644414266 L 1.1000001136491047 7.828333377838135 C 0.47250005626803737 7.903333380818367 0 8.435833404461544 0 9.0666667620341 L 0 10.933333237965902 C 0 11.564166595538458 0.47250005626803737 12.096666619181633 1.097500096006122 12.171666622161865 L 2.6641668583092777 12.370833555857342 C 2.7933335341818926 12.768333554267885 2.9525002106705016 13.151666546861332 3.1383335598922764 13.515833218892416 L 2.1708334872515205 14.761667251586914 C 1.9817961025637634 15.000862826903662 1.887641046694468 15.30138614277045 1.9064002454426776 15.605684916178387 C 1.9251594441908872 15.909983689586323 2.0555142875099026 16.196668644746147 2.2725001428982186 16.410833994547527 L 3.585000266084629 17.72333304087321 C 3.7995674890105238 17.941172942519188 4.086882235180675 18.072308730334044 4.3920348893621775 18.091678619384766 C 4.69718754354368 18.111048508435488 4.998777776892067 18.017293636997543 5.239167149186771 17.82833258310954 L 6.484167193376974 16.860833168029785 C 6.848333888562117 17.047499840458233 7.231666905528234 17.206666705509026 7.629166929212199 17.335000038146973 L 7.828333875570895 18.898332913716636 C 7.903333883319697 19.52749957640966 8.435833940819721 20 9.066667338501253 20 L 10.933333933117456 20 C 11.564167330798988 20 12.096667388299014 19.527500470479332 12.171667396047816 18.902500470479332 L 12.37083434240651 17.335832913716636 C 12.764364423308066 17.208101054032646 13.147215983725399 17.04955448706945 13.515834078241735 16.86166604359945 L 14.761668190147528 17.829167048136394 C 15.265834904764157 18.22083371380965 15.977501692973204 18.17500059803327 16.410835037963704 17.727500597635906 L 17.723334167739303 16.414999961853027 C 17.941628270657812 16.200728689630825 18.073149112840138 15.913420269886654 18.092679538309216 15.608161290486654 C 18.112209963778295 15.302902311086655 18.018376122637612 15.00117597480615 17.829168181731514 14.760832786560059 L 16.861667115679946 13.515833218892416 C 17.048333799976838 13.151666546861332 17.207500675147607 12.768333554267885 17.335834015945107 12.370833555857342 L 18.899168580370233 12.171666622161865 C 19.202198862027952 12.135402228062352 19.48144582099157 11.989384591579437 19.68412842336953 11.761213143666586 C 19.886811025747487 11.533041695753735 19.99888580826177 11.238525584340096 19.999168395996094 10.933333237965902 L 19.999168395996094 9.0666667620341 C 19.999345302755533 8.76188191274802 19.887862575924526 8.467590908209482 19.685794174614763 8.23941946029663 C 19.483725773305 8.01124801238378 19.205072352464736 7.865005306278666 18.902501672317992 7.828333377838135 Z M 10.000000635809355 14.166666666666668 C 7.702500515163473 14.166666666666668 5.833333704222124 12.297499974568685 5.833333704222124 10 C 5.833333704222124 7.7025000254313145 7.702500515163473 5.833333333333334 10.000000635809355 5.833333333333334 C 12.297500756455237 5.833333333333334 14.166667567396587 7.7025000254313145 14.166667567396587 10 C 14.166667567396587 12.297499974568685 12.297500756455237 14.166666666666668 10.000000635809355 14.166666666666668 Z";

        /// <summary>
        /// Icon geometry for the Data Source header. The frame is 24x24 with corner radius 12, a
        /// circle, and padding 2 leaves 20 units for the 19x18 Path request.
        /// </summary>
        private const string DataSourceIconData = "F1 M 19.5 9.84756257275467 C 19.5 10.046474952675155 19.42098293825984 10.237240960688405 19.280330657958984 10.377893244698184 C 19.13967837765813 10.518545528707962 18.948912374675274 10.59756259253176 18.75 10.59756259253176 L 16.890000343322754 10.59756259253176 C 16.7522792480886 10.59784904809653 16.617138370871544 10.56020919885635 16.49939489364624 10.488769330995948 C 16.381651416420937 10.417329463135546 16.285850912332535 10.314847484281687 16.22249937057495 10.192561895206605 L 15.472499370574951 8.692562570908182 L 13.544999599456787 13.530062555419262 C 13.480536717921495 13.682147889766954 13.367668602615595 13.808697682786034 13.223917007446289 13.890066513124038 C 13.080165412276983 13.971435343462042 12.913572650402784 14.00307146178814 12.75 13.980062853387818 C 12.582947764545679 13.959243387209064 12.427757922559977 13.88282734256066 12.309402465820312 13.763111477427671 C 12.191047009080648 13.643395612294682 12.11640837136656 13.487341301404285 12.097499370574951 13.320062034897532 L 11.25 6.202562018874328 L 9.494999885559082 17.45256231553068 C 9.467646673321724 17.62253729157545 9.382648352533579 17.777926694009395 9.254274845123291 17.892643446672732 C 9.125901337713003 18.00736019933607 8.961969327181578 18.074419577614247 8.790000200271606 18.082562446584355 C 8.61968133598566 18.087951501963634 8.452604603022337 18.03518056371046 8.31628131866455 17.932938094952075 C 8.179958034306765 17.83069562619369 8.082515990361571 17.68507748910692 8.040000200271606 17.520062431751537 L 6.247499942779541 10.620063108109218 L 0.75 10.620063108109218 C 0.5510876253247261 10.620063108109218 0.36032215878367424 10.541044613773908 0.2196698784828186 10.400392329764129 C 0.07901759818196297 10.25974004575435 3.3306690738754696e-16 10.068975468252612 0 9.870063088332127 C 0 9.671150708411643 0.07901759818196297 9.48038470039839 0.2196698784828186 9.339732416388612 C 0.36032215878367424 9.199080132378834 0.5510876253247261 9.120063068555037 0.75 9.120063068555037 L 6.6524999141693115 9.120063068555037 C 6.859595887362957 9.12059141646573 7.060590751469135 9.19022850712015 7.223623037338257 9.317937142986736 C 7.386655323207378 9.445645778853322 7.502396419644356 9.624117590949977 7.552499771118164 9.825062057177213 L 8.549999713897705 13.650062444142675 L 10.582500457763672 0.6300623136009783 C 10.611250799149275 0.45259334595382295 10.702792670577765 0.29135628067837765 10.840453147888184 0.17572147490025972 C 10.978113625198603 0.06008666912214179 11.152732662856579 -0.002251558207063315 11.332500457763672 0.00006216686397459507 C 11.5167590752244 -0.0012687596907069833 11.695059288293123 0.06527793952103571 11.833388328552246 0.18700749547679657 C 11.971717368811369 0.3087370514325574 12.060393654741347 0.4771297923377207 12.082500457763672 0.6600622857818317 L 13.237499713897705 10.200062067065758 L 14.66249942779541 6.577562028762873 C 14.71494079940021 6.441250397243968 14.806041665375233 6.323216791297738 14.924617767333984 6.237948582154864 C 15.043193869292736 6.15268037301199 15.184086252003908 6.103888521273996 15.330000400543213 6.097562473869219 C 15.473558116704226 6.092299916080464 15.615606240928173 6.128376144467617 15.739255428314209 6.201502009843691 C 15.862904615700245 6.274627875219765 15.962952693924308 6.38172683556761 16.02750062942505 6.510062627797771 L 17.354999542236328 9.09756255297758 L 18.75 9.09756255297758 C 18.948912374675274 9.09756255297758 19.13967837765813 9.176579616801376 19.280330657958984 9.317231900811155 C 19.42098293825984 9.457884184820934 19.5 9.648650192834186 19.5 9.84756257275467 Z";

        /// <summary>
        /// Sits in column 0 of a two-star Grid, so it and RealTimeButton always split the row
        /// evenly. It starts with the selected toggle style. The styles are whole Style objects, so
        /// switching appearance means assigning the other Style instance.
        /// </summary>
        private Button HistoricalButton;
        /// <summary>
        /// Column 1 of the dashboard Grid, starting unselected. Clicks go to
        /// OnRealTimeButtonClicked.
        /// </summary>
        private Button RealTimeButton;
        /// <summary>
        /// Lives in a StackLayout with IsVisible false, so it never shows. The shared GroupName
        /// "DashboardMode" makes checking one radio uncheck the other. It starts checked, matching
        /// HistoricalButton's initial selected style.
        /// </summary>
        private RadioButton HistoricalRadio;
        /// <summary>
        /// Second member of the hidden "DashboardMode" group. Both radios raise
        /// OnDashboardModeChanged, so that handler sees both the uncheck and the check when the
        /// mode flips.
        /// </summary>
        private RadioButton RealTimeRadio;
        /// <summary>
        /// No items are added here, so the Title "Last 15 minutes" shows until a selection exists.
        /// It shares a Grid cell with a chevron Path that is aligned to the end with a 15-unit
        /// right margin, so the arrow overlays the picker's right edge.
        /// </summary>
        private Picker RangePicker;
        /// <summary>
        /// Kept in a field, unlike the dashboard and data-source frames, so it stays reachable
        /// after construction.
        /// </summary>
        private Frame TimeRangeFrame;
        /// <summary>
        /// AVG starts with the processing selected style, and the other three start unselected. All
        /// four aggregation buttons raise OnAggregationButtonClicked, so that handler receives the
        /// clicked button as sender.
        /// </summary>
        private Button AvgButton;
        private Button MinButton;
        private Button MaxButton;
        private Button SumButton;
        /// <summary>
        /// The five interval buttons share OnIntervalButtonClicked. "1m" starts selected. They
        /// request a width of 64, narrower than the 80 used by the aggregation buttons.
        /// </summary>
        private Button OneMinButton;
        private Button FiveMinButton;
        private Button FifteenMinButton;
        private Button OneHourButton;
        private Button SixHourButton;
        /// <summary>
        /// Created with no items and placed in a StackLayout with IsVisible false, together with
        /// IntervalPicker, so neither is ever shown.
        /// </summary>
        private Picker AggregationPicker;
        private Picker IntervalPicker;
        /// <summary>
        /// A single-child Grid that wraps the header, the aggregation row, the interval row and the
        /// hidden pickers. Each button row sits in a horizontal ScrollView with the scrollbar
        /// hidden, so rows wider than the screen scroll instead of clipping.
        /// </summary>
        private Grid AggregationIntervalGrid;
        /// <summary>
        /// Applies the section frame style around AggregationIntervalGrid and takes third place in
        /// the page's vertical stack.
        /// </summary>
        private Frame DataProcessingFrame;
        /// <summary>
        /// Telemetry is column 0 and starts selected, while Device-Health is column 1 and starts
        /// unselected. Each has its own click handler.
        /// </summary>
        private Button TelemetryButton;
        private Button DeviceHealthButton;
        /// <summary>
        /// Hidden from creation and placed last in the data source stack.
        /// </summary>
        private Picker TelemetryPicker;
        /// <summary>
        /// Sits in column 0 of an Auto/Auto/Star grid and raises OnSelectAllCheckboxChanged. A
        /// Style with no key is added to its own Resources, setting the checkbox Color to DarkBlue.
        /// </summary>
        private CheckBox SelectAllCheckbox;
        /// <summary>
        /// Placed in column 2, the star column. Column 1 is Auto with no child, so it takes no
        /// width. Its colours are set directly rather than through searchBarStyle. Each text change
        /// raises OnSearchTextChanged.
        /// </summary>
        private SearchBar PropertiesSearchBar;
        /// <summary>
        /// ItemsSource binds to "FilteredTelemetryItems" on the inherited BindingContext, which is
        /// not set here. Until one is supplied, the list has no items and EmptyView shows "No
        /// telemetry items available". Multiple selection is allowed. LoadPropertyItemTemplate
        /// builds each row, and the surrounding frame fixes the height at 250.
        /// </summary>
        private CollectionView PropertiesCollectionView;
        /// <summary>
        /// Added as the last child of the root Grid, in the same cell as the ScrollView. Later Grid
        /// children draw on top, so the overlay covers the whole page.
        /// </summary>
        private LoadingOverlay MyOverlay;

        /// <summary>
        /// Defines nine styles and registers each in the page Resources under a string key; the
        /// code here also applies the same instances directly. Each field is created before the
        /// frame that contains it, and Content is assigned last, once the tree is complete.
        /// Resources.Add rejects a key that is already present, so a second call on the same page
        /// would throw.
        /// </summary>
        private void InitializeComponent()
        {
            var sectionFrameStyle = new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White },
                    new Setter { Property = Microsoft.Maui.Controls.Frame.HasShadowProperty, Value = false },
                    new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty, Value = Colors.Transparent },
                    new Setter { Property = Microsoft.Maui.Controls.Frame.CornerRadiusProperty, Value = 10f },
                    new Setter { Property = Microsoft.Maui.Controls.Frame.PaddingProperty, Value = new Thickness(15d) },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(15d, 0d) }
                }
            };
            var sectionHeaderStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Label.FontSizeProperty, Value = 16d },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#000000") },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 10d) }
                }
            };
            var subHeaderStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Label.FontSizeProperty, Value = 14d },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#000000") },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(0d, 10d, 0d, 10d) }
                }
            };
            var pickerStyle = new Style(typeof(Picker))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White },
                    new Setter { Property = Picker.TextColorProperty, Value = Color.FromArgb("#000000") },
                    new Setter { Property = Picker.TitleColorProperty, Value = Color.FromArgb("#666666") },
                    new Setter { Property = Picker.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Picker.FontSizeProperty, Value = 14d }
                }
            };
            var searchBarStyle = new Style(typeof(SearchBar))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White },
                    new Setter { Property = SearchBar.TextColorProperty, Value = Color.FromArgb("#000000") },
                    new Setter { Property = SearchBar.PlaceholderColorProperty, Value = Color.FromArgb("#888888") },
                    new Setter { Property = SearchBar.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = SearchBar.FontSizeProperty, Value = 14d }
                }
            };
            var toggleButtonSelectedStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#004377") },
                    new Setter { Property = Button.TextColorProperty, Value = Colors.White },
                    new Setter { Property = Button.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Button.FontSizeProperty, Value = 15d },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 7 },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 38d }
                }
            };
            var toggleButtonUnselectedStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White },
                    new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#000000") },
                    new Setter { Property = Button.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Button.FontSizeProperty, Value = 15d },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 7 },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 38d },
                    new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#E0E0E0") },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d }
                }
            };
            var processingButtonUnselectedStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#E9F5FF") },
                    new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#000000") },
                    new Setter { Property = Button.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Button.FontSizeProperty, Value = 14d },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 20 },
                    new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#004377") },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d }
                }
            };
            var processingButtonSelectedStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#004377") },
                    new Setter { Property = Button.TextColorProperty, Value = Colors.White },
                    new Setter { Property = Button.FontFamilyProperty, Value = "Inter" },
                    new Setter { Property = Button.FontSizeProperty, Value = 14d },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 20 },
                    new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#004377") },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d }
                }
            };

            Title = "Chart Menu";
            BackgroundColor = Color.FromArgb("#F5F5F5");
            Resources.Add("SectionFrameStyle", sectionFrameStyle);
            Resources.Add("SectionHeaderStyle", sectionHeaderStyle);
            Resources.Add("SubHeaderStyle", subHeaderStyle);
            Resources.Add("PickerStyle", pickerStyle);
            Resources.Add("SearchBarStyle", searchBarStyle);
            Resources.Add("ToggleButtonSelected", toggleButtonSelectedStyle);
            Resources.Add("ToggleButtonUnselected", toggleButtonUnselectedStyle);
            Resources.Add("ProcessingButtonUnselected", processingButtonUnselectedStyle);
            Resources.Add("ProcessingButtonSelected", processingButtonSelectedStyle);

            // Dashboard selection
            HistoricalButton = new Button { Text = "Historical", Style = toggleButtonSelectedStyle };
            Grid.SetColumn(HistoricalButton, 0);
            HistoricalButton.Clicked += OnHistoricalButtonClicked;

            RealTimeButton = new Button { Text = "Real-Time", Style = toggleButtonUnselectedStyle };
            Grid.SetColumn(RealTimeButton, 1);
            RealTimeButton.Clicked += OnRealTimeButtonClicked;

            HistoricalRadio = new RadioButton { Content = "Historical", GroupName = "DashboardMode", IsChecked = true };
            HistoricalRadio.CheckedChanged += OnDashboardModeChanged;

            RealTimeRadio = new RadioButton { Content = "Real-time", GroupName = "DashboardMode" };
            RealTimeRadio.CheckedChanged += OnDashboardModeChanged;

            var dashboardFrame = new Frame
            {
                Style = sectionFrameStyle,
                Content = new StackLayout
                {
                    Spacing = 15d,
                    Children =
                    {
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 10d,
                            Children =
                            {
                                new Frame
                                {
                                    BackgroundColor = Color.FromArgb("#004377"),
                                    WidthRequest = 18d,
                                    HeightRequest = 18d,
                                    CornerRadius = 2f,
                                    Padding = new Thickness(2d),
                                    HasShadow = false,
                                    VerticalOptions = LayoutOptions.Center,
                                    Content = new Microsoft.Maui.Controls.Shapes.Path
                                    {
                                        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(DashboardIconData),
                                        Fill = Brush.White,
                                        WidthRequest = 14d,
                                        HeightRequest = 14d,
                                        HorizontalOptions = LayoutOptions.Center,
                                        VerticalOptions = LayoutOptions.Center
                                    }
                                },
                                new Label { Style = sectionHeaderStyle, Text = "Dashboard Selection" }
                            }
                        },
                        new Grid
                        {
                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                            ColumnSpacing = 15d,
                            Children = { HistoricalButton, RealTimeButton }
                        },
                        new StackLayout
                        {
                            IsVisible = false,
                            Children = { HistoricalRadio, RealTimeRadio }
                        }
                    }
                }
            };

            // Time range
            RangePicker = new Picker
            {
                Style = pickerStyle,
                Title = "Last 15 minutes",
                VerticalOptions = LayoutOptions.Center
            };

            TimeRangeFrame = new Frame
            {
                Style = sectionFrameStyle,
                Content = new StackLayout
                {
                    Spacing = 15d,
                    Children =
                    {
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 10d,
                            Children =
                            {
                                new Frame
                                {
                                    BackgroundColor = Color.FromArgb("#004377"),
                                    WidthRequest = 20d,
                                    HeightRequest = 20d,
                                    CornerRadius = 10f,
                                    Padding = new Thickness(2d),
                                    HasShadow = false,
                                    VerticalOptions = LayoutOptions.Center,
                                    Content = new Microsoft.Maui.Controls.Shapes.Path
                                    {
                                        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(TimeRangeIconData),
                                        Fill = Brush.White,
                                        WidthRequest = 15d,
                                        HeightRequest = 15d,
                                        HorizontalOptions = LayoutOptions.Center,
                                        VerticalOptions = LayoutOptions.Center
                                    }
                                },
                                new Label { Style = sectionHeaderStyle, Text = "Time Range" }
                            }
                        },
                        new Border
                        {
                            BackgroundColor = Colors.White,
                            Stroke = new SolidColorBrush(Color.FromArgb("#D3D3D3")),
                            StrokeThickness = 1d,
                            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5d, 5d, 5d, 5d) },
                            Padding = new Thickness(15d, 0d),
                            HeightRequest = 42d,
                            Content = new Grid
                            {
                                Children =
                                {
                                    RangePicker,
                                    new Microsoft.Maui.Controls.Shapes.Path
                                    {
                                        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString("M5,7 L10,12 L15,7"),
                                        Stroke = new SolidColorBrush(Color.FromArgb("#000000")),
                                        StrokeThickness = 2d,
                                        StrokeLineCap = PenLineCap.Round,
                                        StrokeLineJoin = PenLineJoin.Round,
                                        WidthRequest = 20d,
                                        HeightRequest = 20d,
                                        HorizontalOptions = LayoutOptions.End,
                                        VerticalOptions = LayoutOptions.Center,
                                        Margin = new Thickness(0d, 0d, 15d, 0d)
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // Data processing
            AvgButton = new Button { Text = "AVG", Style = processingButtonSelectedStyle, WidthRequest = 80d, HeightRequest = 40d };
            AvgButton.Clicked += OnAggregationButtonClicked;
            MinButton = new Button { Text = "MIN", Style = processingButtonUnselectedStyle, WidthRequest = 80d, HeightRequest = 40d };
            MinButton.Clicked += OnAggregationButtonClicked;
            MaxButton = new Button { Text = "MAX", Style = processingButtonUnselectedStyle, WidthRequest = 80d, HeightRequest = 40d };
            MaxButton.Clicked += OnAggregationButtonClicked;
            SumButton = new Button { Text = "SUM", Style = processingButtonUnselectedStyle, WidthRequest = 80d, HeightRequest = 40d };
            SumButton.Clicked += OnAggregationButtonClicked;

            OneMinButton = new Button { Text = "1m", Style = processingButtonSelectedStyle, WidthRequest = 64d, HeightRequest = 40d };
            OneMinButton.Clicked += OnIntervalButtonClicked;
            FiveMinButton = new Button { Text = "5m", Style = processingButtonUnselectedStyle, WidthRequest = 64d, HeightRequest = 40d };
            FiveMinButton.Clicked += OnIntervalButtonClicked;
            FifteenMinButton = new Button { Text = "15m", Style = processingButtonUnselectedStyle, WidthRequest = 64d, HeightRequest = 40d };
            FifteenMinButton.Clicked += OnIntervalButtonClicked;
            OneHourButton = new Button { Text = "1h", Style = processingButtonUnselectedStyle, WidthRequest = 64d, HeightRequest = 40d };
            OneHourButton.Clicked += OnIntervalButtonClicked;
            SixHourButton = new Button { Text = "6h", Style = processingButtonUnselectedStyle, WidthRequest = 64d, HeightRequest = 40d };
            SixHourButton.Clicked += OnIntervalButtonClicked;

            AggregationPicker = new Picker();
            IntervalPicker = new Picker();

            AggregationIntervalGrid = new Grid
            {
                Children =
                {
                    new StackLayout
                    {
                        Spacing = 15d,
                        Children =
                        {
                            new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Spacing = 10d,
                                Children =
                                {
                                    new Frame
                                    {
                                        BackgroundColor = Color.FromArgb("#004377"),
                                        WidthRequest = 20d,
                                        HeightRequest = 20d,
                                        CornerRadius = 10f,
                                        Padding = new Thickness(2d),
                                        HasShadow = false,
                                        VerticalOptions = LayoutOptions.Center,
                                        Content = new Microsoft.Maui.Controls.Shapes.Path
                                        {
                                            Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(DataProcessingIconData),
                                            Fill = Brush.White,
                                            WidthRequest = 21d,
                                            HeightRequest = 20d,
                                            HorizontalOptions = LayoutOptions.Center,
                                            VerticalOptions = LayoutOptions.Center
                                        }
                                    },
                                    new Label { Style = sectionHeaderStyle, Text = "Data Processing" }
                                }
                            },
                            new StackLayout
                            {
                                Spacing = 10d,
                                Children =
                                {
                                    new Label { Style = subHeaderStyle, Text = "Aggregation" },
                                    new ScrollView
                                    {
                                        Orientation = ScrollOrientation.Horizontal,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                                        Content = new StackLayout
                                        {
                                            Orientation = StackOrientation.Horizontal,
                                            Spacing = 10d,
                                            Children = { AvgButton, MinButton, MaxButton, SumButton }
                                        }
                                    }
                                }
                            },
                            new StackLayout
                            {
                                Spacing = 10d,
                                Children =
                                {
                                    new Label { Style = subHeaderStyle, Text = "Interval" },
                                    new ScrollView
                                    {
                                        Orientation = ScrollOrientation.Horizontal,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                                        Content = new StackLayout
                                        {
                                            Orientation = StackOrientation.Horizontal,
                                            Spacing = 10d,
                                            Children = { OneMinButton, FiveMinButton, FifteenMinButton, OneHourButton, SixHourButton }
                                        }
                                    }
                                }
                            },
                            new StackLayout
                            {
                                IsVisible = false,
                                Children = { AggregationPicker, IntervalPicker }
                            }
                        }
                    }
                }
            };

            DataProcessingFrame = new Frame
            {
                Style = sectionFrameStyle,
                Content = AggregationIntervalGrid
            };

            // Data source
            TelemetryButton = new Button { Text = "Telemetry", Style = toggleButtonSelectedStyle };
            Grid.SetColumn(TelemetryButton, 0);
            TelemetryButton.Clicked += OnTelemetryButtonClicked;

            DeviceHealthButton = new Button { Text = "Device-Health", Style = toggleButtonUnselectedStyle };
            Grid.SetColumn(DeviceHealthButton, 1);
            DeviceHealthButton.Clicked += OnDeviceHealthButtonClicked;

            TelemetryPicker = new Picker { IsVisible = false };

            var dataSourceFrame = new Frame
            {
                Style = sectionFrameStyle,
                Content = new StackLayout
                {
                    Spacing = 15d,
                    Children =
                    {
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 10d,
                            Children =
                            {
                                new Frame
                                {
                                    BackgroundColor = Color.FromArgb("#004377"),
                                    WidthRequest = 24d,
                                    HeightRequest = 24d,
                                    CornerRadius = 12f,
                                    Padding = new Thickness(2d),
                                    HasShadow = false,
                                    VerticalOptions = LayoutOptions.Center,
                                    Content = new Microsoft.Maui.Controls.Shapes.Path
                                    {
                                        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(DataSourceIconData),
                                        Fill = Brush.White,
                                        WidthRequest = 19d,
                                        HeightRequest = 18d,
                                        HorizontalOptions = LayoutOptions.Center,
                                        VerticalOptions = LayoutOptions.Center
                                    }
                                },
                                new Label { Style = sectionHeaderStyle, Text = "Data Source" }
                            }
                        },
                        new Grid
                        {
                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                            ColumnSpacing = 15d,
                            Children = { TelemetryButton, DeviceHealthButton }
                        },
                        TelemetryPicker
                    }
                }
            };

            // Properties
            SelectAllCheckbox = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(5d, 0d, 5d, 0d)
            };
            Grid.SetColumn(SelectAllCheckbox, 0);
            SelectAllCheckbox.CheckedChanged += OnSelectAllCheckboxChanged;
            SelectAllCheckbox.Resources.Add(new Style(typeof(CheckBox))
            {
                Setters =
                {
                    new Setter { Property = CheckBox.ColorProperty, Value = Colors.DarkBlue }
                }
            });

            PropertiesSearchBar = new SearchBar
            {
                TextColor = Color.FromArgb("#333333"),
                BackgroundColor = Colors.Transparent,
                Placeholder = "Search properties",
                PlaceholderColor = Color.FromArgb("#888888"),
                Margin = new Thickness(0d, 0d, 5d, 0d)
            };
            Grid.SetColumn(PropertiesSearchBar, 2);
            PropertiesSearchBar.TextChanged += OnSearchTextChanged;

            PropertiesCollectionView = new CollectionView
            {
                SelectionMode = SelectionMode.Multiple,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                VerticalOptions = LayoutOptions.FillAndExpand,
                EmptyView = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Padding = new Thickness(20d),
                    Children =
                    {
                        new Label
                        {
                            Text = "No telemetry items available",
                            TextColor = Color.FromArgb("#999999"),
                            FontSize = 14d,
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center
                        }
                    }
                }
            };
            PropertiesCollectionView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("FilteredTelemetryItems", BindingMode.TwoWay));
            PropertiesCollectionView.ItemTemplate = new DataTemplate(LoadPropertyItemTemplate);

            var propertiesLayout = new VerticalStackLayout
            {
                Padding = new Thickness(10d),
                Spacing = 8d,
                Children =
                {
                    new Label
                    {
                        Text = "Properties",
                        FontSize = 14d,
                        TextColor = Color.FromArgb("#333333")
                    },
                    new Frame
                    {
                        Padding = new Thickness(5d),
                        HasShadow = false,
                        BorderColor = Color.FromArgb("#E0E0E0"),
                        CornerRadius = 8f,
                        BackgroundColor = Colors.White,
                        Content = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Star)
                            },
                            VerticalOptions = LayoutOptions.Center,
                            Children = { SelectAllCheckbox, PropertiesSearchBar }
                        }
                    },
                    new Frame
                    {
                        Padding = new Thickness(10d),
                        HasShadow = false,
                        BorderColor = Color.FromArgb("#E0E0E0"),
                        CornerRadius = 8f,
                        BackgroundColor = Colors.White,
                        HeightRequest = 250d,
                        Content = PropertiesCollectionView
                    }
                }
            };

            // Actions
            var resetButton = new Button
            {
                Text = "Reset",
                BackgroundColor = Color.FromArgb("#D5D5D5"),
                TextColor = Colors.Black,
                FontFamily = "Inter",
                FontSize = 16d,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 20,
                HeightRequest = 40d
            };
            Grid.SetColumn(resetButton, 0);
            resetButton.Clicked += OnResetClicked;

            var applyButton = new Button
            {
                Text = "Apply",
                BackgroundColor = Color.FromArgb("#39B84C"),
                TextColor = Colors.White,
                FontFamily = "Inter",
                FontSize = 16d,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 20,
                HeightRequest = 40d
            };
            Grid.SetColumn(applyButton, 1);
            applyButton.Clicked += OnApplyClicked;

            var actionsGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 15d,
                Margin = new Thickness(0d, 10d, 0d, 0d),
                Children = { resetButton, applyButton }
            };

            MyOverlay = new LoadingOverlay();

            Content = new Grid
            {
                Children =
                {
                    new ScrollView
                    {
                        Content = new VerticalStackLayout
                        {
                            Spacing = 15d,
                            Padding = new Thickness(15d),
                            Children =
                            {
                                dashboardFrame,
                                TimeRangeFrame,
                                DataProcessingFrame,
                                dataSourceFrame,
                                propertiesLayout,
                                actionsGrid
                            }
                        }
                    },
                    MyOverlay
                }
            };
        }
    }
}
