/*
 * Holds the observable state of one queued import file, whose fields a view can bind to, along
 * with a labeled option tied to a job and a format-and-detail pair.
 */
using CynoVo.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace CynoVo.ViewModels
{
    public sealed record MoveOption(ImportJob Job, string Kind, string Label);
    public readonly record struct TextOrigin(string Format, string Detail);

    // One file the user has queued, with its own progress and finished result.
    public partial class ImportJob : ObservableObject
    {
        public string FilePath { get; init; } = "";
        public string FileName => Path.GetFileName(FilePath);

        /// <summary>
        /// A new job starts with the hourglass icon and Queued status until later processing
        /// changes them.
        /// </summary>
        [ObservableProperty] private string _icon = "⏳";
        [ObservableProperty] private string _status = "Queued";
        [ObservableProperty] private string _detail = "";
        [ObservableProperty] private string _filedKind = "";

        [ObservableProperty] private long _filedId;
        [ObservableProperty] private bool _canChangeDivision;
        /// <summary>
        /// The collection instance never changes, so any list bound to it keeps working while its
        /// contents are added or removed in place.
        /// </summary>
        public ObservableCollection<MoveOption> MoveOptions { get; } = new();
        [ObservableProperty] private string _reason = "";
    }
}
