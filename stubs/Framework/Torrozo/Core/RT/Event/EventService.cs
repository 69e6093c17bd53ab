// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EventService, the operator UI's event service; the project names only its Event kind.
namespace Torrozo.Core.RT.Event
{
    public static class EventService
    {
        /// <summary>The type of an event item sent to the UI and the host as a plain event.</summary>
        public const string Event = "Event";
    }
}
