/*
 * Declares the deployment contract: an Init step taking a text callback, a query returning
 * available SAL strings, switches for debug, EDS simulation and Avizo bridge, microscope DLL
 * deployment, and MAPS deploy and start.
 */
using Rendario.DeployTools.DeployMaps.Models;
using System;
using System.Collections.Generic;

namespace Rendario.DeployTools.DeployMaps.ServicesInterfaces
{
    public interface IDeployService
    {
        void Init(Action<string> displayText);
        List<string> GetAvailableSal();
        void ActivateDebugSupport();
        void ActivateEdsSimulation(string deployPath, bool activate);
        void ActivateAvizoBridge(string deployPath, bool activate);
        void DeployMicroscopeDlls(string deployPath, string microscopeDllPath, string type);
        void DeployMaps(DeploySettings options);
        void StartMaps(string deployPath);
    }
}
