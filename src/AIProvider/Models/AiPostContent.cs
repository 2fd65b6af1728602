namespace ImageSystem.AIProvider.Models;

/// <summary>A generated post: caption, image prompt and feeling, or a clarifying question.</summary>
public sealed record GeneratedPostContent(
    string Caption,
    string ImagePrompt,
    string Feeling,
    string ClarifyingQuestion,
    string? SuggestedTopic);

/// <summary>
/// Suggestions drawn from a feed article: an English topic plus separate instructions for the post
/// text and for its image.
/// </summary>
public sealed record RssArticlePostSuggestions(
    string EnglishTopic,
    string PostInstructions,
    string ImageInstructions);

/// <summary>A feed article handed to the AI as untrusted source data.</summary>
public sealed record AiArticle(
    string FeedName,
    string Title,
    string Summary,
    string Content,
    string Author,
    string Url,
    string FeedDetails,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<string>? ImageUrls = null,
    DateTimeOffset? PublishedUtc = null,
    DateTimeOffset? UpdatedUtc = null);
