/*
 * Runs a shared feedback board screen. FeedbackViewModel holds FeedbackRow wrappers, each pairing
 * a fetched FeedbackPost with vote, comment and expansion state that can change locally. Every
 * network action goes through a FeedbackClient that exists only once Auth is assigned, and until
 * then commands return early or set Status. LoadAsync rebuilds and sorts the whole list, posting
 * reloads it, and votes, comments and deletes update just the affected row. Client exceptions are
 * caught and shown through Status instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CynoVo.Data;
using CynoVo.Services.Supabase;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>A post plus the things the screen needs that the API doesn't provide (vote state).</summary>
public partial class FeedbackRow : ObservableObject
{
    /// <summary>
    /// The read-only properties below pass straight through to Post, while Votes, IVoted and
    /// CommentCount are copied from it at load and then change on their own.
    /// </summary>
    public required FeedbackPost Post { get; init; }
    public Guid Id => Post.Id;
    public string Category => Post.Category;
    public string Body => Post.Body;
    public string Byline => $"{Post.DisplayName} · {Post.CreatedAt.ToLocalTime():MMM d, yyyy}";
    public bool Mine => Post.Mine;

    [ObservableProperty] private int _votes;
    [ObservableProperty] private bool _iVoted;
    [ObservableProperty] private int _commentCount;
    [ObservableProperty] private bool _isExpanded;
    /// <summary>
    /// Has no change notification because it is never bound. It only decides whether
    /// ToggleCommentsAsync fetches again.
    /// </summary>
    public bool CommentsLoaded { get; set; }

    /// <summary>▲ reads better with the arrow carrying the direction than a
    /// text label does.</summary>
    public string VoteLabel => $"▲ {Votes}";
    public string CommentLabel => $"💬 {CommentCount}";

    /// <summary>
    /// VoteLabel is computed, so it needs an explicit notice whenever Votes changes, or the label
    /// would stay stale.
    /// </summary>
    partial void OnVotesChanged(int value) => OnPropertyChanged(nameof(VoteLabel));

    partial void OnCommentCountChanged(int value) => OnPropertyChanged(nameof(CommentLabel));

    public ObservableCollection<FeedbackComment> Comments { get; } = new();
    [ObservableProperty] private string _newComment = "";
}

public partial class FeedbackViewModel : ObservableObject
{
    private readonly Db _db;
    private FeedbackClient? _client;
    private SupabaseAuth? _auth;

    public ObservableCollection<FeedbackRow> Posts { get; } = new();

    [ObservableProperty] private string _newCategory = "Other";
    [ObservableProperty] private string _newBody = "";
    [ObservableProperty] private string _charCount = $"0 / {1000}";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasPosts;
    [ObservableProperty] private string _sortMode = "Top";

    /// <summary>
    /// The N0 format adds group separators, so a 1234-character body shows "1,234 / 1,000".
    /// </summary>
    partial void OnNewBodyChanged(string value) => CharCount = $"{(value ?? "").Length:N0} / {1000:N0}";

    /// <summary>
    /// Changing the sort reorders the rows already loaded without fetching again.
    /// </summary>
    partial void OnSortModeChanged(string value) => Resort();

    public FeedbackViewModel(Db db) { _db = db; }

    public SupabaseAuth? Auth
    {
        get => _auth;
        // A new Auth builds a client bound to it, and null drops the client, which makes every
        // command bail out.
        set
        {
            _auth = value;
            _client = value is null ? null : new FeedbackClient(_db, value);
            OnPropertyChanged(nameof(IsSignedIn));
        }
    }
    public bool IsSignedIn => _auth?.User is not null;
    public string[] Categories => FeedbackClient.Categories;

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (_client is null || !IsSignedIn)
        {
            Status = "Sign in to Soldeto Command to read and post feedback — the board is shared across every user, so it lives with your account rather than on this computer.";
            return;
        }
        IsBusy = true;
        try
        {
            var feed = await _client.FeedAsync();
            Posts.Clear();
            foreach (var p in feed)
                Posts.Add(new FeedbackRow { Post = p, Votes = p.Votes, IVoted = p.IVoted, CommentCount = p.Comments });
            Resort();
            HasPosts = Posts.Count > 0;
            Status = HasPosts ? "" : "Nothing on the board yet. First post sets the tone — make it a good one.";
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    private void Resort()
    {
        // Any mode other than "New" sorts as Top. Ties in votes go to the newer post, so of two
        // posts with 3 votes, the later one comes first.
        var ordered = (SortMode == "New"
            ? Posts.OrderByDescending(p => p.Post.CreatedAt)
            : Posts.OrderByDescending(p => p.Votes).ThenByDescending(p => p.Post.CreatedAt))
            .ToList();
        // The list is cleared and refilled rather than replaced, so bindings keep the same
        // collection instance.
        Posts.Clear();
        foreach (var p in ordered) Posts.Add(p);
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        // Validation runs before the client check, so an invalid body reports its error even when
        // signed out.
        var (ok, err) = FeedbackClient.Validate(NewBody, NewCategory);
        if (!ok) { Status = err; return; }
        if (_client is null) { Status = "Sign in first."; return; }
        IsBusy = true;
        try
        {
            await _client.PostAsync(NewCategory, NewBody, _auth?.User?.DisplayName ?? "A user");
            NewBody = "";
            Status = "Posted. Thank you — this feed is genuinely how the app gets steered.";
            await LoadAsync();
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeletePostAsync(FeedbackRow? row)
    {
        // Only the author's own rows can be deleted. After the server confirms, the row is removed
        // locally without a reload.
        if (row is null || _client is null || !row.Mine) return;
        // Loses votes + comments, so it asks rather than quietly doing it.
        if (MessageBox.Show("Take this post off the board?\n\nIts votes and replies go with it.",
                "Remove post", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _client.DeleteAsync(row.Id);
            Posts.Remove(row);
            HasPosts = Posts.Count > 0;
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task ToggleVoteAsync(FeedbackRow? row)
    {
        if (row is null || _client is null) return;
        var before = row.IVoted;
        // Example: not voted with 4 votes shows as voted with 5 at once. The server's answer then
        // replaces IVoted, but Votes keeps the local count.
        row.IVoted = !before;                 // optimistic
        row.Votes += row.IVoted ? 1 : -1;
        try { row.IVoted = await _client.ToggleVoteAsync(row.Id, before); }
        catch (Exception ex)
        {
            // Reverses the optimistic step. If before was false, the earlier +1 is undone with −1.
            row.IVoted = before;
            row.Votes += before ? 1 : -1;
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleCommentsAsync(FeedbackRow? row)
    {
        if (row is null) return;
        // Collapsing always happens. A fetch runs only on the first expand and only when a client
        // exists.
        row.IsExpanded = !row.IsExpanded;
        if (!row.IsExpanded || row.CommentsLoaded || _client is null) return;
        try
        {
            var all = await _client.CommentsAsync(row.Id);
            row.Comments.Clear();
            foreach (var c in all) row.Comments.Add(c);
            row.CommentCount = all.Count;
            row.CommentsLoaded = true;
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task CommentAsync(FeedbackRow? row)
    {
        if (row is null || _client is null) return;
        var body = row.NewComment.Trim();
        if (body.Length == 0) return;
        try
        {
            await _client.CommentAsync(row.Id, body, _auth?.User?.DisplayName ?? "A user");
            row.NewComment = "";
            // Resetting both flags makes the next toggle expand the row and refetch, so the new
            // comment appears with the server's list and count.
            row.CommentsLoaded = false;
            row.IsExpanded = false;
            await ToggleCommentsAsync(row);
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
