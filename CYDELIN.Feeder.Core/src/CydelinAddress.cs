namespace CYDELIN.Feeder.Core;

/// <summary>The dotted form of an CYDELIN address.</summary>
public static class CydelinAddress {
    /* The digits are one station id; they group only for reading. */
    private static readonly int[] Groups = [1, 3, 2, 4, 2, 2];

    /// <summary>The address, given as nothing but its digits, in dotted groups.</summary>
    /// <remarks><c>a</c>, either case, is zero. Digits beyond the groups' shape are set out
    /// unbroken, as one more group.</remarks>
    public static string Dotted(string digits) {
        string d = digits.Replace('a', '0').Replace('A', '0');
        var groups = new List<string>(Groups.Length + 1);
        int at = 0;
        foreach (int width in Groups) {
            if (at >= d.Length) break;
            int take = Math.Min(width, d.Length - at);
            groups.Add(d.Substring(at, take));
            at += take;
        }
        if (at < d.Length) {
            groups.Add(d.Substring(at));
        }
        return string.Join('.', groups);
    }
}
