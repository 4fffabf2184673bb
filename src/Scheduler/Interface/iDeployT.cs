/*
 * Declares a deployment contract: list package info, install or update a component type from
 * package bytes with optional deletions, and remove it.
 */
namespace Scheduler.Interface {
    using DataBridge.Models;

    using System.Collections.Generic;

    interface iDeployT
    {
        List<DeployPackInfo> GetDeployInfo(string newFileFolder = null);
        void InstallCompletely(int cType, byte[] packB64);
        void Update(int cType, byte[] packB64, List<string> dels = null);
        void Delte(int cType);
    }
}
