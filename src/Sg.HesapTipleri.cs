using System.Collections.Generic;
using CY.Veri;

namespace SergiPro;

/// <summary>
/// Finans (muhasebe) hesaplarının sonuç tipleri.
/// </summary>
public static partial class Sg
{
    /// <summary>
    /// Vade farkı satırı: hareketin kalan borcu, oranı, gecikme günü ve
    /// hesaplanan vade farkı tutarı.
    /// </summary>
    public sealed record VadeFarkiSatiri(
        long HareketId, long CariId, string HareketNo, string Tur,
        string Vade, decimal KalanBorc, decimal Oran, string Baslangic,
        int GecikmeGun, decimal Tutar);

    /// <summary>
    /// İşleme hareketinin randıman, fire ve maliyet hesabı.
    /// </summary>
    public sealed class IslemeHesabi
    {
        public decimal GirdiKatsayiKg { get; set; }
        public decimal GirdiNemKg { get; set; }
        /// <summary>
        /// DepoId, CariId and UrunId are nullable. Readers must handle a missing value rather than
        /// assume zero.
        /// </summary>
        public long? DepoId { get; set; }

        public long? CariId { get; set; }

        public bool IcPiyasa { get; set; }
        public decimal GirdiKg { get; set; }
        public decimal CiktiKg { get; set; }
        public decimal YanKg { get; set; }
        public decimal FireKg { get; set; }
        public decimal Randiman { get; set; }
        public decimal FireYuzde { get; set; }
        public decimal BeklenenFire { get; set; }
        /// <summary>
        /// FireSapma is a separate flag beside FireYuzde and BeklenenFire, so it must be set
        /// explicitly. Nothing here derives it from them.
        /// </summary>
        public bool FireSapma { get; set; }
        public decimal GirdiMaliyet { get; set; }
        public decimal Gider { get; set; }
        public decimal YanDeger { get; set; }
        public decimal ToplamMaliyet { get; set; }
        /// <summary>
        /// BirimMaliyet holds a list of unit costs rather than a single value.
        /// </summary>
        public List<decimal> BirimMaliyet { get; } = new();
        public bool Tahmini { get; set; }

        public int GirdiSayisi { get; set; }
        public int CiktiSayisi { get; set; }
        /// <summary>
        /// Partiler, Hatalar and Uyarilar are get-only lists created with the object. Fill them in
        /// place instead of replacing them.
        /// </summary>
        public List<Kayit> Partiler { get; } = new();
        public List<string> Hatalar { get; } = new();
        public List<string> Uyarilar { get; } = new();

        public long? UrunId { get; set; }
        public string? SinifKodu { get; set; }
    }

    /// <summary>
    /// Alım kaleminin kalite fiyatlama satırı: baz fiyat, düzeltmeler,
    /// birim fiyat, tutar, tahmini tutar ve fiyat farkı.
    /// </summary>
    public sealed record FiyatlamaSatiri(
        long AlimKalemId, long AlimFisiId, string FisNo, string AlimTarihi,
        string SinifKodu, decimal FiyatlananKg, int BeklemeGun, decimal BazFiyat,
        decimal KaliteDuzeltme, decimal SabitDuzeltme, decimal BirimFiyat,
        decimal Tutar, decimal TahminiTutar, decimal FiyatFarki);

    public sealed class FiyatlamaHesabi
    {
        /// <summary>
        /// Rows are appended to this get-only list. The totals below are plain settable fields and
        /// are not recomputed from Kalemler here.
        /// </summary>
        public List<FiyatlamaSatiri> Kalemler { get; } = new();
        public decimal ToplamKg { get; set; }
        public decimal ToplamTutar { get; set; }
        public decimal Tahmini { get; set; }
        public decimal FiyatFarki { get; set; }
        public decimal BeklemeUcreti { get; set; }
        public decimal EmanetToplam { get; set; }
        public List<string> Hatalar { get; } = new();
    }

    /// <summary>
    /// Makbuz hesabının sonuç satırı: stopaj, SGK ve borsa kesintileri,
    /// net tutar, bakiye, mahsup ve ödenecek nakit.
    /// </summary>

    public sealed record MakbuzHesabi(
        decimal StopajOrani, decimal Stopaj, decimal SgkOrani, decimal SgkKesinti,
        decimal BorsaBinde, decimal BorsaKesinti, decimal DigerKesinti, decimal NetTutar,
        decimal Bakiye, decimal MahsupTutar, decimal OdenecekNakit);
}
