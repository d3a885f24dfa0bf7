// The headless host's console: starts the app against the backend whose base URL is the first
// argument, prints each page as it opens and each alert, and reads a user's commands from
// standard input, one a line.
using SolreTor.Host;

var host = await HeadlessHost.StartAsync(args.FirstOrDefault());
host.AlertShown += line => Console.WriteLine("ALERT " + line);
string shown = null;

void PrintPage()
{
    var page = host.CurrentPage;
    var description = host.Describe(page);
    if (description == shown) return;
    shown = description;
    Console.WriteLine($"PAGE {page.GetType().Name} \"{page.Title}\"");
    var seen = new Dictionary<string, int>();
    foreach (var text in host.Texts(page))
    {
        seen[text] = seen.GetValueOrDefault(text) + 1; // a repeated text is shown as "TEXT #N", as tap takes it
        Console.WriteLine("  " + text + (seen[text] > 1 ? $" #{seen[text]}" : ""));
    }
}

async Task Settle()
{
    await Task.Delay(300);
    PrintPage();
}

await Settle();
string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2);
    var rest = parts.Length > 1 ? parts[1] : string.Empty;
    try
    {
        switch (parts[0])
        {
            case "tap": await host.TapAsync(rest); break;
            case "type": var t = rest.Split(' ', 2); await host.TypeAsync(t[0], t.Length > 1 ? t[1] : string.Empty); break;
            case "pick": var p = rest.Split(' ', 2); await host.PickAsync(p[0], p[1]); break;
            case "tick": var k = rest.Split(' ', 2); await host.TickAsync(k[0], k[1]); break;
            case "answer": host.Answer(rest); break;
            case "back": await host.BackAsync(); break;
            case "wait": await Task.Delay(TimeSpan.FromSeconds(double.Parse(rest))); break;
            case "quit": return;
            case "": break;
            default: Console.WriteLine("? tap TEXT | type NAME TEXT | pick NAME ITEM | tick NAME ITEM | answer TEXT | back | wait SECONDS | quit"); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("! " + ex.Message);
    }
    await Settle();
}
