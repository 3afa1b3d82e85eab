/*
 * Static helpers that replace configuration values with defaults when they fall outside allowed
 * bounds. Numeric bounds are inclusive, and a range whose minimum is not below its maximum throws.
 */
namespace Intel.Cst.Core.Conf;
internal class OptionsValidator
{
    public const int OPTION_PERCENTAGE_MIN = 0;
    public const int OPTION_PERCENTAGE_MAX = 100;

    // New method to normalize value on defining value with config options
    public static int NormalizeNumericOption(int optionValue, int optionMin, int optionMax, int defaultValue)
    {
        if (optionMin >= optionMax)
        {
            throw new ArgumentException("optionMin must be lower than optionMax!");
        }

        if (defaultValue < optionMin || defaultValue > optionMax)
        {
            throw new ArgumentException("defaultValue must be between optionMin and optionMax!");
        }

        // For example, with a range of 0 to 100 and a default of 50, a value of 150 gives 50,
        // while 0 and 100 are kept.
        var result = optionValue >= optionMin && optionValue <= optionMax ? optionValue : defaultValue;

        return result;
    }

    // New method to ignore normalization of value if it equals the defined default
    // Normally, if the value is outside the configuration parameters
    public static int NormalizeNumericOptionOutlyingDefault(int optionValue, int optionMin, int optionMax, int defaultValue)
    {
        if (optionMin >= optionMax)
        {
            throw new ArgumentException("optionMin must be lower than optionMax!");
        }

        // The default need not lie in the range. With 0 to 100 and a default of -1, the value -1
        // is kept and the value 200 gives -1.
        var result = optionValue == defaultValue ? optionValue : optionValue >= optionMin && optionValue <= optionMax ? optionValue : defaultValue;

        return result;
    }

    public static int NormalizePercentageOption(int optionValue, int defaultValue)
    {
        return NormalizeNumericOption(optionValue, OPTION_PERCENTAGE_MIN, OPTION_PERCENTAGE_MAX, defaultValue);
    }

    public static string NormalizeStringOption(string optionValue, string defaultValue, int maxLength)
    {
        if (maxLength < 1)
        {
            throw new ArgumentException("maxLength must be greater than 0!");
        }

        // Empty, blank or null strings, and strings longer than maxLength, all fall back to the
        // default.
        var result = string.IsNullOrWhiteSpace(optionValue) || optionValue.Length > maxLength ? defaultValue : optionValue;

        return result;
    }
}
