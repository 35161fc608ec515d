/*
 * A mutable record of one conversion retry attempt: the strategy and options, the error and
 * validation outcome, the route and engine, and the timing. Every property has a setter, and every
 * string starts empty instead of null.
 */
namespace Selmelia.Modules {
    internal sealed class RetryAttemptRecord {
        public int AttemptNumber { get; set; }
        public string StrategyName { get; set; } = string.Empty;
        public string OptionSummary { get; set; } = string.Empty;
        public string ErrorSummary { get; set; } = string.Empty;
        public string ValidationResult { get; set; } = string.Empty;
        public string Outcome { get; set; } = string.Empty;
        public string RecoveryRoute { get; set; } = string.Empty;
        public string EngineUsed { get; set; } = string.Empty;
        public string OutputOperation { get; set; } = string.Empty;
        /// <summary>
        /// Null means no error category was assigned to this attempt.
        /// </summary>
        public ConversionErrorCategory? ClassifiedCategory { get; set; }
        public bool WasSkipped { get; set; }
        public bool ValidationPassed { get; set; }
        public double ElapsedMs { get; set; }
        public bool CleanupPerformed { get; set; }
    }
}
