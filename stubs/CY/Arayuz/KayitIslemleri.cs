// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ekran tarafı kayıt işleri: iş kuralı hatasını kullanıcıya gösteren çalıştırıcı ve değişiklik duyurusu.</summary>
public static class KayitIslemleri
{
    /// <summary>Açık listeler ve formlar buna abone olur: (varlık, id) — id 0 ise varlığın herhangi bir kaydı değişti.</summary>
    public static event Action<string, long>? Duyuruldu;

    /// <summary>İşlemi çalıştırır; <see cref="Hata"/> atarsa iletisini gösterir (doğrulama hatasında alan iletileri
    /// birleştirilir) ve false döner, yoksa true. Başka istisnalar yukarı geçer.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            Ileti.Bildir(HataMetni(h), app.Sektor.Marka.Ad is { Length: > 0 } ad ? ad : "İşlem yapılamadı", true);
            return false;
        }
    }

    /// <summary>Bir varlığın kayıtlarının değiştiğini duyurur; açık listeler ve formlar yenilenir.</summary>
    public static void Duyur(string varlik, long id = 0) => Duyuruldu?.Invoke(varlik, id);

    /// <summary>Kullanıcıya gösterilen hata metni: DogrulamaHatasi'nda alan iletileri boşlukla birleşir, değilse Message.</summary>
    internal static string HataMetni(Hata h) =>
        h is DogrulamaHatasi d && d.Hatalar.Count > 0 ? string.Join(" ", d.Hatalar.Values) : h.Message;
}
