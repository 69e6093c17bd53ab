// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.SequenceLLInOutPath, which load lock(s) a sequence's wafers go in and come out through.
namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// A sequence names one of these (by name) for its wafers. The names that say the same path
    /// in other words have the same value: A/LLA is the first load lock, B/LLB the second, D both.
    /// Unknow is the scheduler's word for "the running wafers do not share one path".
    /// </summary>
    public enum SequenceLLInOutPath
    {
        Unknow = 0,

        // both load locks, in and out
        DInDOut,
        // first load lock only
        AInAOut,
        LLAOnly = AInAOut,
        // second load lock only
        BInBOut,
        LLBOnly = BInBOut,
        // in through the first, out through the second
        AInBOut,
        LLA_IN_LLB_OUT = AInBOut,
        LLAAndOutPutLLB = AInBOut,
        LLBOutLLAIn = AInBOut,
        // in through the second, out through the first
        AOutBIn,
        BInAOut = AOutBIn,
        LLB_IN_LLA_OUT = AOutBIn,
        LLBAndOutPutLLA = AOutBIn,

        // the other paths the schedulers and routines name
        ALL,
        InOut,
        Combined,
        FIFO,
        InFirst,
        LLAAndLLBRandomOut,
        LL_OUT_LL_IN,
        LLA_L2WAITPM_LLB_OUT,
        LLB_L2WAITPM_LLA_OUT,
        IN_LL_A,
        IN_LL_B,
        EXCHANGE_LL_A,
        EXCHANGE_LL_B,
        AtmToBoth,
        AtmToBothSeq,
        AtmToOut,
        AtmFromBoth,
        AtmFromOut,
        INAndInner,
        INAndOutter,
        OutAndInner,
        OutAndOutter,
        LMM,
        EIL,
        EOL,
        OIL,
    }
}
