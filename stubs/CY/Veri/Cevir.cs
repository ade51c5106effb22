// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
using System.Globalization;

namespace CY.Veri;

/// <summary>Veritabanı ve form değerlerinin gevşek dönüşümleri.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>null, boş metin, 0 ve false boştur.</summary>
    public static bool Bos(object? deger) => deger switch
    {
        null or DBNull => true,
        string s => string.IsNullOrWhiteSpace(s) || (SayisalMi(s) && Ondalik(s) == 0m),
        bool b => !b,
        _ => SayisalMi(deger) && Ondalik(deger) == 0m,
    };

    /// <summary>Yalnız null ya da boş metin boştur (0 boş değildir).</summary>
    public static bool NullVeyaBos(object? deger) => deger is null or DBNull || deger is string s && string.IsNullOrWhiteSpace(s);

    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        decimal d => d.ToString(Inv),
        double f => ((decimal)f).ToString(Inv),
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? "",
    };

    public static long Tam(object? deger) => deger switch
    {
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l : (long)Math.Truncate(Ondalik(s)),
        _ => (long)Math.Truncate(Ondalik(deger)),
    };

    public static decimal Ondalik(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0m;
            case decimal d: return d;
            case long l: return l;
            case int i: return i;
            case double f: return double.IsFinite(f) ? Convert.ToDecimal(f) : 0m;
            case float f: return Convert.ToDecimal(f);
            case bool b: return b ? 1m : 0m;
            case string s:
                s = s.Trim();
                if (decimal.TryParse(s, NumberStyles.Float, Inv, out var v)) return v;
                return decimal.TryParse(s, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out v) ? v : 0m;
            case IConvertible c:
                try { return c.ToDecimal(Inv); } catch (Exception) { return 0m; }
            default: return 0m;
        }
    }

    public static bool Bool(object? deger) => deger switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" or "evet",
        _ => SayisalMi(deger) && Ondalik(deger) != 0m,
    };

    public static bool SayisalMi(object? deger) => deger switch
    {
        long or int or decimal or double or float or short or byte => true,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _),
        _ => false,
    };

    /// <summary>yyyy-MM-dd[ HH:mm:ss] metnini ya da DateTime değerini tarihe çevirir; geçersizse null.</summary>
    public static DateTime? Tarih(object? deger)
    {
        if (deger is DateTime t) return t;
        var s = Metin(deger).Trim();
        foreach (var bicim in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "dd.MM.yyyy" })
            if (DateTime.TryParseExact(s, bicim, Inv, DateTimeStyles.None, out var d)) return d;
        return null;
    }
}
