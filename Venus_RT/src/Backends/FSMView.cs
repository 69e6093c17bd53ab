namespace Venus_RT.Backends
{
    /// <summary>
    /// The backend window's view of the entities' state machines, named to RtSystemManager as
    /// "FSM". The window itself is not rebuilt.
    /// </summary>
    public class FSMView
    {
    }
}
