// Stand-in for the Drawing & Coloring asset's helpers: only the namespace is used (GameStateController's using).
namespace IndieStudio.DrawingAndColoring.Helper
{
    public static class PenHelper { }
}
