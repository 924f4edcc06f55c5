/*
 * When the current config file is missing, copies in a settings file from an earlier plugin
 * identity. It scans the config directory for .cfg files whose name, without extension, hashes to
 * a stored constant. It copies the first match without overwriting, reloads the config and logs
 * the migration. Any exception is logged as a warning and leaves the earlier file in place.
 */
namespace EvdeZo.BifrostBreakout
{
    internal static class PublicIdentityMigration
    {
        internal const int PreviousConfigIdentityHash = 1402767903;

        internal static void MigrateConfig(BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            // An existing config file means migration has already happened or is not needed, so
            // the method returns without touching it.
            if (System.IO.File.Exists(config.ConfigFilePath))
                return;

            string configDirectory = System.IO.Path.GetDirectoryName(config.ConfigFilePath);
            if (!System.IO.Directory.Exists(configDirectory))
                return;

            try
            {
                foreach (string candidateConfigPath in System.IO.Directory.GetFiles(configDirectory, "*.cfg"))
                {
                    // Only the stable hash of the earlier file name is kept, so each candidate's
                    // name is hashed and compared.
                    if (StringExtensionMethods.GetStableHashCode(System.IO.Path.GetFileNameWithoutExtension(candidateConfigPath)) != PreviousConfigIdentityHash)
                        continue;

                    System.IO.File.Copy(candidateConfigPath, config.ConfigFilePath, false);
                    // Reload reads the copied file into this ConfigFile so values bound from it
                    // reflect the migrated settings.
                    config.Reload();
                    log.LogInfo("Migrated existing Bifrost settings to the public plugin identity.");
                    return;
                }
            }
            catch (System.Exception ex)
            {
                log.LogWarning("Bifrost settings migration failed (" + ex.GetType().Name + "); previous config was preserved. Check local file permissions before testing.");
            }
        }
    }
}
