namespace EDFStudio.App.ViewModels;

/// <summary>What a failed long document operation tells the user: what failed, how to recover, and the diagnostic.</summary>
public sealed record DocumentLongOperationFailure(string Message, string Recovery, string TechnicalDetail);
