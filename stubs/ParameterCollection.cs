// Stand-in for the PAL Plus driver: named values with units (Quantity, ParameterCollection) and the
// unit conversion they use.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ctc.Palplus.Integration.Driver
{
    #region Quantity

    /// <summary>
    /// A number with its unit, for example 15 min.
    /// </summary>
    public class Quantity
    {
        public Quantity(double value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public string Unit { get; }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture) + " " + Unit;
        }
    }

    #endregion

    #region ParameterCollection

    /// <summary>
    /// Named values in the order they were first set. A value set with a unit is kept as a
    /// Quantity; every other value is kept as it is given.
    /// </summary>
    public class ParameterCollection
    {
        private readonly List<string> m_names = new List<string>();
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public ParameterCollection()
        {
        }

        public IEnumerable<string> ParameterNames
        {
            get
            {
                return m_names.ToArray();
            }
        }

        public bool HasParameter(string name)
        {
            return (name != null) && m_values.ContainsKey(name);
        }

        public bool IsQuantity(string name)
        {
            return HasParameter(name) && (m_values[name] is Quantity);
        }

        public void SetValue(string name, object value)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (m_values.ContainsKey(name) == false)
            {
                m_names.Add(name);
            }
            m_values[name] = value;
        }

        /// <summary>
        /// Stores a Quantity. Without a unit the number is stored as a plain double.
        /// </summary>
        public void SetValue(string name, double value, string unit)
        {
            if (string.IsNullOrEmpty(unit))
            {
                SetValue(name, value);
            }
            else
            {
                SetValue(name, new Quantity(value, unit));
            }
        }

        /// <summary>
        /// A quantity's number, or the stored object.
        /// </summary>
        public object GetValue(string name)
        {
            object value = GetStored(name);
            Quantity quantity = value as Quantity;
            if (quantity != null)
            {
                return quantity.Value;
            }
            return value;
        }

        /// <summary>
        /// A quantity converted to unit; a plain number is returned as it is.
        /// </summary>
        public double GetValue(string name, string unit)
        {
            object value = GetStored(name);
            Quantity quantity = value as Quantity;
            if (quantity != null)
            {
                return Units.Convert(quantity.Value, quantity.Unit, unit);
            }
            if (Units.IsNumber(value))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            throw new InvalidCastException("Parameter '" + name + "' is not a number.");
        }

        public T GetValue<T>(string name)
        {
            object value = GetStored(name);
            if (value is T)
            {
                return (T)value;
            }
            if ((value == null) && (default(T) == null))
            {
                return default(T);
            }
            return (T)Convert.ChangeType(GetValue(name), typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A copy holding the same values (Quantity is immutable, so sharing it is safe).
        /// </summary>
        internal ParameterCollection Clone()
        {
            ParameterCollection copy = new ParameterCollection();
            copy.Overlay(this);
            return copy;
        }

        /// <summary>
        /// Sets every value of other in this collection, replacing values of the same name.
        /// </summary>
        internal void Overlay(ParameterCollection other)
        {
            if (other == null)
            {
                return;
            }
            foreach (string name in other.m_names)
            {
                SetValue(name, other.m_values[name]);
            }
        }

        /// <summary>
        /// The stored object itself (a Quantity stays a Quantity).
        /// </summary>
        internal object GetStored(string name)
        {
            object value;
            if ((name == null) || (m_values.TryGetValue(name, out value) == false))
            {
                throw new KeyNotFoundException("No parameter '" + name + "'.");
            }
            return value;
        }
    }

    #endregion

    #region Units

    /// <summary>
    /// Conversion between units of one kind: volume (nL, µL, mL, L), length (µm, mm, cm, m) and
    /// time (ms, s, min, h). "µ" is the micro sign U+00B5.
    /// </summary>
    internal static class Units
    {
        private sealed class UnitInfo
        {
            public UnitInfo(string kind, double factor)
            {
                Kind = kind;
                Factor = factor;
            }

            public string Kind { get; }

            // Size of the unit in the smallest unit of its kind.
            public double Factor { get; }
        }

        private static readonly Dictionary<string, UnitInfo> s_units = new Dictionary<string, UnitInfo>(StringComparer.Ordinal)
        {
            { "nL", new UnitInfo("volume", 1) },
            { "\u00B5L", new UnitInfo("volume", 1000) },
            { "mL", new UnitInfo("volume", 1000000) },
            { "L", new UnitInfo("volume", 1000000000) },
            { "\u00B5m", new UnitInfo("length", 1) },
            { "mm", new UnitInfo("length", 1000) },
            { "cm", new UnitInfo("length", 10000) },
            { "m", new UnitInfo("length", 1000000) },
            { "ms", new UnitInfo("time", 1) },
            { "s", new UnitInfo("time", 1000) },
            { "min", new UnitInfo("time", 60000) },
            { "h", new UnitInfo("time", 3600000) }
        };

        /// <summary>
        /// Converts value from one unit to another of the same kind. The same unit text on both
        /// sides needs no conversion, so any unit (for example °C) converts to itself.
        /// </summary>
        public static double Convert(double value, string fromUnit, string toUnit)
        {
            if (string.Equals(fromUnit, toUnit, StringComparison.Ordinal))
            {
                return value;
            }

            UnitInfo from = Find(fromUnit);
            UnitInfo to = Find(toUnit);
            if (from.Kind != to.Kind)
            {
                throw new InvalidOperationException("Cannot convert " + from.Kind + " (" + fromUnit + ") to " + to.Kind + " (" + toUnit + ").");
            }

            // The ratio of two factors is a whole number, so multiplying or dividing by it keeps
            // results such as 0.01 mL = 10 µL exact.
            if (from.Factor >= to.Factor)
            {
                return value * (from.Factor / to.Factor);
            }
            return value / (to.Factor / from.Factor);
        }

        public static bool IsNumber(object value)
        {
            return (value is double) || (value is float) || (value is int) || (value is long) ||
                   (value is short) || (value is decimal) || (value is byte) || (value is uint) ||
                   (value is ulong) || (value is ushort) || (value is sbyte);
        }

        private static UnitInfo Find(string unit)
        {
            UnitInfo info;
            if ((unit == null) || (s_units.TryGetValue(unit, out info) == false))
            {
                throw new ArgumentException("Unknown unit '" + unit + "'.");
            }
            return info;
        }
    }

    #endregion
}
