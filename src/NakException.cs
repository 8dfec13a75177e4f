namespace WelviRo;

/// <summary>
/// Raised when the reply carries an MSA code of AR, AE or CR. NakDetails holds the reply with its
/// MLLP framing removed, and it is shown to the user as it stands.
/// </summary>
public class NakException : Exception
{
    public string NakDetails { get; }
    public NakException(string nakDetails) : base("Server returned negative acknowledgment")
    {
        NakDetails = nakDetails;
    }
}
