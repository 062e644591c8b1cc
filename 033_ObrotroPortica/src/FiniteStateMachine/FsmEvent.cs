/*
 * Identifies an event by its name, and its hash code is the name's hash, so two FsmEvent instances
 * with the same name select the same transition in a state.
 */
namespace Obrotro.Portica.FiniteStateMachine
{
    /// <summary>
    /// This is useful for event-driven class.
    /// </summary>
    internal class FsmEvent
    {
        string m_name;

        public FsmEvent(string name)
        {
            m_name = name;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public override string ToString()
        {
            return m_name;
        }

        public override int GetHashCode()
        {
            return m_name.GetHashCode();
        }
    }
}
