/*
 * A plugin update item; these keys locate its package and its DLL.
 */
using rensaRen.Enums;

namespace rensaRen.Updaters.UpdateItems
{
    public class PluginUpdateItem : BaseUpdateItem, IPluginData
    {
        public PluginUpdateItem() : base(true)
        {
        }

        public string AvailProductExternalVersion { get; set; }

        public ProductFor ProductFor { get; set; }
    }
}
