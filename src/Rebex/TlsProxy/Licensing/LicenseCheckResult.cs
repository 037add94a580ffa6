using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Rebex.TlsProxy.Licensing
{
    /// <summary>
    /// Immutable snapshot of a licence check; both values are fixed at construction and never
    /// change afterwards.
    /// </summary>
    public class LicenseCheckResult
    {
		public LicenseCheckResult(DateTime evaluationDate, Version maxAllowedVersion)
		{
			EvaluationDate = evaluationDate;
			// Stored as given without a null check, so readers must allow for a null version.
			MaxAllowedVersion = maxAllowedVersion;
		}

		/// <summary>
		/// Date of the evaluation.
		/// </summary>
		public DateTime EvaluationDate { get; }
		/// <summary>
		/// Latest allowed assembly version
		/// </summary>
		public Version MaxAllowedVersion { get; }
    }
}
