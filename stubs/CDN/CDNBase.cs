// Stand-in for the ERP's COM API, namespace CDNBase: a plain replacement of the host program with no
// ERP database, holding only the members that src/ uses. A collection's indexer returns a record that
// carries the value of its filter; AdoSession.Save() numbers the session's new documents per register
// and prints one line for each.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using CDNHeal;
using CDNHlmn;

namespace CDNBase
{
    public interface ILogin
    {
        AdoSession CreateSession();
    }

    public interface IApplication
    {
    }

    public interface ICollection
    {
        object this[object filtr] { get; }
        object AddNew(object obiekt = null);
    }

    public class BaseTools : ILogin
    {
        public ILogin Login => this;

        public AdoSession CreateSession() => new AdoSession();
    }

    /// <summary>
    /// Late binding as COM gives it: a value of another type is converted to the property's type
    /// with the current culture ("1,5" is 1.5 under pl-PL).
    /// </summary>
    public class ObiektCom : DynamicObject
    {
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var wlasciwosc = GetType().GetProperty(binder.Name);
            if (wlasciwosc == null)
                return false;
            wlasciwosc.SetValue(this, Convert.ChangeType(value, wlasciwosc.PropertyType, CultureInfo.CurrentCulture));
            return true;
        }
    }

    /// <summary>
    /// A record found by a filter such as knt_idsisc='ABC': it carries the filter's value (ABC).
    /// </summary>
    public class Rekord : ObiektCom
    {
        public string Wartosc { get; set; }

        public override string ToString() => Wartosc;
    }

    public class Kolekcja<T> : ObiektCom, ICollection where T : Rekord, new()
    {
        public readonly List<T> Nowe = new List<T>();

        public object this[object filtr]
        {
            get
            {
                string tekst = filtr.ToString();
                int poczatek = tekst.IndexOf('\''), koniec = tekst.LastIndexOf('\'');
                return new T { Wartosc = koniec > poczatek ? tekst.Substring(poczatek + 1, koniec - poczatek - 1).Replace("''", "'") : tekst };
            }
        }

        public object AddNew(object obiekt = null)
        {
            var rekord = new T();
            Nowe.Add(rekord);
            return rekord;
        }

        // Calling the collection, as COM's default member allows, runs its indexer.
        public override bool TryInvoke(InvokeBinder binder, object[] args, out object result)
        {
            result = this[args[0]];
            return true;
        }
    }

    public class AdoSession
    {
        /// <summary>Every document saved in this process, in the order of saving.</summary>
        public static readonly List<DokumentHaMag> Zapisane = new List<DokumentHaMag>();
        private static readonly Dictionary<string, int> numery = new Dictionary<string, int>();
        private readonly List<DokumentyHaMag> dokumenty = new List<DokumentyHaMag>();

        public ILogin Login { get; } = new BaseTools();

        // The ERP hands out its ADO connection here; the stand-in has none.
        public object Connection => null;

        public object CreateObject(string nazwa, object obiekt = null)
        {
            switch (nazwa)
            {
                case "CDN.DokumentyHaMag":
                    var kolekcja = new DokumentyHaMag();
                    dokumenty.Add(kolekcja);
                    return kolekcja;
                case "CDN.Kontrahenci":
                    return new Kolekcja<Kontrahent>();
                case "CDN.DefinicjeDokumentow":
                    return new DefinicjeDokumentow();
                case "CDN.Kategorie":
                    return new Kolekcja<Kategoria>();
                default:
                    throw new ArgumentException("Nieznany obiekt: " + nazwa);
            }
        }

        public void Save()
        {
            foreach (var dokument in dokumenty.SelectMany(kolekcja => kolekcja.Nowe).Where(dokument => dokument.NumerPelny == null))
            {
                string rejestr = dokument.Numerator.Rejestr ?? "FA";
                numery.TryGetValue(rejestr, out int numer);
                numery[rejestr] = ++numer;
                dokument.NumerPelny = string.Format("{0}/{1}/{2}", rejestr, numer, dokument.DataDok.Year);
                Zapisane.Add(dokument);
                Console.WriteLine(dokument.Opis());
            }
        }
    }
}
