/*
 * Enumerates five named plugin kinds, from Offline through Viewer.
 */
namespace Rendario.DeployTools.DeployMaps.Models
{
    public enum MicroscopePluginEnum
    {
        Offline,
        Tem,
        Sem,
        LA,
        Viewer
    }
}
