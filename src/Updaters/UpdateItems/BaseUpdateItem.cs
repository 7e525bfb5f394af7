/*
 * Base type for every kind of update item. It holds the identity (name, display name, version),
 * the package file name and the downloaded Stream, and IsInstalled is set by the installer. The
 * XmlInclude attributes let XmlSerializer handle the four derived types through base-typed
 * references. HasStream is the single test the download and install steps use to decide whether an
 * item has data.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace rensaRen.Updaters.UpdateItems
{
    [XmlInclude(typeof(AppUpdateItem))]
    [XmlInclude(typeof(PluginInstallItem))]
    [XmlInclude(typeof(PluginUpdateItem))]
    [XmlInclude(typeof(UpdaterUpdateItem))]
    public abstract class BaseUpdateItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed by each subtype's constructor: PluginInstallItem passes false, the other three
        /// pass true.
        /// </summary>
        private bool _install;

        protected BaseUpdateItem(bool install)
        {
            _install = install;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        public string LocalName { get; set; }

        public string Version { get; set; }

        public string InstallationFileName { get; set; }

        public Stream Stream { get; set; }

        public bool IsInstalled { get; set; }

        /// <summary>
        /// Has .mpif data. ObjectDisposedException treated as false.
        /// </summary>
        public bool HasStream()
        {
            // Reading Length on a disposed stream throws, so a released stream counts as having no
            // data.
            try
            {
                var stream = Stream;
                // An empty stream also counts as no data, so a zero-byte download is fetched again
                // or skipped at install.
                return stream != null && stream.Length > 0;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
        
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
