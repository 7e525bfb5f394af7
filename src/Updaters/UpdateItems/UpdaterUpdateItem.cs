/*
 * An update item for the updater itself, with its download URL and downloaded file path.
 */
namespace rensaRen.Updaters.UpdateItems
{
    public class UpdaterUpdateItem : BaseUpdateItem
    {
        public UpdaterUpdateItem() : base(true)
        {
        }

        public string Url { get; set; }

        public string DownloadedInstallationFile { get; set; }
    }
}
