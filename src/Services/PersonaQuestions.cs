namespace CynoVo.Services;

/// <summary>One answer to <see cref="PersonaQuestion"/>. The <c>W</c> map is the weight this answer puts behind each persona.</summary>
public class PersonaOption
{
    public string Text { get; init; } = "";

    /// <summary>How strongly this answer points at each persona id. Higher means more of that persona in the mix.</summary>
    public Dictionary<string, int> W { get; init; } = new();
}

/// <summary>One multiple-choice question for finding a user's persona.</summary>
public class PersonaQuestion
{
    public string Prompt { get; init; } = "";

    /// <summary>Where in the wizard this question is asked, e.g. "plan" or "planner".</summary>
    public string Scene { get; init; } = "planner";

    /// <summary>Plain-English note on why the wizard asks this, separate from <see cref="Options"/> so the answers read cleanly.</summary>
    public string DevNote { get; init; } = "";
    public List<PersonaOption> Options { get; init; } = new();
}
