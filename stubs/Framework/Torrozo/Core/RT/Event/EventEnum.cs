// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EventEnum, the predefined messages EV.PostMessage posts.
namespace Torrozo.Core.RT.Event
{
    public enum EventEnum
    {
        /// <summary>A message made of the arguments only.</summary>
        Custom = 0,
    }
}
