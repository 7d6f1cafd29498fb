using System.Collections.ObjectModel;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels
{
    /// <summary>Errand list + one-drive route planning.</summary>
    public partial class ErrandsViewModel : ObservableObject
    {
        private readonly Db _db;
        private readonly GeoService _geo;
        private readonly RouteService _routes;

        // One color per drive leg so the directions on the map are easy to follow.
        private static readonly string[] LegColors =
            ["#4CC9F0", "#F72585", "#FFB703", "#4ADE80", "#7C6CFF", "#FF6B6B", "#2EC4B6", "#FF9F1C"];

        /// <summary>Leg geometry → one colored polyline in the map.</summary>
        private record MapLeg(List<(double Lat, double Lon)> Geometry, string Color, string Label);

        public ObservableCollection<ErrandRow> Rows { get; } = [];

        public ObservableCollection<string> RouteLegs { get; } = [];
        [ObservableProperty] private string _newStop = "";
        public ObservableCollection<string> Suggestions { get; } = [];
        [ObservableProperty] private bool _suggestionsOpen;

        [ObservableProperty] private string _homeAddress;
        [ObservableProperty] private string _zip;
        [ObservableProperty] private bool _isEmpty = true;
        [ObservableProperty] private string _radiusChoice = "Town";
        [ObservableProperty] private bool _useTraffic = true;   // estimated traffic weighting for drive times

        // ---- Store-type filters ------------------------------------------------------------
        public ObservableCollection<CategoryFilterVM> CategoryFilters { get; } = [];
        private bool _loadingFilters;

        [ObservableProperty] private bool _isRouting;
        [ObservableProperty] private string _routeSummary = "";
        [ObservableProperty] private string _routeStatus = "Set your ZIP, add stops, then build the route.";
        private List<GroceryStore> _stores = [];
        private int _routeSeq;                    // lets a late road route replace the early estimate

        public event Action<string>? MapUpdated;

        public ErrandsViewModel(Db db)
        {
            _db = db;
            _geo = new GeoService(db);
            _routes = new RouteService(db);
            _homeAddress = db.GetSetting("HomeAddress", "");
            _zip = db.GetSetting("HomeZip", "");
            LoadStoreFilters();
            Refresh();
        }

        // ----- store / brand suggestions while typing ----------------------------

        /// <summary>Autocomplete hit (a store from the map or a chain): add it as a stop.</summary>
        [RelayCommand]
        private void PickSuggestion(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            AddStop(name, "");
            NewStop = "";
            SuggestionsOpen = false;
        }

        /// <summary>
        /// Any choice other than "Town" must parse as a number, or this property throws.
        /// </summary>
        private double RadiusMiles => RadiusChoice == "Town" ? 0 : double.Parse(RadiusChoice);

        // ----- stop list ----------------------------------------------------------

        public void Refresh()
        {
            Rows.Clear();
            foreach (var s in _db.GetErrandStops())
            {
                var row = new ErrandRow { Stop = s, Done = s.Done };
                // Ticking Done saves at once. Rows built here are dropped on the next Refresh, so
                // their handlers go with them.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(ErrandRow.Done)) return;
                    row.Stop.Done = row.Done;
                    _db.SaveErrandStop(row.Stop);
                };
                Rows.Add(row);
            }
            // This is kept in sync after every reload; the empty-state view depends on it.
            IsEmpty = Rows.Count == 0;
        }

        // ----- store-type filter logic -------------------------------------------

        /// <summary>Build the category/brand toggle grid from the catalog, restoring the
        /// last choice.</summary>
        private void LoadStoreFilters()
        {
            // This suppresses OnFiltersChanged while toggles are being built, so loading does not
            // write the setting back or re-center the map.
            _loadingFilters = true;
            CategoryFilters.Clear();

            // Saved choice: { "on": ["catnames..."], "chainsOff": ["brands not to stop at"] }.
            HashSet<string>? savedOn = null;
            var chainsOff = new HashSet<string>();
            try
            {
                var raw = _db.GetSetting("ErrandStoreFilters", "");
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.TryGetProperty("on", out var on))
                        savedOn = on.EnumerateArray().Select(e => e.GetString() ?? "").ToHashSet();
                    if (doc.RootElement.TryGetProperty("chainsOff", out var off))
                        foreach (var e in off.EnumerateArray()) chainsOff.Add(e.GetString() ?? "");
                }
            }
            catch { /* keep defaults */ }

            foreach (var cat in StoreCatalog.Categories)
            {
                var vm = new CategoryFilterVM
                {
                    Category = cat,
                    IsOn = savedOn?.Contains(cat.Name) ?? cat.DefaultOn,
                };
                foreach (var chain in StoreCatalog.ChainsIn(cat.Name))
                    vm.Chains.Add(new ChainToggleVM { Name = chain.Name, IsOn = !chainsOff.Contains(chain.Name) });
                // Re-filter + re-center as toggles change.
                vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CategoryFilterVM.IsOn)) OnFiltersChanged(); };
                foreach (var c in vm.Chains)
                    c.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ChainToggleVM.IsOn)) OnFiltersChanged(); };
                CategoryFilters.Add(vm);
            }
            _loadingFilters = false;
        }

        /// <summary>Every toggle change: persist, then recompute the nearby catalog.</summary>
        private void OnFiltersChanged()
        {
            if (_loadingFilters) return;
            try
            {
                // Only "off" chains are stored, so future catalog additions default to on.
                var payload = new
                {
                    on = CategoryFilters.Where(f => f.IsOn).Select(f => f.Category.Name).ToArray(),
                    chainsOff = CategoryFilters.SelectMany(f => f.Chains).Where(c => !c.IsOn).Select(c => c.Name).ToArray(),
                };
                _db.SetSetting("ErrandStoreFilters", JsonSerializer.Serialize(payload));
            }
            catch { /* don't let a save hiccup kill the UI */ }
            // This is fire-and-forget; CenterMapAsync catches its own errors.
            _ = CenterMapAsync();
        }

        private IReadOnlyList<StoreCategory> SelectedCategories =>
            CategoryFilters.Where(f => f.IsOn).Select(f => f.Category).ToList();

        /// <summary>Chain names currently toggled off — for filtering the nearby stores.</summary>
        private HashSet<string> DisabledChains =>
            CategoryFilters.SelectMany(f => f.Chains).Where(c => !c.IsOn).Select(c => c.Name).ToHashSet();

        /// <summary>Home ZIP/address → point (null if neither is filled in).</summary>
        private async Task<GeoPoint?> GeocodeHomeAsync()
        {
            var q = !string.IsNullOrWhiteSpace(HomeAddress) ? HomeAddress
                  : !string.IsNullOrWhiteSpace(Zip) ? Zip.Trim() + ", USA" : null;
            return q == null ? null : await _geo.GeocodeAsync(q);
        }

        /// <summary>The full nearby-store catalog for the currently toggled categories,
        /// minus any chain the user switched off — feeds the map, autocomplete and stop lookup.</summary>
        private async Task DiscoverStoresAsync(GeoPoint home)
        {
            var cats = SelectedCategories;
            // Both here and for routing, "Town" means a radius of 0 miles, so it searches a fixed
            // 10 mi catalog instead.
            double catalogMiles = RadiusMiles > 0 ? RadiusMiles : 10; // Town view uses a 10 mi catalog
            var all = await _geo.FindStoresAsync(home, catalogMiles, cats);
            var off = DisabledChains;
            // A store whose brand or name matches no catalog chain is always kept. Only stores
            // that map to a chain switched off are dropped.
            _stores = off.Count == 0 ? all
                : all.Where(s =>
                {
                    // Brand is tried first and Name is the fallback, because either one may carry
                    // the chain.
                    var c = StoreCatalog.Match(s.Brand) ?? StoreCatalog.Match(s.Name);
                    return c == null || !off.Contains(c.Name);
                }).ToList();
        }

        /// <summary>Show the home marker plus the catalog of real nearby stores for the chosen
        /// store types.</summary>
        public async Task CenterMapAsync()
        {
            try
            {
                var home = await GeocodeHomeAsync();
                if (home == null) return;
                await DiscoverStoresAsync(home);
                RouteStatus = _stores.Count > 0
                    ? $"{_stores.Count} stores nearby (from your selected categories) — add stops, then build the route."
                    : "Set your ZIP, add stops, then build the route.";
                SendMap(home, [], []);
            }
            catch { /* map just stays as-is */ }
        }

        /// <summary>
        /// Turn one stop into a map point, in priority order:
        /// 1. pin location (clicked from the map — exact),
        /// 2. an explicit street address,
        /// 3. the nearest loaded store whose name, brand or chain matches the stop,
        /// 4. the nearest location of that chain/brand near home,
        /// 5. a place search near home.
        /// </summary>
        private async Task<GeoPoint?> LocateStopAsync(ErrandRow row, GeoPoint home, double searchRadius)
        {
            var label = CleanLabel(row.Label);

            // A pin's coordinates win over everything else, including an address, because they are
            // exact.
            if (row.Stop.Lat is double plat && row.Stop.Lon is double plon)
                return new GeoPoint(plat, plon, label);

            if (!string.IsNullOrWhiteSpace(row.Address))
            {
                var exact = await _geo.GeocodeAsync(row.Address);
                // When an address is given but cannot be geocoded, the result is null. It does not
                // fall back to a name search.
                return exact == null ? null : exact with { Label = label };
            }

            // Named a store directly (picked from autocomplete, or typed)? Match its real location.
            var chain = StoreCatalog.Match(label);
            var lower = label.ToLowerInvariant();
            var named = _stores
                .Where(s =>
                {
                    // This is a substring match in either direction against name or brand, so a
                    // short label can match many stores; the nearest one wins.
                    if (s.Name.ToLowerInvariant().Contains(lower) || s.Brand.ToLowerInvariant().Contains(lower)) return true;
                    if (chain == null) return false;
                    var c = StoreCatalog.Match(s.Brand) ?? StoreCatalog.Match(s.Name);
                    return c?.Name == chain.Name;
                })
                .OrderBy(s => RouteService.HaversineMiles(home, new GeoPoint(s.Lat, s.Lon, "")))
                .FirstOrDefault();
            if (named != null) return new GeoPoint(named.Lat, named.Lon, label);

            // Nearest location of that chain/brand near home.
            var chainName = chain?.Name ?? label;
            var nearBrand = (await _geo.FindBrandNearAsync(chainName, home, searchRadius))
                .OrderBy(p => RouteService.HaversineMiles(home, p))
                .FirstOrDefault();
            if (nearBrand != null) return nearBrand with { Label = label };

            // Otherwise a place search near home.
            var local = await _geo.SearchNearAsync(chainName, home, searchRadius);
            return local is null ? null : local with { Label = label };
        }

        [RelayCommand]
        private async Task BuildRouteAsync()
        {
            // IsRouting blocks a second build while one is awaiting geocoding or routing; the
            // upgrade loop also reads it.
            if (IsRouting) return;
            IsRouting = true;
            // Taken before any await so that a pending road upgrade from an earlier build sees the
            // new number and stops.
            int seq = ++_routeSeq;          // identifies THIS build
            RouteLegs.Clear();
            RouteSummary = "";
            try
            {
                // 1. Anchor = Home (ZIP or typed address).
                var home = await GeocodeHomeAsync();
                if (home == null) { RouteStatus = "Enter your ZIP (or address) first — it stays on this computer."; return; }

                var pending = Rows.Where(r => !r.Done).ToList();
                if (pending.Count == 0)
                {
                    RouteStatus = "Add at least one stop to route.";
                    SendMap(home, [], []);
                    return;
                }

                // 2. Find real places near home for each stop (chain → nearest of that brand).
                RouteStatus = "Locating stops on the map…";
                double searchRadius = RadiusMiles > 0 ? RadiusMiles : 10;
                await DiscoverStoresAsync(home);

                var located = new List<(GeoPoint Pt, string Name)>();
                foreach (var r in pending)
                {
                    var label = CleanLabel(r.Label);
                    var place = await LocateStopAsync(r, home, searchRadius);
                    // A stop that cannot be located is reported in the leg list and skipped; the
                    // rest of the route still builds.
                    if (place == null)
                        RouteLegs.Add("⚠️ Couldn't locate \"" + label + "\" — add a city or address to that stop.");
                    else
                        located.Add((place, label));
                }
                if (located.Count == 0)
                {
                    RouteStatus = "No stops could be located.";
                    SendMap(home, [], []);
                    return;
                }

                // 3. Road route from home through the stops in list order; a straight-line
                //    estimate stands in while the road router is unavailable.
                RouteStatus = "Calculating the road route…";
                var waypoints = new List<GeoPoint> { home with { Label = "Home" } };
                waypoints.AddRange(located.Select(l => l.Pt));
                var route = await _routes.GetRouteAsync(waypoints);
                bool estimated = false;
                // A null route means the road router failed. The straight-line legs are marked as
                // an estimate, and an upgrade is scheduled.
                if (route == null) { route = RouteService.StraightLineFallback(waypoints); estimated = true; }

                RenderRoute(route, located, waypoints, home, estimated);
                if (estimated) _ = UpgradeToRoadRouteAsync(seq, waypoints, located, home);
            }
            catch (Exception ex)
            {
                RouteStatus = "Route failed: " + ex.Message;
            }
            finally
            {
                IsRouting = false;
            }
        }

        /// <summary>Paint a route (road-routed or the straight-line stand-in) into the card + map.</summary>
        private void RenderRoute(RouteResult route, List<(GeoPoint Pt, string Name)> located,
                                 List<GeoPoint> waypoints, GeoPoint home, bool estimated)
        {
            // The "Couldn't locate" lines of this build stay; only the legs are replaced.
            foreach (var old in RouteLegs.Where(l => !l.StartsWith("⚠️")).ToList()) RouteLegs.Remove(old);
            // Traffic: scale the free-flow road minutes by the current time's congestion factor.
            // Distance stays free-flow.
            double tf = UseTraffic ? RouteService.TrafficFactor(DateTime.Now) : 1.0;

            double totalMin = 0, totalMi = 0;
            var mapLegs = new List<MapLeg>();
            for (int i = 0; i < route.Legs.Count; i++)
            {
                var leg = route.Legs[i];
                // Leg i runs from waypoint i to waypoint i+1. Waypoint 0 is home, so the stop
                // names are located[i-1] and located[i]. This only holds while route.Legs has one
                // leg per located stop.
                var fromLbl = i == 0 ? "Home" : located[i - 1].Name;
                var toLbl = located[i].Name;
                // Colors repeat after eight legs, so leg 9 uses the same color as leg 1.
                var color = LegColors[i % LegColors.Length];
                // Only minutes are scaled. For example, a 12 min free-flow leg with a factor of
                // 1.25 shows as 15 min, with its miles unchanged.
                var legMin = leg.Minutes * tf;              // traffic-adjusted leg time
                totalMin += legMin; totalMi += leg.Miles;

                // A leg with fewer than two geometry points is drawn as a straight segment between
                // its two waypoints, so every leg still shows on the map.
                var geom = leg.Geometry.Count >= 2
                    ? leg.Geometry
                    : [(waypoints[i].Lat, waypoints[i].Lon), (waypoints[i + 1].Lat, waypoints[i + 1].Lon)];
                mapLegs.Add(new MapLeg(geom, color, $"{fromLbl} → {toLbl} · {leg.Miles:0.#} mi · {legMin:0} min"));

                // The free-flow time is shown only when traffic actually lengthens the leg; a
                // factor of 1.0, or traffic turned off, adds no tag.
                var tag = tf > 1 ? $" (~{leg.Minutes:0} min free-flow)" : "";
                RouteLegs.Add($"{i + 1}.  {fromLbl} → {toLbl}   ·   {leg.Miles:0.#} mi   ·   {legMin:0} min{tag}");
            }
            // The arrival time counts from now and adds only drive minutes, with no time spent at
            // the stops.
            var finish = DateTime.Now.AddMinutes(totalMin);
            RouteSummary = tf > 1
                ? $"Total: {totalMi:0.#} mi · about {totalMin:0} min with estimated traffic (×{tf:0.00}) · arrive ~{finish:h:mm tt}"
                : $"Total: {totalMi:0.#} mi · about {totalMin:0} min · arrive back ~{finish:h:mm tt}";
            RouteStatus = estimated
                ? "Road router is busy — showing a straight-line estimate for now. I'll keep trying and switch to the road-accurate route automatically."
                : "Route ready — each leg follows real roads, highlighted in its own color.";
            SendMap(home, located, mapLegs);
        }

        /// <summary>
        /// Keep asking for the ROAD route after a straight-line stand-in went up: three attempts
        /// at growing delays. A newer build bumps the sequence, so a later build always wins.
        /// </summary>
        private async Task UpgradeToRoadRouteAsync(int seq, List<GeoPoint> waypoints,
                                                   List<(GeoPoint Pt, string Name)> located, GeoPoint home)
        {
            // Three tries at 8 s, 25 s and 60 s after each other, so the last try comes about 93 s
            // after the estimate went up. If all three fail, the straight-line estimate stays.
            foreach (var delay in new[] { 8000, 25000, 60000 })
            {
                await Task.Delay(delay);
                // Two checks: a newer build raises _routeSeq, and a build still running may not
                // have raised it yet or may be painting. Either case means this upgrade gives up,
                // so an old waypoint list never overwrites a newer card.
                if (seq != _routeSeq || IsRouting) return;          // a newer build owns the card
                var route = await _routes.GetRouteAsync(waypoints);
                if (route == null) continue;
                // Checked again after the network call, because a build may have started while
                // GetRouteAsync was awaited.
                if (seq != _routeSeq || IsRouting) return;
                // The upgrade runs off the fire-and-forget path, so the render is marshalled to
                // the UI thread; RenderRoute touches observable collections bound to the view.
                OnUiThread(() => RenderRoute(route, located, waypoints, home, false));
                return;
            }
        }

        /// <summary>Runs on the UI thread (ErrandsViewModel.Wpf.cs); without WPF there is no UI to paint.</summary>
        partial void OnUiThread(Action render);

        private void SendMap(GeoPoint home, List<(GeoPoint Pt, string Name)> stops, List<MapLeg> legs)
        {
            var json = JsonSerializer.Serialize(new
            {
                home = new { lat = home.Lat, lon = home.Lon },
                radiusMiles = RadiusMiles,
                zoom = RadiusChoice switch { "Town" => 13, "5" => 12, "10" => 11, "20" => 10, "50" => 9, _ => 8 },
                stops = stops.Select(s => new { lat = s.Pt.Lat, lon = s.Pt.Lon, name = s.Name }).ToArray(),
                stores = _stores.Select(g => new { lat = g.Lat, lon = g.Lon, name = g.Name, logo = StoreCatalog.LogoUrl(g.Brand) ?? StoreCatalog.LogoUrl(g.Name) }).ToArray(),
                legs = legs.Select(l => new { color = l.Color, label = l.Label, coords = l.Geometry.Select(g => new[] { g.Lat, g.Lon }).ToArray() }).ToArray(),
            });
            MapUpdated?.Invoke(json);
        }

        /// <summary>A pin clicked on the map → add that store (or place) at its exact spot.</summary>
        public void AddStopFromPin(string name, double lat, double lon)
        {
            // The new stop goes last: its order equals the current count, which assumes SortOrder
            // runs 0..n-1 with no gaps. Renumber keeps that true after deletes.
            int order = _db.GetErrandStops().Count;
            _db.SaveErrandStop(new ErrandStop
            {
                Label = name, Address = "",
                SortOrder = order, Lat = lat, Lon = lon,
            });
            Refresh();
            RouteStatus = $"Added \"{name}\" from the map — its exact pin location will be used.";
        }

        /// <summary>Drops the cart emoji and anything after " — " → the store/place name.</summary>
        private static string CleanLabel(string label)
        {
            var s = label.Replace("🛒", "").Trim();
            int i = s.IndexOf(" — ", StringComparison.Ordinal);
            // This only cuts when " — " comes after some text. A label that starts with the
            // separator keeps it.
            return i > 0 ? s[..i].Trim() : s;
        }

        // ----- commands -----------------------------------------------------------

        /// <summary>Store autocomplete changed: offer matching chains + loaded store names.</summary>
        partial void OnNewStopChanged(string value)
        {
            Suggestions.Clear();
            var q = value.Trim();
            // Fewer than two characters shows no suggestions. Up to six chains are listed, then up
            // to three nearby store names that are not already shown.
            if (q.Length >= 2)
            {
                foreach (var c in StoreCatalog.Suggest(q, 6)) Suggestions.Add(c.Name);
                var lower = q.ToLowerInvariant();
                // Store names come from the last discovery, so nothing is suggested before the map
                // has been centered or a route built.
                foreach (var s in _stores.Where(s => s.Name.ToLowerInvariant().Contains(lower)).Select(s => s.Name).Distinct().Take(3))
                    if (!Suggestions.Contains(s)) Suggestions.Add(s);
            }
            SuggestionsOpen = Suggestions.Count > 0;
        }

        partial void OnHomeAddressChanged(string value) => _db.SetSetting("HomeAddress", value.Trim());
        partial void OnZipChanged(string value) => _db.SetSetting("HomeZip", value.Trim());
        partial void OnRadiusChoiceChanged(string value) => _ = CenterMapAsync();

        public void AddStop(string label, string address)
        {
            int order = _db.GetErrandStops().Count;

            _db.SaveErrandStop(new ErrandStop
            {
                Label = label,
                Address = address,
                SortOrder = order,
            });
            Refresh();
        }

        [RelayCommand]
        private void AddNewStop()
        {
            var typed = NewStop.Trim();
            if (typed.Length == 0) return;
            var chain = StoreCatalog.Match(typed);   // a known chain gets its catalog name
            AddStop(chain?.Name ?? typed, "");
            NewStop = "";
            SuggestionsOpen = false;
        }

        [RelayCommand]
        private void Remove(ErrandRow row)
        {
            _db.DeleteErrandStop(row.Stop.Id);
            Renumber();
        }

        [RelayCommand] private void MoveUp(ErrandRow row) => Move(row, -1);
        [RelayCommand] private void MoveDown(ErrandRow row) => Move(row, +1);

        private void Move(ErrandRow row, int delta)
        {
            int i = Rows.IndexOf(row), j = i + delta;
            if (i < 0 || j < 0 || j >= Rows.Count) return;
            var a = Rows[i].Stop; var b = Rows[j].Stop;
            (a.SortOrder, b.SortOrder) = (Rows[j].Stop.SortOrder, Rows[i].Stop.SortOrder);
            _db.SaveErrandStop(Rows[i].Stop);
            _db.SaveErrandStop(Rows[j].Stop);
            Refresh();
        }

        [RelayCommand]
        private void ClearDone()
        {
            foreach (var r in Rows.Where(r => r.Done).ToList()) _db.DeleteErrandStop(r.Stop.Id);
            Renumber();
        }

        private void Renumber()
        {
            int i = 0;
            foreach (var s in _db.GetErrandStops()) { s.SortOrder = i++; _db.SaveErrandStop(s); }
            Refresh();
        }
    }
}
