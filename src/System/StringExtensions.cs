using System.Collections.Generic;

namespace System;

internal static class StringExtensions
{
    /// <summary>
    /// Convert string to list
    /// </summary>
    /// <typeparam name="T">list of type</typeparam>
    /// <param name="data">string data</param>
    /// <param name="splitValue">string split value</param>
    /// <returns></returns>
    public static List<T> ConvertToList<T>(this string data, string splitValue = ",")
    {
        // Returns an empty list, never null, when the input is null, empty or whitespace.
        List<T> list = new List<T>();
        if (string.IsNullOrWhiteSpace(data)) return list;

        // Entries are trimmed and empty ones dropped, so "1, 2,,3" as int gives [1, 2, 3].
        var items = data.Split(new[] { splitValue }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var item in items)
        {
            // Uses the current culture; an entry that does not parse as T throws and no list is
            // returned.
            list.Add((T)Convert.ChangeType(item, typeof(T)));
        }
        return list;
    }
}
