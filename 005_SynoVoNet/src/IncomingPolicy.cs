namespace SynoVo.Net;

public enum IncomingDecision
{
    Accept,
    ConsentUi,
    RejectBusy
}

public static class IncomingPolicy
{
    /// <summary>
    /// Unattended access accepts without asking; otherwise a logged-on user is asked, and with
    /// nobody logged on the request is refused.
    /// </summary>
    public static IncomingDecision Decide(bool unattended, bool userSessionActive)
    {
        if (unattended)
        {
            return IncomingDecision.Accept;
        }
        return userSessionActive ? IncomingDecision.ConsentUi : IncomingDecision.RejectBusy;
    }
}
