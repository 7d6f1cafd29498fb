/*
 * Keeps a list of gas stations ordered by effective price and runs the add/edit form for them.
 * Refresh reloads every station from Db and rebuilds Rows, IsEmpty and CheapestSummary, and each
 * save or delete ends by calling it. Adding and editing share the same form fields, and _editingId
 * records which station is being edited. Choosing a brand fills Program and DiscountText from
 * GasBrandCatalog.
 */
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

public partial class GasViewModel : ObservableObject
{
    private readonly Db _db;
    private long _editingId;

    public ObservableCollection<GasRow> Rows { get; } = new();

    [ObservableProperty] private bool _formVisible;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _brand;
    [ObservableProperty] private string _stationName = "";
    [ObservableProperty] private string _stationZip = "";
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _program = "";
    [ObservableProperty] private string _discountText = "";
    [ObservableProperty] private string _cheapestSummary = "";

    public GasViewModel(Db db)
    {
        _db = db;
        BrandNames = GasBrandCatalog.Brands.Select(b => b.Brand).ToArray();
        // Assigning the field skips OnBrandChanged, so Program and DiscountText start empty until
        // ShowAddForm fills them. An empty catalog would throw here.
        _brand = BrandNames[0];
        Refresh();
    }

    public string[] BrandNames { get; }

    public void Refresh()
    {
        Rows.Clear();
        var stations = _db.GetGasStations()
            .OrderBy(s => s.PricePerGal <= 0 ? decimal.MaxValue : s.EffectivePrice)
            .ToList();
        for (var i = 0; i < stations.Count; i++)
            Rows.Add(new GasRow { Station = stations[i], IsCheapest = i == 0 && stations[i].PricePerGal > 0 });
        IsEmpty = Rows.Count == 0;
        var cheapest = Rows.FirstOrDefault(r => r.IsCheapest);
        CheapestSummary = cheapest == null
            ? ""
            : $"⛽ Cheapest effective: {cheapest.Station.Brand} ({cheapest.Station.Name}) at {cheapest.EffectiveDisplay}/gal after rewards";
    }

    partial void OnBrandChanged(string value)
    {
        var b = GasBrandCatalog.Brands.FirstOrDefault(x => x.Brand == value);
        // For an unknown brand, Program and DiscountText keep their current text.
        if (b == null) return;
        Program = b.Program;
        // The "0.#" format drops a zero decimal, so 10 shows as "10" and 5.5 as "5.5".
        DiscountText = b.TypicalDiscountCents.ToString("0.#");
    }

    [RelayCommand]
    private void ShowAddForm()
    {
        _editingId = 0;
        StationName = StationZip = PriceText = "";
        Brand = BrandNames[0];
        // The first brand may already be set, which raises no change, so its values are taken here.
        OnBrandChanged(Brand);
        FormVisible = true;
    }

    [RelayCommand]
    private void EditStation(GasRow row)
    {
        var s = row.Station;
        _editingId = s.Id;
        // A stored brand that is not in the catalog shows as the last catalog name.
        Brand = BrandNames.Contains(s.Brand) ? s.Brand : BrandNames[^1];
        StationName = s.Name;
        StationZip = s.Zip;
        PriceText = s.PricePerGal > 0 ? s.PricePerGal.ToString("0.000") : "";
        // These assignments come after Brand because OnBrandChanged would otherwise replace the
        // station's stored program and discount with catalog defaults.
        Program = s.Program;
        DiscountText = s.DiscountCents.ToString("0.#");
        FormVisible = true;
    }

    [RelayCommand]
    private void SaveStation()
    {
        // If parsing fails the value is 0, so the station is saved with no price, which sets
        // PriceUpdatedAt to null and sorts it last.
        decimal.TryParse(PriceText.Replace("$", ""), out var price);
        decimal.TryParse(DiscountText.Replace("¢", ""), out var discount);
        _db.SaveGasStation(new GasStation
        {
            Id = _editingId,
            Brand = Brand,
            Name = string.IsNullOrWhiteSpace(StationName) ? Brand : StationName.Trim(),
            Zip = StationZip.Trim(),
            PricePerGal = price,
            PriceUpdatedAt = price > 0 ? DateTime.Now : null,
            Program = Program.Trim(),
            DiscountCents = discount,
        });
        FormVisible = false;
        Refresh();
    }

    [RelayCommand]
    private void DeleteStation(GasRow row)
    {
        _db.DeleteGasStation(row.Station.Id);
        Refresh();
    }

    [RelayCommand]
    private void CancelForm() => FormVisible = false;
}
