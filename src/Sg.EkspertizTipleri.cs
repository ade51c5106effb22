/*
 * Holds the data for one intake: the form input, the expertise outcome, the weight outcome and the
 * resolved prices. Each type only holds values, with no calculation of its own. Dictionaries and
 * sets use ordinal comparison, so their keys are case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace SergiPro;

/// <summary>
/// SergiPro / Sergi ekspertizi ve kg tarafi.
/// </summary>
public static partial class Sg
{
    /// <summary>Alim formundan buraya akan girdi.</summary>
    public sealed partial class AlimGirdisi
    {
        public string AlimTuru { get; set; } = "fiyatli";   // fiyatli | emanetli
        public string Ambalaj { get; set; } = "cuval";      // cuval | cuvalsiz
        /// <summary>
        /// Measurement values by key, compared ordinally, so keys that differ only in letter case
        /// stay separate.
        /// </summary>
        public Dictionary<string, decimal> Olcum { get; } =
            new Dictionary<string, decimal>(StringComparer.Ordinal);
        /// <summary>(eleme araligi, yuzde)</summary>
        public List<(string Kod, decimal Yuzde)> Kalibre { get; } = new();
        /// <summary>
        /// Because this is a set, a code added twice is kept once.
        /// </summary>
        public HashSet<string> KalibreEmanet { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Defaults to 50 when the form does not set it.
        /// </summary>
        public decimal EmanetYuzde { get; set; } = 50;
        public string MasrafKimde { get; set; } = "firma";  // firma | satici
        public string Durum { get; set; } = "tamamlandi";   // taslak | tamamlandi | iptal
    }

    public sealed record KriterEtkisi(decimal Etki, int Kademe, bool Red, decimal Kotu, decimal Iyi);

    /// <summary>Ekspertiz grid satiri.</summary>
    public sealed record EkspertizSatiri(
        string Kod, string Ad, decimal Olcum, string Aralik, decimal Etki,
        string Tur, string Birim, bool Red, string Metin, int Kademe);

    public sealed class EkspertizSonucu
    {
        public decimal KaliteDuzeltme { get; set; }
        public decimal SabitDuzeltme { get; set; }
        public decimal KgDusum { get; set; }
        public Dictionary<string, decimal> Degerler { get; init; } =
            new Dictionary<string, decimal>(StringComparer.Ordinal);
        public List<EkspertizSatiri> Satirlar { get; } = new();
        /// <summary>
        /// Derived from Redler rather than stored, so it turns true as soon as any reason is added
        /// and cannot drift out of sync.
        /// </summary>
        public bool Red => Redler.Count > 0;
        public List<string> Redler { get; } = new();
        /// <summary>
        /// Starts true and stays so unless some step sets it false.
        /// </summary>
        public bool IhracataUygunOn { get; set; } = true;
        public List<string> Uyarilar { get; } = new();
    }

    public sealed record KgSonucu(decimal NemDuzeltilmis, decimal YabanciFazla, decimal Odenecek);

    /// <summary>Tek kalem icin cozumlenmis fiyat.</summary>
    public sealed record KalemFiyati(decimal Baz, decimal Birim, string Aciklama, string? Liste, string? Hata)
    {
        /// <summary>
        /// An error price has zero base and unit price, an empty description and no list, so the
        /// non-null Hata is the only thing that marks it.
        /// </summary>
        public static KalemFiyati Hatali(string hata) => new(0m, 0m, "", null, hata);
    }

    /// <summary>Baz fiyat satiri.</summary>
    public sealed record BazFiyatSatiri(decimal Fiyat, decimal? SatisRef, string Liste, string Tarih);
}
