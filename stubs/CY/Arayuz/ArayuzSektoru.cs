// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ekranlı sektör modülü: giriş ve kurulum metinleri, ekran senaryoları.</summary>
public abstract class ArayuzSektoru : Sektor
{
    public virtual string GirisBasligi => "";
    public virtual string SektorSatiri => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametre = null);

public static partial class Gezgin
{
    /// <summary>Açık firma veritabanı (Baslat atar).</summary>
    public static Uygulama? Uygulama { get; internal set; }
}
