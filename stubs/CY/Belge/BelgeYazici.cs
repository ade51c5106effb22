// Stand-in for the missing CY framework (CY.Belge), written from SergiPro's callers.
using CY.Veri;

namespace CY.Belge;

public enum SayfaBoyutu { A4, Termal80 }

public sealed class KutuIcerigi
{
    public KutuIcerigi(string baslik, params string?[] satirlar) { Baslik = baslik; Satirlar = satirlar.Where(s => s != null).Select(s => s!).ToList(); }
    public string Baslik { get; }
    public IReadOnlyList<string> Satirlar { get; }
}

public sealed record Imza(string Baslik, string? Ad = null);

public class BelgeYazici
{
    public SayfaBoyutu SayfaBoyutu { get; set; }
    public void Bolum(string baslik) => throw new NotImplementedException();
    public void Paragraf(string metin, double? boyut = null, bool bold = false) => throw new NotImplementedException();
    public void Not(string metin) => throw new NotImplementedException();
    public void BilgiKutusu(string metin) => throw new NotImplementedException();
    public void UzunMetin(string baslik, string? metin) => throw new NotImplementedException();
    public void Kutu(string baslik, params string?[] satirlar) => throw new NotImplementedException();
    public void Kutular(params KutuIcerigi[] kutular) => throw new NotImplementedException();
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int sutun = 1) => throw new NotImplementedException();
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar, IReadOnlyList<int>? kolonHiza = null, IReadOnlyList<string>? altToplam = null, IReadOnlyList<string>? toplamlar = null) => throw new NotImplementedException();
    public void Toplamlar(params (string Etiket, string Deger)[] satirlar) => throw new NotImplementedException();
    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar) => throw new NotImplementedException();
    public void Imzalar(params Imza[] imzalar) => throw new NotImplementedException();
    public void Imzalar(params string[] basliklar) => throw new NotImplementedException();
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) => throw new NotImplementedException();
    public void Karekod(string veri, double boyut) => throw new NotImplementedException();
    public void Bosluk(double yukseklik) => throw new NotImplementedException();
    public void Cizgi() => throw new NotImplementedException();
    /// <summary>Belgenin kendi başına açılabilen HTML metni.</summary>
    public string Html() => throw new NotImplementedException();
}

public static class BelgeBicim
{
    public static string Kacis(string metin) => throw new NotImplementedException();
}

public static class BelgeServisi
{
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik = null, string? belgeNo = null, DateTime? tarih = null) => throw new NotImplementedException();
    /// <summary>Kaydın belgesini yazar ve HTML'ini döner; belge bu varlığın değilse ya da BelgeKosulu tutmazsa Hata.</summary>
    public static string Yazdir(Uygulama app, string varlik, long id, string belge) => throw new NotImplementedException();
    /// <summary>Kayıt için koşulu tutan belgeler (kod, başlık).</summary>
    public static List<(string Kod, string Baslik)> Belgeler(Uygulama app, string varlik, Kayit kayit) => throw new NotImplementedException();
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar, IReadOnlyList<int>? kolonHiza = null, IReadOnlyList<string>? toplamlar = null) => throw new NotImplementedException();
}

public static class BelgeDavranisi
{
    public static void BelgeYaz(this Davranis d, string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Belgeler[belge] = yaz;
}
