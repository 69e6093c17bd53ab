// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EventType, how an event is shown.
namespace Torrozo.Core.RT.Event
{
    public enum EventType
    {
        EventUI_Notify = 0,
        Alarm = 1,
    }
}
