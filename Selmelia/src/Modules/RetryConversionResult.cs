/*
 * Holds the outcome of one conversion as settable properties: whether it succeeded, how many
 * attempts were made, which strategy, fallback or bridge route produced the output, the resolved
 * target and path, and how any error was classified. The only logic is in InputWasRepaired, which
 * keeps WasRepaired in step; RetryOutcomeKind labels how the output matches the requested target.
 */
using System.Collections.Generic;

namespace Selmelia.Modules;

/// <summary>
/// Result of a conversion, including retry coordination data.
/// </summary>
public class RetryConversionResult
{
    /// <summary>
    /// Backing field for InputWasRepaired, so its setter can also update WasRepaired.
    /// </summary>
    private bool _inputWasRepaired;
    public bool Success { get; set; }
    public bool WasRepaired { get; set; }
    public string RetryLog { get; set; } = "";
    public string? FinalError { get; set; }
    public int AttemptsTotal { get; set; }
    public int AttemptsTried { get; set; }
    public bool UsedRetryFlow { get; set; }
    public bool UsedFallback { get; set; }
    public bool ToolRecovered { get; set; }
    public bool ValidationPassed { get; set; }
    public string? SuccessfulStrategy { get; set; }
    public string? RecoveryRoute { get; set; }
    public string? EngineUsed { get; set; }
    public string RequestedTargetExtension { get; set; } = string.Empty;
    public string ResolvedTargetExtension { get; set; } = string.Empty;
    public string ResolvedOutputPath { get; set; } = string.Empty;
    public string FallbackReason { get; set; } = string.Empty;
    public string? OutputOperation { get; set; }
    public string? OutputValidationResult { get; set; }
    public RetryOutcomeKind OutcomeKind { get; set; }
    public bool UsedBridgeConversion { get; set; }
    public string? BridgeFormat { get; set; }
    public bool InputWasRepaired
    {
        get => _inputWasRepaired;
        set
        {
            _inputWasRepaired = value;
            // Only a true value is copied, so WasRepaired stays true once raised. For example,
            // setting true then false leaves WasRepaired true.
            if (value) WasRepaired = true;
        }
    }
    public List<string> SkippedStrategies { get; set; } = new();
    /// <summary>
    /// Internal, so code outside this assembly cannot see these records.
    /// </summary>
    internal List<RetryAttemptRecord> AttemptRecords { get; set; } = new();
    public ConversionErrorCategory? ErrorCategory { get; set; }
    public string? ReasonCode { get; set; }
}

/// <summary>
/// How the final output relates to the requested target (set by FinalizeOutcomeClassification).
/// </summary>
public enum RetryOutcomeKind
{
    Exact,
    Bridge,
    Repaired,
    ClosestValid
}
