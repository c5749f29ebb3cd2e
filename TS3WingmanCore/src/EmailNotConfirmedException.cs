using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TS3Wingman.Core;

/// <summary>
/// Signals that the account's email address has not been confirmed yet.
/// </summary>
public class EmailNotConfirmedException : InvalidOperationException
{
    /// <summary>
    /// Address the message was about, kept so a caller can act on it without parsing the message
    /// text.
    /// </summary>
    public string Email { get; }
    public EmailNotConfirmedException(string message, string email) : base(message)
    {
        Email = email;
    }
}
