/*
 * Partial WPF resource dictionary class whose only member is an empty constructor.
 */
using System.Windows;

namespace rensaRen
{
    public partial class NotifyIconClass : ResourceDictionary
    {
        public NotifyIconClass()
        {
        }
    }
}
