/*
 * Empty marker attribute; it carries meaning only by being present on a member.
 */
using System;

namespace Venus_Core.Attributes
{
    public class IsTolerance: Attribute
    {
    }
}
