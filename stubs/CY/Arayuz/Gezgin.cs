// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Gezinme: sayfa, rapor ve listeler ana pencerede; kayıt formları kendi penceresinde.</summary>
public static partial class Gezgin
{
    /// <summary>Ana pencere (Baslat atar).</summary>
    internal static AnaPencere? Pencere { get; set; }

    static Uygulama App => Uygulama ?? throw new InvalidOperationException("Açık firma veritabanı yok.");
    static AnaPencere Ana => Pencere ?? throw new InvalidOperationException("Ana pencere açık değil.");

    public static void Sayfa(string ad, object? parametre = null) => Git("s:" + ad, new SayfaBaglami(parametre));

    public static void Rapor(string ad, object? parametre = null) => Git("r:" + ad, new SayfaBaglami(parametre));

    /// <summary>Varlığın listesi; süzgeç nesnesinin özellikleri (new { depo_id = id }) koşul olur.</summary>
    public static void Liste(string varlik, object? filtre = null) => ListeAc(varlik, filtre, null);

    /// <summary>Kaydın formunu kendi penceresinde açar (açıksa öne getirir).</summary>
    public static void Ac(string varlik, long id)
    {
        var acik = Application.Current.Windows.OfType<KayitFormu>().FirstOrDefault(f => f.VarlikAdi == varlik && f.KayitId == id);
        if (acik != null) { acik.Activate(); return; }
        if (!Izinli(varlik, "oku")) return;
        if (App.Bul(varlik, id) == null) { App.Bildir("uyari", App.Varlik(varlik).Baslik + ": #" + id + " kaydı bulunamadı."); return; }
        new KayitFormu(App, varlik, id, null, false).Show();
    }

    /// <summary>Kaydı kalıcı pencerede düzenletir; kaydedilirse true.</summary>
    public static bool Duzenle(string varlik, long id)
    {
        if (!Izinli(varlik, "yaz") || App.Bul(varlik, id) == null) return false;
        return new KayitFormu(App, varlik, id, null, true) { Owner = EtkinPencere() }.ShowDialog() == true;
    }

    /// <summary>Kalıcı pencerede yeni kayıt; kaydedilirse yeni id, vazgeçilirse null.</summary>
    public static long? YeniKayit(string varlik, Kayit? onDeger = null)
    {
        if (!Izinli(varlik, "yaz")) return null;
        var f = new KayitFormu(App, varlik, null, onDeger, true) { Owner = EtkinPencere() };
        return f.ShowDialog() == true ? f.KayitId : null;
    }

    // ====================================================================== ev sahibi

    /// <summary>Listeden yeni kayıt: kalıcı olmayan form, kaydedilince kaydın formu olur (belgeler, işlemler).</summary>
    internal static void YeniAc(string varlik, Kayit? onDeger)
    {
        if (Izinli(varlik, "yaz")) new KayitFormu(App, varlik, null, onDeger, false).Show();
    }

    internal static void ListeAc(string varlik, object? filtre, long? secili)
    {
        if (!Izinli(varlik, "oku")) return;
        Ana.Goster(App.Varlik(varlik).Baslik, new ListeGorunumu(App, varlik, filtre, secili));
    }

    /// <summary>"s:ad" sayfasını ya da "r:ad" raporunu bağlamla çizer; b.Yenile() güncel Parametreler'le yeniden çizer.</summary>
    internal static void Git(string hedef, SayfaBaglami b)
    {
        var ad = hedef.Length > 2 ? hedef[2..] : "";
        var cizimler = hedef.StartsWith("s:", StringComparison.Ordinal) ? App.Davranis.Sayfalar : hedef.StartsWith("r:", StringComparison.Ordinal) ? App.Davranis.Raporlar : null;
        if (cizimler == null || !cizimler.TryGetValue(ad, out var ciz)) { App.Bildir("hata", "Tanımsız ekran: " + hedef); return; }
        if (!Izinli(hedef, "oku")) return;
        var kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20) };
        b.YenileEylemi = () => kaydirici.Content = (UIElement)ciz(App, b);
        b.Yenile();
        Ana.Goster(EkranAdi(ad), kaydirici);
    }

    /// <summary>Ekran senaryosu: "s:"/"r:" hedefini parametreyle, "v:" listesini Parametre id'li kayıt seçili açar.</summary>
    internal static void SenaryoAc(EkranSenaryosu s)
    {
        if (s.Hedef.StartsWith("v:", StringComparison.Ordinal)) ListeAc(s.Hedef[2..], null, Cevir.SayisalMi(s.Parametre) ? Cevir.Tam(s.Parametre) : null);
        else Git(s.Hedef, new SayfaBaglami(s.Parametre));
    }

    /// <summary>Kayıtlı sayfa/rapor adının okunur hâli ("fiyatlama-masasi" → "Fiyatlama masasi").</summary>
    internal static string EkranAdi(string ad) => ad.Length == 0 ? ad : char.ToUpper(ad[0], Tr.Kultur) + ad[1..].Replace('-', ' ');

    static bool Izinli(string hedef, string islem)
    {
        if (App.Kimlik.Izin(hedef, islem)) return true;
        App.Bildir("uyari", islem == "yaz" ? "Bu kayıtta değişiklik yetkiniz yok." : "Bu ekranı açma yetkiniz yok.");
        return false;
    }

    static Window EtkinPencere() => Ileti.EtkinPencere() ?? Ana;
}
