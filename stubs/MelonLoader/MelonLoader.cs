// Stand-in for the mod loader's MelonLoader assembly, which is not served here: only the base class
// with the callbacks BillsMod overrides, and the MelonInfo registration the loader reads.
namespace MelonLoader;

public abstract class MelonMod
{
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    public virtual void OnDeinitializeMelon() { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
    }

    public Type SystemType { get; }
    public string Name { get; }
}
