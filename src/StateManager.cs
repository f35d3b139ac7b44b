/*
 * A named-state machine: each State subclass supplies its name and its enter and exit actions, and
 * StateManager keeps the states registered by name and switches between them. ActiveState exits
 * the current state, makes the new state current and then enters it. Subclasses can silently
 * refuse a switch through OnEnableActiveState, or reject it with an exception through
 * OnChangeCheck.
 */
using System;
using System.Text;

public abstract class State
{
    private StateManager m_stateManager;

    public StateManager StateManager { get { return m_stateManager; } }

    public abstract void OnEnter();
    public void Enter()
    {
        OnEnter();
    }

    public abstract void OnExit();
    public void Exit()
    {
        OnExit();
    }

    public abstract string OnGetName();
    public string GetName()
    {
        return OnGetName();
    }

    public void Init(StateManager stateManager)
    {
        // Set by RegisterState so that a state can reach its manager; it is null before
        // registration.
        m_stateManager = stateManager;
    }
}

public class StateManager : RegisterAble<string, State>
{
    public State CurrentState  { get { return m_currentState; } }
    private State m_currentState;

    public virtual bool OnChangeCheck(State exit, State enter)
    {
        return true;
    }

    protected virtual bool OnEnableActiveState(string stateName)
    {
        return true;
    }

    public void ActiveState(string stateName)
    {
        State state = getByKey(stateName);
        if (state != null)
        {
            if (m_currentState == state)
            {
                // Activating the current state again does not run Exit and Enter a second time.
                return;
            }
            if (OnEnableActiveState(stateName) == false)
            {
                return;
            }
            if (OnChangeCheck(m_currentState, state) == false)
            {
                throw new System.Exception(Flag + "State change invalid. exit = " + (m_currentState != null ? m_currentState.GetName() : "null") + " enter = " + state.GetName());
            }

            string changeStateString = Flag + " ChangeState ";
            if (m_currentState != null)
            {
                changeStateString += m_currentState.GetName() + " -> ";
                // Exit runs while the old state is still current, and Enter below runs after the
                // new state has become current.
                m_currentState.Exit();
            }
            m_currentState = state;
            LogUtilServer.All.Debug(changeStateString + state.GetName());

            state.Enter();

        }
    }

    public void RegisterState(State state)
    {
        // States are keyed by GetName, so a state's name must not change while it is registered;
        // unregistering by state uses the same name.
        register(state.GetName(), state);
        state.Init(this);
    }
    public void UnregisterState(State state)
    {
        // Removing the current state does not clear CurrentState.
        unregister(state.GetName());
    }
    public void UnregisterStateByName(string stateName)
    {
        unregister(stateName);
    }

    public State GetState(string stateName)
    {
        return getByKey(stateName);
    }

    public bool IsInState(string stateName)
    {
        if(CurrentState == null)
        {
            return false;
        }

        return CurrentState.GetName() == stateName;
    }

    /// <summary>
    /// 打印log或调试用.一般设为创造该StateManager的对象（peer等）的Flag
    /// </summary>
    /// <param name="mark"></param>
    public void SetMark(string mark)
    {
        m_mark = mark;
    }

    public string Flag
    {
        get
        {
            // Cached on first read, so SetMark must be called before then, or the mark stays empty
            // in every log line.
            if (m_flag == null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("[{0}:{1}]", GetType(), m_mark);
                m_flag = sb.ToString();
            }
            return m_flag;
        }
    }

    private string m_mark; // 必要属性，用来加到Flag里。
    private string m_flag;
}
