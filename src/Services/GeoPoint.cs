/*
 * Plain coordinate records: a labelled point and a branded grocery store.
 */
namespace CynoVo.Services;

public record GeoPoint(double Lat, double Lon, string Label);

public record GroceryStore(double Lat, double Lon, string Name, string Brand);
