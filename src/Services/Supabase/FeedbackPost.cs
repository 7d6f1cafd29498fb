namespace CynoVo.Services.Supabase;

/// <summary>One post on the feedback board, with its totals and where the signed-in user stands on it.</summary>
public sealed record FeedbackPost(
    Guid Id, string Category, string Body, string DisplayName, DateTime CreatedAt,
    int Votes, int Comments, bool Mine, bool IVoted);

/// <summary>One reply under a post.</summary>
public sealed record FeedbackComment(string DisplayName, string Body, DateTime CreatedAt);
