namespace Telsavia.RevitTaskPlugins;

internal static class Extensions
{
    public static string Right(this string value, int length)
    {
        return value.Length <= length ? value : value.Substring(value.Length - length);
    }

    public static string Left(this string value, int maxLength)
    {
        //Check if the value is valid
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Make sure that we have a positive value, might be negative
        maxLength = System.Math.Abs(maxLength);

        return (value.Length <= maxLength
               ? value
               : value.Substring(0, maxLength));
    }
}
