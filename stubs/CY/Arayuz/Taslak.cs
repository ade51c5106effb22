// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
// Compile-only declarations; the working bodies are filled in by the start-up work (the building blocks live in Ui.cs and beside it).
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
}
