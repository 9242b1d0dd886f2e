// Stand-in for AutoUpdater.NET, the update server's client: a check always reports that no update is available.
using System.Xml.Serialization;

namespace AutoUpdaterDotNET
{
    [XmlRoot("item")]
    public class UpdateInfoEventArgs
    {
        [XmlElement("version")]
        public string CurrentVersion { get; set; }

        [XmlElement("changelog")]
        public string ChangelogURL { get; set; }

        [XmlIgnore]
        public bool IsUpdateAvailable { get; set; }

        [XmlIgnore]
        public string InstallerArgs { get; set; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public delegate void ApplicationExitEventHandler();

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        public static bool RunUpdateAsAdmin { get; set; }

        public static void Start(string appCast)
        {
            CheckForUpdateEvent?.Invoke(new UpdateInfoEventArgs { IsUpdateAvailable = false });
        }

        public static void ShowUpdateForm(UpdateInfoEventArgs args)
        {
        }

        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            return false;
        }
    }
}
