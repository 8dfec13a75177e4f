/*
 * What one exchange gave back: the outcome, the acknowledgement and response texts, the timing and
 * the codes read from the response, as SendWindow reports and logs them.
 */
using System;

namespace ApiPayloads;

internal sealed record ExchangeResult(
    global::WelviRo.ExchangeOutcome Outcome,
    string? Acknowledgement,
    string? Response,
    TimeSpan Elapsed,
    string? SentControlId,
    string? ResponseMessageType,
    string? ResponseControlId,
    string? ResponseAckCode,
    string? AcknowledgedControlId,
    bool LooksLikeHl7,
    bool ResponseComplete,
    bool AcknowledgementSent,
    string? AcknowledgementError)
{
    /// <summary>The reply acknowledges a control id other than the one sent.</summary>
    public bool ControlIdMismatch => SentControlId != null && AcknowledgedControlId != null
        && !string.Equals(SentControlId, AcknowledgedControlId, StringComparison.Ordinal);

    /// <summary>The reply carries a negative acknowledgement code.</summary>
    public bool ResponseIsError => MllpTransport.IsNakCode(ResponseAckCode);
}
