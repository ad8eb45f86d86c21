/*
 * Builds two agent scripts for a given agent GUID, one that installs a Windows MSI package and one
 * that removes it. Each script runs under an always-true condition. It reads the agent's local
 * temp directory into a variable, writes the MSI there from a server-side file, and runs msiexec
 * quietly with logging. It then pauses and copies the msiexec log back to a server path. Later
 * steps use the variable as the #agentTempDirectory# token.
 */
using Pridavex.Commons.DynamicScript;
using Pridavex.Commons.DynamicScript.IfConditions;
using Pridavex.Commons.DynamicScript.ScriptActions;

namespace Belnetia.Pridavex.Common
{
    public class DeploymentManager
    {
        /// <summary>
        /// The script name embeds the GUID: agent "abc" yields "GIDocs-InfoPreserve-abc-Windows",
        /// so each agent gets its own distinct script name.
        /// </summary>
        public static Script CreateInstallScript(string agentGuid)
        {
            var name = string.Format("{0}-{1}-Windows", "GIDocs-InfoPreserve", agentGuid);
            // The order of steps matters: the temp-directory variable must exist before WriteFile
            // and the shell command reference it, and the pause sits between the msiexec run and
            // the retrieval of the log that run writes.
            return new Script(name, "", agentGuid, string.Format("GIDocs:{0}", "InfoPreserve Installation Script"), false)
               .If(new IfTrue())
                .Then()
               .Add(new GetVariable(GetVariableType.LocalTempDirectory, null, "agentTempDirectory"))
                //InfoPreserveUploadAgent.msi
               .Add(new WriteFile(@"#agentTempDirectory#/infoPreserve/InfoPreserveUploadAgent.msi", @"vsahiddenfiles\giDocs\InfoPreserveUploadAgent.msi"))
               .Add(new ExecuteShellCommand(string.Format("msiexec /i \"#agentTempDirectory#\\infoPreserve\\InfoPreserveUploadAgent.msi\" /qn /log \"#agentTempDirectory#\\InfoPreserve\\InfoPreserve.log\" ALLUSERS=1")))
               .Add(new Pause(60))
               .Add(new GetFile(@"#agentTempDirectory#\infoPreserve\InfoPreserve.log", @"giDocs\InfoPreserve.log"));
        }

        /// <summary>
        /// Mirrors the install script but runs msiexec /x against the same package and writes a
        /// separate uninstall log. The MSI is written to the agent again first, because msiexec
        /// needs the package file for removal.
        /// </summary>
        public static Script CreateUnInstallScript(string agentGuid)
        {
            var name = string.Format("{0}-{1}-Windows", "GIDocs-InfoPreserve-UnInstall", agentGuid);
            return new Script(name, "", agentGuid, string.Format("GIDocs:{0}", "InfoPreserve Un-Installation Script"), false)
               .If(new IfTrue())
                .Then()
               .Add(new GetVariable(GetVariableType.LocalTempDirectory, null, "agentTempDirectory"))
                //InfoPreserveUploadAgent.msi
               .Add(new WriteFile(@"#agentTempDirectory#/infoPreserve/InfoPreserveUploadAgent.msi", @"vsahiddenfiles\giDocs\InfoPreserveUploadAgent.msi"))
               .Add(new ExecuteShellCommand(string.Format("msiexec /x \"#agentTempDirectory#\\infoPreserve\\InfoPreserveUploadAgent.msi\" /qn /log \"#agentTempDirectory#\\InfoPreserve\\InfoPreserveUninstall.log\" ")))
               .Add(new Pause(60))
               .Add(new GetFile(@"#agentTempDirectory#\infoPreserve\InfoPreserveUninstall.log", @"giDocs\InfoPreserveUninstall.log"));
        }
    }
}
