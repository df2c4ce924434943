namespace EDFStudio.App.Updates;

/// <summary>Where the signed feed of each update channel is published.</summary>
public sealed record UpdateDiscoveryOptions(Uri StableFeed, Uri PreviewFeed)
{
    public Uri FeedFor(UpdateChannel channel) => channel switch
    {
        UpdateChannel.Stable => StableFeed,
        UpdateChannel.Preview => PreviewFeed,
        _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, null)
    };

    /// <summary>Each channel needs an absolute address that the update transport accepts.</summary>
    public void Validate()
    {
        foreach (var channel in Enum.GetValues<UpdateChannel>())
        {
            var feed = FeedFor(channel);
            if (feed is null || !HttpUpdateTransport.IsAllowed(feed))
                throw new InvalidOperationException($"The {channel} update feed must be an https address (http only on this computer).");
        }
    }
}
