namespace EDFStudio.App.Services;

/// <summary>What a second start hands to the running instance: the files it was asked to open.</summary>
public sealed record ApplicationActivationRequest(IReadOnlyList<string> FilePaths);
