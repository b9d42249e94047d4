/*
 * Immutable records for signaling events, all derived from one abstract base so that a consumer
 * can switch on the concrete type.
 */
namespace SynoVo.Net;

public abstract record SignalEvent;

public sealed record RegisteredEvent(int HeartbeatSec)     : SignalEvent;
public sealed record ConnectRequestEvent(
    string SessionId, string FromId, string FromName,
    string FromPublicKey, string Fingerprint) : SignalEvent;
public sealed record ConnectAcceptEvent(string SessionId, string Fingerprint) : SignalEvent;
public sealed record ConnectRejectEvent(string SessionId, string Reason)      : SignalEvent;
/// <summary>
/// Record equality compares the Urls array by reference, so two events with the same URL lists are
/// equal only if they share one array instance.
/// </summary>
public sealed record TurnCredentialsEvent(
    string SessionId, string[] Urls, string Username,
    string Password, int Ttl) : SignalEvent;
public sealed record IceCandidateEvent(string SessionId, string Candidate)    : SignalEvent;
public sealed record SessionEndEvent(string SessionId, string Reason)         : SignalEvent;
public sealed record SignalErrorEvent(string Code, string SessionId)          : SignalEvent;
