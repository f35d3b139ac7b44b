/*
 * Provides a serializable base for named, numbered states, with name and id fixed at construction,
 * plus two exception types for an undefined state or transition.
 */
using System;

namespace statemap {
  #region Base class for state capabilities

  [Serializable]
  public abstract class State {
    protected State(string name, int id) {
      _name = name;
      _id = id;
    }

    public string Name {
      get {
        return (_name);
      }
    }

    public int Id {
      get {
        return (_id);
      }
    }

    /// <summary>
    /// Returns the name alone, so logs and string concatenation show a state without its id.
    /// </summary>
    public override string ToString() {
      return (_name);
    }

    private string _name;
    private int _id;
  }

  #endregion

  #region Exception classes

  public sealed class StateUndefinedException : ApplicationException {
    public StateUndefinedException() : base() { }
    public StateUndefinedException(string message) : base(message) { }
  }

  public sealed class TransitionUndefinedException : ApplicationException {
    public TransitionUndefinedException() : base() { }
    public TransitionUndefinedException(string message) : base(message) { }
  }

  #endregion
}
