/*
 * Wires the plugin to the application settings and prepares the local rules file at startup. The
 * constructor applies the current jump-list toggle, subscribes to later changes, moves any rules
 * file from the data directory to the retriever's path, and then writes the default rules text
 * there if no file exists. File errors in either step are logged rather than thrown, so
 * construction still completes. Disposal ends the settings subscription and disposes the title
 * retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        readonly CustomTitleRetreiver customTitleRetreiver;
        readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        readonly IDisposable settingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.customTitleRetreiver = customTitleRetreiver;
            // The snapshot is applied before subscribing, so the toggle takes effect at
            // construction rather than only on the first later change.
            IGlobalAppSettingsSnapshot settings = appSettings.GetSnapshot();
            OnSettingsChanged(settings);
            settingsSubscription = appSettings.SafeSubscribe(OnSettingsChanged);
            // Migration runs first, so the default text is written only when no rules file was
            // moved into place.
            MigrateFromDataDir(Path.Combine(settings.DataDir(), "title-analyzer.rules"),
            customTitleRetreiver.GetLocalRulesFilePath());
            MigrateToDataDir(customTitleRetreiver.GetLocalRulesFilePath());
        }

        void OnSettingsChanged(IGlobalAppSettingsSnapshot settings)
        {
            // A missing or null setting leaves the jump list disabled.
            bool? isJumpListEnabled = settings.Get<bool?>("custom_titles_jump_list_toggle");
            jumpListRecentFileRetriever.SetIsEnabled(isJumpListEnabled ?? false);
        }

        /// <summary>
        /// If the source holds only the default text, it is deleted. Otherwise it is moved when the
        /// destination is absent. It replaces the destination only when the destination holds
        /// exactly the default text. A customized destination leaves both files untouched.
        /// </summary>
        void MigrateFromDataDir(string dataDirFilePath, string assemblyDirFilePath)
        {
            try
            {
                if (File.Exists(dataDirFilePath))
                {

                    if (File.ReadAllText(dataDirFilePath) == Resource.DefaultText)
                    {
                        File.Delete(dataDirFilePath);
                        return;
                    }


                    if (!File.Exists(assemblyDirFilePath))
                    {
                        SetupDirectoryForFile(assemblyDirFilePath);
                        File.Move(dataDirFilePath, assemblyDirFilePath);
                        return;
                    }

                    if(File.ReadAllText(assemblyDirFilePath) != Resource.DefaultText)
                    {
                        return;
                    }

                    File.Delete(assemblyDirFilePath);
                    File.Move(dataDirFilePath, assemblyDirFilePath);
                }
            }
            catch (Exception err)
            {
                ApplicationLog.WriteError(err);
            }
        }

        void MigrateToDataDir(string assemblyDirFilePath)
        {
            try
            {
                // An existing file, whether default or customized, is left as is.
                if (!File.Exists(assemblyDirFilePath))
                {
                    SetupDirectoryForFile(assemblyDirFilePath);
                    File.WriteAllText(assemblyDirFilePath, Resource.DefaultText);
                    ApplicationLog.WriteInfo("Deleted default rules file from {0}", assemblyDirFilePath);
                }
            }
            catch (Exception err)
            {
                ApplicationLog.WriteError(err);
            }
        }

        static void SetupDirectoryForFile(string filePath)
        {
            string dir = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and no directory is created in that
            // case.
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public void Dispose()
        {
            settingsSubscription.Dispose();
            customTitleRetreiver.Dispose();
        }
    }
}
