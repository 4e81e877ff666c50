/*
 * InvertChars replaces each character with 255 minus its low byte, so 'A' (65) becomes 190.
 * DecodeBase64Unicode turns Base64 into UTF-16 little-endian text.
 */
using System;
using System.Text;

internal class StringHelpers
{
    internal static string InvertChars(string text)
    {
        string result = "";
        for (int index = 0; index < text.Length; index++)
        {
            result += (char)(255 - (byte)text[index]);
        }
        return result;
    }

    internal static string DecodeBase64Unicode(string text)
    {
        byte[] bytes = Convert.FromBase64String(text);
        return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
    }
}
