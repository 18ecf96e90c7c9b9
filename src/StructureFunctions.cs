/*
 * Finite state machine keyed by state id: each node bundles entry, update and exit callbacks, and
 * all of them share one State holder. Construction enters the first node. Each Update runs the
 * current node's update callback, which switches state by writing CurrentState; a changed id then
 * triggers the old node's exit followed by the new node's entry.
 */
using System.Collections;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public class State<T>
    {
        public T CurrentState;
    }

    /// <summary>
    /// Callbacks return nothing, so a node's handlers can be plain methods taking the state holder.
    /// </summary>
    public delegate void OnEntry<T>(State<T> state);
    public delegate void OnUpdate<T>(State<T> state);
    public delegate void OnExit<T>(State<T> state);

    public class StateNode<T>
    {
        public T StateId { get; }
        public OnEntry<T> Entry { get; }
        public OnUpdate<T> Update { get; }
        public OnExit<T> Exit { get; }

        public StateNode(T id, OnEntry<T> onEntry, OnUpdate<T> onUpdate, OnExit<T> onExit)
        {
            Entry = onEntry;
            Update = onUpdate;
            Exit = onExit;
            StateId = id;
        }
    }

    public class StateMachine<T>
    {
        private readonly Hashtable states;
        private readonly State<T> state;

        /// <summary>
        /// Nodes are stored by StateId, so a later node with the same id replaces an earlier one;
        /// an id with no node makes a lookup null, and the callback call that follows throws.
        /// </summary>
        public StateMachine(params StateNode<T>[] list)
        {
            System.Diagnostics.Debug.Assert(list != null && list.Length > 0, "Empty states");
            this.states = new Hashtable();
            for (int x = 0; x < list.Length; x++)
            {
                states[list[x].StateId] = list[x];
            }
            state = new State<T>();
            state.CurrentState = list[0].StateId;
            (states[state.CurrentState] as StateNode<T>).Entry(state);
        }

        public bool InState(T queryState)
        {
            // Equality goes through Comparer<T>.Default, so T must support ordering comparison, as
            // an enum does.
            return Comparer<T>.Default.Compare(state.CurrentState, queryState) == 0;
        }

        public void Update()
        {
            T previousState = state.CurrentState;
            (states[state.CurrentState] as StateNode<T>).Update(state);
            if (Comparer<T>.Default.Compare(previousState, state.CurrentState) != 0)
            {
                (states[previousState] as StateNode<T>).Exit(state);
                (states[state.CurrentState] as StateNode<T>).Entry(state);
            }
        }
    }
}
