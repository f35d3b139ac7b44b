/*
 * Tests StateManager. States are registered and then switched by name with ActiveState, which
 * calls OnExit on the old state before OnEnter on the new one. CurrentState is already the new
 * state when OnEnter runs. An unknown name or the current name changes nothing. A subclass can
 * veto a change in OnChangeCheck, and ActiveState then throws and keeps the old state.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class StateManagerTests
{
    /// <summary>
    /// Writes each enter and exit into a shared list. The enter entry also records the name
    /// CurrentState has at that moment.
    /// </summary>
    private class NamedState : State
    {
        private string m_name;
        private List<string> m_events;
        public NamedState(string name, List<string> events) { m_name = name; m_events = events; }
        public override string OnGetName() { return m_name; }
        public override void OnEnter() { m_events.Add("enter " + m_name + " current=" + StateManager.CurrentState.GetName()); }
        public override void OnExit() { m_events.Add("exit " + m_name); }
    }

    private class RefusingManager : StateManager
    {
        /// <summary>
        /// Allows only the first activation, when there is no state to exit, and refuses every
        /// later change.
        /// </summary>
        public override bool OnChangeCheck(State exit, State enter) { return exit == null; }
    }

    [Fact]
    public void ActiveStateExitsTheOldStateBeforeTheNewOneEntersAsCurrent()
    {
        List<string> events = new List<string>();
        StateManager manager = new StateManager();
        manager.RegisterState(new NamedState("idle", events));
        manager.RegisterState(new NamedState("play", events));

        manager.ActiveState("idle");
        manager.ActiveState("play");

        Assert.Equal(new[] { "enter idle current=idle", "exit idle", "enter play current=play" }, events);
        Assert.True(manager.IsInState("play"));
        // Registering a state gives it a back reference to its manager.
        Assert.Same(manager, manager.GetState("idle").StateManager);
    }

    [Fact]
    public void AnUnknownOrTheCurrentNameChangesNothing()
    {
        List<string> events = new List<string>();
        StateManager manager = new StateManager();
        manager.RegisterState(new NamedState("idle", events));
        manager.ActiveState("idle");

        manager.ActiveState("missing");
        manager.ActiveState("idle");

        Assert.Equal(new[] { "enter idle current=idle" }, events);
        Assert.True(manager.IsInState("idle"));
    }

    [Fact]
    public void ARefusedChangeThrowsAndKeepsTheState()
    {
        List<string> events = new List<string>();
        RefusingManager manager = new RefusingManager();
        manager.RegisterState(new NamedState("idle", events));
        manager.RegisterState(new NamedState("play", events));
        manager.ActiveState("idle");

        Assert.Throws<Exception>(() => manager.ActiveState("play"));
        Assert.True(manager.IsInState("idle"));
        // Only the first enter is recorded: the refused change neither exited idle nor entered
        // play.
        Assert.Single(events);
    }
}
