// Stand-in for the maker's SECS/GEM library: SecsGem.Core.Application.E87.IE87CallBack, what a load port tells the host's E87 carrier handling.
namespace SecsGem.Core.Application.E87
{
    public interface IE87CallBack
    {
        void LoadStart();

        void LoadComplete();

        void UnLoadStart();
    }
}
