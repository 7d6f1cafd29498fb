/*
 * Supplies the WPF-dependent parts of the settings page: the palette list, the feedback and
 * price-watchdog sections, applying the theme, and the HTML for the state map. The constructor
 * calls BuildWpfSections before it subscribes to Account.Changed, so Feedback and Watchdog exist
 * by the time OnAccountChanged first runs. The map page posts a JSON message with the picked state
 * and the typed rate, and ApplyStateRate reads it into the tax profile.
 */
using System.Text.Json;
using CynoVo.Services;
using CynoVo.Services.Watchdog;

namespace CynoVo.ViewModels;

// The WPF half of SettingsViewModel (SettingsViewModel.cs), kept apart so the rest builds without WPF.
public partial class SettingsViewModel
{
    public Palette[] Palettes => ThemeService.Palettes;
    public FeedbackViewModel Feedback { get; private set; } = null!;
    public WatchdogViewModel Watchdog { get; private set; } = null!;

    partial void BuildWpfSections()
    {
        // Both sections start with the account's current Auth, which may be null when no one is
        // signed in.
        Feedback = new FeedbackViewModel(Db) { Auth = Account.Auth };
        Watchdog = new WatchdogViewModel(Db) { Auth = Account.Auth };
    }

    /// <summary>
    /// Runs on every Account.Changed, so a sign-in or sign-out reaches both sections before the
    /// banks refresh.
    /// </summary>
    partial void OnAccountChanged()
    {
        Feedback.Auth = Account.Auth;
        Watchdog.Auth = Account.Auth;
    }

    partial void ApplyTheme() => ThemeService.Apply(Db);

    /// <summary>The page the settings map shows (the states in the region map's grid): pick a state, type its rate, and it is posted back.</summary>
    public static string BuildMapHtml()
    {
        // Each cell's state code must appear in WatchdogStates.All, because First throws
        // otherwise; col and row gain one because CSS grid lines count from 1.
        var tiles = JsonSerializer.Serialize(Views.ChartVisual.StateGrid.Cells.Select(t => new
        {
            code = t.State, col = t.Col + 1, row = t.Row + 1,
            name = WatchdogStates.All.First(s => s.Code == t.State).Name,
        }));
        // The script posts only when the rate parses as a number and the page runs inside
        // WebView2; the JSON is built from the tile's code and that rate.
        return @"<!DOCTYPE html><html><head><meta charset='utf-8'/><style>
body{margin:0;padding:10px;font-family:'Segoe UI',sans-serif;background:#F9F6ED;color:#023D3E}
#map{display:grid;grid-template-columns:repeat(11,1fr);grid-auto-rows:28px;gap:3px}
button.s{border:0;border-radius:5px;background:#E6DDC9;color:#023D3E;font-weight:600;cursor:pointer}
button.s.on{background:#023D3E;color:#F9F6ED}
#pick{margin-top:10px}
</style></head><body><div id='map'></div><div id='pick'>Pick your state on the map.</div><script>
var tiles = " + tiles + @";
var map = document.getElementById('map'), pick = document.getElementById('pick');
tiles.forEach(function (t) {
    var b = document.createElement('button');
    b.className = 's'; b.textContent = t.code; b.title = t.name;
    b.style.gridColumn = t.col; b.style.gridRow = t.row;
    b.onclick = function () {
        document.querySelectorAll('button.s').forEach(function (x) { x.classList.remove('on'); });
        b.classList.add('on');
        pick.innerHTML = '';
        var label = document.createElement('b'); label.textContent = t.name + ': state income tax ';
        var rate = document.createElement('input'); rate.type = 'number'; rate.min = 0; rate.step = 0.01; rate.style.width = '70px';
        var use = document.createElement('button'); use.textContent = 'Use this rate';
        use.onclick = function () {
            var r = parseFloat(rate.value);
            if (isNaN(r) || !(window.chrome && window.chrome.webview)) return;
            window.chrome.webview.postMessage(JSON.stringify({ state: t.code, rate: r }));
        };
        pick.append(label, rate, ' % ', use);
        rate.focus();
    };
    map.appendChild(b);
});
</script></body></html>";
    }
}
