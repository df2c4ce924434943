namespace EDFStudio.Core.Analysis;

/// <summary>
/// AnalyzeAsync sets this from the channel statuses: any Resolved wins, then any Error.
/// </summary>
public enum FrequencyAnalysisStatus
{
    Resolved,
    Unavailable,
    Error,
}

/// <summary>
/// Unavailable marks inputs that cannot be analyzed. Error marks read failures, non-finite samples
/// and oversized selections.
/// </summary>
public enum ChannelSpectrumStatus
{
    Resolved,
    Unavailable,
    Error,
}

/// <summary>
/// Anything other than Welch is computed as a periodogram.
/// </summary>
public enum SpectrumEstimationMethod
{
    Periodogram,
    Welch,
}

public enum SpectrumWindow
{
    Rectangular,
    Hann,
}

/// <summary>Detrending applied to each segment before the transform.</summary>
public enum SpectrumDetrend
{
    None,
    RemoveMean,
    RemoveLinear,
}

/// <summary>Zero padding applied before the transform; padding never changes the raw signal.</summary>
public enum SpectrumZeroPadding
{
    None,
    NextPowerOfTwo,
}

/// <summary>How the one-sided spectrum is scaled for display.</summary>
public enum SpectrumNormalization
{
    /// <summary>Window-compensated amplitude: a sinusoid's displayed peak equals its amplitude.</summary>
    Amplitude,

    /// <summary>Mean-square power (amplitude²): discrete-frequency power is preserved.</summary>
    Power,

    /// <summary>One-sided power spectral density in signal units²/Hz.</summary>
    PowerSpectralDensity,
}

/// <summary>Computes per-channel spectra for a selected region of a recording.</summary>
public interface IFrequencyAnalysisService
{
    Task<FrequencyAnalysisResult> AnalyzeAsync(FrequencyAnalysisRequest request, CancellationToken cancellationToken = default);
}
