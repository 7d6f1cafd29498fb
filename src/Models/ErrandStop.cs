namespace CynoVo.Models;

/// <summary>
/// One stop on an errand run, walked in order and checked off as it is done.
/// </summary>
public class ErrandStop
{
    public long Id { get; set; }
    public string Label { get; set; } = "";
    public string Address { get; set; } = "";

    /// <summary>
    /// Coordinates of the stop; null when the address could not be placed.
    /// </summary>
    public double? Lat { get; set; }
    /// <summary>
    /// Either coordinate can be null on its own, so check both.
    /// </summary>
    public double? Lon { get; set; }

    /// <summary>
    /// Stops are walked in ascending SortOrder.
    /// </summary>
    public int SortOrder { get; set; }
    public bool Done { get; set; }
}
