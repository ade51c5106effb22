// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
namespace CY.Veri;

/// <summary>Geçerli görünen rastgele Türkçe örnek veri üreticileri.</summary>
public static class Demo
{
    static readonly Random Zar = new();

    static readonly string[] Adlar = { "Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "İsmail", "Osman", "Yusuf", "Fatma", "Ayşe", "Emine", "Hatice", "Zeynep", "Elif", "Meryem", "Şerife", "Zehra", "Sultan" };
    static readonly string[] Soyadlar = { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt", "Özkan", "Şimşek" };
    static readonly string[] HarfGrubu = { "A", "B", "C", "D", "E", "F", "G", "H", "J", "K", "L", "M", "N", "P", "R", "S", "T", "U", "V", "Y", "Z" };

    public static long Sayi(long min, long max) => Zar.NextInt64(min, max + 1);

    public static decimal Ondalik(decimal min, decimal max, int basamak) =>
        Math.Round(min + (max - min) * (decimal)Zar.NextDouble(), basamak, MidpointRounding.AwayFromZero);

    public static bool Olasilik(int yuzde) => Zar.Next(100) < yuzde;

    public static string Tarih(int minGun, int maxGun) => Tr.TarihEkle(Tr.Bugun(), (int)Sayi(minGun, maxGun));

    public static T Sec<T>(IReadOnlyList<T> liste) => liste[Zar.Next(liste.Count)];

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    static string Rakamlar(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => (char)('0' + Zar.Next(10))));

    /// <summary>Sağlama haneleri doğru 11 haneli TCKN.</summary>
    public static string Tckn()
    {
        var d = ((char)('1' + Zar.Next(9))) + Rakamlar(8);
        int H(int i) => d[i] - '0';
        int on = (((H(0) + H(2) + H(4) + H(6) + H(8)) * 7 - (H(1) + H(3) + H(5) + H(7))) % 10 + 10) % 10;
        d += on;
        return d + Enumerable.Range(0, 10).Sum(H) % 10;
    }

    /// <summary>Sağlama hanesi doğru 10 haneli VKN.</summary>
    public static string Vkn()
    {
        var d = Rakamlar(9);
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] - '0' + 9 - i) % 10;
            int p = t == 0 ? 0 : t * (int)Math.Pow(2, 9 - i) % 9;
            toplam += t != 0 && p == 0 ? 9 : p;
        }
        return d + (10 - toplam % 10) % 10;
    }

    public static string Telefon() => "05" + Sec(new[] { "32", "33", "35", "42", "43", "44", "53", "54", "55" }) + Rakamlar(7);

    public static string SabitTelefon(string alanKodu) => "0" + alanKodu + Rakamlar(7);

    /// <summary>Mod 97 denetimi geçen TR IBAN.</summary>
    public static string Iban()
    {
        var bban = "000" + Rakamlar(2) + "0" + Rakamlar(16);
        var sayi = System.Numerics.BigInteger.Parse(bban + "292700");
        return "TR" + (98 - (int)(sayi % 97)).ToString("00") + bban;
    }

    public static string Plaka(string ilKodu) =>
        ilKodu + " " + string.Concat(Enumerable.Range(0, (int)Sayi(1, 3)).Select(_ => Sec(HarfGrubu))) + " " + Sayi(10, 999);
}
