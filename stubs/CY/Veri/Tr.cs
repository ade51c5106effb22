// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Uygulama saati; örnek veri yükleyicisi belli bir ana sabitler. Tr.Bugun ve Tr.Simdi buradan okur.</summary>
public static class Saat
{
    static readonly AsyncLocal<DateTime?> Sabit = new();

    public static DateTime Simdi => Sabit.Value ?? DateTime.Now;
    public static DateTime Bugun => Simdi.Date;

    public static IDisposable Sabitle(DateTime an)
    {
        var onceki = Sabit.Value;
        Sabit.Value = an;
        return new Geri(() => Sabit.Value = onceki);
    }

    sealed class Geri(Action eylem) : IDisposable
    {
        public void Dispose() => eylem();
    }
}

/// <summary>Türkçe biçim ve tarih metni yardımcıları (tarih yyyy-MM-dd, zaman yyyy-MM-dd HH:mm:ss).</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).ToString("yyyy-MM-dd", Inv);

    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Bugun;
        t = birim switch { "month" => t.AddMonths(miktar), "year" => t.AddYears(miktar), _ => t.AddDays(miktar) };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    public static string TarihBicim(object? tarih) => Cevir.Tarih(tarih)?.ToString("dd.MM.yyyy", Inv) ?? "";
    public static string TarihSaatBicim(object? tarihSaat) => Cevir.Tarih(tarihSaat)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? "";

    public static string SayiBicim(object? sayi, int basamak = 2) => Cevir.Ondalik(sayi).ToString("N" + basamak, Kultur);

    public static string ParaBicim(object? tutar, string sembol = "₺") =>
        SayiBicim(tutar, 2) + (sembol.Length > 0 ? " " + sembol : "");

    public static string Kisalt(string metin, int uzunluk) =>
        metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)] + "…";

    public static string TrKucuk(string metin) => metin.ToLower(Kultur);

    /// <summary>11 haneli TCKN ve sağlama haneleri; boş değer bosGecerli ise geçerli sayılır.</summary>
    public static bool TcknGecerli(string tckn, bool bosGecerli)
    {
        if (string.IsNullOrWhiteSpace(tckn)) return bosGecerli;
        if (tckn.Length != 11 || !tckn.All(char.IsAsciiDigit) || tckn[0] == '0') return false;
        int H(int i) => tckn[i] - '0';
        int tek = H(0) + H(2) + H(4) + H(6) + H(8), cift = H(1) + H(3) + H(5) + H(7);
        return ((tek * 7 - cift) % 10 + 10) % 10 == H(9) && Enumerable.Range(0, 10).Sum(H) % 10 == H(10);
    }

    static string Rakam(string telefon)
    {
        var r = Regex.Replace(telefon, @"\D", "");
        if (r.StartsWith("90") && r.Length == 12) r = r[2..];
        return r.TrimStart('0');
    }

    /// <summary>Yurt içi numarayı "0532 123 45 67" biçiminde yazar; tanınmayanı olduğu gibi bırakır.</summary>
    public static string TelefonBicim(string telefon)
    {
        var r = Rakam(telefon);
        return r.Length == 10 ? $"0{r[..3]} {r[3..6]} {r[6..8]} {r[8..]}" : telefon;
    }

    public static string TelefonUluslararasi(string telefon)
    {
        if (telefon.TrimStart().StartsWith('+')) return "+" + Regex.Replace(telefon, @"\D", "");
        var r = Rakam(telefon);
        return r.Length == 10 ? "+90" + r : r;
    }

    static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    static readonly string[] Binler = { "", "bin", "milyon", "milyar", "trilyon" };

    static string Uclu(int n) =>
        (n / 100 == 0 ? "" : (n / 100 == 1 ? "" : Birler[n / 100]) + "yüz") + Onlar[n / 10 % 10] + Birler[n % 10];

    static string Sayiyla(long n)
    {
        if (n == 0) return "sıfır";
        var parca = new List<string>();
        for (int i = 0; n > 0; i++, n /= 1000)
        {
            int u = (int)(n % 1000);
            if (u == 0) continue;
            parca.Insert(0, (i == 1 && u == 1 ? "" : Uclu(u)) + Binler[i]);
        }
        return string.Concat(parca);
    }

    /// <summary>Tutarı yazıyla: "bin iki yüz ... Türk lirası ... kuruş" (çağıran "yalnız" ile başlatır).</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)Math.Truncate(tutar);
        int kurus = (int)((tutar - lira) * 100);
        return Sayiyla(lira) + " Türk lirası" + (kurus > 0 ? " " + Sayiyla(kurus) + " kuruş" : "");
    }
}
