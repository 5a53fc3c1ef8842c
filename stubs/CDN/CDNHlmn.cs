// Stand-in for the ERP's COM API, namespace CDNHlmn: trade documents and their items, kept in memory
// until AdoSession.Save() numbers and prints them.
using System;
using System.Globalization;
using System.Linq;
using CDNBase;
using CDNHeal;

namespace CDNHlmn
{
    public interface IDokumentHaMag
    {
        int Rodzaj { get; set; }
        int TypDokumentu { get; set; }
        int Bufor { get; set; }
        object Numerator { get; }
        DateTime DataSprzedazy { get; set; }
        DateTime DataDok { get; set; }
        DateTime DataWys { get; set; }
        DateTime Termin { get; set; }
        IKontrahent Podmiot { get; set; }
        IKontrahent Odbiorca { get; set; }
        string Uwagi { get; set; }
        Kategoria Kategoria { get; set; }
        ICollection Elementy { get; }
        int MagazynZrodlowyID { get; set; }
        string NumerPelny { get; }
    }

    public interface IElementHaMag
    {
        double Ilosc { get; set; }
        string TowarKod { get; set; }
        decimal Cena0 { get; set; }
    }

    public class DokumentHaMag : Rekord, IDokumentHaMag
    {
        public int Rodzaj { get; set; }
        public int TypDokumentu { get; set; }
        public int Bufor { get; set; }
        public Numerator Numerator { get; } = new Numerator();
        object IDokumentHaMag.Numerator => Numerator;
        public DateTime DataSprzedazy { get; set; }
        public DateTime DataDok { get; set; } = DateTime.Today;
        public DateTime DataWys { get; set; } = DateTime.Today;
        public DateTime Termin { get; set; }
        public IKontrahent Podmiot { get; set; }
        public IKontrahent Odbiorca { get; set; }
        public string Uwagi { get; set; }
        public Kategoria Kategoria { get; set; }
        public Kolekcja<ElementHaMag> Pozycje { get; } = new Kolekcja<ElementHaMag>();
        public ICollection Elementy => Pozycje;
        public int MagazynZrodlowyID { get; set; }
        public string NumerPelny { get; set; }

        public string Opis()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Zapisano {0}: Rodzaj={1} TypDokumentu={2} Bufor={3} Definicja={4} Rejestr={5} DataSprzedazy={6:yyyy-MM-dd} DataDok={7:yyyy-MM-dd} DataWys={8:yyyy-MM-dd} Termin={9:yyyy-MM-dd} Podmiot={10} Odbiorca={11} Uwagi={12} Kategoria={13} MagazynZrodlowyID={14} Elementy: {15}",
                NumerPelny, Rodzaj, TypDokumentu, Bufor, Numerator.DefinicjaDokumentu, Numerator.Rejestr, DataSprzedazy, DataDok, DataWys, Termin,
                Podmiot, Odbiorca, Uwagi, Kategoria, MagazynZrodlowyID, string.Join("; ", Pozycje.Nowe.Select(pozycja => pozycja.Opis())));
        }
    }

    public class ElementHaMag : Rekord, IElementHaMag
    {
        public double Ilosc { get; set; }
        public string TowarKod { get; set; }
        public decimal Cena0 { get; set; }

        public string Opis() => string.Format(CultureInfo.InvariantCulture, "{0} x {1} po {2}", TowarKod, Ilosc, Cena0);
    }

    public class DokumentyHaMag : Kolekcja<DokumentHaMag>
    {
    }
}
