namespace Solo.Butler.ConfidentialClient;

public sealed class ButlerConfidentialClientOptions
{
    public Uri Authority { get; set; } = null!;
    public string ClientId { get; set; } = string.Empty;
    // Butler authenticates this confidential client by its secret; it never enters a message.
    public string ClientSecret { get; set; } = string.Empty;
    public TimeSpan RefreshSkew { get; set; }
    public TimeSpan DelegatedRefreshSkew { get; set; }
    public TimeSpan ActorRefreshSkew { get; set; }
    // Sent as legacy_audience only with the single scope "solo.api"; null when not set.
    public Uri? LegacySoloAudience { get; set; }
}
