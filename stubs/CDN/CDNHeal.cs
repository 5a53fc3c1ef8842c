// Stand-in for the ERP's COM API, namespace CDNHeal: records found by filter, with no ERP database.
using CDNBase;

namespace CDNHeal
{
    public interface IKontrahent
    {
    }

    public class Kontrahent : Rekord, IKontrahent
    {
    }

    public class DefinicjaDokumentu : Rekord
    {
    }

    public class DefinicjeDokumentow : Kolekcja<DefinicjaDokumentu>
    {
    }

    public class Kategoria : Rekord
    {
    }

    /// <summary>A document's numbering: its definition and register, set late-bound by name.</summary>
    public class Numerator
    {
        public DefinicjaDokumentu DefinicjaDokumentu { get; set; }
        public string Rejestr { get; set; }
    }
}
