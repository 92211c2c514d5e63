// The scenes, as the Unity editor would hold them: which objects, which components and which
// serialized values each holds. Registered with the stand-in by name; loading a scene runs its builder.
using UnityEngine;
using static Build;

public static partial class Scenes
{
    public const string Menu = "MainMenu";

    public static void Register()
    {
        Engine.RegisterScene(Menu, BuildMenu);
        RegisterMaps();
    }
}
