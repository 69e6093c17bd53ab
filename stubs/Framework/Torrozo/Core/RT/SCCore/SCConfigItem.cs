// Stand-in for the maker's framework: Torrozo.Core.RT.SCCore.SCConfigItem, one named, typed setting.
using System;
using System.Globalization;

namespace Torrozo.Core.RT.SCCore
{
    public class SCConfigItem
    {
        public string Name { get; }

        /// <summary>One of Integer, Double, Bool, String.</summary>
        public string Type { get; }

        /// <summary>Lower and upper bound from the optional min/max attributes, else the widest range.</summary>
        public double Min { get; }
        public double Max { get; }

        /// <summary>The typed value: int, double, bool or string.</summary>
        public object Value { get; private set; }

        public SCConfigItem(string name, string type, string value, double min = double.MinValue, double max = double.MaxValue)
        {
            Name = name;
            Type = type;
            Min = min;
            Max = max;
            SetValueFromString(value);
        }

        public int IntValue => Convert.ToInt32(Value, CultureInfo.InvariantCulture);
        public double DoubleValue => Convert.ToDouble(Value, CultureInfo.InvariantCulture);
        public bool BoolValue => Convert.ToBoolean(Value, CultureInfo.InvariantCulture);
        public string StringValue => Convert.ToString(Value, CultureInfo.InvariantCulture);

        /// <summary>Sets the value from its text, parsed by the item's type.</summary>
        public void SetValueFromString(string text)
        {
            try
            {
                Parse(text);
            }
            catch (FormatException)
            {
                throw new FormatException($"SC item {Name}: '{text}' is not a valid {Type} value");
            }
        }

        private void Parse(string text)
        {
            switch (Type)
            {
                case "Integer":
                    Value = int.Parse(text.Trim(), CultureInfo.InvariantCulture);
                    break;
                case "Double":
                    Value = double.Parse(text.Trim(), CultureInfo.InvariantCulture);
                    break;
                case "Bool":
                    Value = bool.Parse(text.Trim());
                    break;
                case "String":
                    Value = text ?? "";
                    break;
                default:
                    throw new InvalidOperationException($"SC item {Name}: unknown type '{Type}'");
            }
        }

        /// <summary>Sets the value, converted to the item's type.</summary>
        public void SetValue(object value)
        {
            switch (Type)
            {
                case "Integer":
                    Value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case "Double":
                    Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "Bool":
                    Value = value is string s ? bool.Parse(s.Trim()) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                    break;
            }
        }

        /// <summary>The value as written in the settings file.</summary>
        public string ValueText => Value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}
