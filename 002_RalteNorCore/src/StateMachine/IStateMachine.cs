namespace RalteNor.Core.StateMachine;

/// <summary>
/// State machine in which Fire returns whether the trigger was accepted.
/// </summary>
public interface IStateMachine<TState, TEvent>
{
    TState CurrentState { get; }
    bool Fire(TEvent trigger);
    bool CanFire(TEvent trigger);
    IReadOnlySet<TEvent> PermittedTriggers { get; }
}
