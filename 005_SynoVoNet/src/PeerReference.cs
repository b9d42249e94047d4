using SynoVo.Core;

namespace SynoVo.Net;

/// <summary>
/// The partner's ID as typed by the user, reduced to the nine digits the signalling server routes
/// by.
/// </summary>
public sealed record PeerReference(string FingerprintPrefix)
{
    /// <summary>The nine digits in groups of three, for labels and the recent list.</summary>
    public string FormattedSixes => DeskId.Format(FingerprintPrefix);

    /// <summary>
    /// Accepts whatever DeskId.TryParse accepts (prefix, dashes, spaces); anything else throws
    /// ArgumentException.
    /// </summary>
    public static PeerReference Parse(string text)
    {
        if (!DeskId.TryParse(text, out var digits))
        {
            throw new ArgumentException("To nie jest identyfikator SynoVo.", nameof(text));
        }
        return new PeerReference(digits);
    }
}
