namespace Rendario.DeployTools.DeployMaps.Models
{
    /// <summary>
    /// These are the options of one deployment of Maps.
    /// </summary>
    public class DeploySettings
    {
        public string DeployPath { get; set; }
        /// <summary>
        /// When null, DeployMaps copies no dlls but still writes the settings.
        /// </summary>
        public string MicroscopeDllPath { get; set; }
        public bool LaPresent { get; set; }
        public bool TemPresent { get; set; }
        public bool IsViewer { get; set; }
        public bool DebugSupport { get; set; }
        public bool OfflinePresent { get; set; }
        public bool SemInstall { get; set; }
        public bool AvizoBridge { get; set; }
        public bool IqmConfigure { get; set; }
        public bool EdsSimulation { get; set; }
        /// <summary>
        /// Only when set is the MicroscopePlugins setting written.
        /// </summary>
        public bool SalConfigure { get; set; }
    }
}
