/*
 * Holds one line of a change history entry: its text, whether its type badge is shown, and the
 * type string, all fixed at construction.
 */
namespace rensaRen.Utils
{
    using System.Windows;

    /// <summary>
    /// Item of change
    /// </summary>
    public class ChangeStorySubItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeStorySubItem"/>
        /// </summary>
        public ChangeStorySubItem(string change, Visibility typeVisibility, string type)
        {
            // Values are stored as passed; ChangeStoryItem supplies an empty type with Collapsed
            // visibility when the change has no type.
            Change = change;
            TypeVisibility = typeVisibility;
            Type = type;
        }

        /// <summary>
        /// Change
        /// </summary>
        public string Change { get; }

        /// <summary>
        /// Type visibility
        /// </summary>
        public Visibility TypeVisibility { get; }

        /// <summary>
        /// Type
        /// </summary>
        public string Type { get; }
    }
}
