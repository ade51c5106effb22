// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
// Compile-only declarations; the working bodies are filled in by the building-blocks and start-up work.
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public abstract class ArayuzSektoru : Sektor
{
    public virtual string GirisBasligi => "";
    public virtual string SektorSatiri => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametre = null);

public static class CyYonetici { }

public static partial class Gezgin
{
    /// <summary>Açık firma veritabanı (Baslat atar).</summary>
    public static Uygulama? Uygulama { get; internal set; }
    public static void Yazdir(string varlik, long id, string belge) => throw new NotImplementedException();
}

public static class Ileti
{
    public static bool Sor(string mesaj, string baslik, string evet, string hayir) => throw new NotImplementedException();
    public static void Baglanti(string url) => throw new NotImplementedException();
    public static string? DosyaKaydet(string filtre, string dosyaAdi, string? klasor = null) => throw new NotImplementedException();
    public static void KlasordeGoster(string yol) => throw new NotImplementedException();
}

public static class KayitIslemleri
{
    public static bool Dene(Uygulama app, Action islem) => throw new NotImplementedException();
    public static void Duyur(string varlik, long id = 0) => throw new NotImplementedException();
}

public static class DisaAktar
{
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) => throw new NotImplementedException();
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi) => throw new NotImplementedException();
}

public sealed record SecimOgesi(string Deger, string Metin);

public enum AlanGenisligi { Ceyrek = 3, Ucte = 4, Yarim = 6, Tam = 12 }

public sealed record TabloSutunu(string Baslik, bool Sayi = false, string? Genislik = null, double Enlek = 0, bool Sar = false, bool Sigma = false)
{
    public TabloSutunu(string baslik, bool sag) : this(baslik, sag, null) { }
    public bool HizalaSag { get; init; }
    public static implicit operator TabloSutunu(string baslik) => new(baslik, false, null);
}

public class SecimAlani : UserControl
{
    public string? SeciliDeger { get; set; }
    public event EventHandler? Degisti;
    protected void DegistiBildir() => Degisti?.Invoke(this, EventArgs.Empty);
}

public class TarihAlani : UserControl { public DateTime? Deger { get; set; } }
public class SayiAlani : UserControl { public decimal? Deger { get; set; } public bool SabitBasamak { get; set; } }
public class MetinAlani : UserControl { public string? Deger { get; set; } }
public class OnayAlani : UserControl { public bool Deger { get; set; } }

public class AlanGirdisi
{
    public UIElement Girdi { get; init; } = new Border();
    public object? Deger { get; set; }
}

public static class Ui
{
    public static Panel Dikey(double gap = 10, params UIElement?[] ogeler) => throw new NotImplementedException();
    public static Panel Yatay(double gap = 8, params UIElement?[] ogeler) => throw new NotImplementedException();
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double aralik = 10) => throw new NotImplementedException();
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 16, double minGenislik = 200) => throw new NotImplementedException();
    public static UIElement Kolonlar(params (UIElement Icerik, double Oran)[] kolonlar) => throw new NotImplementedException();
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? eylem = null, string? aciklama = null) => throw new NotImplementedException();
    public static UIElement Bolum(string baslik, UIElement icerik) => throw new NotImplementedException();
    public static UIElement GenisTablo(UIElement tablo, double minGenislik) => throw new NotImplementedException();
    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar) => throw new NotImplementedException();
    public static UIElement Form(params (UIElement Alan, int Sutun)[] alanlar) => throw new NotImplementedException();
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false) => throw new NotImplementedException();
    public static UIElement Kalin(string metin) => throw new NotImplementedException();
    public static UIElement UstBaslik(string metin) => throw new NotImplementedException();
    public static UIElement Ipucu(string metin) => throw new NotImplementedException();
    public static UIElement IkiSatir(string ust, string? alt, bool kalin = true, string? altFircaAnahtari = null) => throw new NotImplementedException();
    public static UIElement Rozet(string metin, string renk, bool dolu = false) => throw new NotImplementedException();
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) => throw new NotImplementedException();
    public static UIElement Uyari(string metin, string tur = "uyari", UIElement? eylem = null) => throw new NotImplementedException();
    public static UIElement Bos(string metin, string? ikon = null, UIElement? eylem = null) => throw new NotImplementedException();
    public static UIElement TanimListesi(IEnumerable<(string Etiket, object Deger)> satirlar, int sutun = 2) => throw new NotImplementedException();
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int sutun = 2) => throw new NotImplementedException();
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? aciklama = null, Action? tikla = null) => throw new NotImplementedException();
    public static UIElement ListeOgesi(string baslik, string alt, string renk, UIElement? ek = null, Action? tikla = null) => throw new NotImplementedException();
    public static UIElement IlerlemeCubugu(double oran, string renk) => throw new NotImplementedException();
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> veri, string bicim, double yukseklik) => throw new NotImplementedException();
    public static UIElement AlanGrafik(IEnumerable<(string Etiket, double Deger)> veri, string bicim, double yukseklik) => throw new NotImplementedException();
    public static UIElement Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IReadOnlyList<object?>? alt = null, Action<int>? satirTikla = null, string? bos = null, bool cizgili = true, Func<int, string?>? satirRengi = null, bool sigma = false, string? bosMesaji = null) => throw new NotImplementedException();
    public static Button Buton(string metin, string stil, string ikon, Action tikla) => throw new NotImplementedException();
    public static UIElement Baglanti(string metin, Action tikla) => throw new NotImplementedException();
    public static UIElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> ogeler) => throw new NotImplementedException();
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosMetin = null) => throw new NotImplementedException();
    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => throw new NotImplementedException();
    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 2, string? birim = null, bool zorunlu = false, decimal? min = null, decimal? max = null, string? ipucu = null, Action<decimal?>? degisti = null) => throw new NotImplementedException();
    public static SayiAlani Para(string? etiket, decimal? deger = null, bool zorunlu = false, decimal? min = null, decimal? max = null, string sembol = "₺") => throw new NotImplementedException();
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ornek = null, bool zorunlu = false) => throw new NotImplementedException();
    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => throw new NotImplementedException();
    public static AlanGirdisi AlanGirdisi(Uygulama app, Alan alan) => throw new NotImplementedException();
}
