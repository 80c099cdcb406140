// Stand-in for the game's mod loader: the module base class and the custom entity registry.
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod {
    public class EverestModuleMetadata { public String Name; }

    public abstract class EverestModule {
        public EverestModuleMetadata Metadata = new();
        public abstract void Load();
        public virtual void LoadContent(bool firstLoad) { }
        public abstract void Unload();
    }
}

namespace Celeste.Mod.Entities {
    public class CustomEntityAttribute(params String[] ids) : Attribute {
        public readonly String[] IDs = ids;

        /// <summary>
        /// Only a constructor taking data, offset and ID is called here, whereas Everest also
        /// accepts other constructor shapes and generator methods.
        /// </summary>
        public static Entity Create(Assembly assembly, EntityData data, Vector2 offset, EntityID id) {
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(data.Name) == true);
            return (Entity)Activator.CreateInstance(type, data, offset, id);
        }
    }
}
