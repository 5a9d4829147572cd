namespace AlveNex;

public enum AgentState
{
    Connecting,
    Connected,
    HelpRequested,
    TechConnected,
    Error
}
