/*
 * Serializable set of fifteen algorithm kinds. With no explicit values, they number from 0
 * (ALG_NONE) to 14 (ALG_FALL_RISE).
 */
namespace EPInterface.Datas
{
    using System;

    /// <summary>
    /// With DataContract and EnumMember on every value, data contract serialization writes member
    /// names, so renaming a member breaks exchanged data. Inserting or reordering members shifts
    /// their integers; for example, ALG_GRADIENT is 9 only because nine members come before it.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum AlgorithmType
    {
        [System.Runtime.Serialization.EnumMember()]
        ALG_NONE,

        [System.Runtime.Serialization.EnumMember()]
        ALG_FALL_VALUE,

        [System.Runtime.Serialization.EnumMember()]
        ALG_RISE_VALUE,

        [System.Runtime.Serialization.EnumMember()]
        ALG_FALL_PERCENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_RISE_PERCENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_MIN_FALL_PERCENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_MAX_FALL_PERCENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_MIN_RISE_PERCENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_MAX_RISE_PERCENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_GRADIENT,

        [System.Runtime.Serialization.EnumMember()]
        ALG_RANGE_IN,

        [System.Runtime.Serialization.EnumMember()]
        ALG_PEAK,

        [System.Runtime.Serialization.EnumMember()]
        ALG_VALLEY,

        [System.Runtime.Serialization.EnumMember()]
        ALG_RISE_FALL,

        [System.Runtime.Serialization.EnumMember()]
        ALG_FALL_RISE,
    }
}
