// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EventLevel, severity of an event.
namespace Torrozo.Core.RT.Event
{
    public enum EventLevel
    {
        Information = 0,
        Warning = 1,
        Alarm = 2,
        Fatal = 3,
    }
}
