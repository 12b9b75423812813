public enum ObjectiveControlPhase
{
    Idle,
    TerminalActive,
    HelicopterInbound,
    HelicopterActive
}
