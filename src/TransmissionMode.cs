namespace WelviRo;

/// <summary>SendWindow either sends and waits for each ACK, or exchanges and keeps the responses.</summary>
public enum TransmissionMode
{
    Send,
    Bidirectional,
}

/// <summary>How an exchange ended: with a response, or with only the acknowledgement of the sent message.</summary>
public enum ExchangeOutcome
{
    Responded,
    AcknowledgedOnly,
}
