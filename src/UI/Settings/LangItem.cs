/*
 * Immutable pairing of a language index with its culture name, used for converting between the
 * two.
 */
namespace rensaRen.UI.Settings
{
    internal class LangItem
    {
        public LangItem(int index, string name)
        {
            Index = index;
            Name = name;
        }

        public int Index { get; }

        public string Name { get;  }
    }
}
