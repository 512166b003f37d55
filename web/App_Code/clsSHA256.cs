/*
 * Computes SHA-256 digests of ASCII-encoded text and returns them as dashed hex, compact lowercase
 * hex or Base64. hash and hashFormat differ only in the flags they pass to computeHash. The
 * iterated Base64 overload feeds each result back into the single-pass one. Null or empty input,
 * and any exception thrown while hashing, give an empty string.
 */
using System;
using System.Web;

using System.Security.Cryptography;
using System.Text;

public class clsSHA256
{
    public clsSHA256()
    {
    }

    /// <summary>
    /// Returns the uppercase dashed form from BitConverter, e.g. "AB-01-..." of 95 characters for
    /// the 32 digest bytes, and the hash is case-sensitive to the input.
    /// </summary>
    public static string hash(string data, int maxChar = 0)
    {
        return computeHash(data, false, false, maxChar);
    }

    /// <summary>
    /// Lowercases the input first, so "ABC" and "abc" give the same 64-character lowercase hex
    /// string.
    /// </summary>
    public static string hashFormat(string data, int maxChar = 0)
    {
        return computeHash(data, true, true, maxChar);
    }

    private static string computeHash(string data, bool toLower, bool stripDash, int maxChars = 0)
    {
        if (string.IsNullOrEmpty(data)) { return string.Empty; }
        try
        {
            System.Security.Cryptography.SHA256 s = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            if (toLower) { data = data.ToLower(); }
            // Encoding.ASCII turns each non-ASCII character into '?', so texts that differ only in
            // such characters hash alike.
            var toret = System.BitConverter.ToString(s.ComputeHash(System.Text.Encoding.ASCII.GetBytes(data)));
            if (toLower) { toret = toret.ToLower(); }
            if (stripDash) { toret = toret.Replace("-", ""); }
            // A maxChars of 0 or less keeps the full string; with hashFormat, 16 keeps the first
            // 16 hex digits, i.e. 8 bytes.
            if (maxChars > 0 && toret.Length > maxChars)
            {
                toret = toret.Substring(0, maxChars);
            }
            return toret;
        }
        catch
        {
        }
        return string.Empty;
    }

    public static string computeHashBase64(string data)
    {
        if (string.IsNullOrEmpty(data)) { return string.Empty; }
        try
        {
            System.Security.Cryptography.SHA256 s = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            var toret = System.Convert.ToBase64String(s.ComputeHash(System.Text.Encoding.ASCII.GetBytes(data)));
            return toret;
        }
        catch
        {
        }
        return string.Empty;
    }

    // Hash the data many times over
    public static string computeHashBase64(String data, Int32 iteration = 0)
    {
        if (String.IsNullOrEmpty(data))
        {
            return String.Empty;
        }

        if (iteration < 0) iteration = 0;
        // Starting at -1 runs the loop iteration+1 times: 0 hashes once and 2 hashes three times.
        // The one-argument call binds to the single-pass overload, because C# prefers a candidate
        // with no omitted optional arguments.
        for (int i = -1; i < iteration; i++)
        {
            data = computeHashBase64(data);
        }

        return data;
    }

}
