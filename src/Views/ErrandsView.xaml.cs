/*
 * Hosts a Leaflet map inside a WebView2 control and keeps it in step with the errands view model.
 * The view model raises MapUpdated with a JSON payload, and OnMapUpdated either passes it straight
 * to the page's renderRoute function or holds it until the page has loaded. OnLoaded starts the
 * browser once, loads the embedded HTML and listens for the page's "addstop" messages, which it
 * turns into AddStopFromPin calls. The browser is disposed when the owning window closes.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using CynoVo.ViewModels;

namespace CynoVo.Views;

public partial class ErrandsView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to; OnDataContextChanged swaps it so that only one view
    /// model ever feeds this map.
    /// </summary>
    private ErrandsViewModel? _vm;
    /// <summary>
    /// Each new payload replaces the previous one, so only the latest route is drawn once the page
    /// is ready.
    /// </summary>
    private string? _pendingPayload;                // newest map JSON to render once ready
    /// <summary>
    /// Set only in NavigationCompleted. Until then, renderRoute does not exist yet and payloads
    /// must be held back.
    /// </summary>
    private bool _mapReady;
    /// <summary>
    /// Set only once an owner window has been found. If the control loads before it is in a window,
    /// the hook is tried again on the next Loaded.
    /// </summary>
    private bool _teardownHooked;

    // Leaflet/OpenStreetMap renderer (no API key needed). JS renders the stops/home/legs
    // the view model hands it as a JSON payload via MapUpdated.
    private const string MapHtml = @"<!DOCTYPE html><html><head><meta charset='utf-8'/>
<meta name='viewport' content='width=device-width, initial-scale=1.0'/>
<link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css'/>
<script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>
<style>
html,body,#map{margin:0;height:100%;background:#0F1420}
.glogo{width:30px;height:30px;border-radius:7px;background:#fff;box-shadow:0 1px 5px rgba(0,0,0,.5);
       display:flex;align-items:center;justify-content:center;overflow:hidden;font-size:17px}
.glogo img{width:100%;height:100%;object-fit:contain;padding:3px;box-sizing:border-box}
</style>
</head><body><div id='map'></div><script>
var map = L.map('map').setView([39.5, -98.35], 4);
L.tileLayer('https://tile.openstreetmap.org/{z}/{x}/{y}.png', {
    maxZoom: 19,
    attribution: '&copy; OpenStreetMap contributors'
}).addTo(map);
var layer = L.layerGroup().addTo(map);

function escapeAttr(s) {
    return String(s).replace(/&/g, '&amp;').replace(/""/g, '&quot;').replace(/'/g, '&#39;')
                    .replace(/</g, '&lt;').replace(/>/g, '&gt;');
}

function renderRoute(p) {
    layer.clearLayers();
    var allBounds = [];

    if (p.home) {
        L.marker([p.home.lat, p.home.lon], { icon: L.divIcon({
            html: '<div style=""font-size:22px"">🏠</div>', className: '', iconSize: [26, 26] })
        }).addTo(layer).bindPopup('Home');
        if (p.radiusMiles > 0) {
            L.circle([p.home.lat, p.home.lon], { radius: p.radiusMiles * 1609.34,
                color: '#7C6CFF', weight: 1.5, fillColor: '#7C6CFF', fillOpacity: 0.06 }).addTo(layer);
        }
    }

    // Nearby stores, drawn with their brand logo (falls back to 🛒).
    // Each pin's popup has an ""Add to route"" button that adds it as an errand stop.
    (p.stores || []).forEach(function (g) {
        var inner = g.logo
            ? '<img src=""' + escapeAttr(g.logo) + '"" onerror=""this.style.display=\'none\';this.parentNode.innerHTML=\'🛒\'""/>'
            : '🛒';
        var marker = L.marker([g.lat, g.lon], { icon: L.divIcon({
            html: '<div class=""glogo"">' + inner + '</div>', className: '', iconSize: [30, 30], iconAnchor: [15, 15] })
        }).addTo(layer);

        var div = document.createElement('div');
        var title = document.createElement('b');
        title.textContent = g.name;
        div.appendChild(title);
        var btn = document.createElement('button');
        btn.textContent = '➕ Add to route';
        btn.style.cssText = 'display:block;margin-top:7px;padding:5px 10px;border:0;border-radius:8px;' +
                            'background:#7C6CFF;color:#fff;font-weight:600;cursor:pointer';
        btn.onclick = function () {
            if (window.chrome && window.chrome.webview)
                window.chrome.webview.postMessage(JSON.stringify(
                    { type: 'addstop', name: g.name, lat: g.lat, lon: g.lon }));
            marker.closePopup();
        };
        div.appendChild(btn);
        marker.bindPopup(div);
    });

    // Numbered stop pins.
    (p.stops || []).forEach(function (s, i) {
        L.marker([s.lat, s.lon], { icon: L.divIcon({
            html: '<div style=""background:#111827;color:#fff;border:2px solid #fff;border-radius:50%;' +
                  'width:26px;height:26px;text-align:center;line-height:24px;font-weight:bold;font-size:12px;' +
                  'box-shadow:0 1px 4px rgba(0,0,0,.6)"">' + (i + 1) + '</div>',
            className: '', iconSize: [26, 26], iconAnchor: [13, 13] })
        }).addTo(layer).bindPopup(s.name);
        allBounds.push([s.lat, s.lon]);
    });

    // One highlighted road per leg: a dark casing under a bright colored line (nav-app style).
    (p.legs || []).forEach(function (leg) {
        if (!leg.coords || leg.coords.length < 2) return;
        L.polyline(leg.coords, { color: '#0B0F19', weight: 10, opacity: 0.65, lineJoin: 'round' }).addTo(layer);
        var line = L.polyline(leg.coords, { color: leg.color, weight: 6, opacity: 1, lineJoin: 'round' }).addTo(layer);
        line.bindPopup(leg.label);
        line.bindTooltip(leg.label, { sticky: true });
        leg.coords.forEach(function (c) { allBounds.push(c); });
    });

    if (allBounds.length > 1) {
        map.fitBounds(L.latLngBounds(allBounds).pad(0.15));
    } else if (p.home) {
        if (p.radiusMiles > 0) {
            var c = L.circle([p.home.lat, p.home.lon], { radius: p.radiusMiles * 1609.34 });
            map.fitBounds(c.getBounds().pad(0.05));
        } else {
            map.setView([p.home.lat, p.home.lon], p.zoom || 13);
        }
    }
}
</script></body></html>";

    public ErrandsView()
    {
        InitializeComponent();
        // Loaded can fire more than once (for example after switching tabs), which is why OnLoaded
        // guards both its one-time steps.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe the old view model first, or it would keep pushing routes into this view
        // after the DataContext changed.
        if (_vm != null) _vm.MapUpdated -= OnMapUpdated;
        _vm = DataContext as ErrandsViewModel;
        if (_vm != null) _vm.MapUpdated += OnMapUpdated;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // WebView2 is unmanaged (HwndHost): the host window can be destroyed while the control
        // is still loaded. Release the host while its HWND is valid - hooked once per window.
        if (!_teardownHooked)
        {
            var owner = Window.GetWindow(this);
            if (owner != null)
            {
                _teardownHooked = true;
                // Disposal errors are swallowed because the window is already going away.
                owner.Closed += (_, _) => { try { MapView.Dispose(); } catch { /* best-effort */ } };
            }
        }

        // The browser and its two event handlers already exist. Initializing again would attach
        // duplicate handlers and reload the page, losing the drawn route.
        if (MapView.CoreWebView2 != null) return;   // coming back from another tab - keep the map
        try
        {
            await MapView.EnsureCoreWebView2Async();
            // Fires after NavigateToString finishes, and only then can scripts call renderRoute.
            MapView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                _mapReady = true;
                MapFallback.Visibility = Visibility.Collapsed;
                if (_pendingPayload != null)
                {
                    // The JSON is spliced in as a JavaScript object literal, so renderRoute
                    // receives a parsed object rather than a string.
                    await MapView.ExecuteScriptAsync("renderRoute(" + _pendingPayload + ")");
                    _pendingPayload = null;
                }
                else if (_vm != null)
                {
                    // With nothing pending, the view model is asked to set the initial map view.
                    await _vm.CenterMapAsync();
                }
            };

            // Map messages back to the view model (e.g. "Add to route" on a map pin)
            MapView.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                try
                {
                    // The page posts a JSON string built with JSON.stringify. Any other message
                    // shape yields null or text that fails to parse, and both end up ignored.
                    var json = args.TryGetWebMessageAsString();
                    if (string.IsNullOrWhiteSpace(json)) return;
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("type", out var t) || t.GetString() is not "addstop") return;
                    // A missing name property throws and is caught below. A null name falls back
                    // to "Stop".
                    string name = root.GetProperty("name").GetString() ?? "Stop";
                    double lat = root.GetProperty("lat").GetDouble();
                    double lon = root.GetProperty("lon").GetDouble();
                    // Dispatcher.Invoke runs the view model change on the UI thread.
                    Dispatcher.Invoke(() => _vm?.AddStopFromPin(name, lat, lon));
                }
                catch { /* ignore malformed map messages */ }
            };

            // Starts the page load that later triggers NavigationCompleted.
            MapView.NavigateToString(MapHtml);
        }
        catch (Exception ex)
        {
            // WebView2 runtime not installed / failed to init - keep map panel usable.
            MapFallback.Text = "Map engine unavailable (WebView2 runtime missing?): " + ex.Message;
        }
    }

    /// <summary>
    /// May be raised off the UI thread, so all checks and script calls go through the Dispatcher.
    /// </summary>
    private void OnMapUpdated(string payloadJson)
    {
        Dispatcher.Invoke(async () =>
        {
            // Both conditions are needed. CoreWebView2 exists as soon as initialization finishes,
            // but renderRoute is defined only after navigation completes.
            if (_mapReady && MapView.CoreWebView2 != null)
            {
                await MapView.ExecuteScriptAsync("renderRoute(" + payloadJson + ")");
            }
            else
            {
                // Overwrites any older stored payload. For example, if two updates arrive before
                // the page loads, only the second one is drawn.
                _pendingPayload = payloadJson;   // view not live yet - OnLoaded will render it
            }
        });
    }
}
