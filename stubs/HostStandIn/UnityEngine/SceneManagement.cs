// Stands in for the Unity engine's UnityEngine.SceneManagement namespace. The plug-in names it in using
// lines but calls nothing in it; the stand-in has one scene that never unloads.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
