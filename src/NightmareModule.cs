/*
 * Sets itself as the static Instance when constructed, installs the TV noise render hook on Load,
 * loads TeleportTV content only on the first content load, and releases both on Unload.
 */
namespace Celeste.Mod.Selmelix.Nightmare {
    public sealed class NightmareModule : EverestModule {
        public static string Name => Instance.Metadata.Name;

        public static NightmareModule Instance { get; private set; }

        public NightmareModule() {
            Instance = this;
        }

        public override void Load() {
            TVGlobalNoise.Load();
        }

        public override void LoadContent(bool firstLoad) {
            if (firstLoad) {
                TeleportTV.LoadContent();
            }
        }

        public override void Unload() {
            TeleportTV.Unload();
            TVGlobalNoise.Unload();
        }
    }
}
