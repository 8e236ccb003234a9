/*
 * Dev variables that take their value from text. Each SetText trims the text and parses it with
 * the invariant culture. On null or unparsable input it returns false and leaves Value as it was;
 * otherwise it assigns Value and returns true.
 */
using System.Globalization;

namespace Melvezo
{
    /// <summary>
    /// A variable the Watcher can find and the Config can set from text.
    /// </summary>
    public interface IDevVariable
    {
        bool SetText(string text);
    }

    /// <summary>
    /// Arguments: minimum, initial, maximum.
    /// </summary>
    public class IntVariable : OptionRangeVariable<int>, IDevVariable
    {
        public IntVariable(int minValue, int initialValue, int maxValue) : base(minValue, initialValue, maxValue) { }

        public bool SetText(string text)
        {
            int value;
            // Example: " 12 " gives 12, while "1.5" and "12abc" fail.
            if (text == null || !int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            Value = value;
            return true;
        }
    }

    public class FloatVariable : OptionRangeVariable<float>, IDevVariable
    {
        public FloatVariable(float minValue, float initialValue, float maxValue) : base(minValue, initialValue, maxValue) { }

        public bool SetText(string text)
        {
            float value;
            // NumberStyles.Float with the invariant culture accepts "1.5" and "1e3" but rejects
            // "1,5" whatever the system culture is.
            if (text == null || !float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            Value = value;
            return true;
        }
    }

    public class BoolVariable : OptionVariable<bool>, IDevVariable
    {
        public BoolVariable() { }
        public BoolVariable(bool value) : base(value) { }

        public bool SetText(string text)
        {
            bool value;
            // bool.TryParse accepts "true" or "FALSE" in any case but not "1", unlike
            // Config.GetBool.
            if (text == null || !bool.TryParse(text.Trim(), out value))
            {
                return false;
            }
            Value = value;
            return true;
        }
    }
}
