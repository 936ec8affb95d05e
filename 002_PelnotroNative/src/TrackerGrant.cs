namespace Pelnotro.Native;

// The one envelope a rail gets for its whole session: a loopback endpoint and the
// token that may use it.
public sealed class TrackerGrant : IDisposable
{
    public const string TokenVariable = "PELNOTRO_TRACKER_TOKEN";
    // Shared with the bridge thread, which may be mid-request while the grant is
    // being disposed; the counter is therefore not an auto-property backing cell.
    internal int Writes;

    internal TrackerGrant(TrackerBridge bridge, string token, TrackerConnection connection, string writableKey, Action<string>? log)
    {
        Bridge = bridge;
        Token = token;
        Connection = connection;
        WritableKey = writableKey;
        Log = log;
    }

    internal TrackerBridge Bridge { get; }

    public string Token { get; }

    public TrackerConnection Connection { get; }

    public string WritableKey { get; }

    internal Action<string>? Log { get; }

    public string Url => Bridge.Url;

    public void Dispose()
    {
        // Revocation goes through the bridge, which owns the token registry; after this the Token
        // no longer authorises requests.
        Bridge.Revoke(this);
    }
}
