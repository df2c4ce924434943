namespace EDFStudio.App.Services;

/// <summary>What the About dialog shows about the product.</summary>
public sealed record ApplicationAboutInfo(string ProductName, string VersionDisplay, string Copyright, Uri Website);
