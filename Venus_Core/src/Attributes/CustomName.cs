/*
 * Attribute carrying a name string, set by its constructor and later changeable.
 */
using System;

namespace Venus_Core.Attributes
{
    public class CustomName : Attribute
    {
        public string Name { get; set; }

        public CustomName(string name)
        {
            Name = name;
        }
    }

}
