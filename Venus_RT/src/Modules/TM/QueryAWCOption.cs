namespace Venus_RT.Modules.TM
{
    /// <summary>
    /// Values of the TM.QueryAWCOption setting: when the TM robot queries the wafer offset (AWC).
    /// The values are bits, 1 for picks and 2 for places, so 3 queries on both.
    /// </summary>
    public enum QueryAWCOption
    {
        None = 0,
        PickQueryAWC = 1,
        PlaceQueryAWC = 2,
        ALL = 3,
    }

    /// <summary>
    /// The same TM.QueryAWCOption setting as QueryAWCOption, under the names the place routine
    /// compares with: 2 queries on places, 3 on picks and places.
    /// </summary>
    public enum QueryAwcOption
    {
        None = 0,
        Pick = 1,
        Place = 2,
        AlignerAndPlace = 3,
    }
}
