/*
 * Checks user-entered numeric text and parses simple two-term expressions. Validate and
 * ValidateAritmetic both run DoValidation, which returns null on success or an error message. It
 * checks, in order, for emptiness, parseability, decimal precision and range. The arithmetic
 * variant also accepts "a+b" or "a-b" through TryParseDoubleArtmetic. The Parse methods throw
 * ArgumentException where the Try methods return false.
 */
using System;

public static class NumericValue
{
    public static string Validate(string value, string unit, int precision, int min, int max, bool zero = false)
    {
        return DoValidation(value, unit, precision, min, max, zero, false);
    }

    public static string ValidateAritmetic(string value, string unit, int precision, int min, int max, bool zero = false)
    {
        return DoValidation(value, unit, precision, min, max, zero, true);
    }

    static string DoValidation(string value, string unit, int precision, int min, int max, bool zero, bool arithmetic)
    {
        if (value == null || value == "")
        {
            return "Required value.";
        }

        double convertedValue = 0;
        if (arithmetic && !TryParseDoubleArtmetic(value, out convertedValue))
        {
            return "Value must be numeric or include plus/minus operators.";
        }
        if (!arithmetic && !double.TryParse(value, out convertedValue))
        {
            return "Value must be numeric.";
        }

        // Precision is tested by rounding the value and comparing. With precision 0, "3.2" rounds
        // to 3 and gets the whole-number message, while "3" passes.
        if (Math.Round(convertedValue, precision) != convertedValue)
        {
            if (precision == 0)
            {
                return "Value must be a whole number.";
            }
            if (precision == 1)
            {
                return "Maximum precision of value is one digit after decimal point.";
            }
            return $"Maximum precision of value is {precision} digits after decimal point.";
        }

        // zero lets 0 pass even when it lies outside the range. With min 2, max 8 and zero true,
        // "0" is accepted and "1" gets "Value must be between 2% and 8% or 0%.".
        if (convertedValue<min || convertedValue>max)
        {
            if (!(convertedValue == 0 & zero))
            {
                return $"Value must be between {min}{unit} and {max}{unit}{(zero ? $" or 0{unit}." : ".")}";
            }
        }

        return null;
    }

    public static double ParseDoubleArtmetic(string value)
    {
        double convertedValue;
        if (!TryParseDoubleArtmetic(value, out convertedValue))
        {
            throw new ArgumentException("Value can not be converted to double.");
        }
        return convertedValue;
    }

    public static bool TryParseDoubleArtmetic(string value, out double convertedValue)
    {
        convertedValue = 0;

        int plus = value.LastIndexOf("+");
        int minus = value.LastIndexOf("-");

        // An operator at index 0 is treated as a sign, not as an operator, so "-3" parses as -3
        // and "-3+5" gives 2. The split is at the last operator, so "-3-5" gives -3 - 5 = -8.
        bool hasPlus = plus >= 1;
        bool hasMinus = minus >= 1;

        // Only one operator is allowed. "2+-1" fails here, and "3+4+5" fails later because "3+4"
        // does not parse. "1e-5" also fails, because the exponent sign is taken as a minus and
        // "1e" does not parse.
        if (hasPlus && hasMinus)
        {
            return false;
        }

        if (!hasPlus && !hasMinus)
        {
            return double.TryParse(value, out convertedValue);
        }

        int position = hasPlus ? plus : minus;

        double val1;
        if (!double.TryParse(value.Substring(0, position), out val1))
        {
            return false;
        }

        double val2;
        // The text after the operator must parse on its own, so a trailing operator such as "3+"
        // fails.
        if (!double.TryParse(value.Substring(position + 1, value.Length - position - 1), out val2))
        {
            return false;
        }

        // Adding through decimal avoids binary rounding, so "0.1+0.2" gives 0.3 and then passes
        // the precision check. An operand beyond the decimal range, or not finite, is rejected.
        try
        {
            if (hasPlus)
            {
                convertedValue = (double)((decimal)val1 + (decimal)val2);
            }
            else
            {
                convertedValue = (double)((decimal)val1 - (decimal)val2);
            }
        }
        catch (OverflowException)
        {
            return false;
        }
        return true;
    }

    public static int ParseIntArtmetic(string value)
    {
        int convertedValue;
        if (!TryParseIntArtmetic(value, out convertedValue))
        {
            throw new ArgumentException("Value can not be converted to double.");
        }
        return convertedValue;
    }

    public static bool TryParseIntArtmetic(string value, out int convertedValue)
    {
        convertedValue = 0;

        int plus = value.LastIndexOf("+");
        int minus = value.LastIndexOf("-");

        // Uses the same splitting rules as TryParseDoubleArtmetic, but both sides must be
        // integers, so "2.5+1" fails.
        bool hasPlus = plus >= 1;
        bool hasMinus = minus >= 1;

        if (hasPlus && hasMinus)
        {
            return false;
        }

        if (!hasPlus && !hasMinus)
        {
            return int.TryParse(value, out convertedValue);
        }

        int position = hasPlus ? plus : minus;

        int val1;
        if (!int.TryParse(value.Substring(0, position), out val1))
        {
            return false;
        }

        int val2;
        if (!int.TryParse(value.Substring(position + 1, value.Length - position - 1), out val2))
        {
            return false;
        }

        if (hasPlus)
        {
            convertedValue = val1 + val2;
        }
        else
        {
            convertedValue = val1 - val2;
        }
        return true;
    }
}
