// The headless host: plays the phone's part for a run of the app and for tests. It starts the app
// through MauiProgram.CreateMauiApp(), opens its window with handlers that have no platform view,
// answers alerts, and lets a caller tap, type and pick as a user would.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace SolreTor.Host;

public sealed class HeadlessHost : IDisposable
{
    static readonly UiThread Ui = UiThread.Current;
    readonly Queue<string> answers = new();
    MauiContext context;
    Window window;

    static HeadlessHost()
    {
        DispatcherProvider.SetCurrent(Ui);
        DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, FontNamedSizes>();
    }

    /// <summary>Each alert, action sheet and prompt as "Title | Message | Button, Button".</summary>
    public List<string> Alerts { get; } = new();

    /// <summary>Raised with each alert's line as it is shown.</summary>
    public event Action<string> AlertShown;

    public static async Task<HeadlessHost> StartAsync(string api = null)
    {
        var host = new HeadlessHost();
        await Ui.RunAsync(() => host.Open(api));
        return host;
    }

    void Open(string api)
    {
        if (!string.IsNullOrEmpty(api))
            Preferences.Set("api", api);
        var app = MauiProgram.CreateMauiApp();
        context = new MauiContext(new Services(app.Services, this));
        var application = app.Services.GetRequiredService<IApplication>();
        var appHandler = new AppHandler();
        appHandler.SetMauiContext(context);
        ((Application)application).Handler = appHandler;
        window = (Window)application.CreateWindow(null);
        var handler = new WindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        Attach(window.Page, context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    internal static void Attach(Element element, IMauiContext context)
    {
        if (element is not VisualElement view || view.Handler != null)
            return;
        // Each page gets a handler with no platform view, so nothing is drawn, measured or laid
        // out; a navigation page gets one that finishes each push or pop at once.
        IViewHandler handler = view is NavigationPage ? new NavigationHandler() : new PageHandler();
        handler.SetMauiContext(context);
        view.Handler = handler;
    }

    /// <summary>The top modal page, else the top of the navigation stack.</summary>
    public Page CurrentPage => OnUi(Top);

    static T OnUi<T>(Func<T> func) => Ui.IsDispatchRequired ? Ui.RunAsync(func).Result : func();

    Page Top()
    {
        var page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
        while (page is NavigationPage nav && nav.CurrentPage != null)
            page = nav.CurrentPage;
        AttachAll();
        return page;
    }

    void AttachAll()
    {
        foreach (var page in window.Navigation.ModalStack)
        {
            Attach(page, context);
            if (page is NavigationPage nav)
                foreach (var p in nav.Navigation.NavigationStack) Attach(p, context);
        }
    }

    public Task RunAsync(Action action) => Ui.RunAsync(action);
    public Task<T> RunAsync<T>(Func<T> func) => Ui.RunAsync(func);
    public Task RunAsync(Func<Task> func) => Ui.RunAsync(func);
    public Task<T> RunAsync<T>(Func<Task<T>> func) => Ui.RunAsync(func);

    /// <summary>Queues the reply to the next alert, action sheet or prompt.</summary>
    public void Answer(string reply)
    {
        lock (answers) answers.Enqueue(reply);
    }

    string NextAnswer()
    {
        lock (answers) return answers.Count > 0 ? answers.Dequeue() : null;
    }

    void Show(string line)
    {
        lock (Alerts) Alerts.Add(line);
        AlertShown?.Invoke(line);
    }

    Task<bool> Alert(Page page, AlertArguments a)
    {
        Show($"{a.Title} | {a.Message} | {string.Join(", ", new[] { a.Accept, a.Cancel }.Where(b => b != null))}");
        // With no queued reply, the alert counts as accepted at once when it has an accept button
        // and as cancelled when it has none, where a phone waits for the user's tap; a queued
        // reply other than the accept text counts as cancel.
        var reply = NextAnswer();
        return Task.FromResult(reply == null ? a.Accept != null : reply == a.Accept);
    }

    Task<string> ActionSheet(Page page, ActionSheetArguments a)
    {
        var buttons = a.Buttons.Concat(new[] { a.Destruction, a.Cancel }).Where(b => b != null).ToList();
        Show($"{a.Title} |  | {string.Join(", ", buttons)}");
        // With no queued reply, the first button is chosen at once (the sheet's own buttons come
        // before destruction and cancel), where a phone waits for the user; a sheet with no
        // buttons gives null.
        return Task.FromResult(NextAnswer() ?? buttons.FirstOrDefault());
    }

    Task<string> Prompt(Page page, PromptArguments a)
    {
        Show($"{a.Title} | {a.Message} | {a.Accept}, {a.Cancel}");
        // With no queued reply, the prompt answers at once with its initial value, or an empty
        // string, as if accepted untouched, where a phone waits for the user.
        return Task.FromResult(NextAnswer() ?? a.InitialValue ?? string.Empty);
    }

    public Task TapAsync(string textOrName) => Ui.RunAsync(() =>
    {
        // Unlike a real touch, no hit testing is done: the control is found by name or text and
        // its Clicked or Tapped is raised directly, so a control lying under another one still
        // takes the tap.
        var element = Find(textOrName, e => e is Button or ImageButton || Tappable(e).owner != null);
        switch (element)
        {
            case Button button: button.SendClicked(); break;
            case ImageButton image: image.SendClicked(); break;
            default:
                var (owner, tap) = Tappable(element);
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(tap, new object[] { owner, null });
                break;
        }
    });

    public Task TypeAsync(string nameOrPlaceholder, string text) => Ui.RunAsync(() =>
    {
        var input = (InputView)Find(nameOrPlaceholder, e => e is InputView);
        input.Text = text;
        if (input is Entry entry) entry.SendCompleted();
    });

    public Task PickAsync(string name, string item) => Ui.RunAsync(() =>
    {
        var element = Find(name, e => e is Picker or ItemsView or ListView);
        switch (element)
        {
            case Picker picker:
                var items = picker.ItemsSource?.Cast<object>().ToList() ?? picker.Items.Cast<object>().ToList();
                picker.SelectedIndex = items.FindIndex(i => Describe(i, picker.ItemDisplayBinding).Contains(item));
                break;
            case SelectableItemsView list:
                list.SelectedItem = Rows(list).First(r => r.text.Contains(item)).item;
                break;
            case ListView list:
                var rows = Rows(list);
                var index = rows.FindIndex(r => r.text.Contains(item));
                // The tapped row's cell is a fresh one made from the template and bound to the
                // item, not a cell that is on screen.
                var cell = (Cell)list.ItemTemplate?.CreateContent() ?? new TextCell();
                cell.BindingContext = rows[index].item;
                list.NotifyRowTapped(index, cell);
                break;
            default:
                throw new InvalidOperationException(name + " is not a picker or a list");
        }
    });

    /// <summary>Ticks or unticks the check box in the row of <paramref name="item"/>, a row made from the list's own ItemTemplate.</summary>
    public Task TickAsync(string name, string item) => Ui.RunAsync(() =>
    {
        var row = Rows(Find(name, e => e is ItemsView or ListView)).First(r => r.text.Contains(item));
        var box = Walk(row.view).OfType<CheckBox>().First();
        box.IsChecked = !box.IsChecked;
    });

    /// <summary>The phone's back key: the page answers first (OnBackButtonPressed), a navigation page pops what it leaves unhandled.</summary>
    public Task BackAsync() => Ui.RunAsync(async () =>
    {
        if (!((IWindow)window).BackButtonClicked() && window.Navigation.ModalStack.Count > 0)
            await window.Navigation.PopModalAsync();
    });

    public async Task<T> WaitForPageAsync<T>(int seconds = 10) where T : Page
    {
        await WaitUntilAsync(() => CurrentPage is T, seconds);
        return (T)CurrentPage;
    }

    public async Task WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Ui.RunAsync(condition))
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException($"Waited {seconds} s. Page: {Describe(CurrentPage)}; alerts: {string.Join(" / ", Alerts)}");
            await Task.Delay(50);
        }
    }

    /// <summary>The texts of the current page's labels, entries, buttons and list rows.</summary>
    public List<string> Texts(Page page = null) => OnUi(() => Collect(page ?? Top()));

    public string Describe(Page page) =>
        $"[{page?.GetType().Name}] {page?.Title}: {string.Join(" | ", Texts(page))}";

    static List<string> Collect(Element root)
    {
        var texts = new List<string>();
        foreach (var e in Walk(root, intoLists: false))
        {
            switch (e)
            {
                case Label label when !string.IsNullOrEmpty(label.Text ?? label.FormattedText?.ToString()):
                    texts.Add(label.Text ?? label.FormattedText.ToString()); break;
                case Button button when !string.IsNullOrEmpty(button.Text): texts.Add(button.Text); break;
                case InputView input when !string.IsNullOrEmpty(input.Text ?? input.Placeholder):
                    texts.Add(input.Text is { Length: > 0 } ? input.Text : $"[{input.Placeholder}]"); break;
                case Picker picker when picker.SelectedItem != null:
                    texts.Add(Describe(picker.SelectedItem, picker.ItemDisplayBinding)); break;
                case ItemsView or ListView: texts.AddRange(Rows(e).Select(r => r.text)); break;
            }
        }
        return texts;
    }

    static IEnumerable<Element> Walk(Element root, bool intoLists = true)
    {
        if (root is VisualElement { IsVisible: false })
            yield break;
        yield return root;
        var children = root is ItemsView or ListView // their rows are made from the items (Rows)
            ? (intoLists ? Rows(root).Select(r => r.view).OfType<Element>() : Enumerable.Empty<Element>())
            : ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>();
        foreach (var child in children)
            foreach (var e in Walk(child, intoLists))
                yield return e;
    }

    /// <summary>A list's rows, each made from its ItemTemplate and bound to its item.</summary>
    static List<(object item, string text, Element view)> Rows(Element list)
    {
        var (template, source) = list is ListView l ? (l.ItemTemplate, l.ItemsSource) : (((ItemsView)list).ItemTemplate, ((ItemsView)list).ItemsSource);
        return (source?.Cast<object>() ?? Enumerable.Empty<object>()).Select(item =>
        {
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template;
            if (chosen?.CreateContent() is not object content)
                return (item, item?.ToString() ?? string.Empty, null);
            var view = content is ViewCell cell ? cell.View : content as Element;
            if (content is TextCell textCell)
            {
                textCell.BindingContext = item;
                return (item, string.Join(" ", textCell.Text, textCell.Detail).Trim(), textCell);
            }
            view.BindingContext = item;
            return (item, string.Join(" ", Collect(view)), view);
        }).ToList();
    }

    static string Describe(object item, BindingBase binding)
    {
        if (binding is Binding b && item != null)
            return item.GetType().GetProperty(b.Path)?.GetValue(item)?.ToString() ?? string.Empty;
        return item?.ToString() ?? string.Empty;
    }

    static (Microsoft.Maui.Controls.View owner, TapGestureRecognizer tap) Tappable(Element e)
    {
        for (var el = e; el != null && el is not Page; el = el.Parent)
            if (el is Microsoft.Maui.Controls.View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                return (v, tap);
        return default;
    }

    /// <summary>
    /// An element of the current page by x:Name, field name, text or placeholder; "TEXT #N" is the
    /// Nth control with that text, in the page's order (a control's own labels are not counted again).
    /// </summary>
    Element Find(string key, Func<Element, bool> fits)
    {
        var page = Top();
        var nth = 1;
        var hash = key.LastIndexOf(" #", StringComparison.Ordinal);
        if (hash > 0 && int.TryParse(key[(hash + 2)..], out var n))
            (key, nth) = (key[..hash], n);
        var all = Walk(page).ToList();
        if (all.FirstOrDefault(e => e.StyleId == key || e.AutomationId == key) is { } named && fits(named))
            return named;
        try
        {
            if (page.FindByName(key) is Element byName && fits(byName)) return byName;
        }
        catch (Exception) { }
        for (var t = page.GetType(); t != null && t != typeof(Page); t = t.BaseType)
            if (t.GetField(key, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(page) is Element field && fits(field))
                return field;
        var matches = all.Where(e => fits(e) && TextOf(e) == key).ToList();
        if (matches.Count == 0)
            matches = all.Where(e => fits(e) && TextOf(e)?.Contains(key) == true).ToList();
        return matches.Where(e => !matches.Any(m => m != e && m.GetVisualTreeDescendants().Contains(e))).ElementAtOrDefault(nth - 1)
            ?? throw new InvalidOperationException($"No '{key}'{(nth > 1 ? " #" + nth : "")} on {Describe(page)}");
    }

    static string TextOf(Element e) => e switch
    {
        Button b => b.Text,
        InputView i => i.Placeholder,
        Label l => l.Text,
        Image i => (i.Source as FileImageSource)?.File,
        ImageButton i => (i.Source as FileImageSource)?.File,
        _ => Walk(e).OfType<Label>().FirstOrDefault()?.Text,
    };

    public void Dispose()
    {
        Ui.RunAsync(() => ((IWindow)window)?.Destroying()).Wait();
    }

    /// <summary>The app's services, with the host's answers to alerts, action sheets and prompts.</summary>
    sealed class Services(IServiceProvider inner, HeadlessHost host) : IKeyedServiceProvider
    {
        public object GetService(Type serviceType) => inner.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(host.Alert),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>(host.ActionSheet),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>(host.Prompt),
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} '{serviceKey}'");
    }
}
